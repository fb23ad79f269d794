/*
 * Bundles a domain reminder with an optional recipient id and an everyone flag.
 */
using SELVOBEX.POS.Domain;

namespace SELVOBEX.POS.Application.Reminders;

public sealed record StaffReminderInput(ReminderInput Reminder, Guid? RecipientId, bool Everyone);
