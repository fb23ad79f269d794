/*
 * Lists the installment providers an actor may offer, and completes a sale whose tender goes to a
 * provider, using the ordinary sale input.
 */
namespace SELVOBEX.POS.Application.Sales;

/// <summary>Provider-backed sale workflow.</summary>
public interface IInstallmentSales
{
    Task<IReadOnlyList<InstallmentProviderChoice>> AvailableProvidersAsync(Guid actor,
        CancellationToken ct = default);

    Task<CompletedSale> CompleteInstallmentAsync(CompleteSaleInput sale,
        InstallmentTender tender, Guid actor, CancellationToken ct = default);
}
