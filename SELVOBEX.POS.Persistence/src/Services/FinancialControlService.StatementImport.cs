/*
 * Stages a statement import into the EF Core context for an active bank or card account. It first
 * loads all reconciliation events and the account's statements, then either adds a Restore event
 * for an identical earlier file or adds a new statement with its lines and an Import event.
 * Nothing is saved here, so the caller must save the context afterwards.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService : IFinancialControlService
{
    /// <summary>Imports a bank or card statement unless its period overlaps an active one; reimporting a cancelled identical file restores it.</summary>
    private async Task<Guid> ImportStatementCoreAsync(Guid accountId, DateTime start, DateTime end, decimal opening, decimal closing, string sourceSha, string sha, List<BankStatementLine> lines, Guid actor, CancellationToken ct)
    {
        if (!await db.FinancialAccounts.AnyAsync(x => x.Id == accountId && x.IsActive && (x.Type == AccountType.Bank || x.Type == AccountType.Card), ct)) throw new InvalidOperationException("اختر حساب بنك أو شبكة نشطًا / Select an active bank or card account");
        // Loads every reconciliation event, not only this account's, because both Cancelled and
        // the restore lookup below read from it.
        var history = await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct);
        var current = await db.BankStatements.AsNoTracking().Where(x => x.AccountId == accountId).ToListAsync(ct);
        // The periods are treated as half-open, so touching periods pass: an existing Jan 1–Feb 1
        // statement against a new Feb 1–Mar 1 fails EndUtc > start. Statements for which Cancelled
        // returns true are skipped.
        if (current.Any(x => x.StartUtc < end && x.EndUtc > start && !Cancelled(history, x.Id))) throw new InvalidOperationException("كُشف مكرر أو فترة متداخلة؛ راجع الكشف المحفوظ / Duplicate file or overlapping statement period");
        // Only sha is compared with ImportSha256; sourceSha goes only into the snapshot.
        var same = current.SingleOrDefault(x => x.ImportSha256 == sha);
        if (same is not null)
        {
            // Single throws unless exactly one Cancel event for this statement has no event
            // reversing it.
            var cancel = history.Single(x => x.StatementId == same.Id && x.Action == "Cancel" && !history.Any(r => r.ReversesId == x.Id));
            db.BankReconciliationEvents.Add(new BankReconciliationEvent { StatementId = same.Id, Action = "Restore", ReversesId = cancel.Id, Reason = "Reimport of the same reviewed draft", CreatedById = actor });
            return same.Id;
        }
        var statement = new BankStatement { AccountId = accountId, StartUtc = start, EndUtc = end, OpeningBalance = opening, ClosingBalance = closing, ImportSha256 = sha, CreatedById = actor };
        db.BankStatements.Add(statement);
        // This assigns StatementId on the caller's line objects themselves.
        foreach (var line in lines) { line.StatementId = statement.Id; db.BankStatementLines.Add(line); }
        db.BankReconciliationEvents.Add(new BankReconciliationEvent { StatementId = statement.Id, Action = "Import", Reason = "CSV import with balance validation", SnapshotJson = JsonSerializer.Serialize(new { SourceSha256 = sourceSha, Rows = lines.Count }), CreatedById = actor });
        return statement.Id;
    }
}
