/*
 * Records one per-warehouse stock change with its before and after balances, optionally linked to
 * the transfer line or inventory movement that produced it.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Inventory;

public sealed class WarehouseMovement : AuditableEntity
{
    public Guid WarehouseId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? TransferLineId { get; set; }
    public Guid? InventoryMovementId { get; set; }
    public decimal QuantityChange { get; set; }
    public decimal BalanceBefore { get; set; }
    public decimal BalanceAfter { get; set; }
    public string ReferenceType { get; set; } = string.Empty;
}
