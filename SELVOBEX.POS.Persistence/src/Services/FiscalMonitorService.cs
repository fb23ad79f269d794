/*
 * Keeps a table of fiscal alerts in step with rules evaluated over a snapshot of local submission
 * data, and reads local fiscal documents back as per-day counts and a paged list of rejections;
 * nothing here calls the tax authority. Alert writes wait on a gate keyed by the database's data
 * source, so refreshes and sent-marks against the same file run one at a time. Messenger notices
 * are pulled in three steps: RefreshAlertsAsync marks rows PENDING, a caller reads
 * TelegramPendingAsync and delivers them, then it calls MarkTelegramSentAsync for each key.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// طبقة المراقبة والاختبار للفوترة الإلكترونية — شاشة خالصة فوق المحلي:
/// لا تصل ZATCA (لا في فحصٍ ولا في جلب)؛ هذا الكلاس يولّد الأرقام
/// والجداول والتنبيهات القابلة للاختبار.
/// </summary>
public sealed partial class FiscalMonitorService
{
    public FiscalMonitorService(PosDbContext db, IFiscalUnitSource units)
    {
        _db = db;
        _units = units;
    }

    /// <summary>
    /// Count as accepted in the daily reconciliation; any state that is neither one of these nor
    /// Rejected is counted as other.
    /// </summary>
    private static readonly FiscalSubmissionState[] Accepted =
    [
        FiscalSubmissionState.Cleared,
        FiscalSubmissionState.Reported,
        FiscalSubmissionState.PhaseOneArchived,
    ];

    private static readonly FiscalSubmissionState[] Waiting =
    [
        FiscalSubmissionState.PendingClearance,
        FiscalSubmissionState.PendingReporting,
        FiscalSubmissionState.RetryPending,
    ];

    /// <summary>
    /// يحدّث تنبيهات قاعدة البيانات — idempotent: كل تنبيه نشط يُنشأ مرة
    /// واحدة بمفتاحه، والمحلول يُقفل، ثم يُبلّغ بالجديد فقط. recurring
    /// telegram state per key (pull, not queue).
    /// </summary>
    public async Task<IReadOnlyList<FiscalAlert>> RefreshAlertsAsync(
        DateTime now, bool telegramWanted = false, CancellationToken ct = default)
    {
        // There is one gate per data source string, so separate service instances over the same
        // file wait on each other. Release sits in finally, so a throw or cancellation after the
        // wait never leaves the gate held.
        var gate = CentralDatabaseGate.For(_db.Database.GetDbConnection().DataSource);
        await gate.WaitAsync(ct);
        try
        {
            return await RefreshAlertsCoreAsync(now, telegramWanted, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IReadOnlyList<FiscalAlert>> RefreshAlertsCoreAsync(
        DateTime now, bool telegramWanted = false, CancellationToken ct = default)
    {
        var snapshot = await SnapshotAsync(now, ct);
        // A null snapshot yields no current alerts, so every open alert is resolved below.
        var current = snapshot is null
            ? []
            : FiscalAlertRules.Evaluate(snapshot, now);
        var keys = current.Select(x => x.Key).ToList();
        // Rows for current keys are loaded even when resolved, so a returning condition reopens
        // its old row and keeps its CreatedAtUtc. Every open row is loaded too, so vanished ones
        // can be closed.
        var existing = await _db.FiscalAlerts
            .Where(x => keys.Contains(x.Key) || x.ResolvedAtUtc == null)
            .ToListAsync(ct);
        var fresh = new List<FiscalAlert>();
        foreach (var alert in current)
        {
            // Example: with current keys {A, B} and open rows {B, C}, A gets a new row and is
            // returned, B stays open, and C is resolved at now.
            var open = existing.FirstOrDefault(x => x.Key == alert.Key);
            if (open == null)
            {
                open = new FiscalAlert
                {
                    Key = alert.Key, Level = alert.Level, Message = alert.Message,
                    CreatedAtUtc = now,
                    Telegram = alert.Level != "INFO" && telegramWanted ? "PENDING" : "NONE",
                };
                _db.FiscalAlerts.Add(open);
                fresh.Add(open);
            }
            else
            {
                // A reopened row keeps its stored Level and Message and is not added to fresh, so
                // the result holds only newly created rows.
                open.ResolvedAtUtc = null;
                // إشارة قائمة لم تُبلَّغ بعد ⇐ أرسلها مرة أخرى (لا بدّ من
                // الجزم بالإرسال، خصوصاً الشديدة).
                if (telegramWanted && alert.Level != "INFO" && open.Telegram == "NONE")
                {
                    open.Telegram = "PENDING";
                }
            }
        }
        foreach (var gone in existing.Where(x => x.ResolvedAtUtc == null && !keys.Contains(x.Key)))
        {
            gone.ResolvedAtUtc = now;
        }
        // One save commits the inserts, reopenings and resolutions together.
        using (_db.SettlementIfEnded()) await _db.SaveChangesAsync(ct);
        return fresh;
    }

    /// <summary>
    /// The severity order is applied in memory after the query: CRITICAL, then WARNING, then any
    /// other level, oldest first within each.
    /// </summary>
    public async Task<IReadOnlyList<FiscalAlert>> ActiveAlertsAsync(
        CancellationToken ct = default) =>
        (await _db.FiscalAlerts.AsNoTracking().Where(x => x.ResolvedAtUtc == null).ToListAsync(ct))
            .OrderBy(x => x.Level switch
            {
                "CRITICAL" => 0,
                "WARNING" => 1,
                _ => 2,
            }).ThenBy(x => x.CreatedAtUtc).ToList();

    /// <summary>
    /// Returns at most the 20 oldest PENDING rows, resolved ones included, so draining a longer
    /// queue takes several passes.
    /// </summary>
    public async Task<IReadOnlyList<FiscalAlert>> TelegramPendingAsync(CancellationToken ct = default) =>
        await _db.FiscalAlerts.AsNoTracking().Where(x => x.Telegram == "PENDING")
            .OrderBy(x => x.CreatedAtUtc).Take(20).ToListAsync(ct);

    public async Task MarkTelegramSentAsync(string key, CancellationToken ct = default)
    {
        var gate = CentralDatabaseGate.For(_db.Database.GetDbConnection().DataSource);
        await gate.WaitAsync(ct);
        try
        {
            await MarkTelegramSentCoreAsync(key, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task MarkTelegramSentCoreAsync(string key, CancellationToken ct = default)
    {
        // A key with no row is ignored; SingleOrDefault throws if more than one row shares the
        // key.
        var row = await _db.FiscalAlerts.SingleOrDefaultAsync(x => x.Key == key, ct);
        if (row == null) return;
        row.Telegram = "SENT";
        using (_db.SettlementIfEnded()) await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<FiscalDayReconciliation>> ReconcileAsync(
        int days, DateTime now, CancellationToken ct = default)
    {
        // A missing Fiscal.UnitId setting becomes "", which then matches only documents whose
        // EgsId is "".
        var unitId = (await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.UnitId")
            .Select(x => x.Value).SingleOrDefaultAsync(ct)) ?? "";
        // The read goes one day past the requested span. Rows with a null ReportByUtc are never
        // loaded.
        var from = now.AddDays(-days - 1);
        // اليوم بتوقيت الرياض (UTC+3) للتوزيع على الأيام.
        var saudiToday = DateOnly.FromDateTime(now.AddHours(3));
        var rows = await _db.FiscalDocuments.AsNoTracking()
            .Where(x => x.EgsId == unitId && x.ReportByUtc >= from)
            .Select(x => new { x.ReportByUtc, x.State })
            .ToListAsync(ct);
        // Buckets run newest first from the Saudi today. A days value of 0 gives an empty list,
        // and a negative value makes Enumerable.Range throw.
        return Enumerable.Range(0, days).Select(i => saudiToday.AddDays(-i)).Select(day =>
        {
            // Subtracting 21 hours equals adding 3 and going back one day: a ReportByUtc of 20:00
            // UTC becomes 23:00 on the previous date, which is the bucket it counts in.
            var dayRows = rows.Where(x => DateOnly.FromDateTime(x.ReportByUtc!.Value.AddHours(-21)) == day).ToList();
            return new FiscalDayReconciliation(
                day,
                dayRows.Count,
                dayRows.Count(x => Accepted.Contains(x.State)),
                dayRows.Count(x => x.State == FiscalSubmissionState.Rejected),
                dayRows.Count(x => !Accepted.Contains(x.State)
                                   && x.State != FiscalSubmissionState.Rejected));
        }).ToList();
    }

    /// <summary>المرفوضات مفصّلة مع سبب ZATCA (Errors محفوظة في الاستجابة).</summary>
    public async Task<(IReadOnlyList<FiscalProblem> Items, int Total)> RejectedAsync(
        int page, int size, CancellationToken ct = default)
    {
        var unitId = (await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.UnitId")
            .Select(x => x.Value).SingleOrDefaultAsync(ct)) ?? "";
        var query = _db.FiscalDocuments.AsNoTracking()
            .Where(x => x.EgsId == unitId && x.State == FiscalSubmissionState.Rejected);
        int total = await query.CountAsync(ct);
        // Page is zero-based and a negative page is clamped to 0, so page 2 with size 20 skips 40
        // rows. Total comes from a separate count over the same filter.
        var items = await query.OrderByDescending(x => x.InvoiceCounter)
            .Skip(Math.Max(0, page) * size).Take(size)
            .Select(x => new FiscalProblem(
                x.Id, x.DocumentNumber, x.InvoiceCounter, "REJECTED",
                x.AuthorityResponseJson ?? "",
                x.ReportByUtc.HasValue ? x.ReportByUtc.Value.AddHours(-24) : x.CreatedAtUtc))
            .ToListAsync(ct);
        return (items, total);
    }

    /// <summary>
    /// The queries and the gate key both come from this context's connection.
    /// </summary>
    private readonly PosDbContext _db;
    private readonly IFiscalUnitSource _units;
}
