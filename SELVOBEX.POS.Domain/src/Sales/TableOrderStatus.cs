/*
 * Numbered states of a table's stay: open while ordering, paid after settlement, or cancelled.
 */
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Service;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Domain.Auditing;

namespace SELVOBEX.POS.Domain.Sales;

/// <summary>
/// State of an individual cafe table's stay: Open while customers are seated and ordering, Paid once the bill is settled.
/// </summary>
public enum TableOrderStatus
{
	Open = 0,
	Paid = 1,
	Cancelled = 2
}
