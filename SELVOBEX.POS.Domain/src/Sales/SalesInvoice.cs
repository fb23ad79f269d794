/*
 * Holds a persisted sales invoice: when and by whom it was sold, optional order details, customer
 * and status. Its money totals match the shape of InvoiceCalculation, next to paid and due
 * amounts, loyalty points earned and redeemed, and a loyalty discount. Lines and payments hang off
 * it as child collections, and it derives from SoftDeletableEntity.
 */
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class SalesInvoice : SoftDeletableEntity
{
    public bool RevenueExcludesTax { get; set; }
    public string? RequestHash { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the object is created. Any value that is set afterwards
    /// replaces it.
    /// </summary>
    public DateTime InvoiceDateUtc { get; set; } = DateTime.UtcNow;
    /// Open cash shift this invoice counts into.
    public Guid? CashShiftId { get; set; }
    public Guid? SalesEmployeeId { get; set; }
    public string? SalesEmployeeName { get; set; }
    public int? OrderNumber { get; set; }
    public string? OrderType { get; set; }
    public string? DiningLabel { get; set; }
    public Guid? CustomerId { get; set; } public Customer? Customer { get; set; }
    public SalesInvoiceStatus Status { get; set; }
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidTotal { get; set; }
    public decimal DueTotal { get; set; }
    public int PointsEarned { get; set; }
    public int PointsRedeemed { get; set; }
    public decimal LoyaltyDiscount { get; set; }
    public DateTime? SupplyDate { get; set; }
    public bool IsExport { get; set; }
    public string? Notes { get; set; }
    /// Merchant-visible memo stored with the invoice.
    [System.ComponentModel.DataAnnotations.MaxLength(2000)]
    public string? InternalMemo { get; set; }
    public ICollection<SalesInvoiceLine> Lines { get; set; } = new List<SalesInvoiceLine>();
    public ICollection<SalesPayment> Payments { get; set; } = new List<SalesPayment>();
}
