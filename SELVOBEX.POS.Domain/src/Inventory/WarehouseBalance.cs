/*
 * Stock quantity of one product in one warehouse, not derived from AuditableEntity.
 */
namespace SELVOBEX.POS.Domain.Inventory;

public sealed class WarehouseBalance
{
    public Guid WarehouseId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
}
