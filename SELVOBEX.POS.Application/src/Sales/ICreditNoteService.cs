/*
 * Creates credit notes against a sales invoice. The returnable lines are read first. A note is
 * then created from the chosen lines and a reason, optionally naming a refund account. Its receipt
 * is fetched by note id.
 */
namespace SELVOBEX.POS.Application.Sales;

public interface ICreditNoteService
{
    Task<IReadOnlyList<ReturnableLine>> GetLinesAsync(Guid invoiceId, CancellationToken ct = default);

    Task<CreditNoteResult> CreateAsync(Guid invoiceId, IReadOnlyList<ReturnLineInput> lines,
        string reason, Guid userId, CancellationToken ct = default);

    Task<CreditNoteResult> CreateWithRefundAccountAsync(Guid invoiceId,
        IReadOnlyList<ReturnLineInput> lines, string reason, Guid userId,
        Guid refundAccountId, CancellationToken ct = default);

    Task<SaleReceipt> GetReceiptAsync(Guid noteId, CancellationToken ct = default);
}
