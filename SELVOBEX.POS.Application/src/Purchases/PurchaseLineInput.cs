/*
 * Purchase line for JSON transfer: four required positional values, plus optional init-only extras
 * that are dropped from written JSON when unset.
 */
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Application.Purchases;

public sealed record PurchaseLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountAmount)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? WarehouseId { get; init; }

    /// <summary>
    /// A nullable Guid defaults to null, so this drops the value just as the null conditions on the
    /// other extras do.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid? UnitId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ExpectedUnitFactor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }
}
