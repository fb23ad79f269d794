/*
 * Switches the SQLite journal between write-ahead logging for concurrent use and the rollback
 * journal for single-file copies, and frees file handles so the database file can be copied.
 * EnableWalAsync reports the journal mode the database ended in. SingleFile and TrySingleFile take
 * an open connection out of WAL. Release drops pooled connections before folding the WAL back into
 * the main file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence;

public static class DatabaseJournal
{
    public static async Task<string> EnableWalAsync(PosDbContext db, CancellationToken cancellationToken = default)
    {
        SqliteConnection connection = (SqliteConnection)db.Database.GetDbConnection();
        // Records whether this method opened the connection, so a connection that EF Core already
        // holds open is left open afterwards.
        bool opened = connection.State != System.Data.ConnectionState.Open;
        if (opened)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=WAL";
            try
            {
                return Convert.ToString(await command.ExecuteScalarAsync(cancellationToken));
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode is 5 or 6)
            {
                // When the database is busy or locked (SQLite codes 5 and 6), the mode can't
                // change, so the current mode is read and returned instead of failing.
                command.CommandText = "PRAGMA journal_mode";
                return Convert.ToString(await command.ExecuteScalarAsync(cancellationToken));
            }
        }
        finally
        {
            if (opened)
            {
                await connection.CloseAsync();
            }
        }
    }

    public static void SingleFile(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=DELETE";
        string mode = Convert.ToString(command.ExecuteScalar());
        // An in-memory database reports memory, which is accepted along with delete.
        if (mode is not ("delete" or "memory"))
        {
            throw new InvalidOperationException($"Database copy could not leave WAL mode ({mode})");
        }
    }

    /// <summary>
    /// Turns busy or locked errors and a refused mode change into false; any other exception still
    /// propagates.
    /// </summary>
    public static bool TrySingleFile(SqliteConnection connection)
    {
        try
        {
            SingleFile(connection);
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 5 or 6)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public static void Release(string databasePath)
    {
        // This is best effort: SQLite, I/O and permission failures are swallowed, so the caller is
        // not told whether the checkpoint ran.
        try
        {
            // Pooled connections keep the file open after they are disposed, so every pool is
            // cleared first.
            SqliteConnection.ClearAllPools();
            if (!File.Exists(databasePath))
            {
                return;
            }

            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
                DefaultTimeout = 2
            };
            using SqliteConnection connection = new(builder.ToString());
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // Pooling is off so this connection really closes on dispose; the TRUNCATE checkpoint
            // writes the WAL into the main file and empties the WAL.
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            command.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
