/*
 * Runs one pass of the server's background work each time TickAsync is called. The pass takes a
 * cross-process lock and reads the settings. It then runs three stages: backup, report preparation
 * and outbox delivery. Each stage catches its own failures and adds them to an attention list, so
 * one broken stage never stops the others, and the list becomes the published status. The
 * preparation methods build report text and pass it to QueueTextAsync, which checks the live
 * settings again and queues chunked jobs. DeliverAsync later checks settings, license and the
 * author's rights once more for each job before sending it or scheduling a retry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Infrastructure.Delivery;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Persistence.Stores;

namespace SELVOBEX.WebManager;

/// <summary>
/// readSettings is called again before every queue and send rather than read once, so a change made
/// during a tick takes effect at once. When units is null, fiscal alerts are never prepared.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CompanyBackgroundRunner(string root, ILicenseService license, Func<ServiceBackgroundSettings?> readSettings, Func<ServiceDeliveryJob, ServiceBackgroundSettings,
    CancellationToken, Task> send, Func<ServiceBackgroundSettings, CancellationToken, Task<string>> backup, IFiscalUnitSource? units = null)
{
    string Database =>
        Path.Combine(root, "data", "smcopos.db");
    string Security =>
        Path.Combine(root, "central-security");

    /// <summary>
    /// Every later update uses a with-expression, so LastBackupUtc and LastDeliveryUtc from earlier
    /// ticks carry over while At, State and Error are replaced.
    /// </summary>
    public ServiceBackgroundStatus Status { get; private set; } = new(
        DateTime.MinValue, "not-configured");

    /// <summary>
    /// Each call builds a new context that the caller disposes. ReadWrite mode opens only an
    /// existing database file and never creates one. With pooling off, no connection is left
    /// holding the file after disposal.
    /// </summary>
    PosDbContext Open() => new(new DbContextOptionsBuilder<PosDbContext>()
        .UseSqlite(new SqliteConnectionStringBuilder
        {
            DataSource = Database,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ToString()).Options, license);

    // Scheduling work needs verified entitlement, not explicit print
    // authorization; revoked/expired devices must be unable to generate or
    // queue new background reports, backups, or alerts.
    bool Paid()
    {
        // Uses the device status when the service is a CompanyLicenseService and the general
        // status otherwise. Grace mode counts as entitled here, just like Active.
        var status = (license as CompanyLicenseService)?.DeviceStatus
            ?? license.GetStatus();
        return status.Status is LicenseStatus.Active or LicenseStatus.GraceMode;
    }

    async Task<HashSet<string>> RightsAsync(Guid? actor, CancellationToken ct)
    {
        // A missing actor, or a user who is absent or inactive, gives an empty set, so every Can
        // check below fails for that actor.
        if (actor is not Guid id) return [];
        await using var db = Open();
        if (!await db.Users.AsNoTracking().AnyAsync(
            x => x.Id == id && x.IsActive, ct)) return [];
        var rights = await new UserStore(db).GetPermissionCodesAsync(id, ct);
        return rights.ToHashSet();
    }

    public async Task TickAsync(DateTime now, CancellationToken ct)
    {
        Directory.CreateDirectory(Security);
        // If another process holds the lock, the tick returns at once and neither Status nor the
        // status file changes.
        using var singleton = CrossProcessLock.TryAcquire(Path.Combine(Security, "background-jobs.lock"));
        if (singleton == null) return;
        ServiceBackgroundSettings? settings;
        try
        {
            settings = readSettings();
            settings?.Validate();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type goes into the status, and the pass stops before any backup,
            // queueing or delivery.
            Status = Status with { At = now, State = "error",
                Error = "Background configuration cannot be read (" +
                    exception.GetType().Name + ")" };
            Publish();
            return;
        }
        if (settings is null || !settings.Enabled)
        {
            Status = Status with { At = now, State = "disabled", Error = null };
            Publish();
            return;
        }

        var attention = new List<string>();

        // 1) Due backup: verified integrity + verified copy before success and
        // before any management notification.
        if (settings.Backups
            && !ServiceBackgroundFiles.BackupSourceMatches(root, settings))
            attention.Add("Backup settings changed; provision service jobs again");
        if (settings.Backups && ServiceBackgroundFiles.BackupSourceMatches(root, settings))
        {
            try
            {
                var marker = Path.Combine(Security, "service-last-backup.txt");
                DateTime? previous = File.Exists(marker)
                    && DateTime.TryParse(File.ReadAllText(marker),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed : null;
                // Example with IntervalHours 24: a marker of 10:00 and a now of 09:00 the next day
                // gives 23h, so the backup is skipped. At 10:00 the gap is 24h, which is not under
                // 24, so a backup runs. A marker of 12:00 with a now of 11:50 fails the
                // five-minute tolerance, so a backup runs and the marker is overwritten.
                if (previous is not null && previous.Value <= now.AddMinutes(5)
                    && now - previous.Value < TimeSpan.FromHours(settings.IntervalHours))
                    // A restart or late tick may find time shifted backward;
                    // keep the durable marker for future elapsed-time checks.
                    // Never publish this marker as if a new backup succeeded.
                    Status = Status with { LastBackupUtc = previous };
                else
                {
                    // The marker is written only after the returned file is found. A failed or
                    // unverified backup keeps the old marker, so the next tick tries again.
                    var target = await backup(settings, ct);
                    if (!File.Exists(target)) throw new InvalidDataException("Backup was not verified");
                    // Uses the round-trip "O" format, which is what the parse above reads with
                    // RoundtripKind.
                    ServiceBackgroundFiles.Atomic(marker,
                        Encoding.UTF8.GetBytes(now.ToString("O",
                            CultureInfo.InvariantCulture)));
                    Status = Status with { LastBackupUtc = now };
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                // Any disk/schema fault must still surface in Web Manager,
                // while report generation and outbox delivery continue safely.
                attention.Add("Backup needs attention (" +
                    exception.GetType().Name + ")");
            }
        }

        // 2) Preparation writes protected jobs, never sends them directly.
        if (settings.Telegram
            && !ServiceBackgroundFiles.SourceMatches(root, settings))
            attention.Add("Telegram settings changed; provision service jobs again");
        // License entitlement gates only preparation here. Delivery checks Paid on its own, for
        // each job.
        if (settings.Telegram && Paid()
            && ServiceBackgroundFiles.SourceMatches(root, settings))
        {
            try
            {
                // Rights are resolved once for the configured report user. The three queue steps
                // run in order inside one try, so an authorization or baseline failure in an
                // earlier step skips the later steps for this tick.
                var rights = await RightsAsync(settings.ReportUserId, ct);
                if (settings.ShiftTelegram)
                    await QueueClosingsAsync(settings, rights, ct);
                if (settings.ConsistencyTelegram)
                    await QueueAuditAsync(settings, rights, ct);
                // Alerts deliberately operate even when a closing/audit
                // baseline has not been provisioned and independently retain
                // exactly-once state instead of borrowing other report queues.
                if (settings.FiscalAlertsTelegram && units is not null)
                    await QueueFiscalAsync(settings, rights, now, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception exception) { attention.Add("Report preparation needs attention (" +
                exception.GetType().Name + ")"); }
        }

        // 3) Deliver due jobs, independently from backup/report preparation. A
        // missing baseline must not stall readable-but-unread alerts or new
        // backups. Retries are durable and visible; close does not delete them.
        try
        {
            // Delivery runs even when preparation was skipped for missing entitlement or
            // mismatched sources, so jobs that are already queued still move forward.
            await DeliverAsync(settings, now, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception) { attention.Add("Report delivery needs attention (" +
            exception.GetType().Name + ")"); }

        // Any attention entry turns the state to "attention", and the entries are joined into one
        // error text.
        Status = Status with { At = now,
            State = attention.Count == 0 ? "running" : "attention",
            Error = attention.Count == 0 ? null : string.Join("; ", attention) };
        Publish();
    }

    void Publish() => ServiceBackgroundFiles.WriteStatus(root, Status);

    /// <summary>
    /// The closing time is projected as nullable and unwrapped in memory. The filter guarantees it
    /// is non-null, so the null-forgiving operator holds.
    /// </summary>
    async Task<List<ClosingNotification>> ClosedAsync(CancellationToken ct)
    {
        await using var db = Open();
        return (await db.CashShifts.AsNoTracking()
            .Where(x => x.Status == ShiftStatus.Closed && x.ClosedAtUtc != null)
            .Select(x => new { x.Id, x.Number, x.ClosedAtUtc }).ToListAsync(ct))
            .Select(x => new ClosingNotification(x.Id, x.Number, x.ClosedAtUtc!.Value))
            .ToList();
    }

    /// <summary>
    /// Either right is enough for consistency reports, while closing reports below need both of
    /// their rights.
    /// </summary>
    static bool CanAudit(HashSet<string> rights) =>
        rights.Contains("accounts.manage")
        || rights.Contains("settings.manage");

    static bool CanClosing(HashSet<string> rights) =>
        rights.Contains("reports.view")
        && rights.Contains("shifts.closingBalances");

    async Task QueueClosingsAsync(ServiceBackgroundSettings settings, HashSet<string> rights,
        CancellationToken ct)
    {
        if (!CanClosing(rights))
            throw new UnauthorizedAccessException(
                "Closing reports permission required");
        var journalPath = Path.Combine(root, "data", "service-closing-delivery.db");
        var journal = new ClosingNotificationJournal(journalPath);
        if (!journal.Exists)
            throw new InvalidDataException(
                "Provision the closing report baseline from the desktop first");
        // The journal is given every closed shift and returns a batch to send, or null when
        // nothing is pending.
        var batch = await journal.GetOrStageAsync(await ClosedAsync(ct), ct);
        if (batch is null) return;
        await using var db = Open();
        foreach (var closing in batch.Closings)
        {
            // ReportUserId is non-null here because RightsAsync returns an empty set for a null
            // user, and CanClosing would then have thrown.
            var rows = await new ShiftClosingReportService(db).ReadAsync(closing.Id,
                false, settings.ReportUserId!.Value, ct);
            var report = SELVOBEX.POS.Application.Shifts.ShiftClosingText.Text(
                SELVOBEX.POS.Application.Shifts.ShiftClosingText.Rows(rows, false, false,
                    settings.English, true));
            // The job id comes from the shift id in "N" form (32 hex digits), so each shift always
            // maps to the same id.
            await QueueTextAsync(settings, report, "closing-" + closing.Id.ToString("N"), "closing", ct);
        }
        // The batch is marked complete only after every closing in it has been queued. An
        // exception partway through leaves it incomplete.
        await journal.CompleteAsync(batch.Id, ct);
    }

    async Task QueueAuditAsync(ServiceBackgroundSettings settings, HashSet<string> rights,
        CancellationToken ct)
    {
        if (!CanAudit(rights))
            throw new UnauthorizedAccessException("Consistency permission required");
        using var dispatch = CrossProcessLock.TryAcquire(
            Path.Combine(Security, "consistency-dispatch.lock"));
        // A held lock means another consistency dispatch is running, so this tick skips it without
        // raising attention.
        if (dispatch is null) return;
        // This journal file is separate from the closing journal, so consistency and closing
        // reports track their progress over the same closed shifts on their own.
        var journal = new ClosingNotificationJournal(
            ClosingNotificationJournal.CompanyPath(root));
        if (!journal.Exists)
            throw new InvalidDataException(
                "Provision the consistency baseline from the desktop first");
        var batch = await journal.GetOrStageAsync(await ClosedAsync(ct), ct);
        if (batch is null) return;
        var audit = await ConsistencyAuditService.ExecuteAsync(Database,
            settings.ReportUserId!.Value, ct);
        var report = new StringBuilder(settings.English
            ? "SELVOBEX data consistency after closing: " : "فحص سلامة بيانات SELVOBEX بعد الإقفال: ");
        report.AppendLine(string.Join("، ",
            batch.Closings.Select(x => x.Number)));
        report.AppendLine(audit.Clean
            ? (settings.English ? "Data is consistent." : "البيانات سليمة.")
            : (settings.English
                ? $"Errors: {audit.Errors}; warnings: {audit.Warnings}"
                : $"مخالفات: {audit.Errors}؛ تنبيهات: {audit.Warnings}"));
        // Only the first ten findings are listed, while the error and warning counts above cover
        // all of them.
        foreach (var finding in audit.Findings.Take(10))
            report.AppendLine(finding.Kind + " — " + finding.Subject + ": " + finding.Detail);
        await QueueTextAsync(settings, report.ToString(), batch.Id, "consistency", ct);
        await journal.CompleteAsync(batch.Id, ct);
    }

    async Task QueueFiscalAsync(ServiceBackgroundSettings settings,
        HashSet<string> rights, DateTime now, CancellationToken ct)
    {
        // Communication credentials are an administrator concern; exclude a
        // management login even if it receives an unrelated operational right.
        if (!rights.Contains("settings.manage"))
            throw new UnauthorizedAccessException(
                "Fiscal monitoring permission required");
        await using var db = Open();
        // units is non-null because TickAsync calls this method only after checking it.
        var monitor = new FiscalMonitorService(db, units!);
        await monitor.RefreshAlertsAsync(now, true, ct);
        foreach (var alert in await monitor.TelegramPendingAsync(ct))
        {
            // The id is the first 24 hex characters of the SHA-256 of the alert key, so a given
            // alert always gets the same job id.
            var id = "fiscal-alert-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(alert.Key)))[..24];
            await QueueTextAsync(settings, alert.Message, id,
                "fiscal", ct);
            // Each alert is marked sent right after it is queued. A failure on a later alert
            // leaves only the remaining alerts pending.
            await monitor.MarkTelegramSentAsync(alert.Key, ct);
        }
    }

    /// <summary>
    /// Runs as a lazy iterator, so the size check throws only when QueueTextAsync starts
    /// enumerating. The limit of 224000 is 64 chunks of 3500. Empty text yields no chunks and
    /// queues nothing.
    /// </summary>
    static IEnumerable<string> Chunks(string text)
    {
        // Row fidelity outranks 3500-character pagination. Refuse unbounded
        // private state rather than silently truncating financial detail;
        // the operator can open the full desktop report instead.
        if (text.Length > 224000)
            throw new InvalidDataException(
                "Report exceeds safe message size; open the full desktop report");
        var offset = 0;
        while (offset < text.Length)
        {
            // Never split a UTF-16 surrogate pair. A trailing unpaired surrogate
            // can be stored, but Telegram serialization and a later Unicode
            // encoder are allowed to throw on invalid scalar values.
            var length = Math.Min(3500,
                text.Length - offset);
            // Example: 7000 characters with a high surrogate at index 3499 give a first chunk of
            // 3499 characters, and the next chunk starts at the pair. The final chunk is never
            // shortened.
            if (offset + length < text.Length
                && char.IsHighSurrogate(text[offset + length - 1])) length--;
            yield return text[offset..(offset + length)];
            offset += length;
        }
    }

    async Task QueueTextAsync(ServiceBackgroundSettings settings, string text,
        string id, string purpose, CancellationToken ct)
    {
        // Revoked credentials must stop before we create protected jobs.
        var current = readSettings();
        // The live settings must match the snapshot that prepared the report: same user, same
        // destination hash and still-matching sources.
        if (current is null || !current.Enabled || !current.Telegram
            || current.ReportUserId != settings.ReportUserId
            || ServiceBackgroundFiles.Destination(current) != ServiceBackgroundFiles.Destination(settings)
            || !ServiceBackgroundFiles.SourceMatches(root, current))
            throw new UnauthorizedAccessException(
                "Background report configuration changed");
        var part = 0;
        var outbox = ServiceBackgroundFiles.Outbox(root);
        // Chunks are queued as id-0, id-1 and so on, each tagged with the author, destination hash
        // and purpose that DeliverAsync checks later.
        foreach (var chunk in Chunks(text))
            await outbox.QueueAsync(id + "-" + part++, new ServiceDeliveryJob("telegram",
                "SELVOBEX", chunk, AuthorId: settings.ReportUserId,
                DestinationHash: ServiceBackgroundFiles.Destination(settings),
                Purpose: purpose), ct);
    }

    async Task DeliverAsync(ServiceBackgroundSettings settings, DateTime now,
        CancellationToken ct)
    {
        // Bounded batch: one bad/revoked credential or oversized queue
        // cannot starve the next settings tick; at most ten jobs are
        // processed per tick.
        var outbox = ServiceBackgroundFiles.Outbox(root);
        // Only jobs with no retry time or a retry time that has passed are read.
        var batch = await outbox.ReadBatchAsync(10, ct,
            job => job.NextUtc is null || job.NextUtc <= now);
        foreach (var item in batch.Items)
        {
            // Re-read immediately before every send. A toggle or disconnect
            // must also cancel already-leased work, not merely newly queued
            // messages.
            var current = readSettings();
            // Breaking leaves the rest of this batch unfinished for this tick instead of marking
            // those jobs blocked.
            if (current is null || !current.Enabled || !current.Telegram
                || !Paid() || !ServiceBackgroundFiles.SourceMatches(root, current)) break;
            var rights = await RightsAsync(item.Job.AuthorId, ct);
            // A job is sent only if its author is still the report user, its destination is
            // unchanged, and its purpose is still enabled and allowed by the author's current
            // rights. An unknown purpose is always blocked.
            var authorized = item.Job.AuthorId == current.ReportUserId
                   && item.Job.DestinationHash == ServiceBackgroundFiles.Destination(current)
                   && (item.Job.Purpose switch
                   {
                       "consistency" => current.ConsistencyTelegram && CanAudit(rights),
                       "closing" => current.ShiftTelegram && CanClosing(rights),
                       "fiscal" => current.FiscalAlertsTelegram
                           && rights.Contains("settings.manage"),
                       _ => false
                   });
            if (!authorized)
            {
                // Blocked jobs are finished and never retried.
                await outbox.FinishAsync(item.Id, "blocked", ct);
                continue;
            }
            try
            {
                // The send receives the freshly read settings rather than the snapshot taken at
                // the start of the tick.
                await send(item.Job, current, ct);
                await outbox.FinishAsync(item.Id, "sent", ct);
                // Preserve same-tick deliveries even when backup/preparation
                // also recorded attention; the status is corrected below.
                Status = Status with { LastDeliveryUtc = now };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            // One failing/slow chat must not consume the rest of this settings
            // tick; durable backoff rotates through other destinations.
            catch
            {
                // The delay is min(3600, 30·2^min(7, attempts)) seconds. Attempts 0 gives 30s, 1
                // gives 60s, 6 gives 1920s, and 7 gives 3840s, which is capped at 3600s.
                var retry = item.Job with {
                    Attempts = item.Job.Attempts + 1,
                    NextUtc = now.AddSeconds(Math.Min(3600,
                        30 * Math.Pow(2, Math.Min(7, item.Job.Attempts)))) };
                await outbox.RetryAsync(item.Id, retry, ct);
                // The eighth failure brings Attempts to 8, and the job is finished as "failed"
                // instead of waiting for another retry.
                if (retry.Attempts >= 8) await outbox.FinishAsync(item.Id, "failed", ct);
            }
        }
    }
}
