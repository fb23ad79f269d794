/*
 * Declares where the single unconfirmed central write is persisted and the optional hooks run
 * around relayed calls; Clear takes the request id it expects to remove.
 */
namespace SELVOBEX.POS.Infrastructure.Central;

public interface ICentralPendingStore
{
    CentralPendingOperation? Read();
    void Save(CentralPendingOperation operation);
    void Clear(Guid expectedRequestId);
}

/// <summary>
/// Optional client-side seam run around every relayed central call.
/// </summary>
public interface ICentralServiceHooks
{
    Task<object?[]> BeforeAsync(Type contract, System.Reflection.MethodInfo method, object?[] arguments, CancellationToken ct);
    Task<object?> AfterAsync(Type contract, System.Reflection.MethodInfo method, object? value, CancellationToken ct);
}
