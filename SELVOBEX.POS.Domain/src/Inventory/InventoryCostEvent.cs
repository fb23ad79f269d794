/*
 * One entry of a product's cost history (moving weighted average). It records why the product's
 * value changed: quantity, unit cost and stock value before and after, the value change, and the
 * variance realised when stock was sold at a cost other than the average. Sequence numbers a
 * product's events; rows are append-only. A provisional opening (stock with no cost yet) is later
 * reviewed by an event with ReviewsOpening set.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Inventory;

public sealed class InventoryCostEvent : AuditableEntity
{
    public Guid ProductId { get; set; }
    public long Sequence { get; set; }
    public InventoryCostEventKind Kind { get; set; }
    public DateTime PostedAtUtc { get; set; } = DateTime.UtcNow;
    public decimal QuantityBefore { get; set; }
    public decimal QuantityAfter { get; set; }
    public decimal CostBefore { get; set; }
    public decimal CostAfter { get; set; }
    public decimal ValueBefore { get; set; }
    public decimal ValueAfter { get; set; }
    public decimal InventoryValueChange { get; set; }
    public decimal RealizedCostVariance { get; set; }
    public string ReferenceType { get; set; } = string.Empty;
    public Guid? ReferenceId { get; set; }
    public bool ProvisionalOpening { get; set; }
    public bool ReviewsOpening { get; set; }
    public string? Reason { get; set; }
}
