/*
 * Reports fiscal readiness and saves the fiscal setup for a user.
 */
namespace SELVOBEX.POS.Application.Sales;

public interface IFiscalSettingsService
{
    Task<FiscalReadiness> GetReadinessAsync(CancellationToken ct = default);
    Task SaveSetupAsync(FiscalSetupInput input, Guid userId, CancellationToken ct = default);
}
