/*
 * Answers, for one acting user, whether cashier connection administration is allowed, as a single
 * boolean check.
 */
namespace SELVOBEX.POS.Application.Identity;

/// <summary>Permits only standing cashier administration without opening the appliance to Managers.</summary>
public interface ICashierConnectionAccess
{
    Task<bool> CanManageAsync(Guid actor, CancellationToken ct = default);
}
