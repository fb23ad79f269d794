/*
 * Reports each new cash-shift closing once, with a data-consistency audit queued for Telegram.
 * StartFromNowAsync sets a baseline by recording every shift already closed as handled.
 * RunIfDueAsync then asks the journal to stage the closings not yet reported. It audits the data
 * and builds the text with Message. It checks the settings again, queues the message and marks the
 * batch complete. Both entry points share the Running semaphore, the LastError text and the
 * journal stored under BackupManager.Root.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Persistence.Services;

using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.POS.Desktop;

internal static partial class ConsistencyTelegram
{
    /// <summary>
    /// Caps how many findings Message lists; anything beyond is summed up as "and more".
    /// </summary>
    internal const int MaxListed = 10;
    /// <summary>
    /// Single-slot gate for this process: StartFromNowAsync waits for it, while RunIfDueAsync gives
    /// up at once if it is taken.
    /// </summary>
    private static readonly SemaphoreSlim Running = new(1, 1);

    /// <summary>
    /// Holds the localized message of the last failed run; a successful run or a new baseline
    /// clears it.
    /// </summary>
    internal static string? LastError { get; private set; }
    /// <summary>
    /// Older timestamp marker, read only when the journal has not been initialized.
    /// </summary>
    /// <summary>
    /// On only with the consistency check chosen, a linked report user, a bot token and a numeric
    /// chat id; the audit runs as that user.
    /// </summary>
    internal static bool Enabled(DeliverySettings s) => s.ConsistencyTelegram && s.ReportUserId.HasValue
        && !string.IsNullOrWhiteSpace(s.BotToken) && long.TryParse(s.ChatId, out _);
    private static string MarkerFile => Path.Combine(BackupManager.Root, "consistency-telegram.txt");

    private static ClosingNotificationJournal Journal() => new(ClosingNotificationJournal.CompanyPath(BackupManager.Root));

    internal static async Task StartFromNowAsync(CancellationToken ct = default)
    {
        await Running.WaitAsync(ct);
        try
        {
            var journal = Journal();
            var closed = await ClosedAsync(ct);
            // Every shift closed right now counts as already reported, so only closings after this
            // call get a message.
            await journal.InitializeAsync(closed.Select(x => x.Id), ct);
            RetireLegacyMarker();
            LastError = null;
        }
        finally { Running.Release(); }
    }

    private static async Task<List<ClosingNotification>> ClosedAsync(CancellationToken ct)
    {
        await using var db = ReportDelivery.OpenDatabase();
        var rows = await db.CashShifts.AsNoTracking()
            .Where(x => x.Status == SELVOBEX.POS.Domain.Shifts.ShiftStatus.Closed && x.ClosedAtUtc != null)
            .Select(x => new { x.Id, x.Number, x.ClosedAtUtc })
            .ToListAsync(ct);
        // The query drops shifts with no closing time, so Value is always present here.
        return rows.Select(x => new ClosingNotification(x.Id, x.Number, x.ClosedAtUtc!.Value)).ToList();
    }

    private static void RetireLegacyMarker()
    {
        // Renames the marker with overwrite, so it is consulted at most once; an earlier
        // ".migrated" file is replaced.
        if (File.Exists(MarkerFile)) File.Move(MarkerFile, MarkerFile + ".migrated", true);
    }

    internal static async Task RunIfDueAsync(CancellationToken ct)
    {
        // Remote clients never dispatch, and neither does this process when the background service
        // owns this job.
        if (CentralClientRuntime.IsRemote) return;
        if (ServiceBackgroundControl.Handles(x => x.Telegram && x.ConsistencyTelegram)) return;
        var settings = DeliveryConfiguration.Load();
        if (!Enabled(settings)) return;
        // A zero timeout makes an overlapping call in this process return at once instead of
        // queueing behind the running one.
        if (!await Running.WaitAsync(0, ct)) return;
        try
        {
            Directory.CreateDirectory(Path.Combine(AppPaths.Root, "central-security"));
            using var shared = CrossProcessLock.TryAcquire(Path.Combine(AppPaths.Root, "central-security", "consistency-dispatch.lock"));
            // A null lock means another process is dispatching. Ownership is checked again because
            // the service may have taken over before the lock was acquired.
            if (shared is null || ServiceBackgroundControl.Handles(x => x.Telegram && x.ConsistencyTelegram)) return;
            var closed = await ClosedAsync(ct);
            var journal = Journal();
            if (!await journal.InitializedAsync(ct))
            {
                // Migration from the marker needs a round-trip timestamp. If the marker is missing
                // or unparseable, the run throws until the user sets a new baseline.
                if (!File.Exists(MarkerFile)
                    || !DateTime.TryParse(File.ReadAllText(MarkerFile), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var since))
                    throw new InvalidOperationException(UiLanguage.T(
                        "سجل إشعارات الإقفال مفقود أو غير صالح؛ راجع الإقفالات السابقة ثم أعد تفعيل الفحص من إعدادات تيليجرام لبدء متابعة جديدة.",
                        "Closing notification state is missing or invalid; review earlier closings and re-enable the check in Telegram settings to establish a new baseline."));
                // Closings at or before the marker time count as done; for a 10:00 marker, a shift
                // closed at 10:00 is skipped and one closed at 10:01 is reported.
                await journal.InitializeAsync(closed.Where(x => x.ClosedUtc <= since).Select(x => x.Id), ct);
                RetireLegacyMarker();
            }
            // A null batch ends the run with nothing queued.
            var batch = await journal.GetOrStageAsync(closed, ct);
            if (batch is null) return;

            bool auditAuthorized = true;
            string message;
            try
            {
                var auditContext = AppPaths.Database(AppPaths.Root);
                // The audit runs as the linked report user. Its result and the batch's shift
                // numbers make up the message.
                message = Message(await ConsistencyAuditService.RunAsync(auditContext, settings.ReportUserId!.Value, ct),
                                  batch.Closings.Select(x => x.Number).ToList());
            }
            catch (UnauthorizedAccessException)
            {
                // Deliver a notice to change the linked account instead of the report.
                // The batch still completes: the closings were consumed and the notice is queued.
                auditAuthorized = false;
                message = UiLanguage.T(
                    "تعذر فحص سلامة البيانات بعد الإقفال: الحساب المرتبط بتيليجرام لا يملك صلاحية إدارة الحسابات أو الإعدادات. أعد حفظ إعدادات تيليجرام بحساب مخول.",
                    "The data check after closing could not run: the SELVOBEX account linked to Telegram lacks accounts or settings management permission. Save the Telegram settings again with an authorized account.");
            }

            // Verify the configuration once more, immediately before publishing,
            // so a retired or re-pointed configuration never delivers.
            var current = DeliveryConfiguration.Load();
            // Returning here skips CompleteAsync, so the staged batch stays uncompleted.
            if (ServiceBackgroundControl.Handles(x => x.Telegram && x.ConsistencyTelegram) || !Enabled(current)
                || current.ReportUserId != settings.ReportUserId || current.ChatId != settings.ChatId || current.BotToken != settings.BotToken)
                return;

            // The journal is marked complete only after queueing returns, so a failed queue call
            // leaves the batch unfinished.
            await ReportDelivery.QueueTelegramAsync("SELVOBEX — فحص سلامة البيانات", message, batch.Id,
                                                    settings.ReportUserId, ReportDelivery.Destination(settings), auditAuthorized);
            await journal.CompleteAsync(batch.Id, ct);
            LastError = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The error is recorded and then rethrown to the caller; cancellations skip this
            // handler, so LastError keeps its earlier value.
            LastError = UiLanguage.Pick(ex.Message);
            throw;
        }
        finally { Running.Release(); }
    }

    /// <summary>
    /// Builds the header from the shift numbers joined with an Arabic comma. A clean report ends
    /// after one line; otherwise the counts follow, then up to MaxListed findings. With 12
    /// findings, 10 are listed plus "and more", which also appears when the report is truncated.
    /// </summary>
    internal static string Message(ConsistencyReport report, IReadOnlyList<string> shifts)
    {
        var sb = new StringBuilder();
        sb.AppendLine(UiLanguage.T("🔎 فحص سلامة بيانات SELVOBEX بعد إقفال المناوبة ", "🔎 SELVOBEX data check after closing shift ") + string.Join("، ", shifts));
        if (report.Clean)
        {
            sb.AppendLine(UiLanguage.T($"✅ البيانات سليمة: كل القواعد ({report.Checks.Count}) متحققة.", $"✅ Data is consistent: all {report.Checks.Count} rules hold."));
            return sb.ToString();
        }
        sb.AppendLine(UiLanguage.T($"⚠️ يوجد {report.Errors} مخالفة و{report.Warnings} تنبيه:", $"⚠️ Problems: {report.Errors}, warnings: {report.Warnings}:"));
        foreach (var f in report.Findings.Take(MaxListed))
            sb.AppendLine($"• {UiLanguage.Pick(f.Kind)} {f.Subject}: {UiLanguage.Pick(f.Detail)}");
        if (report.Findings.Count > MaxListed || report.Truncated) sb.AppendLine(UiLanguage.T("…والمزيد.", "…and more."));
        sb.AppendLine(UiLanguage.T("للتفاصيل: البرنامج ← الحسابات ← فحص سلامة البيانات. لا تعدّل البيانات مباشرة؛ عالج الفرق بمستنده.",
                                   "Details: app → Accounts → Data consistency check. Never edit data directly; settle the difference with its document."));
        return sb.ToString();
    }
}
