/*
 * Reminder repeat modes; Daily is 3, numbered out of declaration order.
 */
namespace SELVOBEX.POS.Domain.Identity;

/// <summary>How a reminder repeats.</summary>
public enum ReminderRepeat
{
	None = 0,
	Daily = 3,
	Weekly = 1,
	Monthly = 2,
}
