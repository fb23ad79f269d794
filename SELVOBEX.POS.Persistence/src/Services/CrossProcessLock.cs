/*
 * Maps a database name to a lock-file path and takes an exclusive hold on that file. Retries back
 * off from 10 ms, doubling up to a cap of 100 ms (10, 20, 40, 80, 100, 100...). The hold lasts
 * until the returned stream is disposed.
 */
using System.IO;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Lock file shared between processes that use the same database file.</summary>
public static class CrossProcessLock
{
    internal const string BusyMessage = "قاعدة البيانات مشغولة بعملية أخرى؛ أعد المحاولة بعد قليل / The database is busy with another operation; try again shortly";
    internal static string DatabaseKey(string database) => IsMemory(database) ? ":memory:" : Path.GetFullPath(database);
    private static bool IsMemory(string database) => string.IsNullOrWhiteSpace(database) || database == ":memory:" || database.Contains("mode=memory", StringComparison.OrdinalIgnoreCase);
    public static string? FileFor(string database, string purpose)
    {
        if (IsMemory(database)) return null;
        var path = Path.GetFullPath(database);
        var parent = Path.GetDirectoryName(path);
        // For /srv/pos.db and purpose gate, the path is /srv/pos.db.gate.lock.
        return parent is not null && Directory.Exists(parent) ? path + "." + purpose + ".lock" : null;
    }
    public static FileStream? TryAcquire(string path)
    {
        // Only the errors matched by SharingViolation mean the file is busy; any other IOException
        // propagates.
        try { return Open(path); }
        catch (IOException error) when (SharingViolation(error)) { return null; }
    }
    public static async Task<FileStream> AcquireAsync(string path, CancellationToken ct)
    {
        var delay = 10;
        while (true)
        {
            var file = TryAcquire(path);
            if (file is not null) return file;
            // There is no deadline here, so only the token ends the wait.
            await Task.Delay(delay, ct);
            delay = Math.Min(delay * 2, 100);
        }
    }
    public static FileStream Acquire(string path, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        var delay = 10;
        while (true)
        {
            var file = TryAcquire(path);
            if (file is not null) return file;
            // The deadline is checked after an attempt, so even a zero timeout tries once.
            if (DateTime.UtcNow >= deadline) throw new TimeoutException(BusyMessage);
            Thread.Sleep(delay);
            delay = Math.Min(delay * 2, 100);
        }
    }
    private static FileStream Open(string path) => new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
    private static bool SharingViolation(IOException error) { var code = error.HResult & 0xffff; return code is 32 or 33; }
}
