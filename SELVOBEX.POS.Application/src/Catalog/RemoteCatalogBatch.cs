using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>One parsed catalog row.</summary>
public sealed record RemoteCatalogRow(
    string Name,
    decimal PurchasePrice,
    decimal SalePrice,
    decimal Quantity,
    string? Barcode = null);

/// <summary>A batch of parsed catalog rows with the settings that apply to all of them.</summary>
public sealed record RemoteCatalogBatch(
    int SchemaVersion,
    string SnapshotId,
    Guid CategoryId,
    Guid UnitId,
    Guid WarehouseId,
    bool IsTaxable,
    bool AutoBarcode,
    IReadOnlyList<RemoteCatalogRow> Rows,
    bool SalePricesIncludeTax = false)
{
    /// <summary>
    /// The sale figure on every row is gross because the caller has chosen
    /// inclusive pricing. Left to default for ordinary exclusive pricing.
    /// Required on the wire, so a payload without it is rejected instead of
    /// being read as exclusive pricing.
    /// </summary>
    [JsonRequired]
    public bool SalePricesIncludeTax { get; init; } = SalePricesIncludeTax;
}
