/*
 * Holds a quantity of one product expiring on a given date, optionally tied to a purchase invoice,
 * and records when and by whom it was closed.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Inventory;

public sealed class StockExpiryBatch : AuditableEntity
{
    public Guid ProductId { get; set; }
    public DateTime ExpiryDate { get; set; }
    public decimal Quantity { get; set; }
    public Guid? PurchaseInvoiceId { get; set; }
    public string? Note { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public Guid? ClosedById { get; set; }
}
