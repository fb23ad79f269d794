/*
 * Wires the cashier's service contracts to central: each contract known to CentralRpc becomes a
 * singleton DispatchProxy that forwards every call to one shared CentralClient. A proxied call
 * runs from Invoke into InvokeCore, where optional hooks may replace the arguments before the
 * client call and the result after it. The result is then returned as the contract's Task type.
 * Sign-in, password change and sign-out also go through the client and mirror the session into
 * ICurrentUser. The user store serves only login names.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Identity;
using System.Reflection;

namespace SELVOBEX.POS.Infrastructure.Central;

public static class CentralServiceRegistration
{
    /// Registers every remotable contract as a dynamic proxy over the relay
    /// plus the remote login/login-name resolvers.
    public static IServiceCollection AddCentralServices(this IServiceCollection services, CentralClient client)
    {
        services.AddSingleton(client);
        // Distinct keeps one singleton per contract, since All can name a contract in several
        // entries; hooks are resolved with GetService, so proxies work when none are registered.
        foreach (var contract in CentralRpc.All.Select(x => x.Contract).Distinct())
            services.AddSingleton(contract, provider => CentralServiceProxy.Create(contract, client, provider.GetService<ICentralServiceHooks>()));
        services.AddSingleton<IAuthenticationService, CentralAuthentication>();
        services.AddSingleton<IUserStore, CentralLoginNames>();
        return services;
    }
}

public static class CentralServiceProxyFactory
{
    /// <summary>
    /// Only contracts known to CentralRpc get a proxy; any other type throws
    /// UnauthorizedAccessException before a proxy is built.
    /// </summary>
    public static object Create(Type contract, CentralClient client, ICentralServiceHooks? hooks = null) =>
        CentralRpc.All.Any(x => x.Contract == contract)
            ? CentralServiceProxy.Create(contract, client, hooks)
            : throw new UnauthorizedAccessException("Unknown central service contract");
}

public class CentralServiceProxy : DispatchProxy
{
    private CentralClient client = null!;
    private Type contract = null!;
    private ICentralServiceHooks? hooks;

    internal static object Create(Type contract, CentralClient client, ICentralServiceHooks? hooks = null)
    {
        // DispatchProxy builds a generated type implementing contract, and the fields are filled
        // in afterwards, so the proxy is usable only once this method returns.
        var proxy = (CentralServiceProxy)Create(contract, typeof(CentralServiceProxy));
        proxy.contract = contract;
        proxy.client = client;
        proxy.hooks = hooks;
        return proxy;
    }

    protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? arguments)
    {
        ArgumentNullException.ThrowIfNull(method);
        // Object members are answered locally without calling central: ToString names the
        // contract, the hash follows the client, equality is by reference, and any other object
        // method returns null.
        if (method.DeclaringType == typeof(object))
            return method.Name switch { nameof(ToString) => "Central " + contract.Name, nameof(GetHashCode) => client.GetHashCode(), nameof(Equals) => ReferenceEquals(this, arguments?[0]), _ => null };
        // The return value is not used, and the call runs before any hook or client work.
        CentralRpc.Resolve(contract, method);
        var args = arguments ?? [];
        // The first CancellationToken among the arguments is passed on; with none, the default
        // token cannot cancel the call.
        var ct = args.OfType<CancellationToken>().FirstOrDefault();
        // Plain Task methods carry no result; anything other than Task or Task<T> throws
        // NotSupportedException when called.
        if (method.ReturnType == typeof(Task)) return InvokeVoid(method, args, ct);
        if (!method.ReturnType.IsGenericType || method.ReturnType.GetGenericTypeDefinition() != typeof(Task<>))
            throw new NotSupportedException("Only asynchronous cashier contracts are supported");
        // InvokeTyped is closed over the task's result type so the caller gets a real Task<T>; for
        // Task<int>, MakeGenericMethod yields InvokeTyped<int>.
        return typeof(CentralServiceProxy)
            .GetMethod(nameof(InvokeTyped), BindingFlags.Instance | BindingFlags.NonPublic)!
            .MakeGenericMethod(method.ReturnType.GenericTypeArguments[0])
            .Invoke(this, [method, args, ct]);
    }

    private async Task InvokeVoid(System.Reflection.MethodInfo method, object?[] args, CancellationToken ct) =>
        await InvokeCore(method, args, ct);

    /// <summary>
    /// The client result is cast to T, so an object of another type faults the returned task with
    /// InvalidCastException.
    /// </summary>
    private async Task<T> InvokeTyped<T>(System.Reflection.MethodInfo method, object?[] args, CancellationToken ct) =>
        (T)(await InvokeCore(method, args, ct))!;

    private async Task<object?> InvokeCore(System.Reflection.MethodInfo method, object?[] args, CancellationToken ct)
    {
        // The array returned by BeforeAsync is what the client sends, and AfterAsync's return
        // value replaces the client's result.
        if (hooks is not null) args = await hooks.BeforeAsync(contract, method, args, ct);
        var result = await client.InvokeAsync(contract, method, args, ct);
        return hooks is null ? result : await hooks.AfterAsync(contract, method, result, ct);
    }
}

/// <summary>
/// Keeps ICurrentUser in step with central: a returned session signs the user in locally, and a
/// failed login signs them out.
/// </summary>
internal sealed class CentralAuthentication(CentralClient client, ICurrentUser current) : IAuthenticationService
{
    public async Task<AuthenticationResult> SignInAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        // Blank input is rejected locally and never reaches central; the username is trimmed, but
        // the password is sent as typed.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            return new(false, "أدخل اسم المستخدم وكلمة المرور / Enter your username and password", null, false);
        var reply = await client.LoginAsync(userName.Trim(), password, cancellationToken);
        // Without a session, MustChangePassword fills both the first and fourth fields, so such a
        // reply reads as success with a password-change prompt, while a plain refusal is all false
        // with no message.
        if (reply.Session is { } session)
        {
            current.SignIn(session.UserId, session.UserName, session.Permissions);
            return new(true, null, session.UserName, false);
        }
        current.SignOut();
        return new(reply.MustChangePassword, null, null, reply.MustChangePassword);
    }
    public async Task ChangeOwnPasswordAsync(string userName, string oldPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        // userName is not passed to the client; the session that central returns replaces the
        // local sign-in.
        var session = await client.ChangePasswordAsync(oldPassword, newPassword, cancellationToken);
        current.SignIn(session.UserId, session.UserName, session.Permissions);
    }
    public void SignOut()
    {
        // Sign-out is refused while the client holds a pending operation; otherwise the client
        // session is forgotten before the local user is signed out.
        if (client.Pending is not null)
            throw new System.InvalidOperationException("تحقق من نتيجة العملية المعلقة قبل الخروج / Resolve the pending operation before signing out");
        client.ForgetSession();
        current.SignOut();
    }
}

/// <summary>
/// Only login names come from central; every other member throws NotSupportedException, so
/// credentials are checked through CentralAuthentication.
/// </summary>
internal sealed class CentralLoginNames(CentralClient client) : IUserStore
{
    public Task<IReadOnlyList<string>> GetLoginNamesAsync(CancellationToken cancellationToken = default) => client.GetLoginNamesAsync(cancellationToken);
    public Task<Domain.Identity.User?> FindForAuthenticationAsync(string userName, CancellationToken cancellationToken = default) => throw Unavailable();
    public Task<IReadOnlySet<string>> GetPermissionCodesAsync(Guid userId, CancellationToken cancellationToken = default) => throw Unavailable();
    public Task SetPasswordAsync(Guid userId, string hash, string salt, CancellationToken cancellationToken = default) => throw Unavailable();
    public Task RecordSuccessfulLoginAsync(Guid userId, CancellationToken cancellationToken = default) => throw Unavailable();
    private static Exception Unavailable() => new NotSupportedException("Authentication is performed only on the primary cashier");
}
