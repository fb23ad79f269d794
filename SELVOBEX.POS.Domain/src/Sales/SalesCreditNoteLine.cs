/*
 * One returned line of a credit note, with its quantity, tax, net amount and any serial numbers as
 * JSON. It points back to its source line only by id.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class SalesCreditNoteLine : AuditableEntity
{
    public Guid CreditNoteId { get; set; } public SalesCreditNote CreditNote { get; set; } = null!;
    public Guid SourceLineId { get; set; }
    public decimal Quantity { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal NetAmount { get; set; }
    public string? SerialNumbersJson { get; set; }
}
