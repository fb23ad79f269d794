/*
 * Records, lists and corrects opening balances for money accounts, customers and suppliers. It
 * also adopts party openings that exist only on the party records, manages and reports card-fee
 * settings, and posts owner drawings. Every write goes through Atomic, which refuses to start
 * while the context holds tracked changes, runs the work in one transaction, then saves and
 * commits, or rolls back and clears the tracker. Each ledger write adds a pair of entries through
 * CashOverShort.Entry whose amounts cancel out, then takes the entry it just added from the local
 * tracker to set its type and, mostly, its date. Correction and adoption take a caller-supplied
 * operation id, so a repeated request returns the first result instead of posting twice.
 */
using System.Globalization;
using System.Text.Json;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Auditing; using SELVOBEX.POS.Domain.Common; using SELVOBEX.POS.Domain.Finance; using SELVOBEX.POS.Domain.Partners; using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Works on the one PosDbContext it is given; Atomic inspects that context's change tracker, so
/// other work on the same context must not leave unsaved edits behind.
/// </summary>
public sealed class FinanceAdministrationService(PosDbContext db) : IFinanceAdministration
{
    /// <summary>
    /// Setting keys for the card-fee policy. ConfigureCardFeesAsync stores the flag as "true" or
    /// "false" and the rate as an invariant-culture decimal string.
    /// </summary>
    public const string FeeEnabledKey = "Finance.CardFees.Enabled";
    public const string FeeRateKey = "Finance.CardFees.Rate";
    /// <summary>
    /// Equity account that receives owner drawings; SystemAccount creates it on first use.
    /// </summary>
    public const string OwnerAccountNumber = "3103";

