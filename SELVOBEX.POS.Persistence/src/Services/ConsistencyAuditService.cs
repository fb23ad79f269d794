/*
 * Copies a live SQLite database into an in-memory connection page by page, then runs a fixed
 * sequence of integrity checks against a PosDbContext and gathers every check's summary and a
 * capped set of findings into one report. CopySnapshotAsync drives the SQLite online backup loop
 * under a size limit and a 30-second deadline. RunCoreAsync checks permissions first, then calls
 * each check in turn with one shared Collector and one UTC timestamp. Helpers format amounts, test
 * whether before/after balance pairs chain into one trail, and turn document types and ids into
 * readable labels.
 */
using System.Data.Common;

using System.Diagnostics;

using System.Globalization;

using Microsoft.Data.Sqlite;

using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Reports;

using SELVOBEX.POS.Domain.Sales;

using SELVOBEX.POS.Domain.Purchases;



namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ConsistencyAuditService
{
    private readonly PosDbContext db;

    public const int MaxFindingsPerCheck = 50;
    private static readonly FiscalSubmissionState[] Final =
        [FiscalSubmissionState.Cleared, FiscalSubmissionState.Reported, FiscalSubmissionState.PhaseOneArchived];
    private const string Account = "حساب / Account";
    private const string Item = "صنف / Item";
    private const string TaxDocument = "مستند ضريبي / Tax document";

    private sealed class Collector
    {
        internal readonly List<ConsistencyCheck> Checks = [];
        internal readonly List<ConsistencyFinding> Findings = [];
        internal bool Truncated;

        /// <summary>
        /// Records the check with its full problem count but keeps only the first
        /// MaxFindingsPerCheck findings. For example, 73 problems give a count of 73, 50 stored
        /// findings and Truncated set. Truncated is never cleared, so one overflowing check marks
        /// the whole report.
        /// </summary>
        internal void Add(string code, string title, string rule, int examined, ConsistencySeverity severity,
            IReadOnlyList<ConsistencyFinding> problems)
        {
            Checks.Add(new ConsistencyCheck(code, title, rule, examined, problems.Count, severity));
            Findings.AddRange(problems.Take(MaxFindingsPerCheck));
            if (problems.Count > MaxFindingsPerCheck) Truncated = true;
        }
    }

    /// <summary>
    /// Private, so instances are only created from within this partial class.
    /// </summary>
    private ConsistencyAuditService(PosDbContext db) => this.db = db;

    /// <summary>
    /// Both connections must be open, and copy receives the whole main database of source. The copy
    /// aborts on cancellation, after 30 seconds, when the database passes 256 MiB, or on any
    /// unexpected step result.
    /// </summary>
    private static async Task CopySnapshotAsync(SqliteConnection source, SqliteConnection copy, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A zero busy timeout makes a locked source report busy at once instead of waiting, so the
        // loop below owns the waiting and the deadline.
        SQLitePCL.raw.sqlite3_busy_timeout(source.Handle, 0);
        await using var pageCommand = source.CreateCommand();
        pageCommand.CommandText = "PRAGMA page_size";
        // The page size turns the backup's page count into bytes for the size limit.
        var pageSize = Convert.ToInt64(await pageCommand.ExecuteScalarAsync(ct).ConfigureAwait(false));
        SQLitePCL.raw.sqlite3_busy_timeout(source.Handle, 0);
        using var backup = SQLitePCL.raw.sqlite3_backup_init(copy.Handle, "main", source.Handle, "main")
            ?? throw new InvalidOperationException("تعذر تجهيز نسخة فحص البيانات / Could not prepare the audit snapshot");
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (elapsed.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException("تعذر أخذ نسخة الفحص خلال المهلة بسبب حجم البيانات أو انشغال القاعدة؛ أعد المحاولة في وقت أقل ازدحامًا / Audit snapshot timed out; retry when the database is less busy");
            var result = SQLitePCL.raw.sqlite3_backup_step(backup, 64);
            // pagecount is the source's total page count, so the full size is tested from the
            // first step. For example, 70,000 pages of 4,096 bytes is 286,720,000 bytes, which is
            // above 268,435,456 and fails at once.
            if (SQLitePCL.raw.sqlite3_backup_pagecount(backup) * pageSize > 256L * 1024 * 1024)
                throw new InvalidOperationException("قاعدة البيانات كبيرة للفحص داخل الذاكرة؛ راجع الدعم لتجهيز فحص منفصل / The database exceeds the in-memory audit limit; arrange an isolated audit");
            // 101 is SQLITE_DONE, meaning every page has been copied.
            if (result == 101) break;
            // 0 (OK) means pages remain, while 5 (BUSY) and 6 (LOCKED) mean the source is in use
            // and the step is retried. Any other code aborts.
            if (result is not (0 or 5 or 6)) throw new InvalidOperationException("تعذرت قراءة نسخة متسقة للفحص / Could not read a consistent audit snapshot");
            // There is a short pause after progress and a longer back-off after a busy or locked
            // source.
            await Task.Delay(result == 0 ? 1 : 25, ct).ConfigureAwait(false);
        }
    }

    private async Task<ConsistencyReport> RunCoreAsync(Guid actorId, CancellationToken ct)
    {
        // Either permission is enough, and the second query runs only when the first one is
        // denied.
        if (!await PermissionQueries.HasPermissionAsync(db, actorId, "accounts.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(db, actorId, "settings.manage", ct))
            throw new UnauthorizedAccessException("فحص سلامة البيانات يتطلب صلاحية إدارة الحسابات أو الإعدادات / The data check requires accounts or settings management permission");
        // One timestamp serves both as the report time and as the reference time passed to the
        // fiscal check.
        var now = DateTime.UtcNow;
        var result = new Collector();
        // Checks run one after another on the same context, and this order fixes the order of
        // checks and findings in the report.
        await LedgerAsync(result, ct);
        await PartiesAsync(result, ct);
        await SalesAsync(result, ct);
        await PurchasesAsync(result, ct);
        await StockAsync(result, ct);
        await FiscalAsync(result, now, ct);
        return new ConsistencyReport(now, result.Checks, result.Findings, result.Truncated);
    }
    /// <summary>
    /// Uses thousands separators and two to four decimals in the invariant culture: 1234.5 gives
    /// 1,234.50 and 0.12345 gives 0.1235.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,0.00##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses up to six decimals with trailing zeros dropped: 3 gives 3 and 2.50 gives 2.5.
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("#,0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Tests whether the pairs, in any order, chain into one trail that starts at a zero balance,
    /// uses every pair once and ends at the running sum of changes. Empty input counts as
    /// continuous.
    /// </summary>
    private static bool ContinuousBalanceTrail(IEnumerable<(decimal Before, decimal After)> source)
    {
        var rows = source.ToArray();
        if (rows.Length == 0) return true;
        // degree counts, for each balance, how often it is left minus how often it is reached;
        // adjacency links balances both ways for the reachability walk.
        var degree = new Dictionary<decimal, int>();
        var adjacency = new Dictionary<decimal, HashSet<decimal>>();
        decimal newest = 0;
        foreach (var (before, after) in rows)
        {
            degree[before] = degree.GetValueOrDefault(before) + 1;
            degree[after] = degree.GetValueOrDefault(after) - 1;
            newest += after - before;
            if (!adjacency.TryGetValue(before, out var beforeEdges)) adjacency[before] = beforeEdges = [];
            beforeEdges.Add(after);
            if (!adjacency.TryGetValue(after, out var afterEdges)) adjacency[after] = afterEdges = [];
            afterEdges.Add(before);
        }
        foreach (var pair in degree)
        {
            // Zero must be left once more than it is reached, and the newest balance reached once
            // more than it is left; when the sum returns to zero, both cancel. For example,
            // (0,100),(100,70) gives newest 70 and degrees 0:+1, 100:0, 70:-1, which passes.
            // (0,100),(50,70) gives 50:+1 and fails.
            var wanted = (pair.Key == 0m ? 1 : 0) - (pair.Key == newest ? 1 : 0);
            if (pair.Value != wanted) return false;
        }
        var seen = new HashSet<decimal>();
        var stack = new Stack<decimal>();
        // Walks from zero over the undirected links; any balance left unreached is a separate
        // piece of trail.
        stack.Push(0m);
        while (stack.TryPop(out var balance))
        {
            if (!seen.Add(balance)) continue;
            if (adjacency.TryGetValue(balance, out var edges))
                foreach (var edge in edges) stack.Push(edge);
        }
        return adjacency.Keys.All(seen.Contains);
    }
    /// <summary>
    /// Types with no query here, such as PurchaseReturn, and ids not found in the database get no
    /// entry, so callers need a fallback label.
    /// </summary>
    private async Task<Dictionary<(string Type, Guid Id), string>> LabelsAsync(
        IReadOnlyList<(string Type, Guid Id)> keys, CancellationToken ct)
    {
        var labels = new Dictionary<(string Type, Guid Id), string>();
        if (keys.Count == 0) return labels;
        // استعلامات متتابعة: لا تشغيل متوازٍ على اتصال واحد. تُجمع حسب النوع مع فلترة
        // بمعرفات الصفحة المطلوبة.
        async Task Load(string type, Func<List<Guid>, Task<Dictionary<Guid, string>>> query)
        {
            var ids = keys.Where(x => x.Type == type).Select(x => x.Id).ToList();
            if (ids.Count == 0) return;
            foreach (var pair in await query(ids).ConfigureAwait(false)) labels[(type, pair.Key)] = pair.Value;
        }
        await Load("SalesInvoice", ids => db.SalesInvoices.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.InvoiceNumber, ct));
        await Load("SalesCreditNote", ids => db.SalesCreditNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct));
        await Load("SalesDebitNote", ids => db.SalesDebitNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct));
        await Load("PurchaseInvoice", ids => db.PurchaseInvoices.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.InvoiceNumber, ct));
        await Load("Voucher", ids => db.Vouchers.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct));
        // Reversals are labelled by their reversal number.
        await Load("VoucherReversal", ids => db.VoucherReversals.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct));
        await Load("AccountTransfer", ids => db.AccountTransfers.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct));
        return labels;
    }

    /// <summary>
    /// Unknown type names are returned unchanged.
    /// </summary>
    private static string DocumentKind(string type) => type switch
    {
        "SalesInvoice" => "فاتورة بيع / Sales invoice",
        "SalesCreditNote" => "مرتجع بيع / Sales return",
        "SalesDebitNote" => "إشعار مدين / Debit note",
        "PurchaseInvoice" => "فاتورة شراء / Purchase invoice",
        "PurchaseReturn" => "مرتجع شراء / Purchase return",
        "Voucher" => "سند / Voucher",
        "VoucherReversal" => "عكس سند / Voucher reversal",
        "AccountTransfer" => "تحويل / Transfer",
        "CashShift" => "وردية / Shift",
        "CashShiftReconciliation" => "مطابقة وردية / Shift reconciliation",
        "ShiftVarianceSettlement" => "تسوية فرق وردية / Shift variance settlement",
        "ShiftVarianceRecovery" => "تعويض عجز وردية / Shift shortage recovery",
        _ => type
    };
}
