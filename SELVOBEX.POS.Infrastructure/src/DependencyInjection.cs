/*
 * Registers what this layer provides to the desktop and the hosts: one signed-in user holder for
 * the process, the password hasher and the system clock. A host that needs a user per request
 * registers its own scoped ICurrentUser afterwards, which then takes precedence.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Infrastructure.Security;

namespace SELVOBEX.POS.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<ICurrentUser, CurrentUser>();
        services.AddSingleton<IPasswordHasher, PasswordHasher>();
        services.TryAddSingleton(TimeProvider.System);
        return services;
    }
}
