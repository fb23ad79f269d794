/*
 * Stores one sold line of an invoice. Next to the product reference it keeps its own copies of the
 * product names, unit, tax category and tax reasons. It also carries the quantity, price, cost,
 * promotion, discount, tax rate, tax and total figures, plus modifier data.
 */
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class SalesInvoiceLine : AuditableEntity
{
    public Guid? WarehouseId { get; set; }
    public Guid SalesInvoiceId { get; set; } public SalesInvoice SalesInvoice { get; set; } = null!;
    public Guid ProductId { get; set; } public Product? Product { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? ProductNameEn { get; set; }
    public Guid CategoryId { get; set; }
    public string? LineNote { get; set; }
    public string? UnitCode { get; set; }
    public string? UnitSnapshotJson { get; set; }
    public string? SerialNumbersJson { get; set; }
    public string? TaxCategory { get; set; }
    public string? TaxReasonCode { get; set; }
    public string? TaxReasonText { get; set; }
    public string? PromotionName { get; set; }
    public decimal PromotionDiscount { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>
    /// Starts as an empty JSON array, so a line without modifiers still holds valid JSON.
    /// </summary>
    public string ModifiersJson { get; set; } = "[]";
    public decimal ModifierUnitPrice { get; set; }

}
