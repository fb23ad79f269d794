/*
 * Connects the authentication session hooks to the employee selling lease, acquiring a local lease
 * when a session begins and releasing it when it ends.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Authentication;

namespace SELVOBEX.POS.Persistence.Services;

internal sealed class EmployeeAuthenticationSessions(IServiceScopeFactory scopes) : IAuthenticationSessions
{
    public Task BeginAsync(Guid user, CancellationToken ct = default) => EmployeeSellingSessions.BeginLocalAsync(scopes, user, ct);
    public void End(Guid user) => EmployeeSellingSessions.EndLocal(scopes, user);
}
