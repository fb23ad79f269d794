/*
 * Reads and toggles the perpetual-inventory setting; enable and disable both return the resulting
 * status and take the acting user.
 */
namespace SELVOBEX.POS.Application.Finance;

public interface IPerpetualInventoryService
{
    Task<PerpetualInventoryStatus> GetStatusAsync(CancellationToken ct = default);
    Task<PerpetualInventoryStatus> EnableAsync(Guid actorId, CancellationToken ct = default);
    Task<PerpetualInventoryStatus> DisableAsync(Guid actorId, CancellationToken ct = default);
}
