/*
 * Contracts that bind employees to accounts: a per-user string map, setup, readiness, cash
 * initialization and verification, parent links, an enable switch and device access.
 */
namespace SELVOBEX.POS.Application.Finance;

public interface IEmployeeAccountContext
{
    Task<IReadOnlyDictionary<string, string>> ReadAsync(Guid userId, CancellationToken ct = default);
}

public interface IEmployeeAccountSetupService
{
    Task<EmployeeAccountSetup> ReadAsync(Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<EmployeeAccountRequirement>> ReadinessAsync(Guid actor, CancellationToken ct = default);
    Task SaveBindingAsync(EmployeeAccountInput input, Guid actor, CancellationToken ct = default);
    Task DeleteBindingAsync(Guid userId, Guid actor, CancellationToken ct = default);
    Task InitializeCashAsync(Guid accountId, decimal counted, string reason, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// expectedBook is required and newOpening is nullable; both this and InitializeCashAsync take
    /// a reason string.
    /// </summary>
    Task VerifyCashAsync(Guid accountId, decimal expectedBook, decimal? newOpening, string reason, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// A null parent is allowed; SetEnabledAsync takes no account or user id, only the flag.
    /// </summary>
    Task SetParentAsync(Guid child, Guid? parent, Guid actor, CancellationToken ct = default);
    Task SetEnabledAsync(bool enabled, Guid actor, CancellationToken ct = default);
}

public interface IEmployeeDeviceAccessService
{
    Task<EmployeeDeviceAccess> ReadAsync(Guid employee, Guid actor, CancellationToken ct = default);
    Task SaveAsync(Guid employee, EmployeeDeviceAccess access, Guid actor, CancellationToken ct = default);
}
