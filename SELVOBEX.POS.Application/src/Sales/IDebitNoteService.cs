/*
 * Handles debit notes raised after a sale: reading the invoice lines a note can draw on, creating
 * one from an input, fetching its receipt, and reversing it.
 */
namespace SELVOBEX.POS.Application.Sales;

/// <summary>Approved post-invoice debit memos. Never edits the sale.</summary>
public interface IDebitNoteService
{
    /// <summary>
    /// Lines come back as DebitSourceLine, a shape separate from the credit note's ReturnableLine.
    /// </summary>
    Task<IReadOnlyList<DebitSourceLine>> GetLinesAsync(Guid invoiceId, CancellationToken ct = default);
    /// <summary>
    /// Creation takes one input object and the actor, while credit notes take the invoice id, lines
    /// and reason as separate arguments.
    /// </summary>
    Task<DebitNoteResult> CreateAsync(DebitNoteInput input, Guid actorId,
        CancellationToken ct = default);
    Task<SaleReceipt> GetReceiptAsync(Guid id, CancellationToken ct = default);

    /// <summary>Full authorized reversal: a grouped credit that re-opens the source lines.
    /// A debit already allocated against a return must be unwound by the customer's consolidated
    /// difference settlement instead, so reversal then fails with ERR_DEBIT_NOTE_SETTLEMENT_INCOMPLETE.
    /// The recovery cash-out account is required because every rule-compliant plan carries a cash-out
    /// income.</summary>
    Task<CreditNoteResult> ReverseAsync(Guid debitNoteId, string reason, Guid actorId,
        Guid? refundAccountId = null, CancellationToken ct = default);
}
