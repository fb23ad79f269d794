/*
 * Closes the life of a bank statement. Finalizing needs a draft whose every line is explained by a
 * live match, whose saved opening entries and rebuilt opening still hold, and whose book balance
 * at the period end equals the statement's closing balance; the Finalize event keeps a snapshot of
 * the lines and their matches. Cancelling archives a draft with no live matches; reimporting the
 * same file restores it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService
{
    public async Task FinalizeStatementAsync(Guid id, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.bank.reconcile", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        await Atomic(async () =>
        {
            var statement = await DraftStatement(id, ct);
            var events = await db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == id).ToListAsync(ct);
            // The newest Opening event holds the entries still outstanding at the period start;
            // SetOpeningAsync must have run, even with an empty list.
            var opening = events.Where(x => x.Action == "Opening").OrderByDescending(x => x.CreatedAtUtc).FirstOrDefault()
                ?? throw new InvalidOperationException("احفظ القيود المعلقة الافتتاحية أولًا / Save the opening outstanding entries first");
            await ValidateOpening(statement, EntryIds(opening), ct);
            var lines = await db.BankStatementLines.AsNoTracking().Where(x => x.StatementId == id).OrderBy(x => x.Ordinal).ToListAsync(ct);
            var matches = ActiveMatches(events);
            if (lines.Any(l => !matches.Any(m => m.StatementLineId == l.Id)))
                throw new InvalidOperationException("طابق كل حركات الكشف قبل الاعتماد / Match every statement line before finalizing");
            // Every matched entry must still be on the account inside the period with the amounts
            // its line was matched to.
            var matchedIds = matches.SelectMany(EntryIds).ToArray();
            var matched = await db.AccountEntries.AsNoTracking().Where(x => matchedIds.Contains(x.Id)
                && x.AccountId == statement.AccountId && x.EntryDateUtc >= statement.StartUtc && x.EntryDateUtc < statement.EndUtc)
                .ToDictionaryAsync(x => x.Id, x => x.Amount, ct);
            if (matched.Count != matchedIds.Distinct().Count() || matches.Any(m => EntryIds(m).Sum(e => matched[e]) != lines.Single(l => l.Id == m.StatementLineId).Amount))
                throw new InvalidOperationException("المطابقة السابقة لم تعد تفسر الفرق أو لم تعد ضمن قيود الكشف / Previous matches no longer explain this ledger state");
            var bookEnd = await BookAt(statement.AccountId, statement.EndUtc, ct);
            if (bookEnd != statement.ClosingBalance)
                throw new InvalidOperationException($"رصيد الدفتر في نهاية الكشف {bookEnd:0.####} لا يساوي الختامي / Book balance at statement end is {bookEnd:0.####}");
            var json = JsonSerializer.Serialize(new
            {
                statement.StartUtc, statement.EndUtc, statement.OpeningBalance, statement.ClosingBalance, BookEnd = bookEnd,
                OpeningEntries = EntryIds(opening),
                Lines = lines.Select(l => new { l.Id, l.Ordinal, l.Amount, Entries = EntryIds(matches.First(m => m.StatementLineId == l.Id)) })
            });
            db.BankReconciliationEvents.Add(new BankReconciliationEvent
            {
                StatementId = id, Action = "Finalize", Reason = reason, CreatedById = actor,
                SnapshotJson = json, EntryIdsJson = JsonSerializer.Serialize(matchedIds)
            });
            return true;
        }, ct);
    }

    public async Task CancelStatementAsync(Guid id, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.bank.reconcile", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        await Atomic(async () =>
        {
            // DraftStatement refuses finalized and already cancelled statements.
            await DraftStatement(id, ct);
            var events = await db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == id).ToListAsync(ct);
            if (ActiveMatches(events).Count > 0)
                throw new InvalidOperationException("ألغِ المطابقات قبل إلغاء المسودة / Unmatch the draft before cancelling it");
            db.BankReconciliationEvents.Add(new BankReconciliationEvent { StatementId = id, Action = "Cancel", Reason = reason, CreatedById = actor });
            return true;
        }, ct);
    }
}
