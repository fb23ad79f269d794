/*
 * Column choices of the POS cart table, kept per user in a personal JSON file. The positional
 * flags are the product-grid columns (code, unit, stock, notes, last purchase, discount); the
 * Show* flags are the cart columns the "more" menu toggles. A `with` copy changes one choice.
 */
namespace SELVOBEX.POS.Desktop;

internal sealed record TableOptions(bool Code = false, bool Unit = true, bool Stock = true,
    bool Notes = true, bool LastPurchase = true, bool Discount = true)
{
    /// <summary>Barcode and catalog number columns start hidden; the sale columns start shown.</summary>
    public bool ShowBarcode { get; init; }
    public bool ShowCatalogNumber { get; init; }
    public bool ShowDiscount { get; init; } = true;
    public bool ShowTotal { get; init; } = true;
    public bool ShowTotalsAfterDiscount { get; init; } = true;
    public bool ShowTax { get; init; }
    /// <summary>True shows line prices with tax included, as shelf prices are.</summary>
    public bool PricesIncludeTax { get; init; } = true;
    public bool ShowQuantity { get; init; } = true;
    public bool ShowUnitPrice { get; init; } = true;
}
