/*
 * Numbered reasons for stock quantity changes, with adjustments split into positive and negative
 * kinds.
 */
namespace SELVOBEX.POS.Domain.Inventory;

/// <summary>The reason a stock quantity changed.</summary>
public enum InventoryMovementType
{
	OpeningBalance = 0,
	Purchase = 1,
	Sale = 2,
	SalesReturn = 3,
	PurchaseReturn = 4,
	Addition = 5,
	PositiveAdjustment = 6,
	NegativeAdjustment = 7,
}