    /// <summary>
    /// Rejects a magnitude above 999999999999 or more than two decimals. For example, 12.345 rounds
    /// to a different value and fails, while 12.30 passes. Zero and negative values pass here, so
    /// callers check the sign themselves.
    /// </summary>
    private static void Money(decimal value)
    {
        if (Math.Abs(value) > 999999999999m || decimal.Round(value, 2) != value)
            throw new ArgumentException("أدخل مبلغًا بمنزلتين كحد أقصى / Enter a monetary amount with at most two decimals");
    }
    /// <summary>
    /// Returns the trimmed text, which callers store instead of the raw input. The length is
    /// checked after trimming, and any control character fails, so newlines and tabs are rejected.
    /// </summary>
    private static string Reason(string value)
    {
        value = value.Trim();
        if (value.Length is < 3 or > 500 || value.Any(char.IsControl))
            throw new ArgumentException("اكتب بيانًا واضحًا من3إلى500حرف في سطر واحد / Enter a clear single-line description (3–500 characters)");
        return value;
    }
    /// <summary>
    /// Compares against today's business-local date, so a future date or a year before 2000 fails.
    /// The time of day is dropped before BusinessPeriod.Utc converts the date.
    /// </summary>
    private static DateTime Date(DateTime local)
    {
        if (local.Date > BusinessPeriod.Local(DateTime.UtcNow).Date || local.Year < 2000)
            throw new ArgumentException("اختر تاريخًا صحيحًا لا يتجاوز اليوم / Choose a valid date no later than today");
        return BusinessPeriod.Utc(local.Date);
    }
    /// <summary>
    /// Wraps one unit of work so the action's tracked changes and the commit either all happen or
    /// none do.
    /// </summary>
    private async Task<T> Atomic<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // A pending edit made elsewhere would otherwise be saved and committed inside this
        // transaction.
        if (db.ChangeTracker.HasChanges())
            throw new InvalidOperationException("احفظ التغييرات الأخرى أولًا / Save other pending changes first");
        var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            var result = await action();
            // Saving before the commit puts everything the action tracked into this single
            // transaction.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return result;
        }
        catch
        {
            // Uses CancellationToken.None so a cancelled request still rolls back.
            await tx.RollbackAsync(CancellationToken.None);
            // Clearing the tracker stops the failed entities from being saved later and lets the
            // next Atomic call pass its HasChanges check.
            db.ChangeTracker.Clear();
            throw;
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Looks in the local tracker first, so an account already added in the same unsaved work is
    /// reused instead of inserted twice. If none exists, it creates a hidden system account with
    /// the given number, name and type. An existing account that is deleted, inactive or of another
    /// type is refused rather than replaced. SingleOrDefaultAsync throws if two stored accounts
    /// share the number.
    /// </summary>
    internal static async Task<FinancialAccount> SystemAccount(PosDbContext db, string number, string name, AccountType type, Guid actor, CancellationToken ct)
    {
        var account = db.FinancialAccounts.Local.FirstOrDefault(a => a.Number == number)
                      ?? await db.FinancialAccounts.SingleOrDefaultAsync(a => a.Number == number, ct);
        if (account is null)
        {
            account = new FinancialAccount { Number = number, Name = name, Type = type, ShowOnDashboard = false,
                IsSystem = true, CreatedById = actor };
            db.FinancialAccounts.Add(account);
        }
        if (account.IsDeleted || !account.IsActive || account.Type != type)
            throw new InvalidOperationException("الحساب النظامي غير صالح: " + number + " / Invalid system account");
        return account;
    }
    /// <summary>
    /// Posts the first and only opening for one money account, customer or supplier. The target
    /// gets the amount and the opening-balance equity account numbered 3104 gets the opposite
    /// entry.
    /// </summary>
    public async Task<Guid> OpenBalanceAsync(OpeningBalanceInput input, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.opening.manage", ct);
        Money(input.Amount);
        var date = Date(input.LocalDate);
        var reason = Reason(input.Reason);
        // Kind must be exactly "Account", "Customer" or "Supplier", matched case-sensitively. A
        // zero amount is refused.
        if (input.Amount == 0 || input.Kind is not ("Account" or "Customer" or "Supplier") || input.TargetId == Guid.Empty)
            throw new ArgumentException("اختر حسابًا أو طرفًا ومبلغًا غير صفري / Select a target and a nonzero opening amount");
        return await Atomic(async () =>
        {
            // Allows one opening per kind and target. Any later change goes through
            // CorrectOpeningAsync.
            if (await db.OpeningBalancePostings.AnyAsync(x => x.Kind == input.Kind && x.TargetId == input.TargetId, ct))
                throw new InvalidOperationException("يوجد افتتاح معتمد؛ صحّح بسند مستقل ولا تكرر الافتتاح / Opening already approved; use a correction document");
            // Starts as the entered amount; only a supplier opening flips its sign below.
            decimal ledgerAmount = input.Amount;
            FinancialAccount account;
            if (input.Kind == "Account")
            {
                // SingleAsync throws when the account is missing, inactive or deleted.
                account = await db.FinancialAccounts.SingleAsync(a => a.Id == input.TargetId && a.IsActive && !a.IsDeleted, ct);
                // Only a fresh cash, bank or card account with zero balance and no entries can be
                // opened this way.
                if (account.Type is not (AccountType.Cash or AccountType.Bank or AccountType.Card)
                    || account.Balance != 0 || await db.AccountEntries.AnyAsync(e => e.AccountId == account.Id, ct))
                    throw new InvalidOperationException("الافتتاح للحساب النقدي أو البنكي الجديد دون حركات فقط؛ للحساب العامل استخدم سندًا / Only a new money account without postings can be opened; use a voucher for an operating account");
                if (account.Type == AccountType.Cash && input.Amount < 0) throw new ArgumentException("الرصيد النقدي لا يكون سالبًا / Cash opening cannot be negative");
                // An open drawer shift on the account blocks the opening.
                if (await db.CashShifts.AnyAsync(s => s.AccountId == account.Id && s.Status == CashShiftStatus.Open, ct))
                    throw new InvalidOperationException("أقفل مناوبة الصندوق قبل اعتماد الافتتاح / Close the drawer shift before opening the account balance");
            }
            else
            {
                var customer = input.Kind == "Customer";
                BusinessPartner party = customer
                    ? await db.Customers.SingleAsync(p => p.Id == input.TargetId && !p.IsDeleted && p.IsActive, ct)
                    : await db.Suppliers.SingleAsync(p => p.Id == input.TargetId && !p.IsDeleted && p.IsActive, ct);
                var cashParty = await CashPartyGuard.GetIdAsync(db, customer, ct);
                // The system cash customer or supplier never gets a receivable or payable opening.
                if (SystemCashParties.Matches(customer, party.Id, party.Number, party.Name, cashParty))
                    throw new InvalidOperationException("الطرف النقدي النظامي ليس له رصيد ذمم افتتاحي / System cash parties cannot have credit openings");
                // The party must have no opening, a zero current balance, no invoices and no
                // vouchers.
                if (party.OpeningBalance != 0 || party.CurrentBalance != 0
                    || (customer ? await db.SalesInvoices.AnyAsync(s => s.CustomerId == party.Id, ct) : await db.PurchaseInvoices.AnyAsync(s => s.SupplierId == party.Id, ct))
                    || await db.Vouchers.AnyAsync(v => customer ? v.CustomerId == party.Id : v.SupplierId == party.Id, ct))
                    throw new InvalidOperationException("للطرف افتتاح أو تعامل سابق؛ استخدم سند تصحيح مستقل / The party has an opening or prior transactions; use a separate correction voucher");
                // Party openings post to the control account numbered 1201 for customers or 2101
                // for suppliers, which must exist and be active.
                account = await db.FinancialAccounts.SingleAsync(a => a.Number == (customer ? "1201" : "2101") && a.IsActive && !a.IsDeleted, ct);
                // The party balance grows by the entered amount for either kind. For example, a
                // supplier opening of 500 raises the supplier's balance by 500, while the ledger
                // gets -500 on 2101 and +500 on 3104.
                party.CurrentBalance += input.Amount; party.UpdatedById = actor;
                if (!customer) ledgerAmount = -input.Amount;
            }
            var capital = await SystemAccount(db, "3104", "حقوق ملكية — أرصدة افتتاحية / Opening balance equity", AccountType.Equity, actor, ct);
            var posting = new OpeningBalancePosting { Kind = input.Kind, TargetId = input.TargetId, AccountId = account.Id,
                Amount = input.Amount, EffectiveAtUtc = date, Reason = reason, CreatedById = actor };
            db.OpeningBalancePostings.Add(posting);
            // The two entries always sum to zero. A customer opening of 500 gives +500 on 1201 and
            // -500 on 3104.
            foreach (var (target, entryAmount) in new[] { (account, ledgerAmount), (capital, -ledgerAmount) })
            {
                CashOverShort.Entry(db, target, entryAmount, "OpeningBalancePosting", posting.Id, reason, actor);
                // Picks the entry just added for this account and posting, then re-dates it to the
                // chosen opening date and marks it as an opening balance.
                var entry = db.AccountEntries.Local.Last(e => e.AccountId == target.Id && e.ReferenceId == posting.Id);
                entry.EntryDateUtc = date;
                entry.Type = FinancialEntryType.OpeningBalance;
            }
            return posting.Id;
        }, ct);
    }
    /// <summary>
    /// Lists at most 300 openings, newest effective date first and then newest creation. Each row
    /// carries its display name and its current approved amount.
    /// </summary>
    public async Task<IReadOnlyList<OpeningBalanceView>> OpeningsAsync(Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.opening.manage", ct);
        var rows = await db.OpeningBalancePostings.AsNoTracking().OrderByDescending(x => x.EffectiveAtUtc).ThenByDescending(x => x.CreatedAtUtc).Take(300).ToListAsync(ct);
        var ids = rows.Select(x => x.TargetId).Distinct().ToArray();
        var accounts = await db.FinancialAccounts.AsNoTracking().Where(a => ids.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Number + " — " + a.Name, ct);
        // Query filters are ignored for parties so that openings of filtered-out parties still get
        // a name. Account names come through the normal filters.
        var customers = await db.Customers.IgnoreQueryFilters().AsNoTracking().Where(a => ids.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Number + " — " + a.Name, ct);
        var suppliers = await db.Suppliers.IgnoreQueryFilters().AsNoTracking().Where(a => ids.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Number + " — " + a.Name, ct);
        var corrections = await db.OpeningBalanceCorrections.AsNoTracking().ToListAsync(ct);
        // An unmatched target shows "—". The current amount is the original plus all correction
        // deltas; for example, 1000 with corrections of +200 and -50 shows 1150.
        return rows.Select(x => new OpeningBalanceView(x.Id, x.Kind, x.TargetId, (x.Kind == "Account" ? accounts : x.Kind == "Customer" ? customers : suppliers).GetValueOrDefault(x.TargetId, "—"), x.Amount,
            x.Amount + corrections.Where(c => c.PostingId == x.Id).Sum(c => c.Delta), x.EffectiveAtUtc, x.Reason)).ToArray();
    }
    /// <summary>
    /// Changes an existing opening to a new approved amount by posting only the difference.
    /// OperationId makes a retried request return the first correction.
    /// </summary>
    public async Task<Guid> CorrectOpeningAsync(OpeningCorrectionInput input, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.opening.manage", ct);
        Money(input.NewAmount); Money(input.ExpectedAmount); var reason = Reason(input.Reason);
        if (input.OperationId == Guid.Empty) throw new ArgumentException("Missing correction reference");

        return await Atomic(async () =>
        {
            // A repeated OperationId returns the stored correction only when the posting, amount
            // and trimmed reason are identical; anything else is a conflict.
            var same = await db.OpeningBalanceCorrections.AsNoTracking().SingleOrDefaultAsync(c => c.OperationId == input.OperationId, ct);
            if (same is not null)
            {
                if (same.PostingId != input.PostingId || same.ApprovedAmount != input.NewAmount || same.Reason != reason)
                    throw new InvalidOperationException("Correction reference conflicts");
                return same.Id;
            }
            var opening = await db.OpeningBalancePostings.AsNoTracking().SingleAsync(p => p.Id == input.PostingId, ct);
            // The current approved value is the opening amount plus every earlier delta.
            var current = opening.Amount + (await db.OpeningBalanceCorrections.AsNoTracking().Where(c => c.PostingId == opening.Id).Select(c => c.Delta).ToListAsync(ct)).Sum();
            // ExpectedAmount must equal the value the caller last saw, so two overlapping edits
            // cannot both apply against stale numbers.
            if (current != input.ExpectedAmount) throw new InvalidOperationException("تغير الافتتاح المعتمد؛ حدّث الصفحة وراجعه / The approved opening changed; refresh and review it");
            // For example, a current value of 1000 and a new value of 800 give a delta of -200.
            var delta = input.NewAmount - current;
            if (delta == 0) throw new ArgumentException("لا يوجد فرق للتصحيح / No correction difference");
            var account = await db.FinancialAccounts.SingleAsync(a => a.Id == opening.AccountId && !a.IsDeleted && a.IsActive, ct);
            db.RequireAdditionalAccountUse(actor, account.Id);
            // For a cash opening, the new amount cannot be negative and the balance cannot go
            // below zero. A balance of 150 with a delta of -200 is refused.
            if (opening.Kind == "Account" && account.Type == AccountType.Cash && (input.NewAmount < 0 || account.Balance + delta < 0))
                throw new InvalidOperationException("التصحيح يجعل النقد سالبًا؛ راجع الحركات قبل التصحيح / Review movements before a correction that would make cash negative");
            // The check applies to every kind of opening whose account has an open shift, because
            // the correction is a book entry and not real cash.
            if (await db.CashShifts.AnyAsync(s => s.AccountId == account.Id && s.Status == CashShiftStatus.Open, ct))
                throw new InvalidOperationException("أقفل مناوبة الحساب قبل تصحيح الافتتاح؛ ليس حركة نقدية فعلية / Close the account shift before this book-only opening correction");
            // The party is loaded without an IsActive filter, so an inactive party can still be
            // corrected; its balance moves by the same delta.
            if (opening.Kind is "Customer" or "Supplier")
            {
                var party = opening.Kind == "Customer" ? (BusinessPartner)await db.Customers.SingleAsync(p => p.Id == opening.TargetId && !p.IsDeleted, ct)
                    : await db.Suppliers.SingleAsync(p => p.Id == opening.TargetId && !p.IsDeleted, ct);
                party.CurrentBalance += delta; party.UpdatedById = actor;
            }
            var capital = await SystemAccount(db, "3104", "حقوق ملكية — أرصدة افتتاحية / Opening balance equity", AccountType.Equity, actor, ct);
            var correction = new OpeningBalanceCorrection { PostingId = opening.Id, OperationId = input.OperationId, Delta = delta,
                ApprovedAmount = input.NewAmount, Reason = reason, EffectiveAtUtc = DateTime.UtcNow, CreatedById = actor };
            db.OpeningBalanceCorrections.Add(correction);
            // Keeps the sign rule used by openings: a supplier delta of +100 posts -100 to 2101
            // and +100 to 3104.
            var ledgerDelta = opening.Kind == "Supplier" ? -delta : delta;
            foreach (var (target, entryAmount) in new[] { (account, ledgerDelta), (capital, -ledgerDelta) })
            {
                CashOverShort.Entry(db, target, entryAmount, "OpeningBalanceCorrection", correction.Id, reason, actor);
                // Only the entry type is overwritten here; the correction's own EffectiveAtUtc is
                // the current time.
                db.AccountEntries.Local.Last(e => e.AccountId == target.Id && e.ReferenceId == correction.Id).Type = FinancialEntryType.OpeningBalance;
            }
            return correction.Id;
        }, ct);
    }
    /// <summary>
    /// Lists up to 200 active, undeleted candidates ordered by number, matched on name or number,
    /// with their current balance. A null or blank search means no filter. Accounts are limited to
    /// cash, bank and card, but accounts with a nonzero balance still appear and OpenBalanceAsync
    /// would refuse them.
    /// </summary>
    public async Task<IReadOnlyList<OpeningTarget>> OpeningTargetsAsync(string kind, string search, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.opening.manage", ct);
        var term = search?.Trim() ?? "";
        if (kind == "Account")
            return await db.FinancialAccounts.AsNoTracking()
                .Where(a => a.IsActive && !a.IsDeleted && (a.Type == AccountType.Cash || a.Type == AccountType.Bank || a.Type == AccountType.Card)
                    && (term == "" || a.Name.Contains(term) || a.Number.Contains(term)))
                .OrderBy(a => a.Number).Take(200).Select(a => new OpeningTarget(a.Id, a.Number + " — " + a.Name, a.Balance)).ToListAsync(ct);
        if (kind == "Customer")
            return await db.Customers.AsNoTracking()
                .Where(a => a.IsActive && !a.IsDeleted && (term == "" || a.Name.Contains(term) || a.Number.Contains(term)))
                .OrderBy(a => a.Number).Take(200).Select(a => new OpeningTarget(a.Id, a.Number + " — " + a.Name, a.CurrentBalance)).ToListAsync(ct);
        if (kind == "Supplier")
            return await db.Suppliers.AsNoTracking()
                .Where(a => a.IsActive && !a.IsDeleted && (term == "" || a.Name.Contains(term) || a.Number.Contains(term)))
                .OrderBy(a => a.Number).Take(200).Select(a => new OpeningTarget(a.Id, a.Number + " — " + a.Name, a.CurrentBalance)).ToListAsync(ct);
        throw new ArgumentException("Invalid opening target kind");
    }
    /// <summary>
    /// Any one of the three permissions is enough to read the current card-fee options.
    /// </summary>
    public async Task<CardFeeOptions> CardFeesAsync(Guid actor, CancellationToken ct = default)
    {
        if (!await PermissionQueries.HasPermissionAsync(db, actor, "accounts.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(db, actor, "finance.cardFees.enable", ct)
            && !await PermissionQueries.HasPermissionAsync(db, actor, "finance.cardFees.rate", ct))
            throw new UnauthorizedAccessException("Permission required");
        return await CardFeePosting.OptionsAsync(db, ct);
    }
    public async Task ConfigureCardFeesAsync(CardFeeOptions options, Guid actor, CancellationToken ct = default)
    {
        // The rate is validated before any permission check: 2.5 passes, while 2.12345 and 101
        // fail.
        if (options.RatePercent is < 0 or > 100 || decimal.Round(options.RatePercent, 4) != options.RatePercent)
            throw new ArgumentException("النسبة من0إلى100 وبأربع منازل كحد أقصى / Rate must be 0–100 with at most four decimals");
        await Atomic(async () =>
        {
            var old = await CardFeePosting.OptionsAsync(db, ct);
            // Each changed field needs its own permission, so changing both the flag and the rate
            // needs both.
            if (old.Enabled != options.Enabled) await PermissionQueries.RequirePermissionAsync(db, actor, "finance.cardFees.enable", ct);
            if (old.RatePercent != options.RatePercent) await PermissionQueries.RequirePermissionAsync(db, actor, "finance.cardFees.rate", ct);
            // When nothing differs, nothing is written and no audit is added. The caller still
            // needs one of the two fee permissions.
            if (old == options)
            {
                if (!await PermissionQueries.HasPermissionAsync(db, actor, "finance.cardFees.enable", ct)
                    && !await PermissionQueries.HasPermissionAsync(db, actor, "finance.cardFees.rate", ct))
                    throw new UnauthorizedAccessException("Permission required");
                return true;
            }
            // Upserts both settings, adding a row when the key is missing.
            foreach (var (key, value) in new[] { (FeeEnabledKey, options.Enabled ? "true" : "false"),
                (FeeRateKey, options.RatePercent.ToString(CultureInfo.InvariantCulture)) })
            {
                var setting = await db.AppSettings.SingleOrDefaultAsync(s => s.Key == key, ct);
                if (setting is null) db.AppSettings.Add(new AppSetting { Key = key, Value = value, CreatedById = actor });
                else { setting.Value = value; setting.UpdatedById = actor; }
            }
            // The audit row keeps the serialized options from before and after the change.
            db.AuditLogs.Add(new AuditLog { UserId = actor, CreatedById = actor, Action = "ConfigureCardFees",
                EntityName = "CardFeePolicy", OldValuesJson = JsonSerializer.Serialize(old), NewValuesJson = JsonSerializer.Serialize(options) });
            return true;
        }, ct);
    }
    /// <summary>
    /// Totals card takings against recorded card fees for a range of local dates. The net figure is
    /// takings minus fees.
    /// </summary>
    public async Task<CardFeeSummary> CardFeeReportAsync(DateTime fromLocalDate, DateTime throughLocalDate, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "reports.view", ct);
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.manage", ct);
        // The range runs from the start of the first date to the start of the day after the last
        // date, so the last day is included. A range from the 1st to the 1st covers one full day.
        var from = BusinessPeriod.Utc(fromLocalDate.Date); var through = BusinessPeriod.Utc(throughLocalDate.Date.AddDays(1));
        if (through <= from) throw new ArgumentException("Invalid period");
        // Charges are selected by creation time, while takings below are selected by entry date.
        var charges = await db.CardFeeCharges.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < through)
            .Select(x => new { x.CardAmount, x.Fee }).ToListAsync(ct);
        // Takings are the signed sum of card-account entries from sales invoices, sales debit and
        // credit notes, vouchers and voucher reversals.
        var pos = await db.AccountEntries.AsNoTracking()
            .Where(e => e.Account.Type == AccountType.Card && (e.ReferenceType == "SalesInvoice" || e.ReferenceType == "SalesDebitNote"
                || e.ReferenceType == "SalesCreditNote" || e.ReferenceType == "Voucher" || e.ReferenceType == "VoucherReversal")
                && e.EntryDateUtc >= from && e.EntryDateUtc < through).Select(e => e.Amount).ToListAsync(ct);
        var revenue = pos.Sum();
        return new CardFeeSummary(revenue, charges.Sum(x => x.Fee), revenue - charges.Sum(x => x.Fee));
    }
    /// <summary>
    /// Lists individual card-fee charges in the same inclusive date range, newest first.
    /// </summary>
    public async Task<IReadOnlyList<CardFeeDetail>> CardFeeDetailsAsync(DateTime fromLocalDate, DateTime throughLocalDate,
        Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "reports.view", ct);
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.manage", ct);
        var from = BusinessPeriod.Utc(fromLocalDate.Date);
        var through = BusinessPeriod.Utc(throughLocalDate.Date.AddDays(1));
        if (through <= from) throw new ArgumentException("Invalid period");
        var charges = db.CardFeeCharges.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < through);
        // Counting first lets an empty range return at once and a range over 4000 rows fail before
        // any rows are loaded.
        int totalRows = await charges.CountAsync(ct);
        if (totalRows == 0)
            return [];
        if (totalRows > 4000)
            throw new ConflictException("يحتوي التقرير على أكثر من 4000 سطر. حدد مدة أقصر. / This report has more than 4000 rows. Select a shorter period.");
        var rows = await charges.OrderByDescending(x => x.CreatedAtUtc)
            .Select(x => new
            {
                x.CreatedAtUtc,
                Number = x.DocumentType == "SalesInvoice"
                    ? db.SalesInvoices.Where(s => s.Id == x.DocumentId).Select(s => s.InvoiceNumber).FirstOrDefault()
                    : db.Vouchers.Where(v => v.Id == x.DocumentId).Select(v => v.Number).FirstOrDefault(),
                Account = db.FinancialAccounts.Where(a => a.Id == x.AccountId).Select(a => a.Name).FirstOrDefault(),
                Employee = db.Users.Where(u => u.Id == x.CreatedById).Select(u => u.DisplayName).FirstOrDefault(),
                x.CardAmount, x.RatePercent, x.Fee
            }).ToListAsync(ct);
        // The net is what reaches the account after the fee: 1000 at 2% gives a fee of 20 and 980.
        return rows.Select(x => new CardFeeDetail(BusinessPeriod.Local(x.CreatedAtUtc), x.Number ?? "—", x.Account ?? "—",
            x.Employee ?? "—", x.CardAmount, x.RatePercent, x.Fee, x.CardAmount - x.Fee)).ToList();
    }
    /// <summary>
    /// Pays an owner drawing out of a cash or bank account into the equity account numbered 3103
    /// and returns the new voucher number.
    /// </summary>
    public async Task<string> OwnerDrawAsync(OwnerDrawInput input, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "finance.ownerDraw.create", ct);
        Money(input.Amount); var date = Date(input.LocalDate); var notes = Reason(input.Notes);
        // Money alone allows negatives, so the amount is also required to be positive here.
        if (input.Amount <= 0) throw new ArgumentException("أدخل مبلغًا موجبًا / Enter a positive amount");
        return await Atomic(async () =>
        {
            await EmployeeAccountAccess.RequireMoneyAccountAsync(db, actor, input.AccountId, ct);
            var account = await db.FinancialAccounts.SingleAsync(a => a.Id == input.AccountId && !a.IsDeleted && a.IsActive, ct);
            // Card accounts cannot fund a drawing.
            if (account.Type is not (AccountType.Cash or AccountType.Bank)) throw new ArgumentException("اختر صندوقًا أو حساب بنك / Choose a cash or bank account");
            // An account with an open drawer shift accepts only drawings dated today.
            if (input.LocalDate.Date != BusinessPeriod.Local(DateTime.UtcNow).Date
                && await db.CashShifts.AnyAsync(s => s.AccountId == account.Id && s.Status == CashShiftStatus.Open, ct))
                throw new InvalidOperationException("لا تؤرخ مسحوبات صندوق له مناوبة مفتوحة بأثر سابق / An open drawer cannot have backdated drawings");
            // CashGuard checks that the account can cover the amount before anything is added.
            await CashGuard.RequireAvailableAsync(db, account, input.Amount, ct);
            var owner = await SystemAccount(db, OwnerAccountNumber, "مسحوبات المالك / Owner drawings", AccountType.Equity, actor, ct);
            // Numbers continue the "PAY-" sequence, counting vouchers hidden by query filters, so
            // an existing number is not reused.
            var number = await SequentialDocumentNumbers.NextAsync(db, "PaymentVoucher", "PAY-",
                db.Vouchers.IgnoreQueryFilters().Where(v => v.Number.StartsWith("PAY-")).Select(v => v.Number), ct);
            // A drawing dated today uses the current time; a backdated one uses the converted date
            // from Date.
            var instant = input.LocalDate.Date == BusinessPeriod.Local(DateTime.UtcNow).Date ? DateTime.UtcNow : date;
            var voucher = new Voucher { Number = number, Type = VoucherType.Payment, AccountId = account.Id,
                CounterAccountId = owner.Id, Amount = input.Amount, PartyName = "المالك / Owner",
                Description = "مسحوبات المالك / Owner drawings: " + notes, VoucherDateUtc = instant, CreatedById = actor };
            db.Vouchers.Add(voucher);
            // For example, a drawing of 250 posts -250 on the cash or bank account and +250 on the
            // owner account. The entries take the voucher's type and date.
            foreach (var (target, entryAmount) in new[] { (account, -input.Amount), (owner, input.Amount) })
            {
                CashOverShort.Entry(db, target, entryAmount, "Voucher", voucher.Id, voucher.Description, actor);
                var entry = db.AccountEntries.Local.Last(e => e.AccountId == target.Id && e.ReferenceId == voucher.Id);
                entry.Type = FinancialEntryType.Payment; entry.EntryDateUtc = instant;
            }
            return voucher.Number;
        }, ct);
    }
    /// <summary>
    /// Read-only preview of party openings that exist only on the party records. It checks whether
    /// the control accounts agree with party movements and returns a stamp that
    /// AdoptLegacyOpeningsAsync must present.
    /// </summary>
    public async Task<LegacyOpeningPreview> LegacyOpeningsAsync(Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.opening.manage", ct);
        // Deleted and filtered parties are included so their balances count in the totals.
        var customers = await db.Customers.IgnoreQueryFilters().AsNoTracking()
            .Select(p => new { p.Id, p.Number, p.Name, p.OpeningBalance, p.CurrentBalance }).ToListAsync(ct);
        var suppliers = await db.Suppliers.IgnoreQueryFilters().AsNoTracking()
            .Select(p => new { p.Id, p.Number, p.Name, p.OpeningBalance, p.CurrentBalance }).ToListAsync(ct);
        var posted = await db.OpeningBalancePostings.AsNoTracking()
            .Where(p => p.Kind == "Customer" || p.Kind == "Supplier").ToListAsync(ct);
        // The balance is null when the control account is missing or inactive, and a null never
        // matches, so the preview is then unmatched.
        var customerControl = await db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Number == "1201" && a.IsActive && !a.IsDeleted).Select(a => (decimal?)a.Balance).SingleOrDefaultAsync(ct);
        var supplierControl = await db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Number == "2101" && a.IsActive && !a.IsDeleted).Select(a => (decimal?)a.Balance).SingleOrDefaultAsync(ct);
        // Party movement is the current balance minus the recorded opening. Customers at 700 with
        // opening 200 and at 300 with opening 0 give 800.
        var customerDue = customers.Sum(p => p.CurrentBalance - p.OpeningBalance);
        // The customer control account should hold that movement plus the legacy amounts already
        // adopted.
        var customerOpening = customerDue + posted.Where(p => p.Kind == "Customer").Sum(p => p.LegacyOpeningAmount);
        var supplierDue = suppliers.Sum(p => p.CurrentBalance - p.OpeningBalance);
        // Negated because the supplier control account carries the opposite sign of supplier
        // balances.
        var supplierOpening = -(supplierDue + posted.Where(p => p.Kind == "Supplier").Sum(p => p.LegacyOpeningAmount));
        // Rows are parties with a nonzero recorded opening that has not been posted yet. The fixed
        // order by kind and then id keeps the stamp stable between calls.
        var rows = customers.Where(p => p.OpeningBalance != 0 && !posted.Any(o => o.Kind == "Customer" && o.TargetId == p.Id))
            .Select(p => new LegacyOpeningItem("Customer", p.Id, p.Name, p.OpeningBalance, p.CurrentBalance))
            .Concat(suppliers.Where(p => p.OpeningBalance != 0 && !posted.Any(o => o.Kind == "Supplier" && o.TargetId == p.Id))
                .Select(p => new LegacyOpeningItem("Supplier", p.Id, p.Name, p.OpeningBalance, p.CurrentBalance)))
            .OrderBy(p => p.Kind).ThenBy(p => p.TargetId).ToArray();
        var cashCustomers = await CashPartyGuard.GetIdAsync(db, true, ct);
        var cashSuppliers = await CashPartyGuard.GetIdAsync(db, false, ct);
        // A pending row that belongs to a system cash party blocks the match.
        var hasCash = rows.Any(r => r.Kind == "Customer"
            ? customers.Any(p => p.Id == r.TargetId && SystemCashParties.Matches(true, p.Id, p.Number, p.Name, cashCustomers))
            : suppliers.Any(p => p.Id == r.TargetId && SystemCashParties.Matches(false, p.Id, p.Number, p.Name, cashSuppliers)));
        var matched = customerControl == customerOpening && supplierControl == supplierOpening && !hasCash;
        // SHA-256 over the serialized rows and the four totals. Any change in a pending row or a
        // total changes the stamp.
        var stamp = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { Rows = rows, customerBook = customerControl, supplierBook = supplierControl, customerExpected = customerOpening, supplierExpected = supplierOpening }))));
        return new LegacyOpeningPreview(stamp, rows, matched,
            matched ? "تطابقت الحركات المسجلة. الترحيل يضيف الافتتاح إلى حساب الذمم وحقوق الملكية دون زيادة رصيد الطرف. / Posted movements match. Adoption adds the opening to control and equity without increasing party balances."
                : "الحساب المجمع لا يطابق حركة الأطراف دون الافتتاح، أو أن الافتتاح يخص طرفًا نقديًا. راجع فحص السلامة قبل الترحيل لتجنب تكرار قيد موجود. / Control accounts do not match non-opening party movements, or a cash party has an opening. Review data integrity before posting to avoid duplication.");
    }
    /// <summary>
    /// Posts every pending legacy opening to its control account against equity account 3104,
    /// without touching party balances.
    /// </summary>
    public async Task<Guid> AdoptLegacyOpeningsAsync(Guid operationId, string expectedStamp, DateTime localDate, string reason, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.opening.manage", ct);
        reason = Reason(reason); var date = Date(localDate);
        if (operationId == Guid.Empty) throw new ArgumentException("Missing adoption reference");
        // The approval text is stored on the audit row and compared verbatim when the same
        // operation is repeated.
        var approval = JsonSerializer.Serialize(new { expectedStamp, Date = date, Reason = reason });
        return await Atomic(async () =>
        {
            // The audit row's Id is the caller's operationId, so a second call with the same id
            // returns instead of posting again.
            var existing = await db.AuditLogs.AsNoTracking().SingleOrDefaultAsync(a => a.Id == operationId, ct);
            if (existing is not null)
            {
                if (existing.Action != "AdoptLegacyOpenings" || existing.NewValuesJson != approval)
                    throw new InvalidOperationException("Adoption reference conflicts");
                return existing.Id;
            }
            // Rebuilds the preview inside the transaction. The stamp must match, the controls must
            // match and at least one row must remain.
            var review = await LegacyOpeningsAsync(actor, ct);
            if (review.Stamp != expectedStamp || !review.Matched || review.Rows.Count == 0)
                throw new InvalidOperationException("تغيرت المراجعة أو تعذر التطابق؛ أعد عرض الأرصدة قبل الترحيل / Review changed or controls do not match; inspect openings again");
            var capital = await SystemAccount(db, "3104", "حقوق ملكية — أرصدة افتتاحية / Opening balance equity", AccountType.Equity, actor, ct);
            var customer = await db.FinancialAccounts.SingleAsync(a => a.Number == "1201" && a.IsActive && !a.IsDeleted, ct);
            var supplier = await db.FinancialAccounts.SingleAsync(a => a.Number == "2101" && a.IsActive && !a.IsDeleted, ct);
            foreach (var row in review.Rows)
            {
                Money(row.Opening);
                var control = row.Kind == "Customer" ? customer : supplier;
                // Setting LegacyOpeningAmount makes later previews count this amount in the
                // expected control total and drop the party from the rows.
                var posting = new OpeningBalancePosting { Kind = row.Kind, TargetId = row.TargetId, AccountId = control.Id,
                    Amount = row.Opening, LegacyOpeningAmount = row.Opening, EffectiveAtUtc = date, Reason = reason, CreatedById = actor };
                db.OpeningBalancePostings.Add(posting);
                // Customers post the opening as given and suppliers post its negative, with the
                // opposite amount on equity.
                var amount = row.Kind == "Customer" ? row.Opening : -row.Opening;
                foreach (var (target, entryAmount) in new[] { (control, amount), (capital, -amount) })
                {
                    CashOverShort.Entry(db, target, entryAmount, "OpeningBalancePosting", posting.Id, reason, actor);
                    var entry = db.AccountEntries.Local.Last(e => e.AccountId == target.Id && e.ReferenceId == posting.Id);
                    entry.EntryDateUtc = date; entry.Type = FinancialEntryType.OpeningBalance;
                }
            }
            // Written last in the same transaction, so the audit row exists only if every posting
            // was saved.
            db.AuditLogs.Add(new AuditLog { Id = operationId, UserId = actor, CreatedById = actor, Action = "AdoptLegacyOpenings",
                EntityName = "OpeningBalancePosting", OldValuesJson = JsonSerializer.Serialize(new { Stamp = review.Stamp, Count = review.Rows.Count }), NewValuesJson = approval });
            return operationId;
        }, ct);
    }
}
