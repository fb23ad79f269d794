/*
 * Manages the signed-in user's own reminders in the UserReminders table. Each public method first
 * calls Actor, which resolves the current user and enforces the reminders permission. Methods that
 * change a row load it through Find, which compares the caller's revision with the stored one.
 * They then bump the revision and commit through Save, which turns a database concurrency failure
 * into the same stale-reminder error. Completing a recurring reminder moves it to its next
 * occurrence through ReminderSchedule.Next instead of closing it.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Personal reminders. Every operation requires the reminders permission and
/// works only on the signed-in user's own reminders.</summary>
public sealed partial class ReminderService : IReminderService
{
    private readonly PosDbContext _db;
    private readonly ICurrentUser _user;
    private readonly TimeProvider _clock;

    public ReminderService(PosDbContext db, ICurrentUser user, TimeProvider? clock = null)
    {
        _db = db;
        _user = user;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Time comes from the injected TimeProvider, so tests can pin the clock; the value is always
    /// UTC.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Throws UnauthorizedAccessException when no user is signed in, before any permission lookup.
    /// </summary>
    private async Task<Guid> Actor(CancellationToken ct)
    {
        var actor = _user.UserId ?? throw new UnauthorizedAccessException();
        await PermissionQueries.RequirePermissionAsync(_db, actor, "reminders.manage", ct);
        return actor;
    }

    public async Task<IReadOnlyList<ReminderItem>> ListAsync(CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        // Rows are loaded first and ordered in memory. Undated reminders sort after dated ones
        // because a missing due date is treated as DateTime.MaxValue, and title breaks ties.
        return (await _db.UserReminders.AsNoTracking().Where(x => x.UserId == actor).ToListAsync(ct))
            .OrderBy(SortsLast).ThenBy(x => x.DueUtc ?? DateTime.MaxValue).ThenBy(x => x.Title).Select(Item).ToList();
    }

    public async Task<int> DueCountAsync(CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        var now = Now;
        // A reminder counts only if it is open, has a due date at or before now, and is not
        // snoozed past now. For example, one due 09:00 and snoozed until 10:00 is not counted at
        // 09:30.
        return await _db.UserReminders.CountAsync(x =>
            x.UserId == actor && x.CompletedAtUtc == null && x.DueUtc != null
            && x.DueUtc <= now && (x.SnoozedUntilUtc == null || x.SnoozedUntilUtc <= now), ct);
    }

    private async Task<UserReminder> Find(Guid id, long? revision, Guid actor, CancellationToken ct)
    {
        // Matching on the owner as well as the id means another user's reminder reports "not
        // found".
        var row = await _db.UserReminders.SingleOrDefaultAsync(x => x.Id == id && x.UserId == actor, ct)
            ?? throw new InvalidOperationException("التنبيه غير موجود. / Reminder not found.");
        // The caller must send the revision it last read. Any difference, such as sending 3 when 4
        // is stored, fails as stale.
        if (revision != row.Revision) throw Stale();   // optimistic concurrency
        return row;
    }

    private static InvalidOperationException Stale() => new(
        "تغير التنبيه على جهاز آخر؛ حدّث القائمة وحاول مجددًا. / Reminder changed on another device; refresh and retry.");

    private async Task Save(CancellationToken ct)
    {
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Drop the stale tracking and report a conflict so the client refreshes to the current state.
            _db.ChangeTracker.Clear();
            throw Stale();
        }
    }

    public async Task<ReminderItem> SaveAsync(ReminderInput input, CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        var title = input.Title?.Trim() ?? "";
        var note = input.Note?.Trim() ?? "";
        // Lengths are checked after trimming, so a title of only spaces is rejected.
        if (title.Length is < 1 or > 200 || note.Length > 4000)
            throw new ArgumentException("اكتب عنوانًا حتى 200 حرف وملاحظة حتى 4000 حرف. / Enter a title up to 200 characters and note up to 4000.");
        // A recurring reminder needs a due date, and a due date whose Kind is not Utc is rejected.
        if (!Enum.IsDefined(input.Repeat) || (input.Repeat != ReminderRepeat.None && input.DueUtc is null)
            || (input.DueUtc is { Kind: not DateTimeKind.Utc }))
            throw new ArgumentException("موعد التنبيه أو تكراره غير صحيح. / Invalid reminder date or recurrence.");
        // Keeps due dates at least two years below DateTime.MaxValue, leaving room for later
        // occurrences.
        if (input.DueUtc is { } d && d.Year > 9997)
            throw new ArgumentException("موعد التنبيه خارج النطاق. / Reminder date is out of range.");
        UserReminder row;
        if (input.Id is { } id) { row = await Find(id, input.Revision, actor, ct); }
        else { row = new UserReminder { UserId = actor, CreatedById = actor }; }
        if (row.AssignedById != null)
            throw new UnauthorizedAccessException("تنبيه مرسل من الإدارة؛ يمكنك الاطلاع أو التأجيل فقط. / Assigned reminder: acknowledge or snooze only.");
        // New rows are added with their initial revision. Edits bump the revision so copies held
        // on other devices become stale.
        if (input.Id is null) _db.UserReminders.Add(row);
        else row.Revision++;
        // A changed due date or recurrence restarts the series: clear the completion/snooze marks
        // and re-anchor the day, taken in the business zone.
        if (row.DueUtc != input.DueUtc || row.Repeat != input.Repeat)
        {
            row.CompletedAtUtc = null;
            row.SnoozedUntilUtc = null;
            // AnchorDay is 0 when the reminder has no due date.
            row.AnchorDay = input.DueUtc is { } dd ? BusinessPeriod.Local(dd).Day : 0;
        }
        row.Title = title;
        row.Note = note;
        row.DueUtc = input.DueUtc;
        row.Repeat = input.Repeat;
        row.UpdatedById = actor;
        await Save(ct);
        return Item(row);
    }

    public async Task<ReminderItem> CompleteAsync(Guid id, long revision, CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        var row = await Find(id, revision, actor, ct);
        if (row.CompletedAtUtc is not null) return Item(row);   // already done elsewhere — idempotent
        row.LastReadUtc = Now;
        row.SnoozedUntilUtc = null;
        // A recurring reminder with a due date gets a new due date and stays open, so it remains
        // in the list and the due count.
        if (row.Repeat != ReminderRepeat.None && row.DueUtc is { } due)
        {
            // Advance to the next occurrence instead of finishing.
            row.DueUtc = ReminderSchedule.Next(DateTime.SpecifyKind(due, DateTimeKind.Utc), row.Repeat, row.AnchorDay, Now);
        }
        else
            row.CompletedAtUtc = Now;
        row.Revision++;
        row.UpdatedById = actor;
        await Save(ct);
        return Item(row);
    }

    public async Task DeleteAsync(Guid id, long revision, CancellationToken ct = default)
    {
        var actor = await Actor(ct);
        var row = await Find(id, revision, actor, ct);
        // A management-sent reminder can't be erased by its recipient.
        if (row.AssignedById is not null)
            throw new UnauthorizedAccessException("لا يمكن حذف تنبيه الإدارة. / An assigned reminder cannot be deleted.");
        // A concurrent change to this row surfaces at commit inside Save as the stale error.
        _db.UserReminders.Remove(row);
        await Save(ct);
    }
}
