/*
 * Contracts for staged data transfer, document display extras, and document search, edit, delete
 * and statements. The Sales import supplies SalePaymentInput for PurchaseRefundAsync.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Application.Finance;

public interface IDataTransfer
{
    Task<DataTransferPreview> PreviewAsync(string stagedDatabase, DataTransferSelection selection, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// Takes the same staged database path and selection as PreviewAsync, plus an expected SHA-256
    /// string.
    /// </summary>
    Task<DataTransferResult> ImportAsync(string stagedDatabase, string expectedSha256, DataTransferSelection selection, Guid actor,
        CancellationToken ct = default);
}

public interface IDocumentPresentation
{
    public const string Capability = "document-presentation-v1";

    /// <summary>
    /// Takes no cancellation token, as with every IDocumentService member except
    /// SearchVoucherReferencesAsync.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, decimal>> DiscountsAsync(bool purchase, IReadOnlyList<Guid> ids);
    Task<IReadOnlyList<SalePaymentInput>> PurchaseRefundAsync(Guid returnId);
}

public interface IDocumentService
{
    Task<IReadOnlyList<DocumentSummary>> SearchAsync(bool purchase, string search);
    Task<DocumentDetails> GetAsync(bool purchase, Guid id);
    Task<IReadOnlyList<PurchaseReturnPrint>> GetPurchaseReturnsAsync(Guid id);
    /// <summary>
    /// isReturn and reason are required, while refundAccountId is optional and defaults to null.
    /// </summary>
    Task UpdateAsync(bool purchase, Guid id, IReadOnlyList<DocumentChange> changes, string reason, bool isReturn, Guid? refundAccountId = null);
    Task DeleteAsync(bool purchase, Guid id, string reason);
    Task<IReadOnlyList<LedgerRow>> PartnerStatementAsync(bool supplier, Guid id);
    Task<IReadOnlyList<LedgerRow>> AccountStatementAsync(Guid id);
    Task<VoucherDetails> GetVoucherAsync(Guid id);
    Task<VoucherDetails> GetVoucherByNumberAsync(string number);
    Task<IReadOnlyList<VoucherSearchItem>> SearchVoucherReferencesAsync(string term, CancellationToken ct = default);
}
