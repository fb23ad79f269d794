/*
 * Serial unit states and warranty start points as explicitly numbered enums. WrittenOff (3) is
 * listed before ReturnedToSupplier (2), so the numbers, not the order, identify each state.
 */
namespace SELVOBEX.POS.Domain.Catalog;

/// <summary>Lifecycle of an individual serial unit.</summary>
public enum ProductSerialState
{
	/// <summary>In stock and sellable.</summary>
	Available = 0,
	/// <summary>Already part of a completed sale.</summary>
	Sold = 1,
	/// <summary>Written off and withdrawn from sale.</summary>
	WrittenOff = 3,
	/// <summary>Returned to the supplier.</summary>
	ReturnedToSupplier = 2,
}

/// <summary>How a warranty period is measured from a sale.</summary>
public enum WarrantyStart
{
	SaleDate = 0,
	Activation = 1,
}
