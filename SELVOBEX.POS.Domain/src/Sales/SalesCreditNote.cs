/*
 * Persists a credit note against a sales invoice. It keeps the reduced net, tax and grand totals,
 * splits the effect into a lowering of the amount due and a refund, and counts the loyalty points
 * reversed or restored. Refund payments and the receipt are kept as JSON text, with child lines
 * for the returned items.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class SalesCreditNote : AuditableEntity
{
    public string Number { get; set; } = "";
    /// Open cash shift the refund leaves: a cash amount is recorded as an
    /// outflow of this shift. Null when the credit note carries no cash.
    public Guid? CashShiftId { get; set; }
    public Guid? SourceDebitNoteId { get; set; }
    public Guid SalesInvoiceId { get; set; } public SalesInvoice SalesInvoice { get; set; } = null!;
    public string Reason { get; set; } = "";
    public decimal NetTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal DueReduction { get; set; }
    public decimal RefundTotal { get; set; }
    public int EarnedPointsReversed { get; set; }
    public int RedeemedPointsRestored { get; set; }
    /// <summary>
    /// Starts as an empty JSON array, so a note with no refund payments still holds valid JSON.
    /// </summary>
    public string RefundPaymentsJson { get; set; } = "[]";
    public string ReceiptJson { get; set; } = "";
    public ICollection<SalesCreditNoteLine> Lines { get; set; } = new List<SalesCreditNoteLine>();
}
