/*
 * A table order line, plus a key that groups identical kitchen items.
 */
namespace SELVOBEX.POS.Application.Sales;

public sealed record TableOrderLine(
    Guid ProductId,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    string? Note = null,
    IReadOnlyList<Guid>? ModifierIds = null,
    Guid? UnitId = null)
{
    /// <summary>
    /// The trimmed note and the sorted modifier IDs give lines with the same modifiers in any order
    /// the same key.
    /// </summary>
    public string KitchenKey =>
        ProductId + "|" + UnitId + "|" + (Note ?? string.Empty).Trim() + "|" +
        string.Join(",", (ModifierIds ?? Array.Empty<Guid>()).Order());
}
