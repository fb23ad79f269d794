/*
 * Audits a copy of the shop database instead of the file itself: the file is opened read-only,
 * CopySnapshotAsync copies it into an in-memory SQLite connection, and a PosDbContext over that
 * copy runs RunCoreAsync for the actor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ConsistencyAuditService
{
    public static async Task<ConsistencyReport> ExecuteAsync(string databasePath, Guid actorId, CancellationToken ct)
    {
        // The in-memory database exists only while this connection stays open, so it must outlive
        // the audit below.
        await using var hydrationConn = new SqliteConnection("Data Source=:memory:");
        await hydrationConn.OpenAsync(ct);

        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 30
        };

        await using (var sourceConn = new SqliteConnection(sourceBuilder.ToString()))
        {
            await sourceConn.OpenAsync(ct).ConfigureAwait(false);
            await CopySnapshotAsync(sourceConn, hydrationConn, ct).ConfigureAwait(false);
        }

        // Passing the open connection, not a connection string, makes the context read the copied
        // data.
        var options = new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlite(hydrationConn)
            .Options;

        await using (var db = new PosDbContext(options, null))
        {
            var service = new ConsistencyAuditService(db);
            return await service.RunCoreAsync(actorId, ct).ConfigureAwait(false);
        }
    }
}
