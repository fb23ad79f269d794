/*
 * Builds and queues a periodic e-invoicing health summary for the configured fiscal unit, at most
 * once per time slot. RunIfDueAsync holds an in-process semaphore and a cross-process file lock,
 * then checks the settings, the report user's permission and the unit. It skips slots already
 * recorded in a JSON stamp file, gathers counts from the database and the fiscal monitor snapshot,
 * and formats them with Message. The message is queued for delivery before the stamp is rewritten,
 * so a failed queue attempt leaves the slot open for the next run.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Infrastructure.Delivery;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

internal static class FiscalSummaryTelegram
{
    /// <summary>
    /// Zero is listed but Enabled also requires a positive value, so 0 acts as "off" while other
    /// values outside this list are rejected.
    /// </summary>
    internal static readonly int[] Intervals = { 0, 30, 60, 180, 1440 };
    /// <summary>
    /// Runs that overlap in this process return at once instead of waiting, because the wait uses a
    /// zero timeout.
    /// </summary>
    private static readonly SemaphoreSlim Running = new(1, 1);
    private sealed record Stamp(string Identity, long Slot);
    internal static bool Enabled(DeliverySettings s) => Intervals.Contains(s.FiscalSummaryMinutes) && s.FiscalSummaryMinutes > 0 && s.ReportUserId.HasValue && !string.IsNullOrWhiteSpace(s.BotToken) && long.TryParse(s.ChatId, out _);
    /// <summary>
    /// Counts whole intervals since DateTime.MinValue. With 30 minutes, 10:00 through 10:29:59
    /// share one slot. With 1440, each UTC day is one slot.
    /// </summary>
    internal static long Slot(DateTime now, int minutes) => now.Ticks / TimeSpan.FromMinutes(minutes).Ticks;
    /// <summary>
    /// Uses the first 24 hex characters (12 bytes) of a SHA-256 over destination, user, unit and
    /// interval. Changing any of these yields a new identity, so the old stamp stops suppressing
    /// sends.
    /// </summary>
    internal static string Identity(DeliverySettings s, string unit) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ReportDelivery.Destination(s) + "|" + s.ReportUserId + "|" + unit + "|" + s.FiscalSummaryMinutes))).Substring(0, 24);
    internal static async Task RunIfDueAsync(CancellationToken ct, DateTime? testNow = null)
    {
        if (testNow.HasValue && !App.IsVisualCheck) throw new InvalidOperationException("Synthetic clock is restricted to visual checks");
        // This return happens before the try block, so Release runs only after a successful
        // acquire.
        if (CentralClientRuntime.IsRemote || !await Running.WaitAsync(0, ct)) return;
        try
        {
        string root = BackupManager.Root;
        DeliverySettings settings = DeliveryConfiguration.Load();
        if (!Enabled(settings)) return;
        string prefs = Path.Combine(root, "prefs"); Directory.CreateDirectory(prefs);
        // One machine-wide writer owns this summary stamp. Without this OS lock,
        // two worker processes can both claim the same slot.
        using var leader = Persistence.Services.CrossProcessLock.TryAcquire(Path.Combine(prefs, "fiscal-summary.lock")); if (leader is null) return;
        DateTime utc = testNow ?? DateTime.UtcNow; long slot = Slot(utc, settings.FiscalSummaryMinutes);
        // The job opens its own SQLite context with pooling disabled and disposes it when the
        // method ends.
        await using PosDbContext db = new(new DbContextOptionsBuilder<PosDbContext>().UseSqlite("Data Source=" + AppPaths.Database(root) + ";Pooling=False").Options);
        var permissions = await TelegramAccess.PermissionsAsync(db, settings.ReportUserId, ct); if (!permissions.Contains("reports.view")) return;
        string unit = await db.AppSettings.AsNoTracking().Where(x => x.Key == "Fiscal.UnitId").Select(x => x.Value).SingleOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(unit)) return;
        string identity = Identity(settings, unit);
        string stampFile = Path.Combine(prefs, "fiscal-summary.json");
        // An unparsable stamp counts as absent, which lets the current slot be sent again.
        Stamp? old = null; try { old = File.Exists(stampFile) ? JsonSerializer.Deserialize<Stamp>(await File.ReadAllTextAsync(stampFile, ct)) : null; } catch (JsonException) { }
        // Skips when this identity already recorded this slot or a later one. A stamp from a
        // different identity never blocks a send.
        if (old is not null && old.Identity == identity && old.Slot >= slot) return;
        FiscalMonitorService monitor = new(db, AppServices.Get<IFiscalUnitSource>()); FiscalMonitorSnapshot? snapshot = await monitor.SnapshotAsync(utc, ct); if (snapshot is null) return;
        var documents = db.FiscalDocuments.AsNoTracking().Where(x => x.EgsId == unit);
        // A rejection counts as unresolved only while no correction row references its Id.
        int unresolved = await documents.CountAsync(x => x.State == FiscalSubmissionState.Rejected && !db.FiscalCorrections.Any(c => c.RejectedDocumentId == x.Id), ct);
        // Today is the UTC+3 calendar date. From is that date's midnight expressed in UTC. At
        // 22:30 UTC the local time is 01:30 on the next day, so from is 21:00 UTC on the current
        // UTC date.
        DateTime today = utc.AddHours(3).Date; DateTime from = DateTime.SpecifyKind(today.AddHours(-3), DateTimeKind.Utc);
        var kinds = await documents.Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < from.AddDays(1)).GroupBy(x => x.DocumentKind).Select(g => new { Kind = g.Key, Count = g.Count() }).ToListAsync(ct);
        string text = Message(snapshot, utc, identity, unresolved, kinds.ToDictionary(x => x.Kind, x => x.Count));
        // If the backup root or the freshly loaded settings differ from those read at the start,
        // nothing is queued or stamped.
        if (root != BackupManager.Root || DeliveryConfiguration.Load() != settings) return;
        // The key joins identity and slot. The time argument is two intervals after utc.
        await ReportDelivery.QueueFiscalSummaryAsync(root, "fiscal-summary-" + identity + "-" + slot, text, settings, utc.AddMinutes(settings.FiscalSummaryMinutes * 2), identity);
        // The stamp is written only after queueing returns, so an exception here leaves the slot
        // unstamped and it is retried.
        ServiceBackgroundFiles.Atomic(stampFile, JsonSerializer.SerializeToUtf8Bytes(new Stamp(identity, slot)));
        }
        finally { Running.Release(); }
    }
    internal static string Message(FiscalMonitorSnapshot s, DateTime now, string reference, int unresolved, IReadOnlyDictionary<string, int> today)
    {
        var q = s.Queue;
        StringBuilder b = new();
        b.AppendLine(UiLanguage.T("📤 متابعة الفوترة والإرسال — SELVOBEX", "📤 SELVOBEX e-invoicing health"));
        b.AppendLine($"{now.AddHours(3):yyyy-MM-dd HH:mm} (UTC+3) • {reference}");
        b.AppendLine(UiLanguage.T("البيئة: ", "Environment: ") + (s.Environment == "production" ? "Production" : s.Environment == "simulation" ? "Simulation" : "Other"));
        b.AppendLine(UiLanguage.T($"التراكمي: صادر {q.Issued} • مقبول {q.Accepted}", $"Cumulative: issued {q.Issued} • accepted {q.Accepted}"));
        b.AppendLine(UiLanguage.T($"بانتظار الإرسال {q.Waiting} • جارٍ {q.Sending} • مجهول {q.Unknown}", $"Waiting {q.Waiting} • sending {q.Sending} • unknown {q.Unknown}"));
        b.AppendLine(UiLanguage.T($"رفض يحتاج معالجة {unresolved} • كل الرفض التاريخي {q.Rejected}", $"Unresolved rejections {unresolved} • all historical rejections {q.Rejected}"));
        b.AppendLine(UiLanguage.T($"الصادر اليوم: بيع {today.GetValueOrDefault("Invoice")} • دائن {today.GetValueOrDefault("CreditNote")} • مدين {today.GetValueOrDefault("DebitNote")}", $"Issued today: invoices {today.GetValueOrDefault("Invoice")} • credit {today.GetValueOrDefault("CreditNote")} • debit {today.GetValueOrDefault("DebitNote")}"));
        // A negative age, such as from an issue time later than now, is clamped to 0.0 hours.
        if (s.OldestPending is { } oldest) b.AppendLine(UiLanguage.T($"أقدم معلق ICV {oldest.Icv}: {Math.Max(0, (now-oldest.IssuedAtUtc).TotalHours):0.0} ساعة ({(oldest.Standard?"اعتماد":"إبلاغ؛ المهلة 24 ساعة")})", $"Oldest pending ICV {oldest.Icv}: {Math.Max(0, (now-oldest.IssuedAtUtc).TotalHours):0.0} h ({(oldest.Standard?"clearance":"reporting; deadline 24 h")})"));
        b.AppendLine(UiLanguage.T("آخر قبول: ", "Last accepted: ") + (s.LastSuccessAtUtc?.AddHours(3).ToString("yyyy-MM-dd HH:mm") ?? "—"));
        if (s.LastFailureHttp>0) b.AppendLine($"HTTP {s.LastFailureHttp} • " + UiLanguage.T($"تعثر متتالٍ {s.FailuresSinceSuccess}", $"Consecutive failures {s.FailuresSinceSuccess}"));
        // Lists at most eight problems. For each one, up to three distinct "code" values of 1–60
        // characters are pulled from its issue JSON. Any state other than UNKNOWN is shown as
        // REJECTED.
        foreach (var p in s.Problems.Take(8)) { var codes = System.Text.RegularExpressions.Regex.Matches(p.IssuesJson,"\"code\"\\s*:\\s*\"([A-Za-z0-9_.-]{1,60})\"").Select(x=>x.Groups[1].Value).Distinct().Take(3); b.AppendLine($"ICV {p.Icv} • {(p.State=="UNKNOWN"?"UNKNOWN":"REJECTED")} • {string.Join(", ",codes)}"); }
        if (s.RetiredUnreported>0) b.AppendLine(UiLanguage.T($"⚠ مستندات غير مبلغ عنها من وحدة سابقة: {s.RetiredUnreported}", $"⚠ Unreported documents from a retired unit: {s.RetiredUnreported}"));
        b.AppendLine(UiLanguage.T("التفاصيل والتحذيرات: متابعة الفوترة ← تصدير تقرير للدعم. لا تُعد إصدار الفواتير المجهولة.", "Details and warnings: Fiscal follow-up → Export support report. Do not reissue unknown documents."));
        return b.ToString();
    }
}
