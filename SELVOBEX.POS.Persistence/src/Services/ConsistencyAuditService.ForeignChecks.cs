/*
 * Runs read-only consistency checks over the raw database, bypassing global query filters, and
 * turns every mismatch into a ConsistencyFinding with a code, severity, label, bilingual message
 * and optional date. Each audit method loads whole tables into memory with AsNoTracking, groups or
 * looks up rows by key, and compares stored figures against figures recomputed from their parts.
 * The journal audit calls DocumentLabelsAsync to show document numbers instead of ids. The sales
 * audit reuses one snapshot projection for its hash, counter and reporting checks. The methods
 * share no state beyond the context and can run in any order.
 */
namespace SELVOBEX.POS.Persistence.Services;

using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;

using System.Security.Cryptography;
using System.Text;

public sealed partial class ConsistencyAuditService
{
    // ----- فحوص الحركات الخام من قاعدة البيانات الحية، بلا أي إهمال لفلاتر التأجير ولا فلاتر الفروع -----

    /// <summary>
    /// كل حركات القيود بلا إهمال فلاتر: صحة كل قيد على حدة، ومطابقة رصيد كل حساب لمجموع قيوده،
    /// وأن صافي قيود كل مستند صفر.
    /// </summary>
    async Task<IReadOnlyList<ConsistencyFinding>> RawShadowJournalAsync(CancellationToken ct)
    {
        // Every entry is pulled into memory once, because the entry, account and document checks
        // all reuse this list.
        var entries = await db.FinancialEntries
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Select(l => new { l.Id, l.AccountId, l.Amount, l.BalanceBefore, l.BalanceAfter, l.Type, l.ReferenceType, l.ReferenceId, l.EntryDateUtc })
            .ToListAsync(ct);
        // Names from every account, including filtered ones, so entries can be labelled; an
        // account id missing here shows as "?".
        var names = await db.Accounts.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(a => a.Id, a => a.NameAr + " / " + a.NameEn, ct);
        // Compact form of the account name, used only inside the per-document list of affected
        // accounts.
        string name(Guid id) => names.GetValueOrDefault(id, "?").Replace(" / ", "/");

        // Findings are appended in check order: entries, then accounts, then documents.
        var findings = new List<ConsistencyFinding>();

        // ----- فحص كل قيد: الرصيد قبل + المبلغ = الرصيد بعد -----
        findings.AddRange(entries
            .Where(l => l.BalanceBefore + l.Amount != l.BalanceAfter)
            .OrderBy(l => l.EntryDateUtc)
            .ThenBy(l => l.ReferenceType + " " + l.ReferenceId.ToString()[..8])
            .Select(l => new ConsistencyFinding("LEDGER-ENTRY", ConsistencySeverity.Error, Account, names.GetValueOrDefault(l.AccountId, "?"),
                $"قيد: قبل {Money(l.BalanceBefore)} + المبلغ {Money(l.Amount)} ≠ بعد {Money(l.BalanceAfter)} / Entry: before {Money(l.BalanceBefore)} + amount {Money(l.Amount)} ≠ after {Money(l.BalanceAfter)}",
                l.EntryDateUtc)));

        // ----- فحص الحسابات: رصيد الحساب = مجموع قيوده -----
        var sums = entries.GroupBy(l => l.AccountId).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        // An account with no entries gets a default sum of 0, so a nonzero balance with no entries
        // is reported; entries whose account is absent from this list are never reported by this
        // check.
        var accounts = await db.Accounts.IgnoreQueryFilters().AsNoTracking()
            .Select(a => new { a.Id, a.Number, Name = a.NameAr, a.Balance })
            .ToListAsync(ct);
        // The comparison is exact with no rounding tolerance, e.g. balance 500 with entries
        // summing to 499.99 yields a difference of 0.01.
        findings.AddRange(accounts
            .Where(a => a.Balance != sums.GetValueOrDefault(a.Id))
            .Select(a => new ConsistencyFinding("LEDGER-ACCOUNT", ConsistencySeverity.Error, Account, a.Number + " — " + a.Name,
                $"الرصيد {Money(a.Balance)} ومجموع قيوده {Money(sums.GetValueOrDefault(a.Id))}؛ الفرق {Money(a.Balance - sums.GetValueOrDefault(a.Id))} / Balance {Money(a.Balance)} but its entries sum to {Money(sums.GetValueOrDefault(a.Id))}; difference {Money(a.Balance - sums.GetValueOrDefault(a.Id))}")));

        // ----- فحص المستندات: صافي قيود كل مستند صفر -----
        // الأرصدة الافتتاحية القديمة قيود من طرف واحد، فلا تدخل إلا إن جاءت من ترحيل أو تصحيح افتتاحي.
        var documents = entries
            .OrderBy(l => l.EntryDateUtc)
            .Where(l => l.Type != FinancialEntryType.OpeningBalance
                || l.ReferenceType is "OpeningBalancePosting" or "OpeningBalanceCorrection"
                or "EmployeeCashOpening")
            .GroupBy(l => (l.ReferenceType, l.ReferenceId))
            .Where(g => g.Sum(e => e.Amount) != 0)
            .ToList();
        // Only keys of type "SalesInvoice" are resolved to numbers; every other document falls
        // back to the first 8 characters of its id.
        var labels = await DocumentLabelsAsync(documents.Select(g => g.Key).ToList(), ct);
        // Because entries were sorted by date before grouping, groups come out in order of their
        // earliest entry. For example, entries of 100 and -90 on one document net to 10 and
        // produce one finding that lists both accounts once each.
        findings.AddRange(documents.Select(entry => new ConsistencyFinding("LEDGER-DOCUMENT", ConsistencySeverity.Error,
            DocumentKind(entry.Key.Item1), labels.GetValueOrDefault(entry.Key, entry.Key.Item2.ToString()[..8]),
            $"صافي القيود {Money(entry.Sum(e => e.Amount))} بدل صفر، على: {string.Join("، ", entry.Select(e => name(e.AccountId)).Distinct())} "
            + $"/ Entries net to {Money(entry.Sum(e => e.Amount))} instead of zero, on: {string.Join(", ", entry.Select(e => name(e.AccountId)).Distinct())}",
            entry.Min(e => e.EntryDateUtc))));
        // An empty database yields an empty list, not null.
        return findings;
    }

