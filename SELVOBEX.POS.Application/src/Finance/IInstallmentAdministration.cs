/*
 * Administers installment providers: listing and saving them, reading one provider's register,
 * settling amounts and recording the provider's fee invoices. The register and the settled
 * invoices are read per provider id. A receipt is fetched by provider plus receivable id and
 * reuses the sales receipt type. Every call takes the acting user.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Application.Finance;

public interface IInstallmentAdministration
{
    Task<IReadOnlyList<InstallmentProviderView>> ProvidersAsync(Guid actor, CancellationToken ct = default);

    Task<Guid> SaveProviderAsync(InstallmentProviderInput input, Guid actor,
        CancellationToken ct = default);

    Task<InstallmentRegister> RegisterAsync(Guid provider, Guid actor, CancellationToken ct = default);

    Task<IReadOnlyList<InstallmentSettledInvoice>> SettlementInvoicesAsync(Guid provider,
        Guid settlement, Guid actor, CancellationToken ct = default);

    Task<SaleReceipt> ReceiptAsync(Guid provider, Guid receivable, Guid actor,
        CancellationToken ct = default);

    Task<Guid> SettleAsync(InstallmentSettlementInput input, Guid actor, CancellationToken ct = default);
    Task<Guid> RecordFeeInvoiceAsync(InstallmentFeeInvoiceInput input, Guid actor,
        CancellationToken ct = default);
}
