/*
 * Administers installment-financing providers and their settlements through one EF Core context,
 * and every public entry point first refuses remote operation sources and checks permissions.
 * Provider saves, settlements and fee-invoice records each run inside one atomic write lease. On
 * any failure they roll back and clear the change tracker, and a replay of the same reference with
 * identical details returns the stored id. Settling (InstallmentSettlements.cs) adds a settlement
 * row, per-receivable allocations and the account entries of the bank net, the fee and the
 * receivable in one save; a later fee invoice moves its recoverable VAT from the fee account to
 * input VAT. The register and preview reads
 * work out open balances by subtracting allocations from receivable gross, and show a credit-note
 * number in place of the invoice number when one exists.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Register installment providers and review settlement evidence.</summary>
public sealed partial class InstallmentAdministration : IInstallmentAdministration
{
    /// <summary>
    /// Shared context: the failure paths call ChangeTracker.Clear on it, so any entities a caller
    /// was tracking on the same context are dropped too.
    /// </summary>
    private readonly PosDbContext _db;
    /// <summary>
    /// May be null; it is only handed to LicenseAccess.Require, and only when a provider is saved.
    /// </summary>
    private readonly SELVOBEX.POS.Licensing.Services.ILicenseService? _licenses;
    /// <summary>
    /// May be null; it is only forwarded to the receipt services in ReceiptAsync.
    /// </summary>
    private readonly SELVOBEX.POS.Application.Abstractions.ICurrentUser? _currentUser;

    /// <summary>
    /// Written as the ledger event's SourceType for every settlement, so the assembly can find
    /// settlement postings by this value.
    /// </summary>
    internal const string SettlementReference = "InstallmentSettlement";

    /// <summary>Creates the administration workflow.</summary>
    /// <param name="db">Restricted finance context.</param>
    /// <param name="licenses">Optional licensing context.</param>
    /// <param name="currentUser">Optional attributed user.</param>
    public InstallmentAdministration(PosDbContext db, SELVOBEX.POS.Licensing.Services.ILicenseService? licenses = null,
        SELVOBEX.POS.Application.Abstractions.ICurrentUser? currentUser = null)
    {
        // Nothing is validated here; every method runs its own RequireLocal and permission checks
        // instead.
        _db = db;
        _licenses = licenses;
        _currentUser = currentUser;
    }

    /// <summary>Returns providers and their accounts.</summary>
    public async Task<IReadOnlyList<InstallmentProviderView>> ProvidersAsync(Guid actor,
        CancellationToken ct = default)
    {
        // Either permission is enough to list providers: the settle check is only queried when the
        // actor lacks manage.
        RequireLocal();
        if (!await PermissionQueries.HasPermissionAsync(_db, actor, "installments.manage", ct) &&
            !await PermissionQueries.HasPermissionAsync(_db, actor, "installments.settle", ct))
            throw new UnauthorizedAccessException(
                "تلزم صلاحية مزودي التقسيط / Installment provider permission required");
        // Untracked projection sorted by name; the linked accounts come back only as ids, not
        // names or balances.
        return await _db.InstallmentProviders.AsNoTracking().OrderBy(x => x.Name)
            .Select(x => new InstallmentProviderView(x.Id, x.Name, x.Enabled, x.FeeRate, x.FixedFee,
                x.ReceivableAccountId, x.FeeAccountId)).ToListAsync(ct);
    }

    /// <summary>Creates or updates a provider and its fee accounts.</summary>
    public async Task<Guid> SaveProviderAsync(InstallmentProviderInput input, Guid actor,
        CancellationToken ct = default)
    {
        // The remote check, permission, license and input validation all run before the
        // transaction opens, so rejected input never takes the write lease.
        RequireLocal();
        await PermissionQueries.RequirePermissionAsync(_db, actor, "installments.manage", ct);
        LicenseAccess.Require(_licenses);
        // The uppercase key is what uniqueness is checked on, so " abc " and "ABC" count as the
        // same provider name.
        var (name, key) = Identifier(input.Name, 80);
        // A fixed fee may be zero but not negative, and it must meet the currency precision.
        Money(input.FixedFee, nameof(input.FixedFee), true);
        // The rate is a percentage: 2.5 passes, while 2.12345 rounds to 2.1235, differs from
        // itself and is rejected.
        if (input.FeeRate is < 0 or > 100 || decimal.Round(input.FeeRate, 4) != input.FeeRate)
            throw new ArgumentException(
                "النسبة من صفر إلى 100 وبحد أقصى أربع منازل / Fee rate must be 0–100 with at most four decimal places");
        // One write transaction serializes provider-name uniqueness.
        await using AtomicWrite.Lease? tx = await AtomicWrite.BeginAtomicAsync(_db, ct);
        try
        {
            // The check runs inside the transaction and skips the provider's own id, so saving a
            // provider under its current name, or a case variant of it, does not conflict.
            if (await _db.InstallmentProviders.AnyAsync(x => x.NameKey == key && x.Id != input.Id, ct))
                throw new ArgumentException(
                    "اسم المزود مسجل بالفعل / The provider name is already registered");
            if (input.Id is not null)
            {
                Guid id = input.Id.Value;
                // SingleAsync throws for an unknown id, so an update never falls through to
                // creation. The two accounts are loaded so that their names can follow a rename.
                InstallmentProvider? p = await _db.InstallmentProviders.Include(x => x.ReceivableAccount)
                    .Include(x => x.FeeAccount).SingleAsync(x => x.Id == id, ct);
                p.Name = name;
                p.NameKey = key;
                p.Enabled = input.Enabled;
                p.FeeRate = input.FeeRate;
                p.FixedFee = input.FixedFee;
                p.UpdatedById = actor;
                p.ReceivableAccount.Name = ReceivableName(name);
                p.FeeAccount.Name = FeeName(name);
                // Save and commit happen inside the update branch, and the early return keeps the
                // creation code below from running.
                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return id;
            }

            // The creation path builds the provider and both system accounts as one object graph.
            var provider = new InstallmentProvider
            {
                Name = name, NameKey = key, Enabled = input.Enabled, FeeRate = input.FeeRate,
                FixedFee = input.FixedFee, CreatedById = actor
            };
            // Takes the first 24 of the 32 hex digits of the provider id, so both linked account
            // numbers share one suffix taken from that id.
            string tail = provider.Id.ToString("N")[..24];
            // Receivable account: asset, system-flagged and hidden from the dashboard; its name is
            // rebuilt from the provider name on every update.
            provider.ReceivableAccount = new FinancialAccount
            {
                Number = "1307-" + tail, Name = ReceivableName(name), Type = AccountType.Asset,
                IsSystem = true, ShowOnDashboard = false, CreatedById = actor
            };
            // Fee account: expense, with the same suffix and flags as the receivable account.
            provider.FeeAccount = new FinancialAccount
            {
                Number = "5106-" + tail, Name = FeeName(name), Type = AccountType.Expense,
                IsSystem = true, ShowOnDashboard = false, CreatedById = actor
            };
            // Adding the provider also inserts the two accounts through its navigation properties
            // in the same SaveChanges.
            _db.InstallmentProviders.Add(provider);
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return provider.Id;
        }
        catch
        {
            // Rollback plus Clear leaves no half-added provider or account pending on the shared
            // context before the exception is rethrown.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>Returns open receivables and recorded settlements.</summary>
    public async Task<InstallmentRegister> RegisterAsync(Guid provider, Guid actor, CancellationToken ct = default)
    {
        // Unlike ProvidersAsync, the register needs the settle permission specifically.
        RequireLocal();
        await PermissionQueries.RequirePermissionAsync(_db, actor, "installments.settle", ct);
        // The credit-note number comes from a correlated subquery and is null for plain sales, in
        // which case the invoice number is shown instead.
        var rows = await _db.InstallmentReceivables.AsNoTracking()
            .Where(x => x.ProviderId == provider).OrderBy(x => x.CreatedAtUtc)
            .Select(x => new
            {
                x.Id, InvoiceNumber = x.Invoice.InvoiceNumber, ReturnNumber = _db.SalesCreditNotes
                    .Where(n => (Guid?)n.Id == x.CreditNoteId)
                    .Select(n => n.Number).FirstOrDefault(),
                x.Gross, x.EstimatedFee, x.ProviderReference
            }).ToListAsync(ct);
        // Loads every allocation under this provider's settlements into memory. The lookup returns
        // an empty group for receivables with none, and that group sums to 0.
        var all = await _db.InstallmentAllocations.AsNoTracking()
            .Where(a => a.Settlement.ProviderId == provider)
            .Select(a => new { a.ReceivableId, a.Amount }).ToListAsync(ct);
        var allocated = all.ToLookup(static a => a.ReceivableId);
        // Outstanding is gross minus everything allocated: gross 1000 with allocations of 400 and
        // 250 gives 350.
        IEnumerable<InstallmentOpenItem> open = rows.Select(x => new InstallmentOpenItem(x.Id,
            x.ReturnNumber ?? x.InvoiceNumber, x.ProviderReference, x.Gross,
            x.Gross - allocated[x.Id].Sum(static a => a.Amount), x.EstimatedFee));
        // Only the newest 100 settlements, with ties broken by Id. The fee-invoice reference is
        // the settlement's own column if set, otherwise the first linked fee invoice's reference.
        List<InstallmentSettlementView> settlements = await _db.InstallmentSettlements.AsNoTracking()
            .Where(x => x.ProviderId == provider)
            .OrderByDescending(x => x.CreatedAtUtc).ThenByDescending(x => x.Id).Take(100)
            .Select(x => new InstallmentSettlementView(x.Id, x.StatementReference, x.CreatedAtUtc,
                x.Gross, x.Fee, x.Net, x.FeeVat, x.RecoverableFeeVat,
                x.FeeInvoiceReference ?? _db.InstallmentFeeInvoiceLinks
                    .Where(l => l.SettlementId == x.Id)
                    .Select(l => l.FeeInvoice.InvoiceReference).FirstOrDefault()))
            .ToListAsync(ct);
        // Newest 100 fee invoices for the provider, each with the number of settlements linked to
        // it.
        List<InstallmentFeeInvoiceView> feeInvoices = await _db.InstallmentFeeInvoices.AsNoTracking()
            .Where(x => x.ProviderId == provider)
            .OrderByDescending(x => x.CreatedAtUtc).ThenByDescending(x => x.Id).Take(100)
            .Select(x => new InstallmentFeeInvoiceView(x.InvoiceReference, x.CreatedAtUtc, x.FeeVat,
                x.RecoverableVat, x.Settlements.Count)).ToListAsync(ct);
        // Fully covered items, with outstanding exactly 0, are dropped; any non-zero value of
        // either sign stays in the list.
        return new InstallmentRegister(open.Where(static x => x.Outstanding != 0).ToList(), settlements)
        {
            FeeInvoices = feeInvoices
        };
    }

#if INSTALLMENT_LEDGER_V1
    // Earlier variant of SettleAsync (InstallmentSettlements.cs), written against a double-entry
    // ledger model (ledger events and lines, cashboxes, per-statement accounts); kept for reference.
    /// <summary>Settles open financed sales and returns with one provider statement.</summary>
    public async Task<Guid> SettleAsync(InstallmentSettlementInput input, Guid actor, CancellationToken ct = default)
    {
        // Settling needs only the settle permission; the license is not checked on this path.
        RequireLocal();
        await PermissionQueries.RequirePermissionAsync(_db, actor, "installments.settle", ct);
        // The normalized key makes statement references case-insensitive per provider, which is
        // what the replay lookup matches on.
        var (statementReference, statementKey) = Identifier(input.StatementReference, 100);
        // The constructor guarantees one positive amount per receivable.
        Guid[] ids = input.Lines.Select(static x => x.ReceivableId).ToArray();
        // The gateway net is the only invariant the two values must satisfy.
        if (input.Net + input.Fee != input.Gross)
            throw new ArgumentException(
                "صافي التسوية والرسوم يجب أن يساوي الإجمالي / Settlement net and fee must equal gross");
        // Both stay null when the fee is zero, so the settlement stores no supplier VAT number and
        // no fee invoice is created.
        string? supplierVat = null;
        (string FeeInvoice, string Key)? feeInvoice = null;
        // A positive fee needs positive fee VAT, a recoverable part between 0 and the fee VAT, and
        // a valid supplier VAT number: fee VAT 7.5 with recoverable 7.5 passes, recoverable 8 is
        // rejected.
        if (input.Fee > 0)
        {
            if (input.FeeVat is <= 0 or null || input.RecoverableFeeVat is < 0 or null ||
                input.RecoverableFeeVat > input.FeeVat || string.IsNullOrWhiteSpace(input.FeeSupplierVatNumber) ||
                !SELVOBEX.POS.Domain.Sales.TaxPolicy.ValidVat(input.FeeSupplierVatNumber))
                throw new ArgumentException(
                    "رسم بوابة التسوية يتطلب رقمي ضريبة ومزودًا صحيحًا / The gateway fee requires valid VAT values and supplier");
            supplierVat = input.FeeSupplierVatNumber.Trim();
            // The fee invoice reference is normalized like the statement reference, up to 100
            // characters.
            feeInvoice = Identifier(input.FeeInvoiceReference!, 100);
        }

        // One write transaction serializes settlement numbers and references.
        await using AtomicWrite.Lease? tx = await AtomicWrite.BeginAtomicAsync(_db, ct);
        try
        {
            // The provider is loaded tracked, and its account ids drive the first two ledger
            // lines.
            InstallmentProvider provider = await _db.InstallmentProviders
                .SingleOrDefaultAsync(x => x.Id == input.ProviderId, ct) ??
                                           throw new KeyNotFoundException(
                                               "مزود التقسيط غير موجود / Installment provider was not found");
            // A disabled provider can still be listed and edited but cannot settle.
            if (!provider.Enabled)
                throw new InvalidOperationException(
                    "مزود التقسيط معطل / Installment provider is disabled");
            // Replaying an acknowledged operation returns its original result.
            if (await _db.InstallmentSettlements
                    .Include(x => x.Allocations).ThenInclude(x => x.Receivable)
                    .SingleOrDefaultAsync(x => x.ProviderId == input.ProviderId &&
                                               x.StatementReferenceKey == statementKey, ct) is
                { } prior)
            {
                // The account movements are defined by one total and one fee.
                if (prior.Allocations.Count != input.Lines.Count ||
                    input.Lines.Any(i => !prior.Allocations.Any(a =>
                        a.ReceivableId == i.ReceivableId && a.Amount == i.Gross)) ||
                    prior.Fee != input.Fee || (feeInvoice is not null &&
                                               (!_db.InstallmentFeeInvoiceLinks.Any(l =>
                                                    l.SettlementId == prior.Id) ||
                                                prior.FeeInvoiceReference != null)) ||
                    prior.FeeVat != input.FeeVat || prior.RecoverableFeeVat != input.RecoverableFeeVat)
                    throw new InvalidOperationException(
                        "إقرار التقسيط المطابق لايختلف في تفاصيله / The matching settlement statement cannot differ in counted details");
                // A replay is accepted only when the line count, every receivable and amount pair,
                // the fee, the fee VAT and the recoverable VAT match. When a fee invoice is given,
                // the prior settlement must also have a fee-invoice link and no
                // FeeInvoiceReference column. The commit then writes nothing and the original id
                // is returned.
                await tx.CommitAsync(ct);
                return prior.Id;
            }

            // Receivables are loaded tracked and keyed by id for the ownership and coverage checks
            // below.
            Dictionary<Guid, InstallmentReceivable> receivables = (await _db.InstallmentReceivables
                .Where(x => ids.Contains(x.Id)).ToListAsync(ct)).ToDictionary(x => x.Id);
            foreach (InstallmentSettlementLine line in input.Lines)
            {
                // An unknown id and a receivable owned by another provider raise the same
                // exception.
                if (!receivables.TryGetValue(line.ReceivableId, out InstallmentReceivable? receivable) ||
                    receivable.ProviderId != input.ProviderId)
                    throw new KeyNotFoundException(
                        "لايمكن سداد المستند للمزود مختلف / A receivable cannot be settled for another provider");
            }

            // The trimmed but not NFKC-normalized reference; it names the per-statement accounts
            // and memos, while the normalized form is stored on the settlement.
            string number = input.StatementReference.Trim();
            // The provider's receivable account is read untracked and passed through the
            // target-account policy before anything is posted.
            var provAccount = await _db.FinancialAccounts.AsNoTracking()
                .SingleAsync(a => a.Id == provider.ReceivableAccountId, ct);
            await StockReservations.EnsureTargetAccountPolicyAsync(_db, [provAccount], ct);
            // Sums earlier allocations per receivable across all settlements, so a partly settled
            // document can be settled again in later statements.
            var covered = (await _db.InstallmentAllocations.Where(a => ids.Contains(a.ReceivableId))
                .GroupBy(a => a.ReceivableId)
                .Select(g => new { Id = g.Key, Amount = g.Sum(a => a.Amount) })
                .ToListAsync(ct)).ToDictionary(a => a.Id, a => a.Amount);
            foreach (InstallmentSettlementLine line in input.Lines)
            {
                // With gross 1000 and 700 already covered, a line of 400 (total 1100) is rejected,
                // while 300 exactly reaches gross and passes.
                decimal alreadyCovered = covered.GetValueOrDefault(line.ReceivableId);
                if (alreadyCovered + line.Gross > receivables[line.ReceivableId].Gross)
                    throw new InvalidOperationException(
                        "مجموع التسويات يتجاوز المستند المستفيد / Settlements exceed the financed document");
            }

            // The prefix increment gives the event a PostingCounter of 1.
            decimal counter = decimal.Zero;
            // Ids are fixed up front so the ledger lines, allocations and fee-invoice rows can
            // refer to them before anything is saved.
            Guid settlementId = Guid.NewGuid();
            Guid eventId = Guid.NewGuid();
            // EventKey and OriginKey are cut with Fit to 50 and 100 characters. InputVatPosted is
            // true whenever fee VAT is positive.
            _db.InstallmentSettlements.Add(new InstallmentSettlement
            {
                Id = settlementId,
                StatementReference = statementReference, StatementReferenceKey = statementKey,
                ProviderId = input.ProviderId, Gross = input.Gross, Fee = input.Fee, Net = input.Net,
                FeeVat = input.FeeVat, RecoverableFeeVat = input.RecoverableFeeVat, SupplierVatNumber = supplierVat,
                InputVatPosted = input.FeeVat is > 0, CreatedById = actor,
                LedgerEvent = new LedgerEvent
                {
                    Id = eventId,
                    EventKey = (LedgerLine.OriginKeys + "installment-settlement:" + statementKey).Fit(50),
                    PostingCounter = ++counter, SourceType = SettlementReference,
                    SourceReference = number, OriginKey = (statementKey + ':' + actor.ToString("D")).Fit(100),
                    CreatedById = actor
                }
            });
            // A fresh asset account, kind MainCash, whose account number is the statement
            // reference itself; it receives the net amount.
            var cash = new FinancialAccount
            {
                Number = number, Name = "تسوية تقسيط " + number, Type = AccountType.Asset,
                AccountKind = FinancialAccountKind.MainCash
            };
            // A per-statement expense account for the fee, numbered "FEE-" plus the reference.
            var feeAccount = new FinancialAccount
            {
                Number = "FEE-" + number, Name = "رسوم تقسيط " + number,
                Type = AccountType.Expense
            };
            // Looked up only for positive fee VAT; InputVatAccountAsync throws unless the company
            // is VAT registered, so such a settlement fails otherwise.
            var inputVatAccount = input.FeeVat is > 0
                ? await InputVatAccountAsync(ct) : null;
            // The card-charge account and the captured opening balances exist only when some
            // cashbox is linked to a financial account.
            FinancialAccount? cardCharge = null;
            decimal cash0 = 0, fee0 = 0, older0 = 0;
            if (await _db.Cashboxes.AnyAsync(b => b.FinancialAccountId != null, ct))
            {
                // The "GW-" account number must not already belong to an undeleted account;
                // otherwise the settlement is refused.
                string account = "GW-" + number;
                if (await _db.FinancialAccounts
                        .AnyAsync(a => a.Number == account && !a.IsDeleted, ct))
                    throw new InvalidOperationException(
                        "حساب التسوية موجود قبل الصندوق البنكي / The settlement account already exists before the bank cashbox");
                cardCharge = new FinancialAccount
                {
                    Number = account, Name = "تسوية بوابة بطاقات " + number,
                    Type = AccountType.Asset, AccountKind = FinancialAccountKind.CashboxChild
                };
                // Opening balances are captured from the freshly built accounts before the
                // increments further down change them.
                cash0 = cash.OpeningBalance;
                fee0 = feeAccount.OpeningBalance;
                older0 = cardCharge.OpeningBalance;
            }

            // New accounts are only queued here and saved with the ledger lines in the final
            // SaveChanges.
            _db.FinancialAccounts.AddRange(cash, feeAccount);
            if (cardCharge is not null) _db.FinancialAccounts.Add(cardCharge);
            // The VAT account goes through the same target-account policy as the provider account.
            if (inputVatAccount is not null)
                await StockReservations.EnsureTargetAccountPolicyAsync(_db, [inputVatAccount], ct);
            // Four lines: credit the provider receivable with gross, debit the provider fee account
            // with the fee, debit VAT-IN (or the cash account) with the recoverable VAT, which is
            // 0 when null or not positive, and debit cash with net. For example, 1000 gross, 50
            // fee, 7.5 recoverable and 950 net.
            List<LedgerLine> lines =
            [
                new()
                {
                    Id = Guid.NewGuid(), LedgerEventId = eventId, LineNumber = 1,
                    FinancialAccountId = provider.ReceivableAccountId, Currency = CurrencyCatalog.Code,
                    CreditAmount = input.Gross, Memo = "تصفية تقسيط " + number
                },
                new()
                {
                    Id = Guid.NewGuid(), LedgerEventId = eventId, LineNumber = 2,
                    FinancialAccountId = provider.FeeAccountId, Currency = CurrencyCatalog.Code,
                    DebitAmount = input.Fee, Memo = "رسوم التقسيط " + number
                },
                new()
                {
                    Id = Guid.NewGuid(), LedgerEventId = eventId, LineNumber = 3,
                    FinancialAccountId = inputVatAccount?.Id ?? cash.Id,
                    Currency = CurrencyCatalog.Code,
                    DebitAmount = input.RecoverableFeeVat switch
                    {
                        > 0 => input.RecoverableFeeVat.Value,
                        _ => 0
                    }, Memo = inputVatAccount is not null
                        ? "ضريبة رسم التقسيط " + number
                        : "احتياطي ضريبة رسم التقسيط المؤجل " + number
                },
                new()
                {
                    Id = Guid.NewGuid(), LedgerEventId = eventId, LineNumber = 4, FinancialAccountId = cash.Id,
                    Currency = CurrencyCatalog.Code, DebitAmount = input.Net, Memo = "نقد التقسيط " + number
                }
            ];
            if (cardCharge is not null)
            {
                // Index 3 is the fourth element, the cash debit; the appended replacement debits
                // the same net to the card-charge account instead.
                lines.RemoveAt(3);
                lines.Add(new LedgerLine
                {
                    Id = Guid.NewGuid(), LedgerEventId = eventId, LineNumber = 4,
                    FinancialAccountId = cardCharge.Id, Currency = CurrencyCatalog.Code,
                    DebitAmount = input.Net, Memo = "مطالبة بوابة بطاقات " + number
                });
            }

            // A missing recoverable VAT counts as 0 in the balance updates below.
            var feeVatDebit = input.RecoverableFeeVat ?? 0;
            _db.LedgerLines.AddRange(lines);
            // Balances change in memory only. With net 950, fee 50 and recoverable 7.5 but no VAT
            // account, cash opening becomes 957.5 and the fee account 50. With a card-charge
            // account, the net goes to it instead of cash.
            if (cardCharge is null) cash.OpeningBalance += input.Net;
            feeAccount.OpeningBalance += input.Fee;
            if (inputVatAccount is not null) inputVatAccount.OpeningBalance += feeVatDebit;
            else cash.OpeningBalance += feeVatDebit;
            if (cardCharge is not null) cardCharge.OpeningBalance += input.Net;
            // Each input line becomes one allocation carrying its own gross, and these allocations
            // reduce the outstanding amount in later register reads.
            foreach (InstallmentAllocation a in input.Lines.Select(static x => new InstallmentAllocation
                     {
                         ReceivableId = x.ReceivableId, Amount = x.Gross
                     }))
            {
                a.SettlementId = settlementId;
                _db.InstallmentAllocations.Add(a);
            }
            // When a fee was charged, the fee invoice and its link are created with the
            // settlement, so RecordFeeInvoiceAsync later sees these settlements as already posted.
            if (feeInvoice is not null)
            {
                Guid feeId = Guid.NewGuid();
                _db.InstallmentFeeInvoices.Add(new InstallmentFeeInvoice
                {
                    Id = feeId, SettlementId = settlementId, ProviderId = input.ProviderId,
                    InvoiceReference = feeInvoice.Value.FeeInvoice, ReferenceKey = feeInvoice.Value.Key,
                    FeeVat = input.FeeVat!.Value, RecoverableVat = input.RecoverableFeeVat ?? 0,
                    SupplierVatNumber = supplierVat!, CreatedById = actor
                });
                _db.InstallmentFeeInvoiceLinks.Add(new InstallmentFeeInvoiceLink
                    { SettlementId = settlementId, FeeInvoiceId = feeId });
            }

            // CurrentBalance is the captured opening plus net, so the recoverable VAT added to
            // cash opening above is not included here; with a card-charge account the net is its.
            cash.CurrentBalance = cash0 + (cardCharge is null ? input.Net : 0);
            feeAccount.CurrentBalance = fee0 + input.Fee;
            if (cardCharge is not null) cardCharge.CurrentBalance = older0 + input.Net;
            // The provenance is pinned to the journal just built above.
            LedgerLine[] revenueLines = lines.Where(static x => x.CreditAmount > 0).ToArray();
            // The journal lines are loaded into the untracked provider account before the coverage
            // check reads them.
            await _db.Entry(provAccount).Collection(x => x.JournalLines).LoadAsync(ct);
            // Coverage gets the combined captured openings of cash and fee and only the credit
            // lines built above.
            await StockReservations.EnsureReceivableCoverageAsync(_db, provAccount, cash0 + fee0, revenueLines, ct);
            // Every line of this journal goes through the cash-flow posting check.
            await StockReservations.EnsurePostingCashflowAsync(_db, lines, ct);
            // A recoverable input VAT debit raises the tax-position mirror.
            await AccountingPolicy.ApplySideEffectsAsync(_db, lines, false, ct);
            // One SaveChanges persists the settlement, event, lines, accounts, allocations and fee
            // invoice together, and the commit follows.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return settlementId;
        }
        catch
        {
            // Same cleanup as in SaveProviderAsync: nothing from a failed settlement stays
            // tracked.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

#endif

    /// <summary>Records supplier evidence for the provider's commission.</summary>
    /// <param name="input">Fee invoice input.</param>
    /// <param name="actor">Requesting user.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The invoice identifier.</returns>
    public async Task<Guid> RecordFeeInvoiceAsync(InstallmentFeeInvoiceInput input, Guid actor,
        CancellationToken ct = default)
    {
        // Recording fee evidence needs the settle permission, like settling.
        RequireLocal();
        await PermissionQueries.RequirePermissionAsync(_db, actor, "installments.settle", ct);
        // Amount, recoverable part, supplier VAT number and reference are validated before the
        // transaction starts.
        var (invoiceReference, key, supplierVat) = ValidateFeeEvidence(input.FeeVat);
        Guid[] ids = input.SettlementIds.Distinct().ToArray();
        if (ids.Length == 0 || ids.Length != input.SettlementIds.Count)
            throw new ArgumentException("اختر التسويات التي تغطيها الفاتورة / Select the settlements the invoice covers");
        Money(input.InvoiceFeeTotal, nameof(input.InvoiceFeeTotal));
        await using AtomicWrite.Lease? tx = await AtomicWrite.BeginAtomicAsync(_db, ct);
        try
        {
            // The fee invoice is matched on provider and normalized reference, with its linked
            // settlements included for the replay comparison.
            InstallmentFeeInvoice? existing = await _db.InstallmentFeeInvoices
                .Include(x => x.Settlements)
                .SingleOrDefaultAsync(x => x.ProviderId == input.ProviderId && x.InvoiceKey == key, ct);
            if (existing is not null)
            {
                // A replay must match VAT amount, recoverable VAT, supplier VAT number and the
                // exact set of linked settlements, compared in sorted order so input order does
                // not matter.
                if (existing.FeeVat != input.FeeVat.Amount ||
                    existing.RecoverableVat != input.FeeVat.Recoverable ||
                    existing.SupplierVatNumber != supplierVat ||
                    existing.Settlements.Select(static x => x.SettlementId).Order().SequenceEqual(ids.Order()) is
                        false)
                    throw new InvalidOperationException(
                        "فاتورة رسوم التسوية المطابقة لايختلف في تفاصيلها / The matching settlement fee invoice cannot differ in details");
                // A matching replay commits without writes and returns the stored invoice id.
                await tx.CommitAsync(ct);
                return existing.Id;
            }

            // Settlements are loaded tracked because their fee-invoice evidence is written below.
            Dictionary<Guid, InstallmentSettlement> settlements = (await _db.InstallmentSettlements
                    .Where(x => ids.Contains(x.Id)).ToListAsync(ct))
                .ToDictionary(static x => x.Id);
            // Each settlement must belong to this provider and carry a fee, and none may already
            // be covered by a fee invoice.
            if (settlements.Count != ids.Length || settlements.Values.Any(x => x.ProviderId != input.ProviderId || x.Fee <= 0))
                throw new InvalidOperationException(
                    "راجع التسويات أو قيم الرسوم والمدخلات / Check the settlements or fee and input values");
            if (settlements.Values.Any(x => x.FeeInvoiceKey != null) ||
                await _db.InstallmentFeeInvoiceLinks.AnyAsync(l => ids.Contains(l.SettlementId), ct))
                throw new InvalidOperationException(
                    "توجد فاتورة رسوم مقيدة بالفعل في هذه التسويات / These settlements are already attached to a fee invoice");
            // The invoice must cover exactly the fees of the listed settlements, and its VAT is a
            // part of those fees.
            decimal fees = settlements.Values.Sum(x => x.Fee);
            if (fees != input.InvoiceFeeTotal || input.FeeVat.Amount > fees)
                throw new InvalidOperationException(
                    "توزيع الفاتورة على التسويات غير مطابق / The invoice split across settlements does not match");
            IReadOnlyList<InstallmentEvidenceLine> lines = InstallmentEvidenceLine.Split(
                ids.Select(id => settlements[id]).ToList(), input.FeeVat.Amount, input.FeeVat.Recoverable);
            // Recoverable VAT is moved out of the fee expense into input VAT, so the company must
            // be VAT registered for it.
            bool postInput = lines.Any(static x => x.Recoverable > 0);
            FinancialAccount? inputVat = postInput ? await InputVatAccountAsync(ct) : null;
            var feeInvoice = new InstallmentFeeInvoice
            {
                ProviderId = input.ProviderId, InvoiceReference = invoiceReference,
                InvoiceKey = key, FeeVat = input.FeeVat.Amount,
                RecoverableVat = input.FeeVat.Recoverable, SupplierVatNumber = supplierVat, CreatedById = actor
            };
            _db.InstallmentFeeInvoices.Add(feeInvoice);
            InstallmentProvider provider = await _db.InstallmentProviders.SingleAsync(x => x.Id == input.ProviderId, ct);
            FinancialAccount? feeAccount = postInput
                ? await _db.FinancialAccounts.SingleAsync(x => x.Id == provider.FeeAccountId, ct) : null;
            foreach (InstallmentEvidenceLine line in lines)
            {
                InstallmentSettlement settlement = settlements[line.SettlementId];
                settlement.FeeVat = line.FeeVat; settlement.RecoverableFeeVat = line.Recoverable;
                settlement.FeeInvoiceReference = invoiceReference; settlement.FeeInvoiceKey = key;
                settlement.FeeSupplierVatNumber = supplierVat; settlement.UpdatedById = actor;
                _db.InstallmentFeeInvoiceLinks.Add(new InstallmentFeeInvoiceLink
                {
                    SettlementId = line.SettlementId, FeeInvoiceId = feeInvoice.Id
                });
                // For example, a fee of 57.5 with 7.5 recoverable VAT moves 7.5 from the fee
                // account to VAT-IN; the settlement's bank and receivable postings stay as they
                // were.
                if (line.Recoverable > 0)
                {
                    CashOverShort.Entry(_db, inputVat!, line.Recoverable, "InstallmentFeeInvoice", feeInvoice.Id, "ضريبة رسم التقسيط " + invoiceReference, actor);
                    CashOverShort.Entry(_db, feeAccount!, -line.Recoverable, "InstallmentFeeInvoice", feeInvoice.Id, "ضريبة رسم التقسيط " + invoiceReference, actor);
                }
            }
            // The invoice, its links, the settlement evidence and the VAT entries are saved in
            // one transaction.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return feeInvoice.Id;
        }
        catch
        {
            // Rollback and Clear, as in the other write paths.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>Settled sales bearing the provider's reference.</summary>
    public async Task<IReadOnlyList<InstallmentSettledInvoice>> SettlementInvoicesAsync(Guid provider,
        Guid settlement, Guid actor, CancellationToken ct = default)
    {
        // Viewing settled documents requires both the settle and the sales-history permission.
        await RequireInvoicePreviewAsync(actor, ct);
        // The provider must own both the settlement and each receivable. Rows are sorted by
        // receivable creation time, returns show their credit-note number and are flagged, and
        // Amount is this settlement's allocation.
        return await _db.InstallmentAllocations.AsNoTracking()
            .Where(x => x.SettlementId == settlement && x.Settlement.ProviderId == provider &&
                        x.Receivable.ProviderId == provider)
            .OrderBy(x => x.Receivable.CreatedAtUtc).ThenBy(x => x.ReceivableId)
            .Select(x => new InstallmentSettledInvoice(x.ReceivableId,
                _db.SalesCreditNotes
                    .Where(n => (Guid?)n.Id == x.Receivable.CreditNoteId)
                    .Select(n => n.Number).FirstOrDefault() ?? x.Receivable.Invoice.InvoiceNumber,
                x.Receivable.CreditNoteId != null, x.Amount)).ToListAsync(ct);
    }

    /// <summary>Makes provider settlement invoices visible through the normal preview command.</summary>
    public async Task<SaleReceipt> ReceiptAsync(Guid provider, Guid receivable, Guid actor,
        CancellationToken ct = default)
    {
        // The same two permissions as the settled-invoice list.
        await RequireInvoicePreviewAsync(actor, ct);
        // A receivable of another provider is reported the same way as a missing one.
        var row = await _db.InstallmentReceivables.AsNoTracking()
                      .Where(x => x.Id == receivable && x.ProviderId == provider)
                      .Select(x => new { x.InvoiceId, x.CreditNoteId })
                      .SingleOrDefaultAsync(ct) ??
                  throw new InvalidOperationException(
                      "الفاتورة غير موجودة لدى هذا المزود / Invoice not found for this provider");
        // Returns are previewed through the credit-note service and sales through the sales
        // service, both built on this context and the current user.
        return row.CreditNoteId is { } creditNoteId
            ? await new CreditNoteService(_db, currentUser: _currentUser).GetReceiptAsync(creditNoteId, ct)
            : await new SalesService(_db, currentUser: _currentUser).GetReceiptAsync(row.InvoiceId, ct);
    }

    /// <summary>
    /// Both permissions must hold; the first failing check throws.
    /// </summary>
    private async Task RequireInvoicePreviewAsync(Guid actor, CancellationToken ct)
    {
        RequireLocal();
        await PermissionQueries.RequirePermissionAsync(_db, actor, "installments.settle", ct);
        await PermissionQueries.RequirePermissionAsync(_db, actor, "sales.history.view", ct);
    }


    /// <summary>
    /// Only a source explicitly marked remote is refused; a null OperationSource passes.
    /// </summary>
    private void RequireLocal()
    {
        if (_db.OperationSource is { Remote: true })
            throw new UnauthorizedAccessException(
                "إدارة التقسيط متاحة من الرئيسي / Use the main device for installment administration");
    }

    /// <summary>
    /// Rebuilt from the provider name on every save, so a rename also renames this account.
    /// </summary>
    private static string ReceivableName(string provider) =>
        "مستحقات التقسيط — " + provider;

    private static string FeeName(string provider) =>
        "رسوم التقسيط — " + provider;

    /// <summary>
    /// NFKC folds compatibility characters, so a no-break space becomes a normal space. Empty
    /// results, results over max characters and any control character are rejected.
    /// </summary>
    private static (string Name, string Key) Identifier(string value, int max)
    {
        string name = value.Trim().Normalize(System.Text.NormalizationForm.FormKC);
        string key = name.ToUpperInvariant();
        if (name.Length is < 1 || name.Length > max || key.Length > max || name.Any(char.IsControl))
            throw new ArgumentException(
                "الاسم أو المرجع غير صالح / Invalid name or reference");
        return (name, key);
    }

    /// <summary>
    /// Accepts 0 only when allowZero is set and caps values at 999,999,999,999, then applies the
    /// currency precision rule.
    /// </summary>
    private static void Money(decimal value, string name, bool allowZero = false)
    {
        if (value < 0 || (!allowZero && value == 0) || value > 999_999_999_999m)
            throw new ArgumentOutOfRangeException(name, "Invalid monetary value / مبلغ غير صالح");
        Domain.Common.CurrencyAmount.RequirePrecision(value, name);
    }

    /// <summary>
    /// Fee VAT must be positive, recoverable VAT may be zero but not above it, and the supplier VAT
    /// number is trimmed before validation.
    /// </summary>
    private static (string InvoiceReference, string Key, string SupplierVat)
        ValidateFeeEvidence(InstallmentFeeVat evidence)
    {
        Money(evidence.Amount, nameof(evidence.Amount));
        Money(evidence.Recoverable, nameof(evidence.Recoverable), true);
        string supplierVat = evidence.SupplierVatNumber.Trim();
        if (evidence.Recoverable > evidence.Amount ||
            !SELVOBEX.POS.Domain.Sales.TaxPolicy.ValidVat(supplierVat))
            throw new ArgumentException(
                "راجع المبلغ القابل للخصم ورقم تسجيل المزود / Check the recoverable VAT and provider VAT number");
        var (invoiceReference, key) = Identifier(evidence.InvoiceReference, 100);
        return (invoiceReference, key, supplierVat);
    }

    /// <summary>
    /// Tax.Enabled must parse as a boolean true, and a missing setting fails the parse. The company
    /// tax number must also be valid. SingleAsync then needs exactly one active, undeleted VAT-IN
    /// account.
    /// </summary>
    private async Task<FinancialAccount> InputVatAccountAsync(CancellationToken ct)
    {
        Dictionary<string, string> settings = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Tax.Enabled" || x.Key == "Company.TaxNumber")
            .ToDictionaryAsync(static x => x.Key, static x => x.Value, ct);
        if (!bool.TryParse(settings.GetValueOrDefault("Tax.Enabled"), out bool enabled) || !enabled ||
            !SELVOBEX.POS.Domain.Sales.TaxPolicy.ValidVat(settings.GetValueOrDefault("Company.TaxNumber")))
            throw new InvalidOperationException(
                "ترحيل ضريبة المدخلات للمراجعة يتطلب تسجيلًا ضريبيًا للمنشأة / Input VAT posting requires company VAT registration");
        return await _db.FinancialAccounts
            .SingleAsync(x => x.Number == "VAT-IN" && x.IsActive && !x.IsDeleted, ct);
    }
}
