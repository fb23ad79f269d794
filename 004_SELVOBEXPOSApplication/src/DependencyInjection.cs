/*
 * Registers the authentication service so that each scope gets its own AuthenticationService
 * behind IAuthenticationService.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Authentication;

namespace SELVOBEX.POS.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
