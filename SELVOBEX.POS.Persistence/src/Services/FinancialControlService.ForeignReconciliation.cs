/*
 * Records bank reconciliation as an append-only trail of BankReconciliationEvent rows and lists
 * open supplier or customer debts. Match, Unmatch, Opening, Approve and Cancel are each written as
 * a new event, and an earlier event is withdrawn by adding one whose VoidsEventId points at it.
 * The ledger entry ids an event covers are stored as a JSON list and read back through EntryIds.
 * Every statement operation first loads the statement through DraftStatement, which throws unless
 * it is still a draft. Each method only adds the event to the change tracker; none of them saves,
 * so the caller must persist the changes afterwards.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService : IFinancialControlService
{
    /// <summary>
    /// Links one bank statement row to one or more ledger entries on the statement's account after
    /// checking that the amounts agree. The operation fails if the row or any of the entries is
    /// already matched.
    /// </summary>
    public async Task<bool> AddMatchAsync(Guid statementId, Guid lineId, IReadOnlyList<Guid> entries, string reason, Guid actor, CancellationToken ct)
    {
        // Called first so that approved or cancelled statements throw before anything else is
        // read.
        var statement = await DraftStatement(statementId, ct);
        // Requires that the line belongs to this statement; SingleAsync throws when it does not.
        var line = await db.BankStatementLines.AsNoTracking().SingleAsync(x => x.Id == lineId && x.StatementId == statementId, ct);
        // Events from every statement are considered, so a ledger entry matched on another
        // statement also blocks this match.
        var matches = ActiveMatches(await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct));
        if (matches.Any(x => x.StatementLineId == lineId) || matches.SelectMany(EntryIds).Intersect(entries).Any())
            throw new InvalidOperationException("حركة البنك أو الدفتر مطابقة سابقًا / Statement or ledger entry is already matched");
        // Only entries on the statement's own account are loaded, so an id from another account
        // drops out here and fails the count check below.
        var ledger = await db.AccountEntries.AsNoTracking()
            .Where(x => entries.Contains(x.Id) && x.AccountId == statement.AccountId)
            .ToListAsync(ct);
        // The count check also rejects repeated ids: [a, a] loads a single row, so 1 != 2. The sum
        // must be exact. Entries of 300 and 200 pass against a row of 500, and 300 and 150 do not.
        if (ledger.Count != entries.Count || ledger.Sum(x => x.Amount) != line.Amount)
            throw new InvalidOperationException("الحساب أو مجموع الحركات لا يطابق سطر البنك / Account or ledger sum does not match the statement row");
        db.BankReconciliationEvents.Add(new BankReconciliationEvent
        {
            StatementId = statementId,
            StatementLineId = lineId,
            Action = "Match",
            EntryIdsJson = JsonSerializer.Serialize(entries),
            Reason = reason,
            CreatedById = actor,
        });
        return true;
    }

    /// <summary>
    /// Adds an Unmatch event that voids the event matchId. The earlier Match row is left in place.
    /// </summary>
    public async Task<bool> RemoveMatchAsync(Guid statementId, Guid matchId, string reason, Guid actor, CancellationToken ct)
    {
        await DraftStatement(statementId, ct);
        db.BankReconciliationEvents.Add(new BankReconciliationEvent
        {
            StatementId = statementId,
            Action = "Unmatch",
            VoidsEventId = matchId,
            Reason = reason,
            CreatedById = actor,
        });
        return true;
    }

    /// <summary>
    /// Includes one ledger entry dated before the statement start as part of the draft's opening
    /// position.
    /// </summary>
    public async Task<bool> AddOpeningAsync(Guid statementId, Guid entryId, string reason, Guid actor, CancellationToken ct)
    {
        var statement = await DraftStatement(statementId, ct);
        // SingleAsync throws unless the entry exists, belongs to the statement's account and has
        // EntryDateUtc before StartUtc.
        var entry = await db.AccountEntries.AsNoTracking().Where(x => x.Id == entryId && x.AccountId == statement.AccountId && x.EntryDateUtc < statement.StartUtc).SingleAsync(ct);
        // Void events carry no entry ids, so EntryIds returns an empty list for them and they
        // never trigger this check.
        var openingEvents = db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == statementId && x.Action == "Opening").ToList();
        if (openingEvents.Any(x => EntryIds(x).Contains(entryId) && !openingEvents.Any(v => v.VoidsEventId == x.Id)))
            throw new InvalidOperationException("القيد مضاف أصلاً / Entry is already included");
        db.BankReconciliationEvents.Add(new BankReconciliationEvent
        {
            StatementId = statementId,
            Action = "Opening",
            EntryIdsJson = JsonSerializer.Serialize(new[] { entryId }),
            Reason = reason,
            CreatedById = actor,
        });
        return true;
    }

    /// <summary>
    /// Withdraws an opening entry by adding a voiding Opening event; the original event is kept.
    /// </summary>
    public async Task<bool> RemoveOpeningAsync(Guid statementId, Guid entryId, string reason, Guid actor, CancellationToken ct)
    {
        await DraftStatement(statementId, ct);
        var events = await db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == statementId && x.Action == "Opening").ToListAsync(ct);
        // Picks the first Opening event that lists the entry and that no other event in the list
        // voids. A void event has no ids, so it is never chosen here.
        var active = events.FirstOrDefault(x => EntryIds(x).Contains(entryId) && !events.Any(v => v.VoidsEventId == x.Id));
        if (active is null) throw new InvalidOperationException("القيد غير مضاف / Opening entry is not in this draft");
        db.BankReconciliationEvents.Add(new BankReconciliationEvent
        {
            StatementId = statementId,
            Action = "Opening",
            VoidsEventId = active.Id,
            Reason = reason,
            CreatedById = actor
        });
        return true;
    }

    /// <summary>
    /// Builds the open debts for one company, using suppliers and purchase invoices when kind is
    /// Purchase and customers and sales invoices otherwise. Only debts with a positive amount due
    /// are returned.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceDebt>> OpenInvoiceDebtsAsync(string kind, Guid companyId, CancellationToken ct)
    {
        var purchase = kind == FinancialObligationKinds.Purchase;
        // Partner names are keyed by id. A missing partner is shown as "—".
        var names = purchase
            ? await db.Suppliers.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.NameAr, ct)
            : await db.Customers.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.NameAr, ct);
        // Ids from Opening events of all statements that no other event voids are collected, and any
        // opening balance posting whose Id appears among them is left out of the result.
        var openingEvents = await db.BankReconciliationEvents.Where(x => x.Action == "Opening").ToListAsync(ct);
        var openingIds = openingEvents.Where(x => !openingEvents.Any(v => v.VoidsEventId == x.Id))
            .SelectMany(EntryIds).Distinct().ToArray();
        var corrections = await db.OpeningBalanceCorrections.AsNoTracking().ToListAsync(ct);
        // Only the adjustments for the chosen kind are loaded. The others stay null, which is why
        // the local functions below use the null-forgiving operator.
        var debits = purchase ? null : await db.SalesDebitNotes.AsNoTracking().ToListAsync(ct);
        var credits = purchase ? null : await db.SalesCreditNotes.AsNoTracking().ToListAsync(ct);
        var returns = purchase ? await db.PurchaseReturnRecords.AsNoTracking().ToListAsync(ct) : null;
        var openings = (await db.OpeningBalancePostings.AsNoTracking()
            .Where(x => x.Kind == kind && x.CompanyId == companyId && !openingIds.Contains(x.Id))
            .ToListAsync(ct))
            .Select(OpeningDue);
        // The starting due amount is GrandTotal - PaidAmount. PurchaseDue or SalesDue then adjusts
        // it.
        var invoices = purchase
            ? (await db.PurchaseInvoices.AsNoTracking().Where(x => x.CompanyId == companyId)
                .Select(x => new InvoiceDebt(x.Id, x.SupplierId, names.GetValueOrDefault(x.SupplierId, "—"), x.InvoiceNumber, x.IssuedAtUtc, x.GrandTotal - x.PaidAmount)).ToListAsync(ct)).Select(PurchaseDue)
            : (await db.SalesInvoices.AsNoTracking().Where(x => x.CompanyId == companyId)
                .Select(x => new InvoiceDebt(x.Id, x.CustomerId, names.GetValueOrDefault(x.CustomerId, "—"), x.InvoiceNumber, x.FulfilledAtUtc, x.GrandTotal - x.PaidAmount)).ToListAsync(ct)).Select(SalesDue);
        // Opening balances and invoices are merged, and the list is sorted by partner name and
        // then by issue date.
        return invoices.Concat(openings).Where(x => x.Due > 0).OrderBy(x => x.Partner).ThenBy(x => x.IssuedUtc).ToList();
        // The number is "OP-" followed by the first 8 hex digits of the posting id. Due is Amount
        // plus the correction deltas, floored at 0. For example, 1000 with deltas -200 and +50
        // gives 850.
        InvoiceDebt OpeningDue(OpeningBalancePosting o)
            => new(o.Id, o.TargetId, names.GetValueOrDefault(o.TargetId, "—"), "OP-" + o.Id.ToString("N")[..8], o.EffectiveAtUtc, Math.Max(0, o.Amount + corrections.Where(c => c.PostingId == o.Id).Sum(c => c.Delta)));

        // Debit notes raise the due amount and credit notes lower it, floored at 0. For example, a
        // total of 500 with 200 paid gives 300, and a debit of 50 with a credit of 120 leaves 230.
        InvoiceDebt SalesDue(InvoiceDebt x)
            => x with { Due = Math.Max(0, x.Due + debits!.Where(r => r.SalesInvoiceId == x.Id).Sum(r => r.DueTotal) - credits!.Where(r => r.SalesInvoiceId == x.Id).Sum(r => r.DueReduction)) };

        // Purchase returns lower the due amount, which never goes below 0.
        InvoiceDebt PurchaseDue(InvoiceDebt x)
            => x with { Due = Math.Max(0, x.Due - returns!.Where(r => r.PurchaseInvoiceId == x.Id).Sum(r => r.DueReduction)) };
    }


    /// <summary>
    /// Returns null when the voucher has no allocation against an invoice of this company and kind.
    /// Otherwise it collects the settlement data and hands it to DerivedAppliedAtUtc.
    /// </summary>
    public async Task<decimal?> PaymentAppliedAtAsync(Guid invoiceId, string kind, Guid voucherId, Guid companyId, CancellationToken ct)
    {
        var purchase = kind == FinancialObligationKinds.Purchase;
        var invoiceIds = purchase
            ? await db.PurchaseInvoices.AsNoTracking().Where(x => x.CompanyId == companyId).Select(x => x.Id).ToArrayAsync(ct)
            : await db.SalesInvoices.AsNoTracking().Where(x => x.CompanyId == companyId).Select(x => x.Id).ToArrayAsync(ct);
        // Each allocation is paired with the invoice id of its voucher and kept only when that
        // invoice belongs to the company.
        var allocations = purchase
            ? await db.VoucherAllocations.AsNoTracking().Join(db.SupplierVouchers.AsNoTracking(), a => a.VoucherId, v => v.Id, (a, v) => new { Allocation = a, v.PurchaseInvoiceId })
                .Where(x => invoiceIds.Contains(x.PurchaseInvoiceId!.Value)).Select(x => new SettlementAllocation(x.Allocation.VoucherId, x.Allocation.OpeningBalancePostingId, x.PurchaseInvoiceId, x.Allocation.AmountApplied)).ToListAsync(ct)
            : await db.VoucherAllocations.AsNoTracking().Join(db.CustomerVouchers.AsNoTracking(), a => a.VoucherId, v => v.Id, (a, v) => new { Allocation = a, v.SalesInvoiceId })
                .Where(x => invoiceIds.Contains(x.SalesInvoiceId!.Value)).Select(x => new SettlementAllocation(x.Allocation.VoucherId, x.Allocation.OpeningBalancePostingId, x.SalesInvoiceId, x.Allocation.AmountApplied)).ToListAsync(ct);
        if (allocations.All(x => x.VoucherId != voucherId)) return null;
        // The target is invoiceId when the voucher has an allocation against it. Otherwise it is the
        // opening balance posting of the voucher's first allocation when one is set, and otherwise
        // that allocation's invoice.
        var target = allocations.Any(x => x.VoucherId == voucherId && (x.OpeningBalancePostingId ?? x.InvoiceId) == invoiceId)
            ? invoiceId
            : allocations.First(x => x.VoucherId == voucherId).OpeningBalancePostingId ?? allocations.First(x => x.VoucherId == voucherId).InvoiceId!.Value;
        // Corrections are joined to their postings so that only corrections on postings of the
        // same kind are kept.
        var corrections = await db.OpeningBalanceCorrections.AsNoTracking()
            .Join(db.OpeningBalancePostings.AsNoTracking(), correction => correction.PostingId, opening => opening.Id, (correction, opening) => new { correction.Id, correction.PostingId, correction.Delta, opening.Kind })
            .Where(x => x.Kind == kind).ToListAsync(ct);
        var debits = purchase ? null : await db.SalesDebitNotes.AsNoTracking().ToListAsync(ct);
        var credits = purchase ? null : await db.SalesCreditNotes.AsNoTracking().ToListAsync(ct);
        var returns = purchase ? await db.PurchaseReturnRecords.AsNoTracking().ToListAsync(ct) : null;
        // Projects every voucher of the chosen kind, cancelled ones included (Cancelled is carried
        // along). Supplier vouchers use PaidAtUtc and customer vouchers use ReceivedAtUtc.
        IReadOnlyList<Voucher> AppliedSource()
            => (purchase
                ? db.SupplierVouchers.AsNoTracking().Select(v => new Voucher(v.Id, v.PaidAtUtc, v.Amount, v.Cancelled, v.EntryFingerprint, v.VoucherNumber, v.Method, v.BankReference, v.Notes, v.ReceiptPath))
                : db.CustomerVouchers.AsNoTracking().Select(v => new Voucher(v.Id, v.ReceivedAtUtc, v.Amount, v.Cancelled, v.EntryFingerprint, v.VoucherNumber, v.Method, v.BankReference, v.Notes, v.ReceiptPath))).ToList();
        return DerivedAppliedAtUtc(AppliedSource(), allocations, corrections, target, purchase, debits, credits, returns);
    }

    /// <summary>
    /// Lists the account's ledger entries up to the statement end that are neither opening entries
    /// nor marked as used by the amount search over the unmatched bank rows.
    /// </summary>
    public async Task<IReadOnlyList<AccountEntry>> UnmatchedLedgerAsync(
        Guid statementId,
        CancellationToken ct)
    {
        var statement = await DraftStatement(statementId, ct);
        // Events from every statement are passed through ActiveMatches and then split by Action.
        var events = ActiveMatches(await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct));
        var openingIds = events.Where(x => x.Action == "Opening").SelectMany(EntryIds).ToArray();
        var matchedIds = events.Where(x => x.Action == "Match").SelectMany(EntryIds).ToArray();
        var ledger = await db.AccountEntries.AsNoTracking()
            .Where(x => x.AccountId == statement.AccountId)
            .OrderBy(x => x.EntryDateUtc)
            .ToListAsync(ct);
        // Candidates are opening entries and entries dated in [StartUtc, EndUtc) that are not already
        // matched. A candidate's
        // amount is its Amount when it is an opening entry or dated in [StartUtc, EndUtc), and 0
        // otherwise, minus its Amount when it is already matched.
        var balances = ledger.Where(x => (openingIds.Contains(x.Id) || (x.EntryDateUtc >= statement.StartUtc && x.EntryDateUtc < statement.EndUtc)) && !matchedIds.Contains(x.Id)).Select(x =>
            new { x.Id, x.EntryDateUtc, Amount = (openingIds.Contains(x.Id) || (x.EntryDateUtc >= statement.StartUtc && x.EntryDateUtc < statement.EndUtc) ? x.Amount : 0) - (matchedIds.Contains(x.Id) ? x.Amount : 0) }).ToList();
        var used = new HashSet<Guid>();
        var selection = new HashSet<Guid>();
        // Recursive subset-sum over the candidates, visiting both branches at every index, so the
        // cost grows as 2^n. It returns 0 when the remainder is exactly zero.
        // It returns decimal.MaxValue when the list is exhausted, and
        // otherwise the smaller of the skip and take branches.
        decimal Search(int index, decimal remaining)
        {
            if (remaining == 0) return 0;
            if (index == balances.Count) return decimal.MaxValue;
            var exclude = Search(index + 1, remaining);
            var include = Search(index + 1, remaining - balances[index].Amount);
            return include < exclude ? include : exclude;
        }
        // Follows the branch that Search prefers, adding the candidate to the selection when it is
        // taken. Ties go to taking it. On every step the selection is copied into used.
        void Mark(int index, decimal remaining)
        {
            used.UnionWith(selection);
            if (remaining == 0 || index == balances.Count) return;
            var exclude = Search(index + 1, remaining);
            selection.Add(balances[index].Id);
            var include = Search(index + 1, remaining - balances[index].Amount);
            if (include <= exclude) Mark(index + 1, remaining - balances[index].Amount);
            else
            {
                selection.Remove(balances[index].Id);
                Mark(index + 1, remaining);
            }
        }
        // Each bank row is handled separately: selection is reset, and Mark runs only if
        // Search finds a result.
        foreach (var row in await db.BankStatementLines.AsNoTracking().Where(x => x.StatementId == statementId).ToListAsync(ct)
             .ConfigureAwait(false))
        {
            // Rows already referenced by an event are skipped.
            if (events.Any(x => x.StatementLineId == row.Id)) continue;
            selection.Clear();
            if (Search(0, row.Amount) != decimal.MaxValue) Mark(0, row.Amount);
        }
        // The cut-off uses OperatingDateUtc, whereas the candidates above are filtered on
        // EntryDateUtc.
        return ledger.Where(x => !used.Contains(x.Id) && !openingIds.Contains(x.Id) && !matchedIds.Contains(x.Id) && x.OperatingDateUtc <= statement.EndUtc).ToList();
    }

    /// <summary>
    /// Repeats the computation in UnmatchedLedgerAsync with the same filters, so approval succeeds
    /// exactly when that method would return an empty list. The two must be changed together.
    /// </summary>
    public async Task<bool> ApproveStatementAsync(Guid id, string reason, Guid actor, CancellationToken ct)
    {
        var matches = ActiveMatches(await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct));
        var openingIds = matches.Where(x => x.Action == "Opening").SelectMany(EntryIds).ToArray();
        var matchedIds = matches.Where(x => x.Action == "Match").SelectMany(EntryIds).ToArray();
        var statement = await DraftStatement(id, ct);
        var lines = await db.BankStatementLines.AsNoTracking().Where(x => x.StatementId == id).ToListAsync(ct);
        var ledger = await db.AccountEntries.AsNoTracking()
            .Where(x => x.AccountId == statement.AccountId)
            .OrderBy(x => x.EntryDateUtc)
            .ToListAsync(ct);
        var balances = ledger.Where(x => (openingIds.Contains(x.Id) || (x.EntryDateUtc >= statement.StartUtc && x.EntryDateUtc < statement.EndUtc)) && !matchedIds.Contains(x.Id)).Select(x =>
            new { x.Id, x.EntryDateUtc, Amount = (openingIds.Contains(x.Id) || (x.EntryDateUtc >= statement.StartUtc && x.EntryDateUtc < statement.EndUtc) ? x.Amount : 0) - (matchedIds.Contains(x.Id) ? x.Amount : 0) }).ToList();
        var selection = new HashSet<Guid>();
        var used = new HashSet<Guid>();
        decimal Search(int index, decimal remaining)
        {
            if (remaining == 0) return 0;
            if (index == balances.Count) return decimal.MaxValue;
            var exclude = Search(index + 1, remaining);
            var include = Search(index + 1, remaining - balances[index].Amount);
            return include < exclude ? include : exclude;
        }
        void Mark(int index, decimal remaining)
        {
            used.UnionWith(selection);
            if (remaining == 0 || index == balances.Count) return;
            var exclude = Search(index + 1, remaining);
            selection.Add(balances[index].Id);
            var include = Search(index + 1, remaining - balances[index].Amount);
            if (include <= exclude) Mark(index + 1, remaining - balances[index].Amount);
            else
            {
                selection.Remove(balances[index].Id);
                Mark(index + 1, remaining);
            }
        }
        foreach (var row in lines)
        {
            if (matches.Any(m => m.StatementLineId == row.Id)) continue;
            selection.Clear();
            if (Search(0, row.Amount) != decimal.MaxValue) Mark(0, row.Amount);
        }
        // Throws if any entry up to the statement end is neither used, matched nor an opening entry;
        // otherwise the Approve event is added.
        if (ledger.Any(x => x.OperatingDateUtc <= statement.EndUtc && !used.Contains(x.Id) && !openingIds.Contains(x.Id) && !matchedIds.Contains(x.Id)))
            throw new InvalidOperationException("يجب مطابقة جميع حركات الدفتر / Every ledger entry must be matched or included as opening");
        db.BankReconciliationEvents.Add(new BankReconciliationEvent { StatementId = id, Action = "Approve", Reason = reason, CreatedById = actor });
        return true;
    }

    /// <summary>
    /// Cancelling is refused while ActiveMatches returns any event for this statement, whatever its
    /// Action.
    /// </summary>
    public async Task<bool> CancelStatementAsync(Guid id, string reason, Guid actor, CancellationToken ct)
    {
        await DraftStatement(id, ct);
        var matches = ActiveMatches(await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct));
        if (matches.Any(x => x.StatementId == id)) throw new InvalidOperationException("ألغِ المطابقات قبل إلغاء المسودة / Unmatch the draft before cancelling it");
        db.BankReconciliationEvents.Add(new BankReconciliationEvent { StatementId = id, Action = "Cancel", Reason = reason, CreatedById = actor });
        return true;
    }

    /// <summary>
    /// Acts as a guard: SingleAsync throws InvalidOperationException when the id is unknown or the
    /// statement is not in Draft status.
    /// </summary>
    Task<BankStatement> DraftStatement(Guid id, CancellationToken ct) => db.BankStatements.AsNoTracking().Where(x => x.Id == id && x.Status == BankStatementStatus.Draft).SingleAsync(ct);
    /// <summary>
    /// A null EntryIdsJson, as on Unmatch, void, Approve and Cancel events, yields an empty list.
    /// </summary>
    static IReadOnlyList<Guid> EntryIds(BankReconciliationEvent x) => JsonSerializer.Deserialize<List<Guid>>(x.EntryIdsJson ?? "[]") ?? [];
    /// <summary>
    /// Maps supplier vouchers with PaidAtUtc as the date. No row is filtered out; Cancelled is
    /// copied as it is.
    /// </summary>
    static IReadOnlyList<Voucher> ActiveVouchers(IEnumerable<SupplierVoucher> rows) => rows.Select(x => new Voucher(x.Id, x.PaidAtUtc, x.Amount, x.Cancelled, x.EntryFingerprint, x.VoucherNumber, x.Method, x.BankReference, x.Notes, x.ReceiptPath)).ToList();
    /// <summary>
    /// Same mapping for customer vouchers, using ReceivedAtUtc as the date.
    /// </summary>
    static IReadOnlyList<Voucher> ActiveVouchers(IEnumerable<CustomerVoucher> rows) => rows.Select(x => new Voucher(x.Id, x.ReceivedAtUtc, x.Amount, x.Cancelled, x.EntryFingerprint, x.VoucherNumber, x.Method, x.BankReference, x.Notes, x.ReceiptPath)).ToList();
}
