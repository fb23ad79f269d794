/*
 * Enforces staff reminders on the server. Every public method first resolves the actor through
 * Actor and checks permission codes through Has. Reads go through Read, which filters and sorts
 * rows and attaches user names. Writes load a row through Find, which compares the client's
 * Revision with the stored one to detect concurrent edits; they then change the row, increment
 * Revision and save through Persist, which turns a concurrency failure into the same stale error.
 * Personal notes, with no AssignedById, are handled by ReminderService. Sent reminders become one
 * row per active recipient, all sharing one DispatchId.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Server-enforced internal staff reminders. A permission, not a role, grants supervision;
/// the actor is always authenticated.
/// </summary>
public sealed class StaffReminderService(PosDbContext db, ICurrentUser user, TimeProvider? clock = null)
    : IStaffReminderService
{
    /// <summary>
    /// An injected TimeProvider replaces the system clock, and the result is always a UTC DateTime.
    /// </summary>
    private DateTime Now => (clock ?? TimeProvider.System).GetUtcNow().UtcDateTime;

    private async Task<Guid> Actor(CancellationToken ct)
    {
        var actor = user.UserId;
        // A user id alone is not enough: the account must exist and be active, otherwise every
        // operation fails with UnauthorizedAccessException.
        if (actor is null || !await db.Users.AnyAsync(x => x.Id == actor && x.IsActive, ct))
            throw new UnauthorizedAccessException();
        return actor.Value;
    }

    /// <summary>
    /// Both checks must pass: the current user's claimed permission and the permission recorded in
    /// the database for the actor. Because &amp;&amp; short-circuits, the query is skipped when the
    /// claim is missing.
    /// </summary>
    private async Task<bool> Has(Guid actor, string code, CancellationToken ct)
        => user.HasPermission(code) && await PermissionQueries.HasPermissionAsync(db, actor, code, ct);

    private async Task Supervise(Guid actor, CancellationToken ct)
    {
        if (!await Has(actor, "reminders.supervise", ct))
            throw new UnauthorizedAccessException(
                "تحتاج صلاحية متابعة تنبيهات الموظفين. / Staff reminder supervision permission required.");
    }

    private async Task<IReadOnlyList<StaffReminderItem>> Read(Guid actor, bool all, CancellationToken ct)
    {
        var supervisor = await Has(actor, "reminders.supervise", ct);
        var personal = await Has(actor, "reminders.manage", ct);
        // Because && binds tighter than ||, setting all returns every row. Otherwise only the
        // actor's own rows are returned, and of those, personal notes appear only when the actor
        // holds manage or supervise.
        var rows = await db.UserReminders.AsNoTracking()
            .Where(x => all || x.UserId == actor &&
                (personal || supervisor || (x.AssignedById != null)))
            .ToListAsync(ct);
        // Ignores global query filters so that names resolve even for users those filters would
        // hide. Ids missing from the map fall back to a dash.
        var names = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        // Open reminders sort before completed ones, because false orders before true. Within each
        // group, the snooze end is used if set, else the due time, and undated rows come last. The
        // boolean passed after the ownership flag is the supervise permission for sent copies; for
        // a personal note it is true only when the actor owns the note and holds manage.
        return rows.OrderBy(x => x.CompletedAtUtc.HasValue)
            .ThenBy(x => x.SnoozedUntilUtc ?? x.DueUtc ?? DateTime.MaxValue)
            .Select(x => new StaffReminderItem(
                new ReminderItem(x.Id, x.Title, x.Note, Utc(x.DueUtc), x.Repeat,
                    x.CompletedAtUtc.HasValue, x.Revision),
                x.UserId, names.GetValueOrDefault(x.UserId, "—"),
                (x.AssignedById is null ? names.GetValueOrDefault(x.UserId, "—")
                    : names.GetValueOrDefault(x.AssignedById.Value, "—")),
                x.AssignedById is not null,
                x.UserId == actor,
                x.AssignedById is not null ? supervisor : x.UserId == actor && personal,
                Utc(x.SnoozedUntilUtc), Utc(x.LastReadUtc))).ToList();
    }

    /// <summary>
    /// Marks a stored time as UTC without shifting its clock value; null stays null.
    /// </summary>
    private static DateTime? Utc(DateTime? value)
        => value is { } at ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : null;

    /// <summary>
    /// Needs only an active account, since Read without all never returns other users' rows.
    /// </summary>
    public async Task<IReadOnlyList<StaffReminderItem>> InboxAsync(CancellationToken ct = default)
        => await Read(await Actor(ct), false, ct);

    public async Task<IReadOnlyList<StaffReminderItem>> OverviewAsync(CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        // Supervision is checked first because Read with all set returns every user's reminders.
        await Supervise(actor, ct);
        return await Read(actor, true, ct);
    }

    public async Task<IReadOnlyList<ReminderEmployee>> EmployeesAsync(CancellationToken ct = default)
    {
        await Supervise(await Actor(ct), ct);
        // Lists only active users, the same set SaveAsync accepts as recipients.
        return await db.Users.AsNoTracking().Where(x => x.IsActive)
            .OrderBy(x => x.DisplayName)
            .Select(x => new ReminderEmployee(x.Id, x.DisplayName))
            .ToListAsync(ct);
    }

    private async Task<UserReminder> Find(Guid id, long revision, Guid actor, CancellationToken ct)
    {
        var supervisor = await Has(actor, "reminders.supervise", ct);
        // A supervisor can reach any sent copy, but never another user's personal note. That case
        // reports not found rather than forbidden.
        var row = await db.UserReminders.SingleOrDefaultAsync(
                x => x.Id == id && (x.UserId == actor || supervisor && x.AssignedById != null), ct)
            ?? throw new InvalidOperationException("التنبيه غير موجود. / Reminder not found.");
        // The context may already be tracking this row with values from an earlier call, so an
        // unchanged entry is reloaded to refresh Revision before the comparison. If the row was
        // deleted in the meantime, the reload leaves it Detached, which is treated as not found.
        if (db.Entry(row).State == EntityState.Unchanged) await db.Entry(row).ReloadAsync(ct);
        if (db.Entry(row).State == EntityState.Detached)
            throw new InvalidOperationException("التنبيه غير موجود. / Reminder not found.");
        // Example: the client holds revision 3 but another device has already made it 4; since 3
        // differs from 4, the stale error is thrown.
        if (row.Revision != revision) throw Stale();
        return row;
    }

    private static InvalidOperationException Stale()
        => new("تغير التنبيه على جهاز آخر؛ حدّث القائمة. / Reminder changed on another device; refresh.");

    private async Task Persist(CancellationToken ct)
    {
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException)
        {
            // Discards the failed changes so that later saves on this context do not retry them.
            db.ChangeTracker.Clear();
            throw Stale();
        }
    }

    private static void Validate(ReminderInput input)
    {
        // Limits apply to trimmed text, so a 205-character title with 10 surrounding spaces passes
        // as 195. A null note counts as length 0.
        if (string.IsNullOrWhiteSpace(input.Title) || input.Title.Trim().Length > 200 ||
            (input.Note?.Trim().Length ?? 0) > 4000)
            throw new ArgumentException(
                "اكتب موضوعًا حتى200حرف وملاحظة حتى4000حرف. / Subject max 200, note max 4000 characters.");
        // A repeating reminder needs a due time; due times must be tagged UTC and fall before year
        // 9998.
        if ((!Enum.IsDefined(input.Repeat)) || (input.Repeat != ReminderRepeat.None && input.DueUtc is null) ||
            input.DueUtc is { Kind: not DateTimeKind.Utc } or { Year: > 9997 })
            throw new ArgumentException(
                "موعد التنبيه أو تكراره غير صحيح. / Invalid reminder date or recurrence.");
    }

    public async Task<int> SaveAsync(StaffReminderInput input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Reminder);
        var actor = await Actor(ct);
        Validate(input.Reminder);
        var value = input.Reminder;
        if (value.Id is { } id)
        {
            // A missing Revision is passed as -1, and it must still equal the stored value for the
            // edit to proceed.
            var row = await Find(id, value.Revision ?? -1, actor, ct);
            if (row.AssignedById is null)
            {
                if (row.UserId != actor)
                    throw new UnauthorizedAccessException("ملاحظة الموظف للقراءة فقط. / Employee's personal note is read-only.");
                if (input.Everyone || input.RecipientId is not null)
                    throw new ArgumentException("الملاحظة الشخصية لا تتحول إلى إرسال. / A personal note cannot be converted to a dispatch.");
                // Personal notes are saved through ReminderService and always report one row.
                await new ReminderService(db, user, clock).SaveAsync(value, ct);
                return 1;
            }
            await Supervise(actor, ct);
            // A sent copy keeps its recipient: repeating the same RecipientId is allowed, but any
            // other id or Everyone is rejected.
            if (input.Everyone || input.RecipientId is { } resRecipient && resRecipient != row.UserId)
                throw new ArgumentException("لا يتغير الموظف عند تعديل نسخة تنبيه. / A recipient copy cannot be reassigned.");
            row.Title = value.Title.Trim();
            row.Note = value.Note?.Trim() ?? "";
            // Editing clears completion, read and snooze state, so the recipient sees the changed
            // reminder as open again.
            row.CompletedAtUtc = null;
            row.LastReadUtc = null;
            row.SnoozedUntilUtc = null;
            // A missing due time defaults to now. AnchorDay is recomputed from the Day of
            // BusinessPeriod.Local only when the due time or the recurrence changes.
            var at = value.DueUtc ?? Now;
            if (row.DueUtc != at || row.Repeat != value.Repeat)
                row.AnchorDay = Application.Reports.BusinessPeriod.Local(at).Day;
            row.DueUtc = at;
            row.Repeat = value.Repeat;
            row.UpdatedById = actor;
            row.Revision++;
            await Persist(ct);
            return 1;
        }

        // With no recipient scope, the input is the actor's own note and needs no supervision.
        if (!input.Everyone && input.RecipientId is null)
        {
            await new ReminderService(db, user, clock).SaveAsync(value, ct);
            return 1;
        }
        await Supervise(actor, ct);
        if (input.Everyone && input.RecipientId is not null)
            throw new ArgumentException("Choose one recipient scope.");
        // Inactive or unknown ids produce an empty list, which is rejected; a send must reach
        // between 1 and 1000 users.
        var recipients = await db.Users.Where(x => x.IsActive &&
            (input.Everyone || x.Id == input.RecipientId)).Select(x => x.Id).ToListAsync(ct);
        if (recipients.Count > 1000 || recipients.Count == 0)
            throw new ArgumentException("الموظف غير فعال أو عدد المستلمين خارج النطاق. / Invalid recipient selection.");
        // A single DispatchId links every copy of this send, and all copies share one due time and
        // AnchorDay.
        var dispatch = Guid.NewGuid();
        var due = value.DueUtc ?? Now;
        foreach (var recipient in recipients)
            db.UserReminders.Add(new UserReminder
            {
                UserId = recipient, AssignedById = actor, DispatchId = dispatch,
                Title = value.Title.Trim(), Note = value.Note?.Trim() ?? "", DueUtc = due,
                Repeat = value.Repeat, AnchorDay = Application.Reports.BusinessPeriod.Local(due).Day, CreatedById = actor
            });
        await Persist(ct);
        // Returns the number of copies created; for example, Everyone with 12 active users returns
        // 12.
        return recipients.Count;
    }

    public async Task AcknowledgeAsync(Guid id, long revision, CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        var row = await Find(id, revision, actor, ct);
        // Only the recipient can acknowledge, so a supervisor cannot acknowledge someone else's
        // copy. Personal notes also require manage.
        if (row.UserId != actor ||
            row.AssignedById is null && !await Has(actor, "reminders.manage", ct))
            throw new UnauthorizedAccessException();
        // Acknowledging an already completed reminder does nothing and leaves Revision unchanged.
        if (row.CompletedAtUtc is not null) return;
        // Recurring reminders move on to their next occurrence; others are completed.
        row.LastReadUtc = Now;
        row.SnoozedUntilUtc = null;
        // ReminderSchedule.Next receives the stored AnchorDay and the current time, and the row
        // stays open. A repeating row with no due time is completed instead.
        if (row.Repeat != ReminderRepeat.None && row.DueUtc is { } due)
            row.DueUtc = ReminderSchedule.Next(DateTime.SpecifyKind(due, DateTimeKind.Utc),
                row.Repeat, row.AnchorDay, Now);
        else row.CompletedAtUtc = Now;
        row.Revision++;
        row.UpdatedById = actor;
        await Persist(ct);
    }

    public async Task SnoozeAsync(Guid id, long revision, CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        var row = await Find(id, revision, actor, ct);
        if (row.UserId != actor ||
            row.AssignedById is null && !await Has(actor, "reminders.manage", ct))
            throw new UnauthorizedAccessException();
        // Only open, dated reminders that are already due can be snoozed. Snoozing again moves the
        // end to five minutes from now.
        if (row.CompletedAtUtc is not null || row.DueUtc is null || row.DueUtc > Now)
            throw new InvalidOperationException("التنبيه غير مستحق. / Reminder is not due.");
        row.SnoozedUntilUtc = Now.AddMinutes(5);
        row.Revision++;
        row.UpdatedById = actor;
        await Persist(ct);
    }

    public async Task DeleteAsync(Guid id, long revision, CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        var row = await Find(id, revision, actor, ct);
        // Deleting a sent copy requires supervision, even for its recipient. A personal note can
        // be deleted only by its owner, who must hold manage.
        if (row.AssignedById is not null) await Supervise(actor, ct);
        else if (row.UserId != actor || !await Has(actor, "reminders.manage", ct))
            throw new UnauthorizedAccessException();

        // Saving through Persist means a concurrent change detected at save time is reported as
        // stale.
        db.UserReminders.Remove(row);
        await Persist(ct);
    }
}
