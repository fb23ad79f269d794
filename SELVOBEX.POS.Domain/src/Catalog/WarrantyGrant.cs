/*
 * Records a warranty given on one sold invoice line, holding the product, serial number and sold
 * quantity. It also holds a snapshot of the warranty template's terms, which CopyFrom fills so
 * later template edits do not reach grants already issued.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class WarrantyGrant : AuditableEntity
{
    public Guid SalesInvoiceId { get; set; }
    public Guid SaleLineId { get; set; }
    public Guid ProductId { get; set; }
    public string? SerialNumber { get; set; }
    // Immutable copied body.
    public Guid TemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string Kind { get; set; } = "SHOP";
    public string? Provider { get; set; }
    /// <summary>Sold-line quantity snapshot, decimal for physical or
    /// fractional unit sales.</summary>
    public decimal Quantity { get; set; } = 1m;
    public int Months { get; set; }
    public WarrantyStart Start { get; set; }
    public DateTime? StartsOn { get; set; }
    public DateTime? EndsOn { get; set; }
    public string? ClaimMethod { get; set; }
    public string? Terms { get; set; }
    public bool ShowOnInvoice { get; set; }

    public void CopyFrom(WarrantyTemplate template, DateTime saleLocalDate)
    {
        TemplateId = template.Id; Name = template.Name; NameEn = template.NameEn;
        Kind = template.Kind; Provider = template.Provider; Months = template.Months;
        Start = template.Start; ClaimMethod = template.ClaimMethod;
        Terms = template.Terms; ShowOnInvoice = template.ShowOnInvoice;
        // Only templates that start at the sale get dates now, with the time part dropped. A sale
        // on the 10th with 12 months ends on the 10th of the same month a year later. Other start
        // kinds leave both dates null.
        StartsOn = template.Start == WarrantyStart.SaleDate ? saleLocalDate.Date : null;
        EndsOn = StartsOn?.AddMonths(Months);
    }
}
