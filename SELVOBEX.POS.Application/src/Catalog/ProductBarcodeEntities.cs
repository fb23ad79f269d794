/*
 * Immutable records carry product barcode and product model data: barcode views and inputs, model
 * inputs holding size and colour lists, and model summaries with item count and stock.
 */
namespace SELVOBEX.POS.Application.Catalog;

public sealed record ProductBarcodeView(
    Guid Id, string Barcode, Guid? UnitId, string UnitName, string Note);

public sealed record ProductBarcodeInput(
    Guid ProductId, string Barcode, Guid? UnitId, string? Note);

public sealed record ProductModelInput(
    Guid? Id,
    string Name,
    string NameEn,
    Guid CategoryId,
    Guid UnitId,
    IReadOnlyList<string> Sizes,
    IReadOnlyList<string> Colors,
    decimal SalePrice,
    decimal PurchasePrice,
    bool IsTaxable,
    bool GenerateBarcodes);

/// <summary>
/// Stock is a decimal, so fractional quantities fit.
/// </summary>
public sealed record ProductModelSummary(
    Guid Id, string Name, string NameEn, int Items, decimal Stock, bool IsActive);
