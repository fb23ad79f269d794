/*
 * Decides whether a background job is left to the Windows service, writes or disables the
 * service's background settings, and turns the service's status record into one line of text.
 * ConfigureAsync checks the signed-in user's settings.manage permission and that the cashier
 * service is configured. It then works out from saved preferences whether backup and Telegram are
 * usable, checks the report account's permissions and active state, seeds delivery journals, makes
 * sure two 32-character revision markers exist and saves one settings record. Handles and Describe
 * only read files under AppPaths.Root, so they show what ConfigureAsync last saved and what the
 * service last reported.
 */
namespace SELVOBEX.POS.Desktop;

using System.Text;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Infrastructure.Delivery;
using SELVOBEX.POS.Persistence.Services;
using Microsoft.EntityFrameworkCore;

internal static class ServiceBackgroundControl
{
    /// <summary>
    /// Returns true only when the settings read back enabled, match the source under AppPaths.Root
    /// and pass the caller's predicate.
    /// </summary>
    internal static bool Handles(Func<ServiceBackgroundSettings, bool> feature)
    {
        try
        {
            var settings = ServiceBackgroundFiles.Read(AppPaths.Root);
            return settings is not null && settings.Enabled &&
                ServiceBackgroundFiles.SourceMatches(AppPaths.Root, settings) && feature(settings);
        }
        catch
        {
            // If reading or matching throws, the mere presence of the configuration file counts as
            // handled, so an unreadable file still answers true.
            return File.Exists(ServiceBackgroundFiles.ConfigurationPath(AppPaths.Root));
        }
    }

