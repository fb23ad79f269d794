/*
 * Refunds an installment sale in two steps: reading the invoice's refund source, then creating the
 * credit note from chosen lines, a reason and an explicit confirmation object.
 */
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>Source preconditions and return-settings hook for installment credit notes.</summary>
public interface IInstallmentRefunds
{
    Task<InstallmentRefundSource> RefundSourceAsync(Guid invoiceId, Guid actor,
        CancellationToken ct = default);

    Task<CreditNoteResult> CreateInstallmentRefundAsync(Guid invoiceId,
        IReadOnlyList<ReturnLineInput> lines, string reason,
        InstallmentRefundConfirmation confirmation, Guid actor, CancellationToken ct = default);
}