    /// <summary>
    /// أرقام المستندات المقابلة لمفاتيح القيود، لتُعرض الفروقات بأرقامها لا بمعرّفاتها.
    /// </summary>
    async Task<Dictionary<(string, Guid), string>> DocumentLabelsAsync(IReadOnlyList<(string, Guid)> keys, CancellationToken ct)
    {
        // Maps (reference type, reference id) to a display number; keys that cannot be resolved
        // are simply absent.
        var labels = new Dictionary<(string, Guid), string>();

        // Collects the distinct ids for one reference type and merges the numbers returned by the
        // given query into the labels map.
        async Task Load(string type, Func<List<Guid>, Task<Dictionary<Guid, string>>> numbers)
        {
            var ids = keys.Where(x => x.Item1 == type).Select(x => x.Item2).Distinct().ToList();
            // Skips the query entirely when no key has this type.
            if (ids.Count == 0)
                return;
            // Ids the query does not return stay unlabelled, so callers must supply their own
            // fallback.
            foreach (var (id, number) in await numbers(ids))
                labels[(type, id)] = number;
        }

        // The id list becomes an IN filter in SQL, so only the needed invoices are read.
        await Load("SalesInvoice", ids => db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.InvoiceNumber, ct));
        return labels;
    }

    /// <summary>
    /// فواتير البيع الخام بلا إهمال فلاتر: توازن السطور والدفعات، وسلامة النسخة الضريبية المحفوظة،
    /// وتسلسل العدّاد، والفواتير التي لم يُقبل إبلاغها بعد.
    /// </summary>
    async Task<IReadOnlyList<ConsistencyFinding>> RawShadowInvoicesAsync(CancellationToken ct)
    {
        // Invoices, lines and payments are each read in one query and joined in memory through
        // lookups rather than per-invoice queries.
        var invoices = await db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Select(i => new { i.Id, i.InvoiceNumber, i.GrandTotal })
            .ToListAsync(ct);
        var lines = (await db.SalesInvoiceLines.IgnoreQueryFilters().AsNoTracking()
                .Select(l => new { l.SalesInvoiceId, l.LineTotal, l.TaxAmount })
                .ToListAsync(ct))
            .ToLookup(x => x.SalesInvoiceId);
        var payments = (await db.SalesInvoicePayments.IgnoreQueryFilters().AsNoTracking()
                .Select(p => new { p.SalesInvoiceId, p.Method, p.Amount })
                .ToListAsync(ct))
            .ToLookup(x => x.SalesInvoiceId);
        var findings = new List<ConsistencyFinding>();

        foreach (var invoice in invoices)
        {
            // A lookup returns an empty sequence for a missing key, so an invoice with no lines
            // sums to 0 and is flagged unless its grand total is 0.
            var invoiceLines = lines[invoice.Id];
            var invoicePayments = payments[invoice.Id];
            // Falls back to the id prefix when the invoice has no number.
            string label = invoice.InvoiceNumber ?? invoice.Id.ToString()[..8];

            // ----- فحص توازن الفواتير: مجموع السطور + ضريبتها = الإجمالي -----
            if (invoiceLines.Sum(x => x.LineTotal) + invoiceLines.Sum(x => x.TaxAmount) != invoice.GrandTotal)
                findings.Add(new ConsistencyFinding("INVOICE-BALANCE", ConsistencySeverity.Error, TaxDocument, label,
                    $"مجموع السطور والضريبة {Money(invoiceLines.Sum(x => x.LineTotal) + invoiceLines.Sum(x => x.TaxAmount))} بدل الإجمالي {Money(invoice.GrandTotal)} / Lines and tax {Money(invoiceLines.Sum(x => x.LineTotal) + invoiceLines.Sum(x => x.TaxAmount))} instead of grand total {Money(invoice.GrandTotal)}"));

            // ----- فحص سندات القبض: مجموع الدفعات = إجمالي الفاتورة -----
            decimal credit = invoicePayments.Where(x => x.Method == PaymentMethod.Credit).Sum(x => x.Amount);
            // Unlike the line check, payments allow a 0.001 tolerance; credit is counted inside
            // the total and is only broken out in the message, e.g. 80 cash plus 35 credit matches
            // a 115 invoice.
            if (Math.Abs(invoicePayments.Sum(x => x.Amount) - invoice.GrandTotal) > 0.001m)
                findings.Add(new ConsistencyFinding("INVOICE-PAID", ConsistencySeverity.Error, TaxDocument, label,
                    $"إجمالي الدفعات {Money(invoicePayments.Sum(x => x.Amount))} منها آجل {Money(credit)} ومجموع الفاتورة {Money(invoice.GrandTotal)} / Payments total {Money(invoicePayments.Sum(x => x.Amount))} ({Money(credit)} on credit) and invoice total {Money(invoice.GrandTotal)}"));
        }

        // ----- لقطة الفاتورة: يجب أن تطابق البصمة بياناتها -----
        var fiscal = await db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.ReceiptSnapshotJson != null)
            .Select(i => new
            {
                i.Id,
                DocumentNumber = i.InvoiceNumber,
                i.EgsId,
                i.InvoiceCounter,
                ReceiptSnapshotJson = i.ReceiptSnapshotJson!,
                i.SnapshotSha256,
                Signed = i.InvoiceHash != null,
                State = i.FiscalSubmissionState,
                i.ReportByUtc,
                i.CreatedAtUtc
            })
            .ToListAsync(ct);
        // Hashes the stored JSON as UTF-8 and compares the uppercase hex against the stored value
        // case-insensitively; a null stored hash never matches and is therefore always reported.
        findings.AddRange(fiscal
            .Where(x => !string.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(x.ReceiptSnapshotJson))),
                x.SnapshotSha256, StringComparison.OrdinalIgnoreCase))
            .Select(x => new ConsistencyFinding("FISCAL-SNAPSHOT", ConsistencySeverity.Error, TaxDocument, x.DocumentNumber,
                "تغيرت النسخة المحفوظة بعد إصدارها / The archived copy changed after issue", x.CreatedAtUtc)));

        // ----- تسلسل العدّاد: الفواتير الموقّعة لكل وحدة فوترة بلا فجوات -----
        foreach (var device in fiscal.Where(x => x.Signed).ToLookup(x => x.EgsId, x => x.InvoiceCounter))
        {
            // Counters of signed invoices are sorted per EgsId, and each must be exactly one more
            // than the previous. For example, 1, 2, 4 reports a gap between 2 and 4, and a
            // repeated 5, 5 is also reported. Invoices with a null EgsId are grouped together
            // under "?". The first counter is not checked against any starting value.
            var counters = device.Order().ToList();
            for (int i = 1; i < counters.Count; i++)
                if (counters[i] != counters[i - 1] + 1)
                    findings.Add(new ConsistencyFinding("FISCAL-COUNTER", ConsistencySeverity.Error, TaxDocument, device.Key ?? "?",
                        $"فجوة في عدّاد الفواتير بين {counters[i - 1]} و{counters[i]} / Invoice counter gap between {counters[i - 1]} and {counters[i]}"));
        }

        // ----- الإبلاغ: فواتير لم تبلغ حالة نهائية بعد موعدها أو بنتيجة مجهولة -----
        var now = DateTime.UtcNow;
        // A snapshot invoice is reported when its state is not in Final and either its result is
        // Unknown or its reporting deadline has passed. Unknown states get their own message
        // regardless of the deadline, and results are ordered by counter.
        findings.AddRange(fiscal
            .Where(x => !Final.Contains(x.State))
            .Where(x => x.State == FiscalSubmissionState.Unknown || x.ReportByUtc < now)
            .OrderBy(x => x.InvoiceCounter)
            .Select(x => new ConsistencyFinding("FISCAL-PENDING", ConsistencySeverity.Warning, TaxDocument, x.DocumentNumber,
                x.State == FiscalSubmissionState.Unknown ? "نتيجة الإرسال مجهولة؛ راجع بوابة فاتورة وسجّل المراجعة من مراقبة الفوترة / Unknown result: check the portal and record a review"
                    : $"تجاوز موعد الإبلاغ {x.ReportByUtc:yyyy-MM-dd HH:mm} UTC ولم يُقبل بعد / Past its reporting deadline {x.ReportByUtc:yyyy-MM-dd HH:mm} UTC and not yet accepted",
                x.CreatedAtUtc)));
        // These fiscal findings use the invoice creation date, while the balance and payment
        // findings above carry none.
        return findings;
    }

    /// <summary>
    /// فواتير الشراء ومرتجعاتها بقراءة خام: توازن السطور، وتقسيم كل سطر بين التكلفة والضريبة القابلة للاسترداد،
    /// ومطابقة لقطات سطور المرتجع لمبالغه، وألّا تتجاوز المرتجعات إجمالي الفاتورة.
    /// </summary>
    async Task<IReadOnlyList<ConsistencyFinding>> RawShadowPurchasesAsync(CancellationToken ct)
    {
        // A missing stamp or discount counts as 0, so the balance formula applies to every
        // invoice.
        var rows = await db.PurchaseInvoices.IgnoreQueryFilters().AsNoTracking()
            .Select(invoice => new
            {
                invoice.Id,
                invoice.SupplierName,
                invoice.InvoiceDateUtc,
                invoice.InvoiceNumber,
                invoice.GrandTotal,
                BalanceStamp = invoice.StampAmount ?? 0m,
                BalanceDiscount = invoice.TotalDiscountAmount ?? 0m
            }).ToListAsync(ct);
        // Lines are grouped by invoice in memory; an invoice without lines sums to 0.
        var lines = (await db.PurchaseInvoiceLines.IgnoreQueryFilters().AsNoTracking()
                .Select(line => new { line.PurchaseInvoiceId, line.ProductName, line.LineTotal, line.TaxAmount, line.InventoryCostAmount, line.RecoverableTaxAmount })
                .ToListAsync(ct))
            .ToLookup(line => line.PurchaseInvoiceId);
        var findings = new List<ConsistencyFinding>();
        foreach (var value in rows)
        {
            // Lines + tax + stamp − discount must equal the grand total exactly, e.g. 200 + 30 + 1
            // − 10 = 221.
            var invoiceLines = lines[value.Id];
            string label = value.InvoiceNumber ?? value.Id.ToString()[..8];
            if (invoiceLines.Sum(line => line.LineTotal) + invoiceLines.Sum(line => line.TaxAmount)
                + value.BalanceStamp - value.BalanceDiscount != value.GrandTotal)
                findings.Add(new ConsistencyFinding("PURCHASE-BALANCE", ConsistencySeverity.Error, TaxDocument, label,
                    $"{value.SupplierName}: lines {Money(invoiceLines.Sum(line => line.LineTotal))}, tax {Money(invoiceLines.Sum(line => line.TaxAmount))} instead of total {Money(value.GrandTotal)}", value.InvoiceDateUtc));
            // The split is checked only when both cost and recoverable tax are set; e.g. cost 90 +
            // recoverable tax 10 must equal a line total of 100, and each failing line gives its
            // own finding.
            foreach (var line in invoiceLines.Where(line => line.InventoryCostAmount.HasValue && line.RecoverableTaxAmount.HasValue
                         && line.InventoryCostAmount + line.RecoverableTaxAmount != line.LineTotal))
                findings.Add(new ConsistencyFinding("PURCHASE-COST-SPLIT", ConsistencySeverity.Error, TaxDocument, label,
                    $"{line.ProductName}: cost {Money(line.InventoryCostAmount!.Value)} + recoverable tax {Money(line.RecoverableTaxAmount!.Value)} ≠ line {Money(line.LineTotal)}", value.InvoiceDateUtc));
        }

        // Invoice totals keyed by id, used to cap the returns below.
        var totals = await db.PurchaseInvoices.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.GrandTotal, ct);
        // LineSnapshots is projected with each return so the four header amounts can be recomputed
        // from it.
        var returns = await db.PurchaseReturns.IgnoreQueryFilters().AsNoTracking()
            .Select(value => new
            {
                value.PurchaseInvoiceId,
                value.ReturnNumber,
                value.CreatedAtUtc,
                value.SupplierName,
                value.GrandTotal,
                value.NetAmount,
                value.TaxAmount,
                value.RecoverableTaxAmount,
                value.InventoryCostAmount,
                value.LineSnapshots
            }).ToListAsync(ct);
        // Any of the four sums differing exactly from its header amount gives one finding per
        // return. Its label falls back to the invoice id prefix, not the return's own id.
        foreach (var value in returns)
            if (value.LineSnapshots.Sum(x => x.Net) != value.NetAmount
                || value.LineSnapshots.Sum(x => x.Tax) != value.TaxAmount
                || value.LineSnapshots.Sum(x => x.RecoverableTax) != value.RecoverableTaxAmount
                || value.LineSnapshots.Sum(x => x.InventoryCost) != value.InventoryCostAmount)
                findings.Add(new ConsistencyFinding("PURCHASE-RETURN-TAX", ConsistencySeverity.Error, TaxDocument,
                    value.ReturnNumber ?? value.PurchaseInvoiceId.ToString()[..8],
                    $"{value.SupplierName}: net {Money(value.NetAmount)}, tax {Money(value.TaxAmount)} do not match the return line snapshot", value.CreatedAtUtc));

        // Returns are summed per invoice; a return whose invoice is missing is compared with a
        // default total of 0, so any positive amount is reported. The finding is dated by the
        // latest return.
        foreach (var group in returns.GroupBy(x => x.PurchaseInvoiceId))
            if (group.Sum(x => x.GrandTotal) > totals.GetValueOrDefault(group.Key))
                findings.Add(new ConsistencyFinding("PURCHASE-OVER-RETURN", ConsistencySeverity.Error, TaxDocument,
                    group.Key.ToString()[..8],
                    $"مرتجعات {Money(group.Sum(x => x.GrandTotal))} تتجاوز إجمالي الفاتورة {Money(totals.GetValueOrDefault(group.Key))} / Returns {Money(group.Sum(x => x.GrandTotal))} exceed invoice total {Money(totals.GetValueOrDefault(group.Key))}",
                    group.Max(x => x.CreatedAtUtc)));

        // Sales and purchase checks are independent; neither reads the other's findings.
        return findings;
    }

    /// <summary>
    /// أرصدة المخازن بقراءة خام: رصيد كل صنف في كل مخزن يساوي مجموع حركاته.
    /// </summary>
    async Task<IReadOnlyList<ConsistencyFinding>> RawShadowInventoryAsync(CancellationToken ct)
    {
        // Warehouse names are for labels only; an unknown warehouse shows as "?".
        var warehouses = await db.Warehouses.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.NameAr, ct);
        // Whole balance rows are loaded because they feed both the per-product totals and the
        // per-key lookup.
        var balances = await db.WarehouseBalances.IgnoreQueryFilters().AsNoTracking().ToListAsync(ct);
        // Product quantity summed across all warehouses; it appears only in the message as
        // context.
        var totals = balances.GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.Sum(b => b.Quantity));
        // Net quantity change per (warehouse, product); e.g. +12 then −2 sums to 10.
        var moved = (await db.StockMovements.IgnoreQueryFilters().AsNoTracking()
                .Select(m => new { m.WarehouseId, m.ProductId, m.QuantityChange })
                .ToListAsync(ct))
            .GroupBy(x => (x.WarehouseId, x.ProductId))
            .ToDictionary(x => x.Key, x => x.Sum(m => m.QuantityChange));
        // ToDictionary throws if two balance rows share a warehouse and product, so this check
        // requires at most one row per pair.
        var current = balances.ToDictionary(x => (x.WarehouseId, x.ProductId), x => x.Quantity);

        // The union below covers balances with no movements and movements with no balance row.
        var findings = new List<ConsistencyFinding>();
        // Missing sides default to 0, so a balance of 0 with movements of +5 is reported, as is a
        // balance of 3 with no movements.
        foreach (var key in balances.Select(x => (x.WarehouseId, x.ProductId)).Union(moved.Keys))
            if (current.GetValueOrDefault(key) != moved.GetValueOrDefault(key))
                findings.Add(new ConsistencyFinding("STOCK-MOVEMENTS", ConsistencySeverity.Error, Stock,
                    $"{warehouses.GetValueOrDefault(key.WarehouseId, "?")} / {key.ProductId.ToString()[..8]}",
                    $"الرصيد {current.GetValueOrDefault(key)} ومجموع الحركات {moved.GetValueOrDefault(key)}؛ إجمالي الصنف في المخازن {totals.GetValueOrDefault(key.ProductId)} / Balance {current.GetValueOrDefault(key)} but movements sum to {moved.GetValueOrDefault(key)}; product total across warehouses {totals.GetValueOrDefault(key.ProductId)}"));
        // Each mismatched warehouse–product pair yields exactly one finding.
        return findings;
    }
}
