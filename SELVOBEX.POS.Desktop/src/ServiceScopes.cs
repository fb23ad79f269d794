/*
 * Wraps a new DI scope so callers reach its database context directly and end both with one
 * Dispose.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Creates a service scope that exposes its <see cref="PosDbContext"/> and disposes the
/// scope with it.
/// </summary>
internal static class ServiceScopes
{
    internal static Scope CreateScopeSafe(this IServiceProvider provider) => new(provider.CreateScope());

    internal sealed class Scope(IServiceScope scope) : IDisposable
    {
        /// <summary>
        /// Resolved once at construction, so Db returns the same context for the wrapper's whole
        /// lifetime.
        /// </summary>
        internal PosDbContext Db { get; } = scope.ServiceProvider.GetRequiredService<PosDbContext>();

        public void Dispose() => scope.Dispose();
    }
}
