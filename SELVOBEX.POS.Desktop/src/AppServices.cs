/*
 * Exposes the one DI provider statically; Get fails when Provider is unset or the service is not
 * registered.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace SELVOBEX.POS.Desktop;

/// <summary>Resolves singleton services after App.xaml has created the one DI container.</summary>
internal static class AppServices
{
    internal static IServiceProvider? Provider { get; set; }

    internal static T Get<T>() where T : notnull =>
        Provider!.GetRequiredService<T>();
}
