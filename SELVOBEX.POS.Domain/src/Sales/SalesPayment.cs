/*
 * Records one payment toward a sales invoice: its method, amount and optional reference text.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class SalesPayment : AuditableEntity
{
    public Guid SalesInvoiceId { get; set; } public SalesInvoice SalesInvoice { get; set; } = null!;
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
}
