/*
 * Serial stock records: a summary holds a quantity, registered and unregistered counts, and the
 * serial items.
 */
namespace SELVOBEX.POS.Application.Catalog;

public sealed record SerialStockItem(
    Guid Id,
    Guid ProductId,
    Guid WarehouseId,
    string Number,
    string State,
    decimal? AcquisitionCost);

public sealed record SerialStockSummary(
    decimal Quantity,
    int Registered,
    decimal Unregistered,
    IReadOnlyList<SerialStockItem> Items);
