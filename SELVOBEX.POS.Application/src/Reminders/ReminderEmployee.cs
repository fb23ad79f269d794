/*
 * Minimal employee shape holding only an id and a name.
 */
namespace SELVOBEX.POS.Application.Reminders;

public sealed record ReminderEmployee(Guid Id, string Name);
