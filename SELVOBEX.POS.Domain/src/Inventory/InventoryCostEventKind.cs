/*
 * Numbered kinds of inventory cost events, from opening and purchase costs to returns,
 * corrections, revaluations and costs taken for a specific sale.
 */
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Service;

namespace SELVOBEX.POS.Domain.Inventory;

public enum InventoryCostEventKind
{
	Opening = 0,
	/// <summary>An opening cost whose provenance is unknown.</summary>
	LegacyOpening = 1,
	Purchase = 2,
	SalesReturn = 3,
	PurchaseReturn = 4,
	PurchaseCorrection = 5,
	ManualRevaluation = 6,
	UnclassifiedCostChange = 7,
	SalesCorrection = 8,
	SpecificCostSale = 9,
}
