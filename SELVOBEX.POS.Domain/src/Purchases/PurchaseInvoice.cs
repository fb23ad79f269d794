/*
 * A supplier's purchase invoice and its lines. Totals follow the sales invoice's shape (subtotal,
 * discount, tax, grand, paid, due). The tax basis is recorded per invoice: whether entered prices
 * included VAT and which share of input VAT is recoverable; each line then keeps its recoverable
 * tax and the amount that went into inventory cost. SupplierVatSnapshot keeps the supplier's VAT
 * number as it stood when the invoice was saved. A deleted invoice is archived (soft-deleted).
 */
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Domain.Purchases;

public sealed class PurchaseInvoice : SoftDeletableEntity
{
    public string InvoiceNumber { get; set; } = string.Empty;
    public string? SupplierInvoiceNumber { get; set; }
    public DateTime InvoiceDateUtc { get; set; } = DateTime.UtcNow;
    public Guid SupplierId { get; set; }
    public Supplier Supplier { get; set; } = null!;
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidTotal { get; set; }
    public decimal DueTotal { get; set; }
    public string? Notes { get; set; }
    /// Merchant-visible memo stored with the invoice.
    [System.ComponentModel.DataAnnotations.MaxLength(2000)]
    public string? InternalMemo { get; set; }
    /// Null on invoices saved before the tax basis was recorded.
    public bool? InputPricesIncludeTax { get; set; }
    public decimal? VatRecoveryPercent { get; set; }
    public string? SupplierVatSnapshot { get; set; }
    public ICollection<PurchaseInvoiceLine> Lines { get; set; } = new List<PurchaseInvoiceLine>();
}

public sealed class PurchaseInvoiceLine : AuditableEntity
{
    public Guid PurchaseInvoiceId { get; set; }
    public PurchaseInvoice PurchaseInvoice { get; set; } = null!;
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public Guid? WarehouseId { get; set; }
    public string? UnitSnapshotJson { get; set; }
    public string? SerialNumbersJson { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    /// Null on lines saved before the tax basis was recorded (all tax then counts as recoverable).
    public decimal? RecoverableTaxAmount { get; set; }
    public decimal? InventoryCostAmount { get; set; }
}
