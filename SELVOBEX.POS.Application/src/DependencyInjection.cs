/*
 * Registers the services this layer implements itself: each scope gets its own
 * AuthenticationService behind IAuthenticationService, and its own PosSetupService.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Authentication;

namespace SELVOBEX.POS.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<PosSetupService>();
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
