/*
 * A cross-process maintenance lock for one database file. Acquire opens <database>.maintenance
 * with no sharing, retrying until the timeout, so only one process at a time restores, migrates,
 * archives or replaces that database; disposing the returned handle releases the lock and removes
 * the file.
 */
using System.IO;

namespace SELVOBEX.POS.Desktop;

internal static class DatabaseMaintenance
{
    internal static IDisposable Acquire(string database, TimeSpan timeout)
    {
        var path = Path.GetFullPath(database) + ".maintenance";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                return new Lock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(250);
            }
            catch (IOException exception)
            {
                throw new TimeoutException("قاعدة البيانات مشغولة بعملية صيانة أخرى / The database is busy with another maintenance operation", exception);
            }
        }
    }

    private sealed class Lock(FileStream stream) : IDisposable
    {
        public void Dispose() => stream.Dispose();
    }
}
