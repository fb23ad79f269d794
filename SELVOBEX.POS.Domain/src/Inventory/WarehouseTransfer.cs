/*
 * Stores a transfer between two warehouses as a header and ordered lines. The header holds a
 * number, a reason and the request as JSON text. Each line carries a product, its quantity and
 * base quantity, a unit snapshot and optional serial numbers as JSON.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Inventory;

public sealed class WarehouseTransfer : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public Guid FromWarehouseId { get; set; }
    public Guid ToWarehouseId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string RequestJson { get; set; } = string.Empty;
    public List<WarehouseTransferLine> Lines { get; set; } = [];
}

public sealed class WarehouseTransferLine : AuditableEntity
{
    public Guid TransferId { get; set; }
    public WarehouseTransfer Transfer { get; set; } = null!;
    public int Position { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal BaseQuantity { get; set; }
    public string UnitSnapshotJson { get; set; } = string.Empty;
    public string? SerialNumbersJson { get; set; }
}
