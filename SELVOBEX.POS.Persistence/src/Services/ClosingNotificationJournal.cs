/*
 * A small SQLite journal that remembers which closed shifts have already been reported, so each
 * closing is announced exactly once. InitializeAsync sets the baseline (the shifts closed so far
 * count as reported). GetOrStageAsync returns the staged batch left by an unfinished run, or stages
 * the closings not reported yet under a new batch id; CompleteAsync marks a batch's shifts as
 * reported and drops the batch. A batch id therefore stays the same across retries, which keeps
 * the queued delivery jobs idempotent. The type sits beside its records in Persistence.Services,
 * where its desktop and service callers look for it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class ClosingNotificationJournal(string path)
{
    /// <summary>The consistency journal of a company, next to its database.</summary>
    public static string CompanyPath(string root) => Path.Combine(root, "data", "consistency-closing-journal.db");

    public string FilePath { get; } = Path.GetFullPath(path);
    public bool Exists => File.Exists(FilePath);

    SqliteConnection Open(bool create) => new(new SqliteConnectionStringBuilder
    {
        DataSource = FilePath,
        Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
        Pooling = false,
        DefaultTimeout = 5
    }.ToString());

    static async Task ExecuteAsync(SqliteConnection db, SqliteTransaction? tx, string sql, CancellationToken ct, params (string Name, object Value)[] values)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(ct);
    }

    static Task SchemaAsync(SqliteConnection db, CancellationToken ct) => ExecuteAsync(db, null,
        "CREATE TABLE IF NOT EXISTS Meta (Key TEXT PRIMARY KEY, Value TEXT NOT NULL);" +
        "CREATE TABLE IF NOT EXISTS Reported (ShiftId TEXT PRIMARY KEY);" +
        "CREATE TABLE IF NOT EXISTS Staged (Id TEXT PRIMARY KEY, Closings TEXT NOT NULL, CreatedUtc TEXT NOT NULL);", ct);

    /// <summary>True once a baseline was set; a missing file is not initialized.</summary>
    public async Task<bool> InitializedAsync(CancellationToken ct = default)
    {
        if (!Exists) return false;
        await using var db = Open(false);
        await db.OpenAsync(ct);
        await SchemaAsync(db, ct);
        await using var command = db.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Meta WHERE Key = $key";
        command.Parameters.AddWithValue("$key", "initialized");
        return Convert.ToInt64(await command.ExecuteScalarAsync(ct)) > 0;
    }

    /// <summary>
    /// Sets a new baseline: the given shifts count as reported and any staged batch is dropped,
    /// so only closings after this call are announced.
    /// </summary>
    public async Task InitializeAsync(IEnumerable<Guid> reported, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await using var db = Open(true);
        await db.OpenAsync(ct);
        await SchemaAsync(db, ct);
        await using var tx = (SqliteTransaction)await db.BeginTransactionAsync(ct);
        await ExecuteAsync(db, tx, "DELETE FROM Staged", ct);
        foreach (var id in reported.Distinct())
            await ExecuteAsync(db, tx, "INSERT OR IGNORE INTO Reported (ShiftId) VALUES ($id)", ct, ("$id", id.ToString("N")));
        await ExecuteAsync(db, tx, "INSERT OR REPLACE INTO Meta (Key, Value) VALUES ($key, $value)", ct,
            ("$key", "initialized"), ("$value", DateTime.UtcNow.ToString("O")));
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Returns the unfinished batch when there is one; otherwise stages every given closing that
    /// is not reported yet, oldest first. Null when nothing is pending. Throws when the journal has
    /// no baseline.
    /// </summary>
    public async Task<ClosingNotificationBatch?> GetOrStageAsync(IReadOnlyList<ClosingNotification> closed, CancellationToken ct = default)
    {
        if (!await InitializedAsync(ct)) throw new InvalidDataException("Closing journal baseline is missing");
        await using var db = Open(false);
        await db.OpenAsync(ct);
        await using var tx = (SqliteTransaction)await db.BeginTransactionAsync(ct);
        await using (var staged = db.CreateCommand())
        {
            staged.Transaction = tx;
            staged.CommandText = "SELECT Id, Closings FROM Staged ORDER BY CreatedUtc LIMIT 1";
            await using var reader = await staged.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
                return new ClosingNotificationBatch(reader.GetString(0),
                    JsonSerializer.Deserialize<List<ClosingNotification>>(reader.GetString(1)) ?? []);
        }
        var done = new HashSet<string>();
        await using (var read = db.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT ShiftId FROM Reported";
            await using var reader = await read.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) done.Add(reader.GetString(0));
        }
        var pending = closed.Where(x => !done.Contains(x.Id.ToString("N"))).DistinctBy(x => x.Id).OrderBy(x => x.ClosedUtc).ToList();
        if (pending.Count == 0) return null;
        var batch = new ClosingNotificationBatch(Guid.NewGuid().ToString("N"), pending);
        await ExecuteAsync(db, tx, "INSERT INTO Staged (Id, Closings, CreatedUtc) VALUES ($id, $closings, $at)", ct,
            ("$id", batch.Id), ("$closings", JsonSerializer.Serialize(pending)), ("$at", DateTime.UtcNow.ToString("O")));
        await tx.CommitAsync(ct);
        return batch;
    }

    /// <summary>Marks the batch's shifts as reported; an unknown batch id changes nothing.</summary>
    public async Task CompleteAsync(string batchId, CancellationToken ct = default)
    {
        await using var db = Open(false);
        await db.OpenAsync(ct);
        await using var tx = (SqliteTransaction)await db.BeginTransactionAsync(ct);
        string? json;
        await using (var read = db.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Closings FROM Staged WHERE Id = $id";
            read.Parameters.AddWithValue("$id", batchId);
            json = await read.ExecuteScalarAsync(ct) as string;
        }
        if (json is null) return;
        foreach (var closing in JsonSerializer.Deserialize<List<ClosingNotification>>(json) ?? [])
            await ExecuteAsync(db, tx, "INSERT OR IGNORE INTO Reported (ShiftId) VALUES ($id)", ct, ("$id", closing.Id.ToString("N")));
        await ExecuteAsync(db, tx, "DELETE FROM Staged WHERE Id = $id", ct, ("$id", batchId));
        await tx.CommitAsync(ct);
    }
}
