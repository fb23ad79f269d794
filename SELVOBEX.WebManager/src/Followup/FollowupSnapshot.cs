/*
 * Makes a consistent, read-only copy of a SQLite database and exposes it through a PosDbContext.
 * OpenAsync measures the source and copies it either into memory or into a new file in a
 * configured workspace, using the SQLite online backup API. The private constructor takes over the
 * copy connection and file. DisposeAsync releases both and deletes the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Persistence;
using SQLitePCL;
using System.Runtime.Versioning;
using InvalidDataException = System.IO.InvalidDataException;

namespace SELVOBEX.WebManager.Followup;

[SupportedOSPlatform("windows")]
public sealed class FollowupSnapshot : IAsyncDisposable
{
    public PosDbContext Database { get; }

    public static async Task<FollowupSnapshot> OpenAsync(string database, CancellationToken ct, long memoryLimit = 128L * 1024 * 1024)
    {
        // The threshold must lie between 0 and 256 MiB; with 0, every non-empty database is copied
        // to disk.
        if (memoryLimit is < 0 or > 256L * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(memoryLimit));
        var settings = new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 1,
        };
        SqliteConnection? copy = null;
        string? temporary = null;
        try
        {
            await using var source = new SqliteConnection(settings.ToString());
            await source.OpenAsync(ct);
            // Busy waiting is turned off, so a locked step returns SQLITE_BUSY at once and the
            // loop below sets the retry timing.
            raw.sqlite3_busy_timeout(source.Handle, 0);
            await using var pages = source.CreateCommand();
            pages.CommandText = "PRAGMA page_size";
            var pageSize = Convert.ToInt64(await pages.ExecuteScalarAsync(ct));
            pages.CommandText = "PRAGMA page_count";
            // Size is page size times page count: for example, 4096 × 50,000 = 204,800,000 bytes
            // exceeds the default 128 MiB and goes to disk; checked turns an overflow into an
            // exception.
            var size = checked(pageSize * Convert.ToInt64(await pages.ExecuteScalarAsync(ct)));
            if (size > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Company exceeds the follow-up snapshot safety limit");
            if (size > memoryLimit)
            {
                // The WebManager folder is taken as the parent of the database's folder.
                string webManager = Directory.GetParent(Path.GetDirectoryName(Path.GetFullPath(database))!)!.FullName;
                string folder = FollowupFiles.Folder(webManager);
                if (!File.Exists(FollowupFiles.ConfigurationPath(webManager))) throw new InvalidOperationException("Configure protected follow-up storage before copying a large database");
                string work = Path.Combine(folder, "work");
                Directory.CreateDirectory(work);
                // A workspace that is a link is refused.
                if ((File.GetAttributes(work) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Invalid snapshot workspace link");
                // One GiB of free space is required beyond the database size.
                if (new DriveInfo(Path.GetPathRoot(work)!).AvailableFreeSpace < size + 1024L * 1024 * 1024) throw new IOException("Insufficient free space for a follow-up snapshot");
                // Each disk open removes up to ten leftover copies older than a day.
                foreach (var old in Directory.EnumerateFiles(work, "followup-*.db").Where(x => File.GetLastWriteTimeUtc(x) < DateTime.UtcNow.AddDays(-1)).Take(10)) DeleteCopy(old);
                temporary = Path.Combine(work, "followup-" + Guid.NewGuid().ToString("N") + ".db");
                // CreateNew fails if the name already exists.
                using (File.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            }
            copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temporary ?? ":memory:", Pooling = false }.ToString());
            await copy.OpenAsync(ct);
            using var backup = raw.sqlite3_backup_init(copy.Handle, "main", source.Handle, "main");
            if (backup is null) throw new InvalidOperationException("Could not prepare the follow-up snapshot");
            var watch = System.Diagnostics.Stopwatch.StartNew();
            for (int step = 0; ; )
            {
                ct.ThrowIfCancellationRequested();
                if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("Follow-up snapshot postponed while the database is busy");
                int code = raw.sqlite3_backup_step(backup, 64);
                // The source can grow during the copy, so the limit is checked again on every
                // step.
                if (raw.sqlite3_backup_pagecount(backup) * pageSize > (temporary is null ? memoryLimit : 8L * 1024 * 1024 * 1024)) throw new InvalidOperationException("The company changed beyond the snapshot safety limit; retry");
                if (code == raw.SQLITE_DONE) return new FollowupSnapshot(copy, temporary);
                if (code is not (raw.SQLITE_OK or raw.SQLITE_BUSY or raw.SQLITE_LOCKED)) throw new InvalidOperationException("Could not read a consistent follow-up snapshot");
                // After a successful step the loop goes straight on, pausing 1 ms only every 16th
                // step; busy or locked results wait 25 ms, all within the 30-second limit.
                if (code == raw.SQLITE_OK && ++step % 16 != 0) continue;
                await Task.Delay(code == raw.SQLITE_OK ? 1 : 25, ct);
            }
        }
        catch
        {
            // On any failure, including cancellation, the partial copy is closed and its file
            // deleted before the error is rethrown.
            if (copy is not null) await copy.DisposeAsync();
            if (temporary is not null) DeleteCopy(temporary);
            throw;
        }
    }

    private readonly SqliteConnection connection;
    private readonly string? temporaryFile;
    private FollowupSnapshot(SqliteConnection connection, string? temporaryFile)
    {
        this.connection = connection;
        this.temporaryFile = temporaryFile;
        Database = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(connection).Options, null);
    }
    public bool UsesDisk => temporaryFile is not null;

    private static void DeleteCopy(string path)
    {
        // Delete errors are ignored, so cleanup never hides the original error.
        foreach (string item in new[] { path, path + "-wal", path + "-shm", path + "-journal" }) try { File.Delete(item); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // The context is disposed before its connection, and the file is deleted even if disposal
        // throws.
        try { await Database.DisposeAsync(); await connection.DisposeAsync(); }
        finally { if (temporaryFile is not null) DeleteCopy(temporaryFile); }
    }
}
