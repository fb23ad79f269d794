/*
 * Numbered states of a parked cart: open, converted or cancelled.
 */
namespace SELVOBEX.POS.Domain.Sales;

/// <summary>
/// The lifecycle state of a parked (held) cart: open, converted into an invoice, or cancelled without one.
/// </summary>
public enum DraftStatus
{
	Open = 0,
	Converted = 1,
	Cancelled = 2,
}
