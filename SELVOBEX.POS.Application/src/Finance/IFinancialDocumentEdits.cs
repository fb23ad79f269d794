/*
 * Edits the amount of an existing voucher or transfer, with a capability string clients can check
 * and pre-checks that ask whether an actor may edit a document.
 */
namespace SELVOBEX.POS.Application.Finance;

public interface IFinancialDocumentEdits
{
    public const string Capability = "financial-edits-v1";

    Task<bool> CanEditVoucherAsync(Guid id, Guid actor, CancellationToken ct = default);
    Task<bool> CanEditTransferAsync(Guid id, Guid actor, CancellationToken ct = default);

    /// <summary>
    /// expectedAmount is passed next to the new amount.
    /// </summary>
    Task<string> EditVoucherAsync(Guid id, decimal expectedAmount, decimal amount, string reason, Guid actor,
        CancellationToken ct = default);

    Task<string> EditTransferAsync(Guid id, decimal expectedAmount, decimal amount, string reason, Guid actor,
        CancellationToken ct = default);
}
