/*
 * An issued supplier return against one purchase invoice. It is immutable once saved. LinesJson
 * holds one PurchaseReturnLineSnapshot per returned line, each the delta of this return only, so
 * summing the snapshots of all returns gives what was already returned. The header keeps the
 * totals, how much lowered the amount due and how much the supplier refunded into RefundAccountId.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Purchases;

public sealed class PurchaseReturnRecord : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public Guid PurchaseInvoiceId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public decimal NetTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal RecoverableTaxTotal { get; set; }
    public decimal InventoryCostTotal { get; set; }
    public decimal DueReduction { get; set; }
    public decimal RefundTotal { get; set; }
    public Guid? RefundAccountId { get; set; }
    public string LinesJson { get; set; } = "[]";
    public string ReceiptJson { get; set; } = string.Empty;
}

/// One returned line: quantity in the source line's unit and in base units, the money split, and
/// the returned serial numbers (null for lines without serials).
public sealed record PurchaseReturnLineSnapshot(
    Guid SourceLineId, decimal Quantity, decimal BaseQuantity, decimal Net, decimal Tax, decimal Discount,
    decimal RecoverableTax, decimal InventoryCost, decimal UnassignedOriginQuantity, string[]? SerialNumbers);
