/*
 * Immutable records carry product catalog data: ProductUnitView describes one sales unit, and
 * ProductInput holds a create-or-edit request. ProductInput takes its core fields through the
 * constructor, while unit setup, serial tracking, tax inclusion and stock cost adjustment are
 * init-only properties set by object initializer.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Catalog;

public sealed record ProductUnitView(
    Guid UnitId,
    string Name,
    string? NameEn,
    decimal BaseFactor,
    string? Barcode,
    decimal SalePrice,
    bool IsActive,
    string? StandardCode);

/// <summary>
/// The trailing parameters default to null or false, so callers can leave them out.
/// </summary>
public sealed record ProductInput(
    Guid? Id,
    string? ProductNumber,
    string NameAr,
    string NameEn,
    string? Sku,
    string? Barcode,
    Guid CategoryId,
    Guid UnitId,
    decimal PurchasePrice,
    decimal SalePrice,
    decimal ReorderLevel,
    decimal OpeningQuantity,
    bool IsTaxable,
    bool IsActive,
    string? ImagePath = null,
    string? TaxCategory = null,
    decimal? PresetTaxRate = null,
    string? TaxReasonCode = null,
    string? TaxReasonText = null,
    bool IsScaleProduct = false,
    bool GenerateBarcode = false)
{
    /// <summary>
    /// When null, this and the next two properties are left out of serialized JSON instead of being
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductUnitConfigurationInput? UnitConfiguration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TracksSerialNumbers { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PurchasePriceIncludesTax { get; init; }

    public Guid? OpeningWarehouseId { get; init; }

    public bool AdjustCurrentStockCost { get; init; }

    public decimal? StockCostAdjustmentValue { get; init; }

    public string? StockCostReviewToken { get; init; }

    public string? StockCostAdjustmentReason { get; init; }
}
