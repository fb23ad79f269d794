/*
 * Immutable records carry per-warehouse stock balances, transfer requests with their lines, the
 * summary of a completed transfer and transfer history entries.
 */
namespace SELVOBEX.POS.Application.Catalog;

public sealed record WarehouseBalanceItem(Guid WarehouseId, Guid ProductId, string ProductNumber, string ProductName, decimal BaseQuantity);
public sealed record WarehouseTransferItemInput(Guid ProductId, decimal Quantity, Guid? UnitId = null, decimal? ExpectedUnitFactor = null)
{
    /// <summary>
    /// A null serial list is left out of the serialized JSON instead of being written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }
}

public sealed record WarehouseTransferInput(Guid RequestId, Guid FromWarehouseId, Guid ToWarehouseId, IReadOnlyList<WarehouseTransferItemInput> Lines, string? Reason);
/// <summary>
/// Lines is a count of transfer lines, not the lines themselves.
/// </summary>
public sealed record CompletedWarehouseTransfer(Guid Id, string Number, int Lines);
public sealed record WarehouseTransferHistoryItem(Guid Id, string Number, DateTime Date, string From, string To, string? Reason);
