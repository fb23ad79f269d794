/*
 * Re-registers every scoped interface service implemented in the persistence assembly so that it
 * resolves to a dispatch proxy. Each proxied call reads the database path from its scope's
 * context. Asynchronous calls made while OperationSourceScope has central data for that path wait
 * at that path's gate, then run on a new instance in a fresh service scope. InternalScope counts
 * these calls on the async flow, and while it is positive resolution yields plain instances.
 * Services used inside a proxied call therefore never wait at the gate again. Synchronous calls
 * use a cached plain instance without central data and are rejected with it.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Persistence;

public static class CentralFreshScopes
{
    /// <summary>
    /// Depth of proxied calls on the current asynchronous flow; zero means resolution yields a
    /// proxy.
    /// </summary>
    internal static readonly AsyncLocal<int> InternalScope = new();

    /// <summary>
    /// Scoped services of this assembly are resolved through a proxy: each asynchronous
    /// call with central data in effect gets its own scoped instance inside the per-path
    /// gate; resolution inside such a call gets the plain instance.
    /// </summary>
    public static IServiceCollection EnableCentralFreshScopes(this IServiceCollection services)
    {
        // Registrations made by factory or instance have no ImplementationType and are left
        // unchanged. ToArray copies the matches because Replace alters the collection being
        // enumerated.
        foreach (var descriptor in services.Where(x => x.ServiceType.IsInterface
            && x.ImplementationType?.Assembly == typeof(PosDbContext).Assembly
            && x.Lifetime == ServiceLifetime.Scoped).ToArray())
        {
            var service = descriptor.ServiceType;
            var implementation = descriptor.ImplementationType!;
            services.Replace(ServiceDescriptor.Scoped(service, provider =>
                InternalScope.Value > 0
                    ? ActivatorUtilities.CreateInstance(provider, implementation)
                    : Create(service, implementation, provider)));
        }
        return services;
    }

    private static object Create(Type service, Type implementation, IServiceProvider provider)
    {
        // DispatchProxy.Create returns an object implementing the service interface, and every
        // call on it goes to FreshProxy.Invoke.
        var proxy = (FreshProxy)DispatchProxy.Create(service, typeof(FreshProxy));
        proxy.Provider = provider;
        proxy.Implementation = implementation;
        return proxy;
    }

    public class FreshProxy : DispatchProxy
    {
        internal IServiceProvider Provider = null!;
        internal Type Implementation = null!;
        private object? ordinary;

        protected override object? Invoke(MethodInfo? target, object?[]? args)
        {
            var method = target ?? throw new MissingMethodException();
            args ??= [];
            // The path comes from the connection of the context in the proxy's own scope, and it
            // selects both the central data lookup and the gate.
            var path = Provider.GetRequiredService<PosDbContext>().Database
                .GetDbConnection().DataSource;
            if (method.ReturnType == typeof(Task))
                return InvokeTask(method, args, path);
            if (method.ReturnType.IsGenericType
                && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                // Task<T> methods are routed through InvokeResult with T bound by reflection, so
                // the proxy returns a task of the declared type.
                return typeof(FreshProxy).GetMethod(nameof(InvokeResult),
                        BindingFlags.Instance | BindingFlags.NonPublic)!
                    .MakeGenericMethod(method.ReturnType.GenericTypeArguments)
                    .Invoke(this, [method, args, path]);
            }
            if (OperationSourceScope.ForDatabase(path) is null)
            {
                // Without central data, a synchronous call uses one plain instance, created on
                // first use and reused for this proxy's lifetime.
                ordinary ??= ActivatorUtilities.CreateInstance(Provider, Implementation);
                return Call(method, ordinary, args);
            }
            throw new NotSupportedException("Central scoped services must be asynchronous");
        }

        // The first CancellationToken argument also cancels the gate wait.
        private async Task InvokeTask(MethodInfo method, object[] args, string path)
            => await Run(method, args, path);
        private async Task<T> InvokeResult<T>(MethodInfo method, object[] args, string path)
            => (T)(await Run(method, args, path))!;

        private async Task<object?> Run(MethodInfo method, object[] args, string path)
        {
            // Only calls with central data in effect wait at the per-path gate.
            var gate = OperationSourceScope.ForDatabase(path) is null
                ? null : CentralDatabaseGate.For(path);
            var cancel = args.OfType<CancellationToken>().FirstOrDefault();
            if (gate is not null) await gate.WaitAsync(cancel);
            var previous = InternalScope.Value;
            try
            {
                // The depth is raised before the instance is created. Services resolved during
                // this call are then plain and do not wait at the gate this call holds.
                InternalScope.Value = previous + 1;
                var source = OperationSourceScope.ForDatabase(path);
                // For local central data with no user, the current operator's id is attached for
                // the duration of the call. Remote data, or data that already names a user, gets
                // no extra scope.
                using var remainder = source is { Remote: false, UserId: null }
                    && Provider.GetService<ICurrentUser>()?.UserId is { } operatorId
                    ? OperationSourceScope.Begin(source with { UserId = operatorId }) : null;
                // Each call gets its own scope, so its context and other scoped dependencies are
                // disposed when the call finishes.
                using var scope = Provider.CreateScope();
                var instance = ActivatorUtilities.CreateInstance(scope.ServiceProvider,
                    Implementation);
                var task = (Task)Call(method, instance, args)!;
                await task.ConfigureAwait(false);
                // For Task<T> the result is read from the completed task's Result property by
                // reflection; a plain Task yields null.
                return method.ReturnType.IsGenericType
                    ? task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task)
                    : null;
            }
            finally
            {
                // The depth is restored and the gate released even when the call throws or is
                // cancelled.
                InternalScope.Value = previous;
                gate?.Release();
            }
        }

        private static object? Call(MethodInfo method, object target, object?[] args)
        {
            // Reflection wraps thrown exceptions, so the inner one is rethrown with its original
            // stack trace and the following throw is never reached.
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException ex) when (ex.InnerException is { } inner)
            {
                ExceptionDispatchInfo.Capture(inner).Throw();
                throw;
            }
        }
    }
}
