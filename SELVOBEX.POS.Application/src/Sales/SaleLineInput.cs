/*
 * Describes one line of a sale as it is received and sent as JSON, with optional members left out
 * when unset.
 */
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// ScaleBarcode needs the property: target so that its JsonIgnore lands on the generated property,
/// which is where System.Text.Json reads it.
/// </summary>
public sealed record SaleLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountAmount,
    IReadOnlyList<Guid>? ModifierIds = null,
    string? LineNote = null,
    // The scale barcode the cashier scanned for this line, if any.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string? ScaleBarcode = null)
{
    // The warehouse the line is sold from.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? WarehouseId { get; init; }

    // The unit the product was sold in and that unit's expected factor in base units.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid? UnitId { get; init; }

    /// <summary>
    /// Only null is skipped here, so a factor of 0 is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ExpectedUnitFactor { get; init; }

    // The serial numbers sold on this line, for serial-tracked products.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }
}
