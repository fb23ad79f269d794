/*
 * Numbered cashier shift states: open or closed.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Shifts;

/// <summary>Status of a cashier's shift: still taking sales, or closed and reconciled.</summary>
public enum CashShiftStatus
{
	Open = 0,
	Closed = 1,
	/// Closed by reconciliation after its user or device was gone, not by the cashier.
	OrphanReconciled = 2,
}
