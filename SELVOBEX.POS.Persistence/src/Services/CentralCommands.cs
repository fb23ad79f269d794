/*
 * Runs a cashier command at most once per request id and replays its stored JSON reply on repeats.
 * The lookup, the command itself and the recording of its result all run inside one serializable
 * transaction, so a concurrent duplicate cannot record a second result. Any failure rolls the
 * whole unit back and clears tracked entities.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Durable transport command identities. Duplicate requests replay the stored reply.</summary>
public sealed class CentralCommands(PosDbContext db)
{
    public async Task<string> ExecuteAsync(Guid requestId, string kind, string payload, Guid actor, Guid terminalId,
        Func<Task<object>> execute, CancellationToken ct = default)
    {
        // Rejects an empty id, a kind outside 1 to 24 characters, or a payload over 524,288
        // characters before any database work.
        if (requestId == Guid.Empty || kind.Length is < 1 or > 24 || payload.Length > 512 * 1024)
        {
            throw new ArgumentException("Invalid central command");
        }

        var hash = WorkstationAdministration.Hash(payload); await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var prior = await db.CashierOperations.AsNoTracking().SingleOrDefaultAsync(x => x.Id == requestId, ct);
            if (prior is not null)
            {
                // A reused id is accepted only if actor, terminal, kind and payload hash all
                // match; otherwise the caller gets an error instead of another request's reply.
                if (prior.UserId != actor || prior.TerminalId != terminalId || prior.Kind != kind || prior.PayloadHash != hash)
                {
                    throw new InvalidOperationException("مرجع العملية مستخدم لطلب مختلف / Operation identity already used");
                }

                return prior.ResultJson;
            }

            var result = await execute();
            var json   = JsonSerializer.Serialize(result, result?.GetType() ?? typeof(object));
            db.CashierOperations.Add(new CashierOperation { Id = requestId, UserId = actor, TerminalId = terminalId, Kind = kind, PayloadHash = hash, ResultJson = json });
            // Saving and committing ignore the token, so a cancellation that arrives after execute
            // has run cannot leave its result unrecorded.
            await db.SaveChangesAsync(CancellationToken.None);
            await tx.CommitAsync(CancellationToken.None);
            return json;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }
}
