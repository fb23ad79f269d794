/*
 * Row-to-item helpers of ReminderService: the list puts completed reminders after open ones, and
 * every returned item carries its due date marked as UTC (SQLite hands it back unspecified).
 */
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ReminderService
{
    /// <summary>Completed reminders sort after open ones (false orders before true).</summary>
    private static bool SortsLast(UserReminder row) => row.CompletedAtUtc is not null;

    private static ReminderItem Item(UserReminder row) => new(row.Id, row.Title, row.Note,
        row.DueUtc is { } due ? DateTime.SpecifyKind(due, DateTimeKind.Utc) : null,
        row.Repeat, row.CompletedAtUtc is not null, row.Revision);
}
