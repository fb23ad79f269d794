/*
 * Computes receivable or payable aging and manages voucher-to-invoice allocations, invoice
 * due-date overrides and bank statement reconciliation over the EF Core context. Each public
 * method first calls Require with a permission name, and every write except the due-date override
 * also calls LicenseAccess.Require. Allocations and reconciliation events are append-only: a
 * reversal is a new row whose ReversesId points at the original, and every read drops both rows.
 * Writes run their reads and inserts inside Atomic, which hands back the lambda's result. A bank
 * statement is imported from CSV once, then its lines are matched one by one to ledger entries
 * until the statement is explained.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic.FileIO;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService : IFinancialControlService
{
    public const string EnabledKey = "Finance.ControlsEnabled";

    /// <summary>
    /// Loads open credit invoices as detached snapshots. A purchase invoice must be posted, not
    /// voided and still owe money; a sales invoice must be issued and still owe money. The partner
    /// is the supplier or customer id. The aging reference date falls back to CreatedAtUtc when the
    /// posted or issued time is null.
    /// </summary>
    private async Task<IReadOnlyList<InvoiceDebt>> Debts(bool purchase, CancellationToken ct)
        => purchase
            ? await db.PurchaseInvoices.AsNoTracking().Where(x => !x.IsDeleted && x.DueTotal > 0)
                .Select(x => new InvoiceDebt(x.Id, x.SupplierId, x.Supplier != null ? x.Supplier.Name : "", x.InvoiceNumber, x.InvoiceDateUtc, x.DueTotal)).ToArrayAsync(ct)
            : await db.SalesInvoices.AsNoTracking().Where(x => x.Status == SELVOBEX.POS.Domain.Sales.SalesInvoiceStatus.Completed && x.CustomerId != null && x.DueTotal > 0)
                .Select(x => new InvoiceDebt(x.Id, x.CustomerId!.Value, x.Customer != null ? x.Customer.Name : "", x.InvoiceNumber, x.InvoiceDateUtc, x.DueTotal)).ToArrayAsync(ct);

    /// <summary>
    /// Loads every allocation row into memory and keeps those on the requested side whose invoice
    /// is still an open debt, that are not reversal rows, and that no reversal points at. Example:
    /// allocation A of 50 and reversal R with ReversesId = A both drop out, so the invoice counts
    /// as open for its full due amount again.
    /// </summary>
    private async Task<IReadOnlyList<SettlementAllocation>> EffectiveAllocations(bool purchase, CancellationToken ct)
    {
        var allocations = await db.SettlementAllocations.AsNoTracking().ToListAsync(ct);
        var debts = await Debts(purchase, ct);
        return allocations.Where(x => x.Purchase == purchase && debts.Any(d => d.Id == x.InvoiceId) && !x.ReversesId.HasValue && !allocations.Any(r => r.ReversesId == x.Id)).ToArray();
    }

    /// <summary>
    /// Aging reports what is still owed: each open invoice's DueAmount less its effective
    /// allocations. Example: DueAmount 1000 with allocations of 300 and 200 ages as 500.
    /// </summary>
    public async Task<AgingReport> AgingAsync(bool purchase, CancellationToken ct = default)
    {
        await Require("finance.aging.view", ct);
        return await BuildAging(purchase, ct);
    }

    /// <summary>
    /// Lists one partner's vouchers that still have money to allocate, oldest local date first. The
    /// database filter keeps vouchers with TotalAmount above AllocatedAmount. The available amount
    /// shown is TotalAmount less effective allocations, and vouchers left with nothing are dropped.
    /// Example: total 500 with allocations of 200 shows 300.
    /// </summary>
    public async Task<IReadOnlyList<SettlementVoucher>> VouchersAsync(bool purchase, Guid partnerId, CancellationToken ct = default)
    {
        await Require("finance.aging.view", ct);
        return await SettlementCandidates(purchase, partnerId, ct);
    }

    /// <summary>
    /// Lists the live allocations against one partner's open invoices with the voucher and invoice
    /// numbers. Single throws if an allocation's voucher row no longer exists.
    /// </summary>
    public async Task<IReadOnlyList<AllocationView>> AllocationsAsync(bool purchase, Guid partnerId, CancellationToken ct = default)
    {
        await Require("finance.aging.manage", ct);
        var debts = await Debts(purchase, ct);
        var ids = debts.Where(x => x.PartnerId == partnerId).Select(x => x.Id).ToArray();
        var effective = await EffectiveAllocations(purchase, ct);
        var vouchers = await db.Vouchers.AsNoTracking().ToListAsync(ct);
        return effective.Where(x => ids.Contains(x.InvoiceId) && !x.ReversesId.HasValue && !effective.Any(r => r.ReversesId == x.Id)).Select(x => new AllocationView(x.Id, vouchers.Single(v => v.Id == x.VoucherId).Number, debts.Single(d => d.Id == x.InvoiceId).Number, x.Amount, x.Reason)).ToArray();
    }

    /// <summary>
    /// Creates or updates the single override row for this side and invoice. Passing null stores a
    /// null due date. The reason is replaced on update while CreatedById keeps the first actor.
    /// </summary>
    public async Task SetDueAsync(bool purchase, Guid invoiceId, DateTime? dueLocalDate, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.aging.manage", ct); LicenseAccess.Require(licenses); reason = Reason(reason);
        await Atomic(async () =>
        {
            // The invoice must be an open credit invoice of this side; each change appends a due
            // term with the next sequence, and the newest term decides the due date.
            return await AddDueTerm(purchase, invoiceId, dueLocalDate, reason, actor, ct);
        }, ct);
    }

    /// <summary>
    /// Records part of a voucher as paying part of an invoice, capped three ways. Example: voucher
    /// total 1000, AllocatedAmount 200 and effective allocations of 300 leave 500. Invoice due 400
    /// with 100 already allocated leaves 300. An amount of 350 is then rejected by the invoice cap.
    /// </summary>
    public async Task AllocateAsync(bool purchase, Guid voucherId, Guid invoiceId, decimal amount, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.aging.manage", ct); LicenseAccess.Require(licenses); reason = Reason(reason); Money(amount);
        await Atomic(async () =>
        {
            // Debts returns only open credit invoices, so a settled or non-posted invoice fails
            // here.
            if (!(await Debts(purchase, ct)).Any(x => x.Id == invoiceId)) throw new InvalidOperationException("الفاتورة ليست فاتورة آجلة مفتوحة / Invoice is not an open credit invoice");
            return await Allocate(purchase, invoiceId, voucherId, amount, reason, actor, ct);
        }, ct);
    }

    /// <summary>
    /// Reversal never edits the source row. It appends a copy with the same positive amount and
    /// ReversesId set. EffectiveAllocations then drops both rows, so the voucher and invoice
    /// amounts return to what they were.
    /// </summary>
    public async Task ReverseAllocationAsync(Guid id, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.aging.manage", ct); LicenseAccess.Require(licenses); reason = Reason(reason);
        await Atomic(async () =>
        {
            var source = await db.SettlementAllocations.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct) ?? throw new KeyNotFoundException();
            // A second reversal of the same allocation is refused.
            if (await db.SettlementAllocations.AnyAsync(x => x.ReversesId == id, ct)) throw new InvalidOperationException("ربط السند مسترد / Allocation already reversed");
            db.SettlementAllocations.Add(new SettlementAllocation { Purchase = source.Purchase, VoucherId = source.VoucherId, InvoiceId = source.InvoiceId, Amount = source.Amount, ReversesId = id, Reason = reason, CreatedById = actor });
            await db.SaveChangesAsync(ct); return true;
        }, ct);
    }

    /// <summary>
    /// A Match event is live until some event, normally Unmatch, names it in ReversesId.
    /// </summary>
    private static IReadOnlyList<BankReconciliationEvent> ActiveMatches(IReadOnlyList<BankReconciliationEvent> events) => events.Where(x => x.Action == "Match" && !events.Any(r => r.ReversesId == x.Id)).ToArray();
    /// <summary>
    /// Entry ids are stored on the event as a JSON array. A JSON null yields an empty array.
    /// </summary>
    private static Guid[] EntryIds(BankReconciliationEvent e) => JsonSerializer.Deserialize<Guid[]>(e.EntryIdsJson) ?? [];
    /// <summary>
    /// Finalize and Cancel count only while unreversed, so a later reversing event returns the
    /// statement to draft.
    /// </summary>
    private static bool Finalized(IReadOnlyList<BankReconciliationEvent> events, Guid id) => events.Any(x => x.StatementId == id && x.Action == "Finalize" && !events.Any(r => r.ReversesId == x.Id));
    private static bool Cancelled(IReadOnlyList<BankReconciliationEvent> events, Guid id) => events.Any(x => x.StatementId == id && x.Action == "Cancel" && !events.Any(r => r.ReversesId == x.Id));

    /// <summary>
    /// Guard used before changing matches: loads the statement and refuses it when finalized or
    /// cancelled. SingleAsync throws if the id does not exist.
    /// </summary>
    private async Task<BankStatement> DraftStatement(Guid id, CancellationToken ct)
    {
        var statement = await db.BankStatements.AsNoTracking().SingleAsync(x => x.Id == id, ct);
        var events = await db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == id).ToListAsync(ct);
        if (Finalized(events, id)) throw new InvalidOperationException("الكشف معتمد؛ يلزم إعادة فتحه بصلاحية مستقلة / Reopen the finalized statement first");
        if (Cancelled(events, id)) throw new InvalidOperationException("الكشف ملغى؛ استيراد الملف نفسه يعيد فتح مسودته دون تكرار الأسطر / Statement cancelled; reimport the same file to restore this draft");
        return statement;
    }

    /// <summary>
    /// Rebuilds a past balance from the current one by subtracting every entry dated at or after
    /// exclusiveEnd. Example: a current balance of 10000 with later entries of +1500 and -500 gives
    /// 9000 at that instant.
    /// </summary>
    private async Task<decimal> BookAt(Guid accountId, DateTime exclusiveEnd, CancellationToken ct)
    {
        var current = await db.FinancialAccounts.AsNoTracking().Where(x => x.Id == accountId).Select(x => x.Balance).SingleAsync(ct);
        var later = await db.AccountEntries.AsNoTracking().Where(x => x.AccountId == accountId && x.EntryDateUtc >= exclusiveEnd).Select(x => x.Amount).ToListAsync(ct);
        return current - later.Sum();
    }

    /// <summary>
    /// Bank choices are active bank, card and wallet accounts, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<BankAccountChoice>> BankAccountsAsync(CancellationToken ct = default)
    {
        await Require("finance.bank.view", ct); LicenseAccess.Require(licenses);
        return await db.FinancialAccounts.AsNoTracking().Where(x => x.IsActive && !x.IsDeleted && (x.Type == AccountType.Bank || x.Type == AccountType.Card || x.Type == AccountType.Wallet)).OrderBy(x => x.Name).Select(x => new BankAccountChoice(x.Id, x.Name)).ToArrayAsync(ct);
    }

    /// <summary>
    /// Status comes from events, not from a column. An unreversed Finalize wins over Cancel,
    /// otherwise the statement is a draft.
    /// </summary>
    public async Task<IReadOnlyList<StatementView>> StatementsAsync(CancellationToken ct = default)
    {
        await Require("finance.bank.view", ct); LicenseAccess.Require(licenses);
        var statements = await db.BankStatements.AsNoTracking().OrderByDescending(x => x.EndUtc).ToListAsync(ct);
        var events = await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct);
        var accounts = await db.FinancialAccounts.AsNoTracking().Select(x => new { x.Id, x.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        return statements.Select(s => new StatementView(s.Id, accounts.GetValueOrDefault(s.AccountId, "—"), s.StartUtc, s.EndUtc, s.OpeningBalance, s.ClosingBalance, Finalized(events, s.Id), !Finalized(events, s.Id) && Cancelled(events, s.Id))).ToArray();
    }

    /// <summary>
    /// Builds the reconciliation screen: statement lines with their matched flag, candidate ledger
    /// entries, the current match map and totals. The entry window chosen by the caller is separate
    /// from the statement period.
    /// </summary>
    public async Task<StatementDetails> StatementAsync(Guid id, DateTime entriesFromLocal, DateTime entriesThroughLocal, string? search, CancellationToken ct = default)
    {
        await Require("finance.bank.view", ct); LicenseAccess.Require(licenses);
        var statement = await db.BankStatements.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct) ?? throw new KeyNotFoundException("كشف البنك غير موجود / Bank statement not found");
        var statementLines = await db.BankStatementLines.AsNoTracking().Where(x => x.StatementId == id).OrderBy(x => x.Ordinal).ToListAsync(ct);
        var events = await db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == id).OrderBy(x => x.CreatedAtUtc).ToListAsync(ct);
        // Entries already used by live matches are flagged, so one entry cannot explain two lines.
        var matches = ActiveMatches(events); var ids = matches.SelectMany(EntryIds).ToHashSet();
        var matchByLine = matches.Where(x => x.StatementLineId != null).GroupBy(x => x.StatementLineId!.Value).ToDictionary(x => x.Key, x => x.First().Id);
        var fromUtc = BusinessPeriod.Utc(entriesFromLocal.Date); var toUtc = BusinessPeriod.Utc(entriesThroughLocal.Date.AddDays(1));
        // The candidate window is limited to 92 days.
        if (toUtc <= fromUtc || toUtc - fromUtc > TimeSpan.FromDays(92)) throw new ArgumentException("فترة القيود للمطابقة أكبر من 92 يوماً / Match candidate period exceeds 92 days");
        const int matchCandidateLimit = 2000;
        // Ordering by date then id keeps the candidate list stable between calls.
        var entries = await db.AccountEntries.AsNoTracking().Where(x => x.AccountId == statement.AccountId && x.EntryDateUtc >= fromUtc && x.EntryDateUtc < toUtc).OrderBy(x => x.EntryDateUtc).ThenBy(x => x.Id).ToListAsync(ct);
        var term = search?.Trim();
        // Search applies only when the trimmed text is 1 to 200 characters; other lengths show all
        // candidates.
        if (term?.Length is >= 1 and <= 200) entries = entries.Where(x => (x.Description ?? "").Contains(term, StringComparison.OrdinalIgnoreCase) || x.ReferenceType.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        // The 2000 limit is checked after the search filter, so a search can bring a busy period
        // under it.
        if (entries.Count > matchCandidateLimit) throw new ArgumentException("القيود المتاحة للمطابقة أكثر من 2000 في هذه الفترة؛ ضيّق الفترة أو البحث / More than 2000 match candidates; narrow period or search");
        var lines = statementLines.Select(x => new StatementLineView(x.Id, x.Ordinal, x.DateUtc, x.Amount, x.Description, x.Reference, matchByLine.TryGetValue(x.Id, out var match) ? match : null)).ToArray();
        // The book balances are rebuilt at both ends of the statement period.
        var bookOpening = await BookAt(statement.AccountId, statement.StartUtc, ct);
        var bookClosing = await BookAt(statement.AccountId, statement.EndUtc, ct);
        var opening = events.Where(x => x.Action == "Opening").OrderByDescending(x => x.CreatedAtUtc).FirstOrDefault();
        var openingIds = opening is null ? [] : EntryIds(opening);
        // Outstanding entries are the period's book entries that no live match explains.
        var outstanding = await db.AccountEntries.AsNoTracking().Where(x => x.AccountId == statement.AccountId && x.EntryDateUtc >= statement.StartUtc && x.EntryDateUtc < statement.EndUtc).OrderBy(x => x.EntryDateUtc).ToListAsync(ct);
        outstanding = outstanding.Where(x => !ids.Contains(x.Id)).ToList();
        var unmatchedLines = statementLines.Where(x => !matchByLine.ContainsKey(x.Id)).Sum(x => x.Amount);
        // The difference between the bank and the book at the closing date is explained by bank
        // lines not yet in the book and book entries not yet at the bank; what is left is
        // unexplained. For example, bank 1300 against book 1200 with an unmatched bank fee of +100
        // leaves 0.
        var difference = statement.ClosingBalance - bookClosing;
        var unexplained = difference - unmatchedLines + outstanding.Sum(x => x.Amount);
        BankEntryView View(AccountEntry x) => new(x.Id, x.EntryDateUtc, x.Amount, x.Description ?? "", x.ReferenceId.ToString()[..8], ids.Contains(x.Id), x.ReferenceType);
        var header = new StatementView(statement.Id, await db.FinancialAccounts.AsNoTracking().Where(x => x.Id == statement.AccountId).Select(x => x.Name).SingleAsync(ct),
            statement.StartUtc, statement.EndUtc, statement.OpeningBalance, statement.ClosingBalance, Finalized(events, id), !Finalized(events, id) && Cancelled(events, id));
        return new StatementDetails(header, lines, entries.Select(View).ToArray(), bookOpening, bookClosing, difference, openingIds, outstanding.Select(View).ToArray(), unexplained);
    }

    /// <summary>
    /// Links one statement line to ledger entries whose amounts sum exactly to it. Example: a line
    /// of -750 accepts entries of -500 and -250, but -500 alone fails the sum check.
    /// </summary>
    public async Task MatchAsync(Guid statementId, Guid lineId, IReadOnlyList<Guid> entries, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.bank.reconcile", ct); LicenseAccess.Require(licenses); reason = Reason(reason);
        // One to 1000 distinct entries are accepted.
        if (entries.Count is < 1 or > 1000 || entries.Distinct().Count() != entries.Count) throw new ArgumentException("اختر حركات دفترية دون تكرار / Select distinct ledger entries");
        await Atomic(async () =>
        {
            var statement = await DraftStatement(statementId, ct);
            var lineById = await db.BankStatementLines.AsNoTracking().SingleOrDefaultAsync(x => x.Id == lineId && x.StatementId == statementId, ct) ?? throw new KeyNotFoundException("حركة الكشف غير موجودة / Statement line not found");
            var events = await db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == statementId).ToListAsync(ct);
            var active = ActiveMatches(events); if (active.Any(x => x.StatementLineId == lineId)) throw new InvalidOperationException("الحركة مطابقة سابقًا / Line already matched");
            var source = await db.AccountEntries.AsNoTracking().Where(x => entries.Contains(x.Id)).Select(x => new { x.Id, x.AccountId, x.EntryDateUtc, x.Amount }).ToListAsync(ct);
            // All requested entries must exist, be on the statement's account and fall inside the
            // statement period.
            if (source.Count != entries.Count || source.Any(x => x.AccountId != statement.AccountId || x.EntryDateUtc < statement.StartUtc || x.EntryDateUtc >= statement.EndUtc)) throw new InvalidOperationException("القيود لازم تكون من نفس الحساب ضمن فترة الكشف / Entries must be on the same account within statement period");
            if (source.Sum(x => x.Amount) != lineById.Amount) throw new InvalidOperationException("مجموع القيود يجب أن يساوي حركة البنك / Entries total must equal statement line");
            var used = active.SelectMany(EntryIds).ToHashSet();
            var all = await db.AccountEntries.AsNoTracking().Where(x => x.AccountId == statement.AccountId && x.EntryDateUtc >= statement.StartUtc && x.EntryDateUtc < statement.EndUtc).Select(x => new { x.Id, x.Amount }).ToListAsync(ct);
            // Fails when any entry used by an earlier live match has left this account's period,
            // or when a requested entry is already used by another line.
            if (used.Any(x => all.All(a => a.Id != x)) || entries.Any(used.Contains)) throw new InvalidOperationException("المطابقة السابقة لم تعد تفسر الفرق أو لم تعد ضمن قيود الكشف / Previous matches no longer explain this ledger state");
            db.BankReconciliationEvents.Add(new BankReconciliationEvent { StatementId = statementId, StatementLineId = lineId, Action = "Match", EntryIdsJson = JsonSerializer.Serialize(entries), Reason = reason, CreatedById = actor });
            await db.SaveChangesAsync(ct); return true;
        }, ct);
    }

    /// <summary>
    /// Undoes a match by appending an Unmatch event that reverses it and copies its entry ids. The
    /// statement must still be a draft, and a match can be reversed only once.
    /// </summary>
    public async Task UnmatchAsync(Guid matchId, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.bank.reconcile", ct); LicenseAccess.Require(licenses); reason = Reason(reason);
        await Atomic(async () =>
        {
            var source = await db.BankReconciliationEvents.AsNoTracking().SingleAsync(x => x.Id == matchId && x.Action == "Match", ct);
            await DraftStatement(source.StatementId, ct);
            if (await db.BankReconciliationEvents.AnyAsync(x => x.ReversesId == matchId, ct)) throw new InvalidOperationException("المطابقة ملغاة سابقًا / Match already reversed");
            db.BankReconciliationEvents.Add(new BankReconciliationEvent { StatementId = source.StatementId, StatementLineId = source.StatementLineId, Action = "Unmatch", ReversesId = source.Id, EntryIdsJson = source.EntryIdsJson, Reason = reason, CreatedById = actor });
            return true;
        }, ct);
    }

    /// <summary>
    /// Checks that referenced entries still exist on the account within the period and that the
    /// rebuilt opening balance still equals the stored opening.
    /// </summary>
    private async Task ValidateOpening(BankStatement statement, IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        var entries = await db.AccountEntries.AsNoTracking().Where(x => ids.Contains(x.Id)).ToListAsync(ct);
        if (entries.Count != ids.Count || entries.Any(x => x.AccountId != statement.AccountId || x.EntryDateUtc < statement.StartUtc || x.EntryDateUtc >= statement.EndUtc)) throw new InvalidOperationException("الكشف يفسر قيود غير موجودة / Statement references missing ledger entries");
        var opening = await BookAt(statement.AccountId, statement.StartUtc, ct);
        if (opening != statement.OpeningBalance) throw new InvalidOperationException("الرصيد الافتتاحي تغيّر؛ لا تعتمد الكشف / Opening balance changed");
    }
#if FINANCIAL_CONTROLS_V1
    // Earlier bodies of the members above, written against invoice, voucher and statement columns
    // the model does not have (IsPurchase, DueAmount, Lines, FromUtc ...); kept for reference.
    /// <summary>
    /// Loads open credit invoices as detached snapshots. A purchase invoice must be posted, not
    /// voided and still owe money; a sales invoice must be issued and still owe money. The partner
    /// is the supplier or customer id. The aging reference date falls back to CreatedAtUtc when the
    /// posted or issued time is null.
    /// </summary>
    private async Task<IReadOnlyList<InvoiceDebt>> Debts(bool purchase, CancellationToken ct)
        => purchase
            ? await db.PurchaseInvoices.AsNoTracking().Where(x => x.Status == PurchaseInvoiceStatus.Posted && !x.Voided && x.DueAmount > 0).Select(x => new InvoiceDebt(x.Id, x.Number, x.SupplierId, x.DueAmount, x.PostedAtUtc ?? x.CreatedAtUtc)).ToArrayAsync(ct)
            : await db.Invoices.AsNoTracking().Where(x => x.Status == InvoiceStatus.Issued && x.DueAmount > 0).Select(x => new InvoiceDebt(x.Id, x.Number, x.CustomerId, x.DueAmount, x.IssuedAtUtc ?? x.CreatedAtUtc)).ToArrayAsync(ct);

    /// <summary>
    /// Aging reports what is still owed: each open invoice's DueAmount less its effective
    /// allocations. Example: DueAmount 1000 with allocations of 300 and 200 ages as 500.
    /// </summary>
    public async Task<AgingReport> AgingAsync(bool purchase, CancellationToken ct = default)
    {
        await Require("finance.aging.read", ct);
        var asOf = Reporting.ResolveNow(time);
        var configManager = await db.Configurations.AsNoTracking().Where(x => x.Key == MaintenanceService.PolicyKey).Select(x => x.Value).SingleOrDefaultAsync(ct);
        // The policy is given whether any invoice of that side exists at all, open or not, plus
        // the raw stored policy value, which is null when the key is absent.
        var policy = MaintenanceService.Policy(purchase ? db.PurchaseInvoices.AsNoTracking().Any() : db.Invoices.AsNoTracking().Any(), configManager);
        var debts = await Debts(purchase, ct);
        var allocations = await EffectiveAllocations(purchase, ct);
        // Partner names are keyed by id so the calculator can label each debt's partner.
        var partners = await (purchase ? db.Suppliers.AsNoTracking().Select(x => new { x.Id, x.Name }) : db.Customers.AsNoTracking().Select(x => new { x.Id, x.Name })).ToArrayAsync(ct);
        return AgingCalculator.Build(asOf, purchase, debts.Select(x => new AgingDebt(x.Id, x.Number, x.PartnerId, x.DueAmount - allocations.Where(a => a.InvoiceId == x.Id).Sum(a => a.Amount), x.ReferenceUtc)).ToArray(), partners.ToDictionary(x => x.Id, x => x.Name), policy);
    }

    /// <summary>
    /// Lists one partner's vouchers that still have money to allocate, oldest local date first. The
    /// database filter keeps vouchers with TotalAmount above AllocatedAmount. The available amount
    /// shown is TotalAmount less effective allocations, and vouchers left with nothing are dropped.
    /// Example: total 500 with allocations of 200 shows 300.
    /// </summary>
    public async Task<IReadOnlyList<SettlementVoucher>> VouchersAsync(bool purchase, Guid partnerId, CancellationToken ct = default)
    {
        await Require("finance.aging.read", ct);
        var allocations = await EffectiveAllocations(purchase, ct);
        return (await db.Vouchers.AsNoTracking().Where(x => x.IsPurchase == purchase && x.PartnerId == partnerId && x.TotalAmount - x.AllocatedAmount > 0).OrderBy(x => x.LocalDate).ToListAsync(ct))
            .Select(x => new SettlementVoucher(x.Id, x.Number, x.TotalAmount - allocations.Where(a => a.VoucherId == x.Id).Sum(a => a.Amount)))
            .Where(x => x.AvailableAmount > 0).ToArray();
    }

    /// <summary>
    /// Creates or updates the single override row for this side and invoice. Passing null stores a
    /// null due date. The reason is replaced on update while CreatedById keeps the first actor.
    /// </summary>
    public async Task SetDueAsync(bool purchase, Guid invoiceId, DateTime? dueLocalDate, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.aging.manage", ct); LicenseAccess.Require(license); reason = Reason(reason);
        await Atomic(async () =>
        {
            // Only the calendar date is kept; BusinessPeriod.Utc turns that local midnight into
            // the stored UTC instant.
            var dueUtc = dueLocalDate is null ? (DateTime?)null : BusinessPeriod.Utc(dueLocalDate.Value.Date);
            // The invoice must be posted and not voided, or issued for sales, but it need not
            // still owe money.
            var exists = purchase ? await db.PurchaseInvoices.AnyAsync(x => x.Id == invoiceId && x.Status == PurchaseInvoiceStatus.Posted && !x.Voided, ct) : await db.Invoices.AnyAsync(x => x.Id == invoiceId && x.Status == InvoiceStatus.Issued, ct);
            if (!exists) throw new KeyNotFoundException("الفاتورة غير موجودة / Invoice not found");
            var row = await db.InvoiceDueOverrides.FirstOrDefaultAsync(x => x.IsPurchase == purchase && x.InvoiceId == invoiceId, ct);
            if (row is null) db.InvoiceDueOverrides.Add(new InvoiceDueOverride { IsPurchase = purchase, InvoiceId = invoiceId, DueDateUtc = dueUtc, Reason = reason, CreatedById = actor });
            else { row.DueDateUtc = dueUtc; row.Reason = reason; }
            await db.SaveChangesAsync(ct); return true;
        }, ct);
    }

    /// <summary>
    /// Records part of a voucher as paying part of an invoice, capped three ways. Example: voucher
    /// total 1000, AllocatedAmount 200 and effective allocations of 300 leave 500. Invoice due 400
    /// with 100 already allocated leaves 300. An amount of 350 is then rejected by the invoice cap.
    /// </summary>
    public async Task AllocateAsync(bool purchase, Guid voucherId, Guid invoiceId, decimal amount, string reason, CancellationToken ct = default)
    {
        var actor = await Require("finance.aging.manage", ct); LicenseAccess.Require(license); reason = Reason(reason); Money(amount);
        await Atomic(async () =>
        {
            var debts = await Debts(purchase, ct);
            // Debts returns only open credit invoices, so a settled, voided or non-posted invoice
            // fails here.
            var debt = debts.SingleOrDefault(x => x.Id == invoiceId) ?? throw new InvalidOperationException("الفاتورة ليست فاتورة آجلة مفتوحة / Invoice is not an open credit invoice");
            var voucher = await db.Vouchers.SingleOrDefaultAsync(x => x.Id == voucherId && x.IsPurchase == purchase, ct) ?? throw new KeyNotFoundException("السند غير موجود / Voucher not found");
            // A voucher may only settle invoices of its own supplier or customer.
            if (voucher.PartnerId != debt.PartnerId) throw new InvalidOperationException("الفاتورة والسند لنفس الطرف فقط / Same partner required");
            var allocations = await EffectiveAllocations(purchase, ct);
            // The paid total sums every Settlements row with no filter. Effective allocations of
            // this side are subtracted from it on the next lines.
            var paid = await db.Settlements.SumAsync(x => x.Amount, ct);
            var voucherAvailable = voucher.TotalAmount - voucher.AllocatedAmount - allocations.Where(x => x.VoucherId == voucherId).Sum(x => x.Amount);
            var invoiceOpen = debt.DueAmount - allocations.Where(x => x.InvoiceId == invoiceId).Sum(x => x.Amount);
            var cashOpen = paid - allocations.Sum(x => x.Amount);
            if (amount > voucherAvailable || amount > invoiceOpen || amount > cashOpen) throw new InvalidOperationException("المبلغ يتجاوز المتبقي في السند أو الفاتورة / Allocation exceeds voucher, invoice, or total paid amount");
            db.SettlementAllocations.Add(new SettlementAllocation { IsPurchase = purchase, VoucherId = voucherId, InvoiceId = invoiceId, Amount = amount, Reason = reason, CreatedById = actor });
            await db.SaveChangesAsync(ct); return true;
        }, ct);
    }
#endif

    /// <summary>
    /// Import validates the whole file before touching the database, then stores the statement and
    /// its lines in one save. The returned id addresses the statement in the other methods.
    /// </summary>
    public async Task<Guid> ImportStatementAsync(Guid accountId, DateTime fromLocalDate, DateTime throughLocalDate, decimal opening, decimal closing, byte[] csv, CancellationToken ct = default)
    {
        var actor = await Require("finance.bank.reconcile", ct); LicenseAccess.Require(licenses); Money(opening, false); Money(closing, false);
        // The end bound is midnight after the through date and is exclusive. Example: 1 March
        // through 31 March covers [1 March, 1 April).
        var start = BusinessPeriod.Utc(fromLocalDate.Date); var end = BusinessPeriod.Utc(throughLocalDate.Date.AddDays(1));
        // The period may span at most 371 days. The file must be between 10 bytes and 5 MiB.
        if (end <= start || end - start > TimeSpan.FromDays(371) || csv.Length is < 10 or > 5_242_880) throw new ArgumentException("راجع فترة الكشف وحجم CSV / Check statement dates and CSV size");
        // The decoder throws on invalid UTF-8 rather than substituting characters. A leading
        // byte-order mark is then stripped.
        var text = new UTF8Encoding(false, true).GetString(csv).TrimStart('\uFEFF');
        using var parser = new TextFieldParser(new StringReader(text)) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = true }; parser.SetDelimiters(",");
        // The header must be exactly these four columns in this order, compared
        // case-insensitively.
        var headers = parser.ReadFields(); if (headers is null || !headers.SequenceEqual(["Date", "Amount", "Description", "Reference"], StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("أعمدة CSV المطلوبة: Date,Amount,Description,Reference — التاريخ yyyy-MM-dd، الوارد موجب والصادر سالب / Required CSV columns: Date,Amount,Description,Reference");
        var lines = new List<BankStatementLine>();
        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields() ?? [];
            // Each row needs exactly four fields. Dates must be yyyy-MM-dd. Amounts allow only a
            // leading sign and a decimal point, so thousands separators or exponents fail.
            // Description is capped at 500 characters and reference at 200. Reading a row after
            // 10000 lines fails.
            if (fields.Length != 4 || lines.Count >= 10_000 || !DateTime.TryParseExact(fields[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || !decimal.TryParse(fields[1], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || fields[2].Length > 500 || fields[3].Length > 200) throw new ArgumentException("سطر CSV غير صالح / Invalid CSV row");
            // Credits are positive and debits negative. Zero rows, or rows dated outside [start,
            // end), reject the whole file.
            Money(amount, false); var utc = BusinessPeriod.Utc(date.Date); if (amount == 0 || utc < start || utc >= end) throw new ArgumentException("حركة صفرية أو خارج فترة الكشف / Zero amount or row outside statement period");
            // Ordinal is one-based file order and fixes line display order later.
            lines.Add(new BankStatementLine { Ordinal = lines.Count + 1, DateUtc = utc, Amount = amount, Description = fields[2], Reference = fields[3], CreatedById = actor });
        }
        // Opening plus all rows must equal closing exactly. Example: opening 1000 with rows +500
        // and -200 requires closing 1300.
        if (lines.Count == 0 || opening + lines.Sum(x => x.Amount) != closing) throw new ArgumentException("الافتتاحي + الحركات لا يساوي الختامي / Opening balance plus rows must equal closing balance");
        // The first hash covers the raw bytes. The second also folds in the period and balances,
        // so the same file imported for a different period or balance yields a different statement
        // hash.
        var sourceSha = Convert.ToHexString(SHA256.HashData(csv)); var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { SourceSha256 = sourceSha, StartUtc = start, EndUtc = end, Opening = opening, Closing = closing }))));
        return await Atomic(async () =>
        {
            // The declared opening must equal the ledger balance rebuilt at the period start. The
            // account, overlap and reimport checks run in ImportStatementCoreAsync inside the same
            // transaction as the insert.
            var bookOpening = await BookAt(accountId, start, ct); if (bookOpening != opening) throw new InvalidOperationException($"الرصيد الافتتاحي في الدفتر {bookOpening:0.####} / Book opening is {bookOpening:0.####}");
            return await ImportStatementCoreAsync(accountId, start, end, opening, closing, sourceSha, sha, lines, actor, ct);
        }, ct);
    }

#if FINANCIAL_CONTROLS_V1
    /// <summary>
    /// Builds the reconciliation screen: statement lines with their matched flag, candidate ledger
    /// entries, the current match map and totals. The entry window chosen by the caller is separate
    /// from the statement period.
    /// </summary>
    public async Task<StatementDetails> StatementAsync(Guid id, DateTime entriesFromLocal, DateTime entriesThroughLocal, string? search, CancellationToken ct = default)
    {
        await Require("finance.bank.read", ct); LicenseAccess.Require(license);
        var statement = await db.BankStatements.AsNoTracking().AsSplitQuery().SingleOrDefaultAsync(x => x.Id == id, ct) ?? throw new KeyNotFoundException("كشف البنك غير موجود / Bank statement not found");
        var events = await db.BankReconciliationEvents.AsNoTracking().Where(x => x.StatementId == id).OrderBy(x => x.CreatedAtUtc).ToListAsync(ct);
        // Entries already used by live matches are excluded from candidates, so one entry cannot
        // explain two lines.
        var matches = ActiveMatches(events); var ids = matches.SelectMany(EntryIds).ToArray();
        var activeLines = matches.Select(x => x.StatementLineId).ToHashSet();
        var fromUtc = BusinessPeriod.Utc(entriesFromLocal.Date); var toUtc = BusinessPeriod.Utc(entriesThroughLocal.Date.AddDays(1));
        // The candidate window is limited to 92 days.
        if (toUtc <= fromUtc || toUtc - fromUtc > TimeSpan.FromDays(92)) throw new ArgumentException("فترة القيود للمطابقة أكبر من 92 يوماً / Match candidate period exceeds 92 days");
        const int matchCandidateLimit = 2000;
        // Ordering by date then id keeps the candidate list stable between calls.
        var allCandidateEntries = await db.AccountEntries.AsNoTracking().Where(x => x.AccountId == statement.AccountId && x.EntryDateUtc >= fromUtc && x.EntryDateUtc < toUtc && !ids.Contains(x.Id)).OrderBy(x => x.EntryDateUtc).ThenBy(x => x.Id).ToListAsync(ct);
        var search0 = search?.Trim(); var entries = allCandidateEntries;
        // Search applies only when the trimmed text is 1 to 200 characters; other lengths show all
        // candidates.
        if (search0?.Length is >= 1 and <= 200) entries = entries.Where(x => x.Description.Contains(search0, StringComparison.OrdinalIgnoreCase) || (x.Reference != null && x.Reference.Contains(search0, StringComparison.OrdinalIgnoreCase))).ToList();
        // The 2000 limit is checked after the search filter, so a search can bring a busy period
        // under it.
        if (entries.Count > matchCandidateLimit) throw new ArgumentException("القيود المتاحة للمطابقة أكثر من 2000 في هذه الفترة؛ ضيّق الفترة أو البحث / More than 2000 match candidates; narrow period or search");
        var lines = statement.Lines.OrderBy(x => x.Ordinal).Select(x => new StatementLineView(x.Id, x.Ordinal, x.DateUtc.AddHours(3), x.Amount, x.Description, x.Reference, activeLines.Contains(x.Id))).ToArray();
        // The map pairs each live match's line id with its entry ids as JSON.
        var previousMatchMap = JsonSerializer.Serialize(matches.Select(x => new { line_id = x.StatementLineId, entries = EntryIds(x) }));
        // Every matched entry must still be on this account within the statement period. A
        // deleted, moved or redated entry makes the count differ from the distinct id count.
        var sourceMismatch = await db.AccountEntries.CountAsync(x => x.AccountId == statement.AccountId && x.EntryDateUtc >= statement.FromUtc && x.EntryDateUtc < statement.ThroughUtc && ids.Contains(x.Id), ct) != ids.Distinct().Count();
        // A match pointing at a line id that is not among the statement's lines also invalidates
        // the draft.
        var lineMismatch = matches.Select(x => x.StatementLineId).Any(x => !statement.Lines.Any(l => l.Id == x));
        var draftInvalid = sourceMismatch || lineMismatch;
        // bookNow is 1 only when the account's current balance still equals the statement closing,
        // meaning nothing has changed the account since.
        var bookEnd = await BookAt(statement.AccountId, statement.ThroughUtc, ct); var bookNow = await db.FinancialAccounts.CountAsync(x => x.Id == statement.AccountId && x.Balance == statement.ClosingBookBalance, ct);
        var statementLineNet = statement.Lines.Sum(x => x.Amount);
        var bookNet = statement.ClosingBookBalance - statement.OpeningBookBalance;
        var unmatchedStatementNet = statement.Lines.Where(x => !activeLines.Contains(x.Id)).Sum(x => x.Amount);
        // Unmatched ledger totals use the unsearched candidate window, not the statement period.
        var unmatchedLedger = allCandidateEntries.Where(x => !ids.Contains(x.Id)).ToList();
        var unmatchedLedgerNet = unmatchedLedger.Sum(x => x.Amount);
        // The ledger is explained only when the rebuilt and current balances both equal closing,
        // every line has a live match and the draft is valid.
        var ledgerExplained = bookEnd == statement.ClosingBookBalance && bookNow == 1 && matches.Select(x => x.StatementLineId).ToHashSet().SetEquals(statement.Lines.Select(x => x.Id)) && !draftInvalid;
        var warning = bookEnd == statement.ClosingBookBalance ? null : "رصيد الدفتر لم يعد عند التاريخ الختامي بسبب حركات لاحقة أو تغيير الحساب / Ledger no longer ends at statement date";
        // The matched-at time is the oldest live match, since events were read in creation order.
        // The final metrics flag also needs line net to equal book net and no unmatched amounts on
        // either side.
        return new(statement.Id, statement.AccountId, statement.FromUtc.AddHours(3), statement.ThroughUtc.AddHours(3), statement.OpeningBookBalance, statement.ClosingBookBalance, bookEnd, statement.OpeningBookBalance + statementLineNet, statementLineNet == bookNet, Finalized(events, id) ? "Finalized" : Cancelled(events, id) ? "Cancelled" : "Draft", draftInvalid, draftInvalid || matches.Count == 0 ? null : matches[0].CreatedAtUtc.AddHours(3), lines, entries.Select(x => new CandidateEntryView(x.Id, x.EntryDateUtc.AddHours(3), x.SourceType.ToString(), x.SourceId, x.Description, x.Reference, x.Amount)).ToArray(), previousMatchMap, new ReconciliationMetrics(matches.Count, lines.Length - matches.Count, unmatchedStatementNet, unmatchedLedger.Count, unmatchedLedgerNet, unmatchedStatementNet + unmatchedLedgerNet, bookEnd == statement.ClosingBookBalance && statementLineNet == bookNet && unmatchedStatementNet == 0 && unmatchedLedgerNet == 0 && ledgerExplained), ledgerExplained, warning);
    }
#endif
}
