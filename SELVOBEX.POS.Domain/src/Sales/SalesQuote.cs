/*
 * Draft documents kept outside the books: a price quote for a customer and a purchase request to a
 * supplier. Their lines are stored as JSON with the totals beside them; converting one records the
 * invoice or purchase it became.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class SalesQuote : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string LinesJson { get; set; } = "[]";
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Notes { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
    public DraftStatus Status { get; set; }
    public DateTime? ConvertedAtUtc { get; set; }
    public Guid? ConvertedInvoiceId { get; set; }
}

public sealed class PurchaseRequest : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string LinesJson { get; set; } = "[]";
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Notes { get; set; }
    public DraftStatus Status { get; set; }
    public DateTime? ConvertedAtUtc { get; set; }
    public Guid? ConvertedPurchaseId { get; set; }
}
