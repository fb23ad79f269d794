/*
 * Wraps database writes in a lease. BeginAtomicAsync starts a Serializable transaction, or creates
 * a uniquely named savepoint in the transaction already open on the context. The returned Lease
 * commits or releases that level, or rolls it back. Callers must call CommitAsync before
 * disposing, since disposal otherwise rolls back. Only the outermost lease disposes the
 * transaction, so a finished nested lease leaves the enclosing one usable.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SELVOBEX.POS.Persistence;

/// <summary>
/// One authoritative write unit. Opening a transaction under an already-open enclosing
/// one nests as a savepoint rather than failing. Dispose without Commit rolls the work back.
/// </summary>
internal static class AtomicWrite
{
    internal sealed class Lease : IAsyncDisposable
    {
        private readonly IDbContextTransaction _transaction;
        private readonly string? _savepoint;
        /// <summary>
        /// Once commit or rollback has run, later commit, rollback and dispose calls skip the work.
        /// Disposal still disposes an outer transaction.
        /// </summary>
        private bool _done;

        public Lease(IDbContextTransaction transaction, string? savepoint)
        {
            _transaction = transaction;
            _savepoint = savepoint;
        }

        public async Task CommitAsync(CancellationToken ct = default)
        {
            if (_done) return;
            if (_savepoint is null) await _transaction.CommitAsync(ct);
            else await _transaction.ReleaseSavepointAsync(_savepoint, ct);
            _done = true;
        }

        public async Task RollbackAsync(CancellationToken ct = default)
        {
            if (_done) return;
            // Rollback uses CancellationToken.None rather than the caller's token, so a cancelled
            // caller cannot stop the undo midway.
            if (_savepoint is null) await _transaction.RollbackAsync(CancellationToken.None);
            else
            {
                await _transaction.RollbackToSavepointAsync(_savepoint, CancellationToken.None);
                // Rolling back to a savepoint leaves the savepoint defined, so it is released
                // afterwards to return the enclosing transaction to its prior state.
                await _transaction.ReleaseSavepointAsync(_savepoint, CancellationToken.None);
            }
            _done = true;
        }

        public async ValueTask DisposeAsync()
        {
            // A nested lease never disposes the shared transaction, because the enclosing lease
            // owns it.
            try { if (!_done) await RollbackAsync(); }
            finally { if (_savepoint is null) await _transaction.DisposeAsync(); }
        }
    }

    /// <summary>
    /// The outermost level opens a Serializable transaction; nested calls become
    /// savepoints that inherit the outer isolation.
    /// </summary>
    internal static async Task<Lease> BeginAtomicAsync(
        this PosDbContext db, CancellationToken ct = default)
    {
        var outer = db.Database.CurrentTransaction;
        if (outer is not null)
        {
            // The GUID suffix keeps savepoint names distinct across nesting levels.
            var name = "selvobex_" + Guid.NewGuid().ToString("N");
            await outer.CreateSavepointAsync(name, ct);
            return new Lease(outer, name);
        }
        return new Lease(await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct), null);
    }
}
