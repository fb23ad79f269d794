/*
 * Carries one cart line as the cashier submits it, before pricing: product, quantity, unit price
 * and discount, plus an optional note and modifier ids. The three init-only properties default to
 * null, and WhenWritingNull leaves them out of serialized JSON instead of writing null, so a line
 * with no unit choice, factor echo or serials serializes without those keys.
 */
using System.Text.Json.Serialization;

using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// LineNote and ModifierIds default to null, so a line can be built from the first four values
/// alone.
/// </summary>
public sealed record DraftLineInput(
    Guid ProductId, decimal Quantity, decimal UnitPrice, decimal Discount, string? LineNote = null,
    IReadOnlyList<Guid>? ModifierIds = null)
{
    /// <summary>Which unit the cashier sold the line in — <see cref="ProductUnits.BigUnitId"/> for
    /// Big; omitted/Small otherwise. Must be an active unit of <see cref="ProductId"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? UnitId { get; init; }

    /// <summary>The Big-per-Small factor the cashier's cart snapshot carried, echoed so the server
    /// can detect a PriceList gap committed between cart display and save. Omitted when
    /// the line has no Big unit, or the cashier had none to echo.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ExpectedUnitFactor { get; init; }

    /// <summary>Serial / IMEI numbers the cashier scanned for this line — must be exactly
    /// <see cref="Quantity"/> long when the product has <see cref="Domain.Catalog.ProductDto.TrackSerialNumber"/>.
    /// Omitted (or empty) otherwise. Each becomes an <c>InventorySerialNumber</c>. Excluded
    /// from the hold hash (the cashier re-scans per device, never carried around).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }
}
