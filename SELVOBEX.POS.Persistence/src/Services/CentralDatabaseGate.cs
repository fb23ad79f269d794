/*
 * Gives each database one shared gate per process, keyed by full path with case ignored. Each gate
 * pairs a one-slot semaphore with an optional lock file, so only one operation runs at a time
 * across threads and processes. Callers either pair WaitAsync with Release or take a lease from
 * Acquire.
 */
using System.Collections.Concurrent;
using System.IO;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Process-local owner for a central database.</summary>
public static class CentralDatabaseGate
{
    private static readonly ConcurrentDictionary<string, DatabaseGate> Gates = new(StringComparer.OrdinalIgnoreCase);
    public static DatabaseGate For(string database) => Gates.GetOrAdd(CrossProcessLock.DatabaseKey(database), key => new DatabaseGate(key));
}

public sealed class DatabaseGate
{
    private readonly SemaphoreSlim local = new(1, 1);
    private readonly string? lockFile;
    private FileStream? held;
    /// <summary>
    /// The lock file is null for in-memory databases or when the directory is missing, and the gate
    /// then only serializes work within this process.
    /// </summary>
    internal DatabaseGate(string database) => lockFile = CrossProcessLock.FileFor(database, "gate");

    /// <summary>Caller releases after the gated operation.</summary>
    public async Task WaitAsync(CancellationToken ct = default)
    {
        await local.WaitAsync(ct);
        // If the lock file cannot be taken, the semaphore slot is returned so the gate is not left
        // held.
        try { held = lockFile is null ? null : await CrossProcessLock.AcquireAsync(lockFile, ct); }
        catch { local.Release(); throw; }
    }
    public void Release() { var file = held; held = null; try { file?.Dispose(); } finally { local.Release(); } }

    /// <summary>Bounded gate acquisition; disposing the returned lease releases the gate once.</summary>
    public IDisposable Acquire(TimeSpan timeout)
    {
        if (!local.Wait(timeout)) throw new TimeoutException(CrossProcessLock.BusyMessage);
        try { held = lockFile is null ? null : CrossProcessLock.Acquire(lockFile, timeout); }
        catch { local.Release(); throw; }
        return new Lease(this);
    }
    private sealed class Lease(DatabaseGate gate) : IDisposable
    {
        private int done;
        public void Dispose() { if (Interlocked.Exchange(ref done, 1) == 0) gate.Release(); }
    }
}
