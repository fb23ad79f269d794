/*
 * Per-user view of a reminder with names, ownership and edit flags, and nullable snooze and read
 * times.
 */
using SELVOBEX.POS.Domain;

namespace SELVOBEX.POS.Application.Reminders;

public sealed record StaffReminderItem(
    ReminderItem Reminder,
    Guid UserId,
    string Employee,
    string Sender,
    bool Assigned,
    bool Mine,
    bool CanEdit,
    DateTime? SnoozedUntilUtc,
    DateTime? LastReadUtc);
