/*
 * Stores an extra charge raised against a signed invoice. Its adjustments and payments are kept as
 * JSON text, alongside net, tax, grand, paid and due totals. The receipt is stored together with a
 * SHA-256 field and a request hash.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

/// Additional charge against a signed sales invoice, issued as its own
/// document with the original invoice as reference and its own number series.
public sealed class SalesDebitNote : AuditableEntity
{
    public string Number { get; set; } = "";
    public Guid SalesInvoiceId { get; set; }
    public SalesInvoice SalesInvoice { get; set; } = null!;
    public Guid? CashShiftId { get; set; }
    public string Reason { get; set; } = "";
    public string RequestHash { get; set; } = "";
    public string AdjustmentsJson { get; set; } = "";
    public decimal NetTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidTotal { get; set; }
    public decimal DueTotal { get; set; }
    public string PaymentsJson { get; set; } = "[]";
    public string ReceiptJson { get; set; } = "";
    public string ReceiptSha256 { get; set; } = "";
}