    internal static async Task ConfigureAsync(bool enabled)
    {
        if (App.IsVisualCheck)
            throw new InvalidOperationException("Service job provisioning is disabled in visual checks");
        var userId = AppServices.Get<ICurrentUser>().UserId ??
            throw new UnauthorizedAccessException();
        if (!(await AppServices.Get<IUserStore>()
            .GetPermissionCodesAsync(userId)).Contains("settings.manage"))
            throw new UnauthorizedAccessException();
        var existing = ServiceBackgroundFiles.Read(AppPaths.Root);
        // Disabling only flips Enabled on an existing record and keeps its other values; with no
        // record it does nothing, though the permission check above still applies.
        if (!enabled)
        {
            if (existing is not null)
                ServiceBackgroundFiles.Save(AppPaths.Root, existing with { Enabled = false });
            return;
        }
        if (CashierServiceControl.Read() is null)
            throw new InvalidOperationException(UiLanguage.T(
                "جهز خدمة الكاشيرات أولًا.", "Configure the cashier Windows service first."));
        var delivery = DeliveryConfiguration.Load();
        var preferences = BackupManager.Load();
        // Backup counts only with a positive interval and a non-blank folder. Telegram counts only
        // with at least one report kind chosen, a bot token and a chat id that parses as a long,
        // so "123" passes and "abc" fails.
        bool backup = preferences.IntervalHours > 0 && !string.IsNullOrWhiteSpace(preferences.Folder);
        bool telegram = (delivery.ShiftTelegram || delivery.ConsistencyTelegram ||
            delivery.FiscalAlertsTelegram) &&
            !string.IsNullOrWhiteSpace(delivery.BotToken) &&
            long.TryParse(delivery.ChatId, out _);
        if (!backup && !telegram)
            throw new InvalidOperationException(UiLanguage.T(
                "اضبط فترة النسخ ومجلده، أو تقارير تيليجرام أولًا.",
                "Configure a backup interval and folder, or Telegram reports first."));
        // With no report account the permission set is empty, and the next check rejects Telegram
        // anyway.
        var reportPermissions = delivery.ReportUserId is { } reportUser
            ? await AppServices.Get<IUserStore>().GetPermissionCodesAsync(reportUser)
            : new HashSet<string>();
        if (telegram && delivery.ReportUserId is null)
            throw new UnauthorizedAccessException("Save Telegram with an authorized account first");
        // Shift reports need both reports.view and shifts.closingBalances, consistency reports
        // need either accounts.manage or settings.manage, and fiscal alerts need settings.manage.
        if (telegram && delivery.ShiftTelegram && (!reportPermissions.Contains("reports.view") ||
            !reportPermissions.Contains("shifts.closingBalances")))
            throw new UnauthorizedAccessException(UiLanguage.T(
                "حساب تقارير الخدمة يحتاج عرض التقارير ومبالغ الإقفال.",
                "The service report account needs report and closing balance permissions."));
        if (telegram && delivery.ConsistencyTelegram &&
            !reportPermissions.Contains("accounts.manage") &&
            !reportPermissions.Contains("settings.manage"))
            throw new UnauthorizedAccessException("Consistency report permission required");
        if (telegram && delivery.FiscalAlertsTelegram &&
            !reportPermissions.Contains("settings.manage"))
            throw new UnauthorizedAccessException("Fiscal alert permission required");
        await using var db = ReportDelivery.OpenDatabase();
        // The report account must also exist and be active in the database opened through
        // ReportDelivery.
        if (telegram && !await db.Users.AsNoTracking()
            .AnyAsync(x => x.Id == delivery.ReportUserId && x.IsActive))
            throw new UnauthorizedAccessException(UiLanguage.T(
                "حساب التقارير غير فعال.", "The report account is inactive."));
        // Ids of all closed shifts are read for seeding the shift journal below.
        var closed = await db.CashShifts.AsNoTracking()
            .Where(x => x.Status == Domain.Shifts.ShiftStatus.Closed)
            .Select(x => x.Id).ToListAsync();
        if (telegram && delivery.ConsistencyTelegram)
        {
            // An uninitialized consistency journal leads to a RunIfDueAsync call here instead of
            // direct seeding.
            var ledger = new ClosingNotificationJournal(ClosingNotificationJournal.CompanyPath(AppPaths.Root));
            if (!await ledger.InitializedAsync())
                await ConsistencyTelegram.RunIfDueAsync(CancellationToken.None);
        }
        if (telegram && delivery.ShiftTelegram)
        {
            var closingJournal = new ClosingNotificationJournal(
                Path.Combine(AppPaths.Root, "data", "service-closing-delivery.db"));
            // A new shift journal is filled with the ids of every shift closed at this moment; an
            // initialized one is left alone, so later saves never reseed it.
            if (!await closingJournal.InitializedAsync())
                await closingJournal.InitializeAsync(closed);
        }
        var revisionPath = ServiceBackgroundFiles.RevisionPath(AppPaths.Root);
        // A missing revision file, or one whose trimmed text is not 32 characters, gets a new Guid
        // in "N" format, which is exactly 32 hex digits; a valid one is kept, so repeated saves
        // reuse it.
        if (!File.Exists(revisionPath) ||
            File.ReadAllText(revisionPath).Trim().Length != 32)
            ServiceBackgroundFiles.Atomic(revisionPath,
                Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")));
        var revision = File.ReadAllText(revisionPath).Trim();
        // The backup revision follows the same rule on its own file.
        var backupRevisionPath = ServiceBackgroundFiles.BackupRevisionPath(AppPaths.Root);
        if (!File.Exists(backupRevisionPath) ||
            File.ReadAllText(backupRevisionPath).Trim().Length != 32)
            ServiceBackgroundFiles.Atomic(backupRevisionPath,
                Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")));
        var backupRevision = File.ReadAllText(backupRevisionPath).Trim();
        // Bot token and chat id are stored only when Telegram is usable and are empty strings
        // otherwise; the report account and flags are copied either way.
        var settings = new ServiceBackgroundSettings(CompanyRuntime.Active.Id, true, backup,
            preferences.Folder, preferences.IntervalHours, preferences.Keep,
            telegram, telegram ? delivery.BotToken : "", telegram ? delivery.ChatId : "",
            delivery.ReportUserId, delivery.ShiftTelegram, delivery.ConsistencyTelegram,
            delivery.FiscalAlertsTelegram, UiLanguage.English, revision, backupRevision);
        ServiceBackgroundFiles.Save(AppPaths.Root, settings);
    }

    internal static string Describe()
    {
        if (!File.Exists(ServiceBackgroundFiles.ConfigurationPath(AppPaths.Root)))
            return UiLanguage.T("مهام الخدمة غير مهيأة.", "Service jobs are not configured.");
        var status = ServiceBackgroundFiles.Status(AppPaths.Root);
        if (status is null) return UiLanguage.T(
            "مهام النسخ والتقارير بالخدمة غير مهيأة.", "Service backup and report jobs are not configured.");
        // A status written at 10:00 UTC and read at 10:04 is older than three minutes, so it reads
        // as not responding whatever its state.
        if (DateTime.UtcNow - status.At > TimeSpan.FromMinutes(3))
            return UiLanguage.T("مهام الخدمة لا ترد؛ تحقق من خدمة Windows.",
                "Service jobs are not responding; check the Windows service.");
        // Only "running" and "disabled" get their own wording; any other state reads as needing
        // attention.
        var state = status.State == "running"
            ? UiLanguage.T("مهام الخدمة تعمل.", "Service jobs are running.")
            : status.State == "disabled"
                ? UiLanguage.T("مهام الخدمة متوقفة.", "Service jobs are disabled.")
                : UiLanguage.T("مهام الخدمة تحتاج مراجعة.", "Service jobs need attention.");
        // The last backup time goes through RiyadhTime.InRiyadh and is shown to the minute, and
        // any status error follows after a space.
        var last = status.LastBackupUtc is { } value
            ? UiLanguage.T(" آخر نسخة: ", " Last backup: ") +
                RiyadhTime.InRiyadh(value).ToString("yyyy-MM-dd HH:mm") : "";
        return state + last + (status.Error is null ? "" : " " + status.Error);
    }
}
