/*
 * Audits the ledger in three passes over one in-memory snapshot of account and entry rows, each
 * pass adding a rule and its findings to the shared Collector. Entry arithmetic and per-account
 * balance continuity are checked first, then stored account balances against entry sums, then
 * per-document netting. Only the third pass queries the database again, and only to label the
 * documents that fail.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ConsistencyAuditService
{
    // ═══ ledger & balance engine — arithmetic that must hold, always, with no document in sight. ═══
    // Everything here is computed straight from the persisted account and entry rows.
    private async Task LedgerAsync(Collector result, CancellationToken ct)
    {
        // Accounts are read past the query filters, so every account is checked, not only the
        // current branch's.
        var accounts = await db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking()
            .Select(x => new { x.Id, x.Number, x.Name, x.Balance }).ToListAsync(ct);
        // Only the needed columns are projected, and AsNoTracking keeps the rows out of the change
        // tracker, since nothing is written back.
        var entries = await db.AccountEntries.AsNoTracking()
            .Select(x => new { x.Id, x.AccountId, x.Amount, x.BalanceBefore, x.BalanceAfter, x.Type,
                x.ReferenceType, x.ReferenceId, x.EntryDateUtc }).ToListAsync(ct);
        // Entries whose account is missing from this list are reported under "?" instead of a
        // name.
        var names = accounts.ToDictionary(x => x.Id, x => $"{x.Number} — {x.Name}");

        // (1) Each entry's arithmetic — the smallest statement the ledger can make about itself.
        //     Accounts whose entries all hold on their own are then checked for continuity: their
        //     before/after balances must form one trail from the opening balance.
        var arithmetic = entries.Where(x => x.BalanceAfter != x.BalanceBefore + x.Amount)
            .Select(x => new ConsistencyFinding("LEDGER-ENTRY", ConsistencySeverity.Error, "Account",
                names.GetValueOrDefault(x.AccountId, "?"),
                $"القيد {x.Id} (الحساب {names.GetValueOrDefault(x.AccountId, "?")}): الرصيد بعد ({x.BalanceAfter}) ≠ الرصيد قبل ({x.BalanceBefore}) + المبلغ ({x.Amount}) / Entry balance after ({x.BalanceAfter}) ≠ balance before ({x.BalanceBefore}) + amount ({x.Amount})",
                x.EntryDateUtc)).ToList();
        // The continuity check runs once per account, over that account's entries only.
        foreach (var g in entries.GroupBy(x => x.AccountId))
        {
            // An account with any failing entry was already reported by the arithmetic pass, so it
            // is skipped here rather than reported twice.
            if (g.Any(x => x.BalanceAfter != x.BalanceBefore + x.Amount)) continue; // covered above
            // The before/after pairs are passed unsorted, so the trail is judged from the pairs
            // themselves, not from entry dates.
            if (ContinuousBalanceTrail(g.Select(x => (x.BalanceBefore, x.BalanceAfter))))
                continue;
            // The three most recent entries are shown as the reference type plus the first eight
            // characters of the reference id, which is enough to find the documents for review.
            var sample = string.Join(", ", g.OrderByDescending(x => x.EntryDateUtc).Take(3)
                .Select(x => $"{x.ReferenceType} {x.ReferenceId.ToString()[..8]}"));
            // The finding is dated by the account's latest entry; the nullable cast makes Max
            // return null instead of throwing on an empty sequence.
            arithmetic.Add(new ConsistencyFinding("LEDGER-ENTRY", ConsistencySeverity.Error, "Account",
                names.GetValueOrDefault(g.Key, "?"),
                $"اتصال أرصدة القيود غير سليم: لا يمكن وصل جميع أرصدة قبل/بعد في مسار واحد من الرصيد الافتتاحي؛ أمثلة مراجع للمراجعة: {sample} / Entry balance continuity is broken: the before/after balances cannot form one complete trail from the opening balance; sample references for review: {sample}",
                g.Max(x => (DateTime?)x.EntryDateUtc)));
        }
        // The checked count is every entry, although a continuity finding covers a whole account.
        result.Add("LEDGER-ENTRY", "حساب القيود واتصال أرصدتها / Entry arithmetic and balance continuity", "الرصيد بعد = قبل + المبلغ، واتصال أرصدة الحساب / Balance after = before + amount, with a continuous account balance trail", entries.Count, ConsistencySeverity.Error, arithmetic);

        // (2) Each account's balance against the sum of its entries.
        var sums = entries.GroupBy(x => x.AccountId).ToDictionary(x => x.Key, x => x.Sum(e => e.Amount));
        // An account with no entries sums to 0, so a nonzero balance with no entries is flagged;
        // for example, a balance of 150 against entries summing to 120 reports off by 30.
        var balances = accounts.Where(x => x.Balance != sums.GetValueOrDefault(x.Id))
            .Select(x => new ConsistencyFinding("LEDGER-ACCOUNT", ConsistencySeverity.Error, "Account",
                $"{x.Number} — {x.Name}",
                $"رصيد الحساب ({x.Balance}) ≠ مجموع قيوده ({sums.GetValueOrDefault(x.Id)}) — الفرق {x.Balance - sums.GetValueOrDefault(x.Id)} / Account balance ({x.Balance}) ≠ sum of its entries ({sums.GetValueOrDefault(x.Id)}) — off by {x.Balance - sums.GetValueOrDefault(x.Id)}")).ToList();
        // The checked count is every account, including those of other branches.
        result.Add("LEDGER-ACCOUNT", "رصيد كل حساب / Each account balance", "رصيد الحساب = مجموع قيوده / Account balance = sum of its entries", accounts.Count, ConsistencySeverity.Error, balances);

        // (3) Each document's own entries must net to zero across their two sides. Only non-normal
        //     transfer entries and the opening-balance and employee cash opening postings take part.
        var documents = entries
            .Where(x => x.Type is FinancialEntryType.TransferOut or FinancialEntryType.TransferIn
                || x.ReferenceType == "OpeningBalancePosting"
                || x.ReferenceType == "OpeningBalanceCorrection"
                || x.ReferenceType == "EmployeeCashOpening")
            .GroupBy(x => (x.ReferenceType, x.ReferenceId))
            .ToList();
        // For example, +500 and −500 net to zero and pass, while +500 and −450 leave 50 and
        // produce a finding.
        var unbalanced = documents.Where(x => x.Sum(e => e.Amount) != 0).ToList();
        // Labels are resolved only for the documents that actually produce a finding.
        var labels = await LabelsAsync(unbalanced.Select(x => x.Key).ToList(), ct);
        // The checked count is every qualifying document, while findings cover only the unbalanced
        // ones, each labelled by its (ReferenceType, ReferenceId) key.
        result.Add("LEDGER-DOCUMENT", "توازن قيود كل مستند / Each document's entries balance", "مجموع طرفي قيود المستند الواحد = صفر / The two sides of every document net to zero", documents.Count, ConsistencySeverity.Error, unbalanced
            .Select(x => new ConsistencyFinding("LEDGER-DOCUMENT", ConsistencySeverity.Error, "Account",
                labels[x.Key], $"صافي قيود {x.Key.ReferenceType} راجع = {x.Sum(e => e.Amount)} بدلاً من صفر — {x.Count()} قيد غير متوازن / {x.Key.ReferenceType} lines don't net to zero — off by {x.Sum(e => e.Amount)} across {x.Count()} entries")).ToList());
    }
}
