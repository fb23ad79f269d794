/*
 * Records carrying a reminder's fields. ReminderItem adds completion state and requires an Id and
 * Revision.
 */
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Application.Reminders;

public sealed record ReminderInput(Guid? Id, string Title, string? Note, DateTime? DueUtc, ReminderRepeat Repeat, long? Revision);

public sealed record ReminderItem(Guid Id, string Title, string? Note, DateTime? DueUtc, ReminderRepeat Repeat, bool Completed, long Revision);
