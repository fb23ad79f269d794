namespace SELVOBEX.POS.Application.Sales;

/// <summary>Debit adjustment on a paid / partially paid invoice.</summary>
public sealed record DebitNoteInput(
    Guid RequestId, Guid InvoiceId,
    IReadOnlyList<DebitAdjustment> Lines, IReadOnlyList<SalePaymentInput> Payments, string? Reason);
