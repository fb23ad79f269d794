using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>Un renglón de la rejilla rápida (Excel-style).</summary>
public sealed record QuickProductRow(
    string Name,
    decimal PurchasePrice,
    decimal SalePrice,
    decimal Quantity,
    string? ProductNumber = null,
    string? Barcode       = null);

/// <summary>Batch de creación rápida.</summary>
/// <remarks>Invariantes: <see cref="FirstNumber"/> opcional; si viene, debe matchear
/// <c>^(.*?)(\d+)$</c> (con o sin activar <see cref="AutoBarcode"/> — también gobierna la
/// numeración del CÓDIGO interno). <see cref="OpeningWarehouseId"/> opcional: con valor, el
/// service crea el lote de apertura (PUR-APERTURA) al costo en vivo de cada renglón.</remarks>
public sealed record QuickProductBatch(
    Guid CategoryId,
    Guid UnitId,
    IReadOnlyList<QuickProductRow> Rows,
    bool IsTaxable                 = true,
    string? FirstNumber            = null,
    bool AutoBarcode               = true)
{
    /// <summary>
    /// Warehouse to receive the mass opening inventory.
    /// </summary>
    public Guid? OpeningWarehouseId { get; init; }
}

/// <summary>Ids y códigos generados por el batch.</summary>
public sealed record QuickProductResult(
    Guid Id,
    string? Number,
    string? Barcode,
    string Name);
