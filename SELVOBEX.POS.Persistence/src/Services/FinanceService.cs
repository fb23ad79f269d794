/*
 * Runs the shop's money workflows against one shared PosDbContext. It builds today's dashboard
 * figures from sales, payments, debit notes, purchases, returns, expenses, stock variance and card
 * fees. It also lists and saves financial accounts and assigns their numbers, configures the
 * optional additional cash account kept in AppSettings, and posts receipt, payment and expense
 * vouchers and cash/bank/card transfers. Every posting goes through Apply, which moves an account
 * balance and records an AccountEntry with before and after values, so each document writes two
 * opposite legs in one save. Writes run inside a transaction or an AtomicWrite lease, and the
 * public wrappers clear the change tracker on failure because the context is shared between calls.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// One instance shares its context across calls, so a failed write must not leave tracked entities
/// behind for the next SaveChangesAsync to persist.
/// </summary>
public sealed class FinanceService : IFinanceService
{
    /// <summary>
    /// Shared context for every read and write here; tracked changes from one call are saved by the
    /// next SaveChangesAsync unless the tracker is cleared.
    /// </summary>
    private readonly PosDbContext _db;
    /// <summary>
    /// Optional signed-in user. When null, GetAccountsAsync hides the additional account and the
    /// dashboard still fills in the stock variance.
    /// </summary>
    private readonly Application.Abstractions.ICurrentUser? _currentUser;

    // The optional account is owned by Settings, but appears in Finance and account pickers.
    private async Task<Guid?> AdditionalAccountIdAsync(CancellationToken ct)
    {
        // SingleOrDefaultAsync returns null when the key row is missing and throws if the key
        // appears more than once.
        var raw = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Finance.AdditionalCashAccountId")
            .Select(x => x.Value)
            .SingleOrDefaultAsync(ct);
        // A missing or empty value means no additional account is configured, which callers treat
        // as the normal off state.
        if (string.IsNullOrEmpty(raw)) return null;
        // Present-but-malformed fails loudly rather than silently disappearing.
        if (!Guid.TryParse(raw, out var id) || id == Guid.Empty)
            throw new InvalidOperationException("إعداد الحساب الإضافي غير صالح / Invalid additional account setting");
        // Guid.Empty is rejected above, so a returned id is always a non-empty parsed Guid.
        return id;
    }

    // Single source for the optional account's identity, state and real
    // balance; the Settings factory reads this rather than re-deriving it.
    public async Task<AdditionalAccountOptions> GetAdditionalAccountAsync(
        CancellationToken cancellationToken = default)
    {
        // A malformed setting throws from here rather than being reported as inactive.
        var id = await AdditionalAccountIdAsync(cancellationToken);
        if (id is { } stored)
        {
            // Only deleted rows are excluded, so a configured but deactivated account still comes
            // back with IsActive false and its real balance; a deleted or absent row throws
            // instead.
            var account = await _db.FinancialAccounts.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == stored && !x.IsDeleted, cancellationToken)
                ?? throw new InvalidOperationException("الحساب الإضافي المحفوظ غير موجود / Configured additional account is missing");
            // The balance returned is the stored account balance as it stands on the row.
            return new AdditionalAccountOptions(account.Id, account.Name, account.IsActive, account.Balance);
        }

        // Inactive: a name may survive from a rolled-back/failed save.
        var rawName = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Finance.AdditionalCashAccountName")
            .Select(x => x.Value)
            .SingleOrDefaultAsync(cancellationToken);
        // Not configured: report inactive with zero balance and the saved name, falling back to a
        // fixed default name when none is stored or the stored one is blank.
        return new AdditionalAccountOptions(null, string.IsNullOrWhiteSpace(rawName) ? "خزنة" : rawName, false, 0m);
    }

    // Owns the id, activation and settings in ONE transaction/save (Settings stores the same
    // AppSetting keys but can write them independently of the account row). Persisted state
    // is configured AND active, or not configured at all.
    public async Task ConfigureAdditionalAccountAsync(
        string name, bool enabled, Guid userId, CancellationToken cancellationToken = default)
    {
        // Both permissions are required because this touches a setting and an account row
        // together; the first failure throws before any transaction starts.
        await PermissionQueries.RequirePermissionAsync(_db, userId, "settings.manage", cancellationToken);
        await PermissionQueries.RequirePermissionAsync(_db, userId, "accounts.manage", cancellationToken);
        // The 100-character limit applies to the trimmed name, and the trimmed name is what gets
        // stored; an all-space name is rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100)
            throw new ArgumentException("اسم الحساب مطلوب وبحد أقصى 100 حرف / Account name is required (maximum 100 characters)");

        // Serializable isolation is requested so the read of the stored id and the
        // create-or-update that follows behave as one step.
        await using var tx = await _db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            // Read inside the transaction, so the decisions below use the setting as seen under
            // this isolation level.
            var id = await AdditionalAccountIdAsync(cancellationToken);
            // Loaded tracked, because its name and active flag are changed below and saved by the
            // same SaveChangesAsync.
            var account = id is null ? null : await _db.FinancialAccounts
                .SingleOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);
            // A stored id pointing at a missing or deleted row aborts instead of silently creating
            // a second account.
            if (id is not null && account is null)
                throw new InvalidOperationException("الحساب الإضافي المحفوظ غير موجود / Configured additional account is missing");
            // A linked employee drawer is not an ordinary account — it is the
            // user's own custody, reachable only through their binding — so
            // disabling it here would orphan the user. Detach it first.
            if (account is not null && !enabled
                && await _db.EmployeeAccountBindings.AnyAsync(b => b.CashAccountId == account.Id, cancellationToken))
                throw new InvalidOperationException("الحساب مخصص لمستخدم؛ عدّل ربطه قبل تعطيله / Reassign this employee drawer before disabling it");
            // A disabled account must hold no value and have no open shift, or its
            // float becomes invisible, ungoverned cash.
            // Transfer the balance and close any open shift holding it first.
            if (account is not null && !enabled && (account.Balance != 0m
                || await _db.CashShifts.AnyAsync(
                    x => x.AccountId == account.Id
                         && x.Status == CashShiftStatus.Open,
                    cancellationToken)))
                throw new InvalidOperationException(
                    "انقل رصيد الحساب وأقفل أي مناوبة مرتبطة به قبل تعطيله / Transfer the account balance and close its open shifts before disabling it");
            // First enable creates a cash account with the next free 1001- number and stores its
            // id; disabling when nothing is configured creates nothing and only saves the name.
            if (account is null && enabled)
            {
                // Example: with 1001-0001 and 1001-0004 already used, the new account is numbered
                // 1001-0005.
                account = new Domain.Finance.FinancialAccount
                {
                    Number = await NextAccountNumber(AccountType.Cash, cancellationToken),
                    Name = name.Trim(),
                    Type = AccountType.Cash,
                    ShowOnDashboard = true,
                    CreatedById = userId
                };
                _db.FinancialAccounts.Add(account);
                // The id setting is written in the same save as the account row, so the setting is
                // never saved without its account.
                await SetAsync("Finance.AdditionalCashAccountId", account.Id.ToString());
            }
            // Runs for both the newly created and an existing account, so re-enabling renames and
            // reactivates in one step.
            if (account is not null)
            {
                account.Name = name.Trim();
                account.IsActive = enabled;
                account.UpdatedById = userId;
            }
            // The name setting is written even when no account exists, so the inactive view and a
            // later enable show the chosen name.
            await SetAsync("Finance.AdditionalCashAccountName", name.Trim());
            // One save covers the account, the id setting and the name setting; the commit after
            // it makes them visible together.
            await _db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token has
            // already been cancelled.
            await tx.RollbackAsync(CancellationToken.None);
            // Clearing the tracker drops the half-built account and settings, so a later save on
            // this shared context cannot persist them.
            _db.ChangeTracker.Clear();
            throw;
        }

        // Upsert-or-insert: required rows some factory boots never create, so a
        // bare Update of zero rows would report success while persisting nothing.
        async Task SetAsync(string key, string value)
        {
            // Tracked lookup: an existing row is updated in place and saved by the enclosing
            // SaveChangesAsync; SetAsync itself never saves.
            var row = await _db.AppSettings.SingleOrDefaultAsync(
                x => x.Key == key, cancellationToken);
            // A missing row is added here, so after the save the key exists whether or not it
            // existed before.
            if (row is null)
            {
                row = new Domain.Settings.AppSetting
                {
                    Key = key,
                    CreatedById = userId
                };
                _db.AppSettings.Add(row);
            }
            // Value and updater are set on both the new and the existing row.
            row.Value = value;
            row.UpdatedById = userId;
        }
    }

    /// <summary>
    /// currentUser is optional; without it, the visibility rules in GetAccountsAsync and the
    /// dashboard take their null-user branches.
    /// </summary>
    public FinanceService(PosDbContext db, Application.Abstractions.ICurrentUser? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<DashboardSummary> GetDashboardSummaryAsync(
        CancellationToken cancellationToken = default)
    {
        // Today's business date in local time; the day is the half-open range from its start to
        // the next day's start, converted to UTC for the queries.
        var start = Application.Reports.BusinessPeriod.Local(DateTime.UtcNow).Date;
        var end = start.AddDays(1);
        // All date filters below use startUtc inclusive and endUtc exclusive, so a document
        // stamped exactly at endUtc belongs to the next day.
        var startUtc = Application.Reports.BusinessPeriod.Utc(start);
        var endUtc = Application.Reports.BusinessPeriod.Utc(end);
        // Same active-invoice semantics as sales totals: drafts and voided invoices are excluded.
        var sales = await _db.SalesInvoices.Where(x => x.Status == Domain.Sales.SalesInvoiceStatus.Completed
            && x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc < endUtc).Select(x => x.GrandTotal).ToListAsync(cancellationToken);
        // Debit notes are loaded whole because both their totals and their payment JSON are used;
        // they are dated by CreatedAtUtc and carry no status filter.
        var debitNotes = await _db.SalesDebitNotes.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= startUtc && x.CreatedAtUtc < endUtc)
            .ToListAsync(cancellationToken);
        // The sales figure adds debit-note totals to active invoice totals, while salesCount below
        // counts only active invoices.
        var todaySales = sales.Sum() + debitNotes.Sum(x => x.GrandTotal);
        var salesCount = await _db.SalesInvoices.CountAsync(x => x.Status == Domain.Sales.SalesInvoiceStatus.Completed
            && x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc < endUtc, cancellationToken);
        // Cash and card payments count only on active invoices dated today, so a payment is
        // grouped by its invoice's date rather than its own.
        var payments = await _db.SalesPayments.Where(x => x.SalesInvoice!.Status == Domain.Sales.SalesInvoiceStatus.Completed
            && x.SalesInvoice.InvoiceDateUtc >= startUtc && x.SalesInvoice.InvoiceDateUtc < endUtc
            && x.Method == Domain.Sales.PaymentMethod.Cash).Select(x => x.Amount).ToListAsync(cancellationToken);
        var network = await _db.SalesPayments.Where(x => x.SalesInvoice!.Status == Domain.Sales.SalesInvoiceStatus.Completed
            && x.SalesInvoice.InvoiceDateUtc >= startUtc && x.SalesInvoice.InvoiceDateUtc < endUtc
            && x.Method == Domain.Sales.PaymentMethod.Card).Select(x => x.Amount).ToListAsync(cancellationToken);
        // Each debit note's PaymentsJson is a list of SalePaymentInput. A JSON null becomes an
        // empty list, and malformed JSON throws out of the dashboard because this sits outside any
        // try.
        var noteCashNetwork = debitNotes.SelectMany(x => System.Text.Json.JsonSerializer.Deserialize<List<Application.Sales.SalePaymentInput>>(x.PaymentsJson)
            ?? []);
        // Example: invoice cash payments of 300 plus a debit note paying 20 cash and 15 card give
        // cash 320 here, and the card total below gains 15.
        var todayCash = payments.Sum() + noteCashNetwork.Where(x => x.Method == Domain.Sales.PaymentMethod.Cash).Sum(x => x.Amount);
        var todayNetwork = network.Sum() + noteCashNetwork.Where(x => x.Method == Domain.Sales.PaymentMethod.Card).Sum(x => x.Amount);
        // Purchase invoices have no status filter; every invoice dated today counts.
        var purchases = await _db.PurchaseInvoices.Where(x => x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc < endUtc)
            .Select(x => x.GrandTotal).ToListAsync(cancellationToken);
        // Net purchases: purchase-return totals subtract from goods bought (CreatedAtUtc under predicate).
        var todayPurchases = purchases.Sum();
        // Returns are matched by CreatedAtUtc and subtracted, so a return today of goods bought
        // earlier lowers today's figure, which can go negative.
        var returnsTotal = await _db.PurchaseReturnRecords.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= startUtc && x.CreatedAtUtc < endUtc)
            .Select(x => x.GrandTotal).ToListAsync(cancellationToken);
        todayPurchases -= returnsTotal.Sum();
        // purchaseCount counts invoices only and ignores returns.
        var purchaseCount = await _db.PurchaseInvoices.CountAsync(x => x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc < endUtc, cancellationToken);
        // Expenses come from OperatingExpenseLedger over the same UTC range with its two optional
        // arguments left null.
        var expenses = (await OperatingExpenseLedger.ReadAsync(_db, startUtc, endUtc, null, null, cancellationToken))
            .Sum(x => x.Amount);
        // Low stock counts live, active products at or below their reorder level, with no date
        // range.
        var lowStockCount = await _db.Products.CountAsync(x => !x.IsDeleted && x.IsActive
            && x.CurrentQuantity <= x.ReorderLevel, cancellationToken);
        // grossSales carries gross profit, not sales; returns is set only by the analytics path
        // and stays zero in the fallback.
        decimal grossSales = 0m, cost = 0m, net = 0m, tax = 0m, discounts = 0m, returns = 0m;
        try
        {
            // Analytics runs for today only (start to start) grouped by hour; any exception here
            // switches to the line-based fallback below.
            var analytics = await new SalesAnalyticsService(_db).RunAsync(
                new Application.Reports.SalesAnalyticsFilter(start, start, Application.Reports.AnalyticsGroup.Day),
                cancellationToken);
            // A missing cost is treated as zero.
            cost = analytics.Totals.Cost ?? 0m;
            // Without a reported gross profit, fall back to net sales less cost.
            grossSales = analytics.Totals.GrossProfit ?? analytics.Totals.NetSales - cost;
            // net starts as gross profit less today's expenses and is reduced further by variance
            // and card fees after this block.
            net = grossSales - expenses;
            discounts = analytics.Totals.Discounts;
            returns = analytics.Totals.Returns;
            tax = analytics.Totals.Tax;
        }
        catch
        {
            // Fallback: derive the figures directly from today's active invoice lines.
            var lines = await _db.SalesInvoiceLines.AsNoTracking().Where(x => x.SalesInvoice!.Status == Domain.Sales.SalesInvoiceStatus.Completed
                && x.SalesInvoice.InvoiceDateUtc >= startUtc && x.SalesInvoice.InvoiceDateUtc < endUtc)
                .Select(x => new { Net = x.LineTotal - x.TaxAmount, Cost = x.UnitCost * x.Quantity, x.TaxAmount, x.DiscountAmount })
                .ToListAsync(cancellationToken);
            // Fallback cost is unit cost times quantity per line, and each line's net excludes
            // tax, so gross profit is net line sales less cost.
            cost = lines.Sum(x => x.Cost);
            // Example: one line totalling 1150 with 150 tax and cost 600 gives net 1000 and gross
            // profit 400.
            grossSales = lines.Sum(x => x.Net) - cost;
            net = grossSales - expenses;
            tax = lines.Sum(x => x.TaxAmount);
            discounts = lines.Sum(x => x.DiscountAmount);
        }
        // Realized book stock variance reduces today's net.
        var todayVariance = await InventoryCostLedger.RealizedVarianceAsync(_db, startUtc, endUtc, cancellationToken);
        // The variance is subtracted exactly as read, so a negative variance raises net.
        net -= todayVariance;

        // Card fees are movement-driven, not invoice-driven, so they must be subtracted here
        // independently of InvoiceDateUtc. Reads the same governed movements the card statement shows.
        var feeMovements = await CardFeeLedger.ReadAsync(_db, startUtc, endUtc, null, null, cancellationToken);
        // Fees are read over the same UTC range, so a fee posted today for an older sale still
        // lowers today's net.
        net -= feeMovements.Sum(x => x.Amount);

        // Gross profit, net and cost are rounded to two places here; sales, cash, card, purchases
        // and expenses are returned unrounded. Example: net sales 1000, cost 600, expenses 50,
        // variance 10 and fees 5 give gross 400 and net 335.
        return new DashboardSummary(
            todaySales, salesCount, todayCash, todayNetwork, todayPurchases,
            expenses, lowStockCount, FinanceService.RoundMoney(grossSales), FinanceService.RoundMoney(net), FinanceService.RoundMoney(cost),
            discounts, returns, tax, purchaseCount)
        {
            // Shown only to viewers with profit access; zero otherwise.
            TodayStockCostVariance = _currentUser is null || _currentUser.HasPermission("reports.profit")
                ? FinanceService.RoundMoney(todayVariance)
                : 0m
        };
    }

    // Account reads are ordered by their hierarchical Number — NOT by creation
    // date — so the 1001…/1002…/1003… arrangement survives every path that
    // builds a grid (initial load, refresh, and post-mutation reload). Order is
    // server-side, so it does not depend on a client-supplied sort descriptor.
    public async Task<IReadOnlyList<AccountItem>> GetAccountsAsync(
        bool dashboardOnly = false, CancellationToken cancellationToken = default)
    {
        // Defaults to hiding the additional account; only the permission check below can allow it.
        var allowAdditional = false;
        // A malformed setting throws here, so the account list fails rather than exposing the
        // account.
        var additionalId = await AdditionalAccountIdAsync(cancellationToken);
        // The optional account is listed only for a signed-in user allowed to use it.
        if (additionalId is not null && _currentUser?.UserId is { } me)
        {
            // Permission is checked for the current user, not a passed userId; with no current
            // user the account stays hidden.
            allowAdditional = await PermissionQueries.HasPermissionAsync(
                _db, me, "accounts.additional.use", cancellationToken);
        }

        // When additionalId is null the Id comparison matches every row, so nothing extra is
        // hidden; inactive and deleted accounts are always excluded, whatever dashboardOnly says.
        return await _db.FinancialAccounts.AsNoTracking()
            .Where(x => !x.IsDeleted && x.IsActive && (!dashboardOnly || x.ShowOnDashboard)
                && (allowAdditional || x.Id != additionalId))
            .OrderBy(x => x.Number)
            .Select(x => new AccountItem(x.Id, x.Number, x.Name, x.Type, x.Balance, x.ShowOnDashboard, x.IsActive))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Wraps the core so that any failure, including a permission or validation error, leaves
    /// nothing tracked in the shared context.
    /// </summary>
    public async Task<Guid> SaveAccountAsync(
        AccountInput input, Guid userId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await SaveAccountCoreAsync(input, userId, cancellationToken);
        }
        catch
        {
            _db.ChangeTracker.Clear(); // never leave rejected drafts tracked
            throw;
        }
    }

    private async Task<Guid> SaveAccountCoreAsync(
        AccountInput input, Guid userId, CancellationToken cancellationToken)
    {
        // The checks run in a fixed order, all before the transaction starts: permission first,
        // then the Settings-owned account, the user binding, the name, and finally the
        // opening-balance rules.
        await RequirePermission(userId, "accounts.manage", cancellationToken);
        // The optional account is Settings' — editing it here would leave a
        // second caller owning its activation and name out of step.
        if (input.Id is { } editId
            && await AdditionalAccountIdAsync(cancellationToken) is { } additionalId
            && additionalId == editId)
            throw new InvalidOperationException(
                "إدارة الحساب الإضافي من الإعدادات / Manage the additional account from Settings");
        // Deactivating an account bound to a user would orphan that user's drawer.
        if (input.Id is { } boundId && !input.IsActive
            && await _db.EmployeeAccountBindings.AnyAsync(b =>
                b.CashAccountId == boundId || b.CardAccountId == boundId
                || b.CardSettlementAccountId == boundId || b.BankAccountId == boundId, cancellationToken))
            throw new InvalidOperationException(
                "الحساب مربوط بمستخدم؛ عدّل الربط وأقفل مناوباته قبل تعطيله / Reassign this account before deactivation");
        // The name is only checked for being blank; it is trimmed when stored.
        if (string.IsNullOrWhiteSpace(input.Name))
            throw new ArgumentException("اسم الحساب مطلوب.");
        // Opening-balance rules apply only on creation; on update input.OpeningBalance is ignored
        // entirely.
        if (input.Id is null)
        {
            // Precision is checked even when the opening balance is zero.
            CurrencyAmount.RequirePrecision(input.OpeningBalance, nameof(input.OpeningBalance));
            // A non-zero opening needs an extra permission on top of accounts.manage. Example: a
            // bank account opened at -200 passes, while a cash account at -200 and an expense
            // account at 50 are refused.
            if (input.OpeningBalance != 0m)
                await RequirePermission(userId, "accounts.opening.manage", cancellationToken);
            // Only cash, bank and card accounts take an opening balance here; a
            // party-control account's opening belongs to its customer or supplier,
            // and cash is never opened negative.
            if (input.OpeningBalance != 0m
                && (input.Type is not (AccountType.Cash or AccountType.Bank or AccountType.Card)
                    || (input.Type == AccountType.Cash && input.OpeningBalance < 0m)))
                throw new InvalidOperationException(
                    "أرصدة الذمم تُدخل من افتتاح العميل أو المورد، والنقد لا يكون سالبًا / Enter party openings against the party; cash cannot be negative");
        }
        // The transaction is not declared with using; the finally block disposes it, and that
        // disposal undoes any uncommitted work.
        var tx = await _db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            Domain.Finance.FinancialAccount account;
            // Update path: SingleAsync throws when the id does not exist, and the account number
            // is never changed on update.
            if (input.Id is { } id)
            {
                account = await _db.FinancialAccounts.SingleAsync(x => x.Id == id, cancellationToken);
                account.UpdatedById = userId;
            }
            else
            {
                // A blank number means the system assigns one.
                var number = string.IsNullOrWhiteSpace(input.Number)
                    ? await NextAccountNumber(input.Type, cancellationToken)
                    : input.Number.Trim();
                // IgnoreQueryFilters checks every stored number, including rows hidden by filters,
                // so no number is reused, whether it was typed in or generated.
                if (await _db.FinancialAccounts.IgnoreQueryFilters().AnyAsync(a => a.Number == number, cancellationToken))
                    throw new ArgumentException("رقم الحساب مستخدم بالفعل / Account number is already in use");
                // Type, name and flags are filled in after this branch, in the part shared with
                // the update path.
                account = new Domain.Finance.FinancialAccount { Number = number, CreatedById = userId };
                _db.FinancialAccounts.Add(account);
                // The opening posting and both of its entries are added in the same save as the
                // new account.
                if (input.OpeningBalance != 0m)
                {
                    // The offset for an opening posting is the opening-balance
                    // equity system account, found by number.
                    var opening = await FinanceAdministrationService.SystemAccount(
                        _db, "3104", "حقوق ملكية — أرصدة افتتاحية / Opening balance equity",
                        AccountType.Equity, userId, cancellationToken);
                    // A dedicated opening posting per account (Kind "Account"),
                    // mirroring the customer/supplier openings.
                    var posting = new Domain.Finance.OpeningBalancePosting
                    {
                        Kind = "Account",
                        TargetId = account.Id, AccountId = account.Id, Amount = input.OpeningBalance,
                        EffectiveAtUtc = DateTime.UtcNow,
                        Reason = "افتتاح الحساب عند إنشائه / Initial account opening",
                        CreatedById = userId
                    };
                    // Kind, TargetId and AccountId all point at this account, and EffectiveAtUtc
                    // is the creation time.
                    _db.OpeningBalancePostings.Add(posting);
                    // Both legs reference the posting, so the account and its offset move together.
                    Apply(account, FinancialEntryType.OpeningBalance,
                        input.OpeningBalance, "OpeningBalancePosting", posting.Id,
                        posting.Reason, userId);
                    // Equity takes the negated amount, so opening a bank at 500 gives the bank
                    // +500 and account 3104 -500, netting to zero.
                    Apply(opening, FinancialEntryType.OpeningBalance,
                        -input.OpeningBalance, "OpeningBalancePosting", posting.Id,
                        posting.Reason, userId);
                }
            }
            // Changing a populated or system account's type would silently flip
            // every movement sign on it. Create a new account of the required type.
            if (input.Id is not null
                && (account.IsSystem
                    || await _db.AccountEntries.AnyAsync(
                        x => x.AccountId == account.Id, cancellationToken))
                && account.Type != input.Type)
                throw new InvalidOperationException(
                    "لا يمكن تغيير نوع حساب نظامي أو حساب عليه حركات؛ أنشئ حسابًا جديدًا بالنوع المطلوب. / A system account or an account with postings keeps its type.");
            // A reserved account must not be deactivatable: sales, the tax gate,
            // cash shifts and the system-account contract all resolve it by
            // number, so "system" would stop protecting anything.
            if (input.Id is not null && account.IsSystem && !input.IsActive)
                throw new InvalidOperationException(
                    "الحسابات النظامية لا تُعطّل لأن البيع والضريبة والمناوبات تعتمد عليها. / System accounts cannot be deactivated.");
            // Name, type, dashboard flag and active flag are copied from input on both create and
            // update, once the guards above have passed.
            account.Name = input.Name.Trim();
            account.Type = input.Type;
            account.ShowOnDashboard = input.ShowOnDashboard;
            account.IsActive = input.IsActive;
            // Saves the account together with any opening posting and entries; if this throws, the
            // commit is skipped and disposal undoes the work.
            await _db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return account.Id;
        }
        finally
        {
            // DisposeAsync rolls back an uncommitted transaction, so every throw
            // leaves nothing committed.
            await tx.DisposeAsync();
        }
    }

    public async Task<string> CreateVoucherAsync(VoucherInput input, Guid userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Explicit outer call: Edit must keep using the internal core directly.
            return await CreateVoucherCoreAsync(input, userId, cancellationToken);
        }
        catch
        {
            // A rejected draft can leave the shared context full of tracked invoices,
            // allocations, entries, and counters. Clear it so later reads cannot carry it.
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Like the voucher wrapper, this clears the shared tracker when the core throws and then
    /// rethrows.
    /// </summary>
    public async Task<string> TransferAsync(TransferInput input, Guid userId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await TransferCoreAsync(input, userId, cancellationToken);
        }
        catch
        {
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// The edit helpers call the cores with editing true, so only vouchers.edit or transfers.edit
    /// is checked instead of the create permissions.
    /// </summary>
    internal Task<string> CreateEditedVoucherAsync(
        VoucherInput input, Guid actor, CancellationToken ct) =>
        CreateVoucherCoreAsync(input, actor, ct, editing: true);

    /// <summary>
    /// These helpers do not clear the tracker on failure, unlike the public wrappers.
    /// </summary>
    internal Task<string> CreateEditedTransferAsync(
        TransferInput input, Guid actor, CancellationToken ct) =>
        TransferCoreAsync(input, actor, ct, editing: true);

    private async Task<string> CreateVoucherCoreAsync(VoucherInput input, Guid userId, CancellationToken cancellationToken, bool editing = false)
    {
        // Maps the voucher type to its own create permission; any other type falls back to the
        // general vouchers.create.
        var voucherPermission = input.Type switch
        {
            Domain.Finance.VoucherType.Receipt => "vouchers.receipt.create",
            Domain.Finance.VoucherType.Payment => "vouchers.payment.create",
            Domain.Finance.VoucherType.Expense => "vouchers.expense.create",
            _ => "vouchers.create"
        };
        // When editing, only vouchers.edit counts; otherwise either the type-specific permission
        // or the general vouchers.create is enough.
        if (editing
                ? !await PermissionQueries.HasPermissionAsync(
                    _db, userId, "vouchers.edit", cancellationToken)
                : !await PermissionQueries.HasPermissionAsync(
                    _db, userId, voucherPermission, cancellationToken)
                  && !await PermissionQueries.HasPermissionAsync(
                    _db, userId, "vouchers.create", cancellationToken))
            throw new UnauthorizedAccessException(
                $"ليست لديك صلاحية إنشاء هذا السند ({voucherPermission}).");
        // A settlement scope is opened only for customer receipts; for every other voucher window
        // is null and the using does nothing.
        using var window = input.Type == Domain.Finance.VoucherType.Receipt &&
            input.CustomerId is not null
            ? _db.SettlementIfEnded()
            : null;
        // These checks run before the lease is taken: positive amount, description, currency
        // precision, then money access to the main account only.
        if (input.Amount <= 0m) throw new ArgumentException("المبلغ يجب أن يكون أكبر من صفر.");
        if (string.IsNullOrWhiteSpace(input.Description))
            throw new ArgumentException("البيان مطلوب.");
        CurrencyAmount.RequirePrecision(input.Amount, nameof(input.Amount));

        // The user must be allowed to move money through the chosen account.
        await EmployeeAccountAccess.RequireMoneyAccountAsync(_db, userId, input.AccountId, cancellationToken);
        // Using the same account on both sides would post two cancelling legs to one account, so
        // it is refused before any lookup.
        if (input.AccountId == input.CounterAccountId)
            throw new ArgumentException("الحساب والحساب المقابل يجب أن يكونا مختلفين.");

        // The lease owns every governed write: account Apply, both party balances,
        // the voucher and the number.
        await using var atomic = await AtomicWrite.BeginAtomicAsync(_db, cancellationToken);

        // Loaded tracked inside the lease, because Apply changes their balances and the save below
        // persists them.
        var accounts = await _db.FinancialAccounts.Where(x =>
            (x.Id == input.AccountId || x.Id == input.CounterAccountId) &&
            x.IsActive && !x.IsDeleted).ToDictionaryAsync(x => x.Id, cancellationToken);
        // Two rows are required; a missing, inactive or deleted account on either side leaves
        // fewer than two and is refused.
        if (accounts.Count != 2) throw new InvalidOperationException("الحساب أو الحساب المقابل غير متاح.");
        var account = accounts[input.AccountId];
        var counter = accounts[input.CounterAccountId];
        // System-managed accounts (stock/COGS/opening/inventory-variance) move only
        // through the governed inventory documents whose allocations and postings
        // reconstruct them. A free-text voucher would move the account with no owner.
        if (Domain.Finance.SystemStockAccounts.IsControlled(account.Id)
            || Domain.Finance.SystemStockAccounts.IsControlled(counter.Id))
            throw new InvalidOperationException(
                "حسابات المخزون والتكلفة والافتتاح وفروق الجرد تُرحّل من حركة الأصناف فقط، ولا تستخدم في سند عام. استخدم المشتريات أو الجرد أو تسوية التكلفة / Stock control accounts are posted by inventory workflows, not general vouchers");
        // Installment-provider receivables and their fee accounts are posted from the
        // provider register; a free-text voucher over one would bypass it.
        if (await _db.InstallmentProviders.AnyAsync(p =>
                p.ReceivableAccountId == account.Id || p.ReceivableAccountId == counter.Id
                || p.FeeAccountId == account.Id || p.FeeAccountId == counter.Id, cancellationToken))
            throw new InvalidOperationException(
                "تُرحّل حسابات مزودي التقسيط من سجل المزود / Use the provider register to post installment accounts");
        Domain.Partners.Customer? customer = null;
        Domain.Partners.Supplier? supplier = null;
        // Party lookups use SingleAsync, so an unknown, inactive or deleted customer or supplier
        // id throws instead of being ignored.
        if (input.CustomerId is { } customerId)
            customer = await _db.Customers.SingleAsync(
                x => x.Id == customerId && x.IsActive && !x.IsDeleted, cancellationToken);
        if (input.SupplierId is { } supplierId)
            supplier = await _db.Suppliers.SingleAsync(
                x => x.Id == supplierId && x.IsActive && !x.IsDeleted, cancellationToken);
        var isCustomerVoucher = customer is not null;
        var isSupplierVoucher = supplier is not null;
        // Exactly one relationship is allowed. Both would move two party balances while
        // AccountEntry has only one BusinessPartnerId, so the other party would be erased.
        if (isCustomerVoucher && isSupplierVoucher)
            throw new ArgumentException("اختر عميلاً أو موردًا واحدًا فقط.");
        // The main account can never be a party account, by type or by the standard numbers 1201
        // and 2101, so party control accounts appear only as counter accounts.
        if (account.Type is AccountType.Customer or AccountType.Supplier
            || account.Number is "1201" or "2101")
            throw new InvalidOperationException("حساب الذمم يُستخدم حسابًا مقابلًا فقط مع العميل أو المورد. / A receivable/payable account is only a counter account with its party.");

        // Number-only guard: a re-typed control account must not defeat either
        // validation or the authorized party path.
        if (counter.Type == AccountType.Customer)
        {
            // A receivable voucher requires the customer AND the standard
            // receivables account together.
            if (isCustomerVoucher is false || counter.Number != "1201")
                throw new InvalidOperationException(
                    "اختر العميل واستخدم حساب ذمم العملاء 1201؛ لا يسجل سند ذمم دون عميل. / Select the customer and use receivables 1201; anonymous receivable vouchers are not allowed.");
        }
        // Mirror of the customer rule: a supplier-type counter needs the supplier and account
        // 2101.
        if (counter.Type == AccountType.Supplier)
        {
            if (isSupplierVoucher is false || counter.Number != "2101")
                throw new InvalidOperationException(
                    "اختر المورد واستخدم حساب ذمم الموردين 2101؛ لا يسجل سند ذمم دون مورد. / Select the supplier and use payables 2101; anonymous payable vouchers are not allowed.");
        }
        // These checks tie party and control account both ways: a customer voucher must use 1201,
        // and 1201 can be used only with a customer. Example: a payment against 1201 with no
        // customer chosen is refused.
        if ((isCustomerVoucher && counter.Number != "1201")
            || (counter.Number == "1201" && !isCustomerVoucher))
            throw new InvalidOperationException(
                "سند العميل يُرحَّل على حساب ذمم العملاء 1201 مع اختيار العميل. / A customer voucher posts to receivables 1201 with the customer selected.");
        // The same two-way rule for suppliers and 2101.
        if ((isSupplierVoucher && counter.Number != "2101")
            || (counter.Number == "2101" && !isSupplierVoucher))
            throw new InvalidOperationException(
                "سند المورد يُرحَّل على حساب ذمم الموردين 2101 مع اختيار المورد. / A supplier voucher posts to payables 2101 with the supplier selected.");
        // Moving money between one's own cash, bank and network accounts is a transfer, not a
        // voucher — a voucher's counter account is revenue/expense/party/equity.
        if (counter.Type is AccountType.Cash or AccountType.Bank or AccountType.Card)
            throw new InvalidOperationException(
                "نقل المال بين الصندوق والبنك والشبكة يكون من «تحويل بين الحسابات»، لا بسند. / Moving money between cash, bank and card accounts is a transfer, not a voucher.");
        // Expense vouchers must post to an expense-type counter, and the next check keeps parties
        // out of them.
        if (input.Type == Domain.Finance.VoucherType.Expense
            && counter.Type != AccountType.Expense)
            throw new InvalidOperationException("سند المصروف يُرحَّل على حساب مصروفات. / An expense voucher posts to an expense account.");
        if (input.Type == Domain.Finance.VoucherType.Expense
            && (isCustomerVoucher || isSupplierVoucher))
            throw new InvalidOperationException("سداد العميل أو المورد يكون بسند قبض أو صرف، لا بسند مصروف. / Settle a customer or supplier with a receipt or payment voucher, not an expense.");
        // Tax mode: a receipt may only settle what the customer already owes.
        // Paying more than the customer owes would merely invert their balance,
        // so it is refused outright.
        if (input.Type == Domain.Finance.VoucherType.Receipt
            && (isCustomerVoucher || counter.Type == AccountType.Customer
                || counter.Number == "1201"))
        {
            // Tax mode is read fresh from three settings on every customer receipt.
            var fiscal = await _db.AppSettings.AsNoTracking()
                .Where(x => x.Key == "Fiscal.Mode" || x.Key == "Company.TaxNumber"
                    || x.Key == "Fiscal.EverActivated")
                .ToDictionaryAsync(x => x.Key, x => x.Value, cancellationToken);
            // Any one of these turns tax mode on: Fiscal.Mode of Phase1 or Phase2, a tax number
            // that passes ValidVat, or Fiscal.EverActivated parsing as true.
            var taxMode = fiscal.GetValueOrDefault("Fiscal.Mode") is "Phase1" or "Phase2"
                || SELVOBEX.POS.Domain.Sales.TaxPolicy.ValidVat(fiscal.GetValueOrDefault("Company.TaxNumber"))
                || (bool.TryParse(fiscal.GetValueOrDefault("Fiscal.EverActivated"), out var b) && b);
            if (taxMode)
            {
                // In tax mode the receipt must name the customer, post to 1201 and collect into a
                // cash, bank or card account.
                if (isCustomerVoucher is false || counter.Number != "1201"
                    || account.Type is not AccountType.Cash and not AccountType.Bank and not AccountType.Card)
                    throw new InvalidOperationException(
                        "اختر العميل وحساب التحصيل النقدي أو البنك أو الشبكة وذمم العملاء 1201. / Select the customer, a cash/bank/card collection account and receivables 1201.");
                // A negative balance counts as zero due. Example: a balance of 80 allows receipts
                // up to 80, and a balance of -20 refuses any receipt.
                var due = Math.Max(0m, customer!.CurrentBalance);
                if (input.Amount > due)
                    throw new InvalidOperationException(
                        $"المستحق على العميل {due:N2} ريال، ومبلغ القبض {input.Amount:N2} ريال. سند القبض في الوضع الضريبي يحصّل مستحقًا قائمًا فقط. الدفعات المقدمة لتوريدات خاضعة تحتاج فاتورة ضريبية مخصصة، وهذا المسار غير متاح حاليًا. / Customer outstanding: "
                        + $"{due:N2} SAR; receipt: {input.Amount:N2} SAR. Tax-mode receipts only settle existing debt. Taxable advances need a dedicated tax invoice, which is not supported yet.");
            }
        }
        // A settle-only voucher must name one party, stay within its balance and
        // move cash, bank or card money against that party's control account.
        if (input.SettleOutstandingOnly)
        {
            // Due comes from the customer if set, otherwise the supplier; with neither it is zero
            // and the check below refuses anyway.
            var due = customer?.CurrentBalance ?? supplier?.CurrentBalance ?? 0m;
            // Every one of these conditions throws the same error: over the balance, no party, a
            // customer on a non-receipt, a supplier on a non-payment, the wrong control account,
            // or a non-money main account.
            if (input.Amount > due
                || (customer is null && supplier is null)
                || (customer is not null && input.Type != VoucherType.Receipt)
                || (supplier is not null && input.Type != VoucherType.Payment)
                || counter.Number != (customer is not null ? "1201" : "2101")
                || account.Type is not AccountType.Cash and not AccountType.Bank and not AccountType.Card)
                throw new InvalidOperationException(
                    "السند من صفحة الأرصدة لتسوية المستحق فقط؛ لا تتجاوز الرصيد أو تسجل دفعة مقدمة هنا / This action only settles outstanding balances; advances are not supported here");
        }

        // Receipts add to the main account and take from the counter; payments and expenses do the
        // reverse.
        var signedAmount = input.Type == Domain.Finance.VoucherType.Receipt
            ? input.Amount
            : -input.Amount;
        // Availability is checked on whichever side loses money. Example: a 50 payment checks the
        // main account for 50, and a 50 receipt checks the counter for 50.
        if (signedAmount < 0) await CashGuard.RequireAvailableAsync(_db, account, -signedAmount, cancellationToken);
        else await CashGuard.RequireAvailableAsync(_db, counter, signedAmount, cancellationToken);

        // The type name selects the number stream and prefix; any type other than receipt or
        // expense is numbered as a payment.
        var (type, prefix) = input.Type switch
        {
            Domain.Finance.VoucherType.Receipt => ("ReceiptVoucher", "REC"),
            Domain.Finance.VoucherType.Expense => ("ExpenseVoucher", "EXP"),
            _ => ("PaymentVoucher", "PAY")
        };
        // Drawn inside the lease, so the number is committed with the voucher or not at all.
        var number = await NextDocumentNumber(type, prefix, cancellationToken);
        // PartyName prefers the loaded customer or supplier name over the typed input, and
        // PaymentMethod is always null here.
        var voucher = new Domain.Finance.Voucher
        {
            Number = number,
            Type = input.Type,
            AccountId = account.Id,
            CounterAccountId = counter.Id,
            CustomerId = customer?.Id,
            SupplierId = supplier?.Id,
            Amount = input.Amount,
            PartyName = customer?.Name ?? supplier?.Name ?? input.PartyName,
            PaymentMethod = null,
            Description = input.Description.Trim(),
            ExternalReference = input.Reference,
            CreatedById = userId
        };
        _db.Vouchers.Add(voucher);

        // The entry type follows the voucher type, and both legs share it.
        var entryType = input.Type == Domain.Finance.VoucherType.Receipt
            ? FinancialEntryType.Receipt
            : input.Type == Domain.Finance.VoucherType.Expense
                ? FinancialEntryType.Expense
                : FinancialEntryType.Payment;
        // The main leg carries signedAmount and the counter leg its negation, both referencing the
        // voucher id, so the pair sums to zero.
        Apply(account, entryType, signedAmount, "Voucher", voucher.Id, input.Description, userId);
        Apply(counter, entryType, -signedAmount, "Voucher", voucher.Id,
            $"الحساب المقابل: {input.Description}", userId);
        // A customer voucher moves the customer's balance directly: a receipt reduces
        // what the customer owes; a payment (refund/loan) increases it. Suppliers invert.
        if (customer is not null)
        {
            // Example: a customer owing 300 who pays a 100 receipt now owes 200, while a 100
            // payment to them raises the balance to 400.
            customer.CurrentBalance += input.Type == Domain.Finance.VoucherType.Receipt
                ? -input.Amount : input.Amount;
            customer.UpdatedById = userId;
        }
        if (supplier is not null)
        {
            // The supplier sign is opposite: a 100 payment to a supplier owed 500 leaves 400.
            supplier.CurrentBalance += input.Type == Domain.Finance.VoucherType.Receipt
                ? input.Amount : -input.Amount;
            supplier.UpdatedById = userId;
        }
        // A customer receipt collected by card books its fee against the open shift,
        // preferring a shift whose card account policy matches this account.
        if (input.Type == Domain.Finance.VoucherType.Receipt && customer is not null
            && account.Type == AccountType.Card)
        {
            // Candidate shifts are open ones that belong to this user or whose policy names this
            // card account with a separate settlement account. The ordering puts policy matches
            // first, and when nothing matches the shift is null.
            var shift = await _db.CashShifts.AsNoTracking()
                .Where(s => s.Status == CashShiftStatus.Open
                    && (s.UserId == userId
                        || _db.ShiftAccountPolicies.Any(p => p.ShiftId == s.Id
                            && p.CardAccountId == account.Id
                            && p.CardAccountId != p.CardSettlementAccountId)))
                .OrderByDescending(s => _db.ShiftAccountPolicies.Any(p => p.ShiftId == s.Id
                    && p.CardAccountId == account.Id
                    && p.CardAccountId != p.CardSettlementAccountId))
                .Select(s => (Guid?)s.Id)
                .FirstOrDefaultAsync(cancellationToken);
            // The fee posting receives the voucher id and the full receipt amount and runs before
            // the save, so it joins the same commit.
            await CardFeePosting.ApplyAsync(_db,
                "Voucher", voucher.Id, account.Id, shift, input.Amount,
                userId, cancellationToken);
        }

        // Persists the voucher, both entries, the party balance and any fee changes in one save.
        await _db.SaveChangesAsync(cancellationToken);
        await atomic.CommitAsync(cancellationToken); // one transaction for voucher + numbers + balances
        return number;
    }

    private async Task<string> TransferCoreAsync(TransferInput input, Guid userId, CancellationToken cancellationToken, bool editing = false)
    {
        // Permission is checked before anything else; editing switches it to transfers.edit.
        await RequirePermission(userId, editing ? "transfers.edit" : "transfers.create", cancellationToken);
        // Cheap input checks run before the lease: distinct accounts, positive amount, currency
        // precision.
        if (input.FromAccountId == input.ToAccountId) throw new ArgumentException("اختر حسابين مختلفين.");
        if (input.Amount <= 0m) throw new ArgumentException("المبلغ يجب أن يكون أكبر من صفر.");
        CurrencyAmount.RequirePrecision(input.Amount, nameof(input.Amount));
        // The lease owns the account Applies and the transfer/number create, so a
        // deposed writer aborts instead of returning a transfer it did not keep.
        await using var atomic = await AtomicWrite.BeginAtomicAsync(_db, cancellationToken);
        // Tracked load inside the lease; both accounts must be active and not deleted, otherwise
        // fewer than two rows come back.
        var accounts = await _db.FinancialAccounts
            .Where(x => (x.Id == input.FromAccountId || x.Id == input.ToAccountId) && x.IsActive && !x.IsDeleted)
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        if (accounts.Count != 2) throw new InvalidOperationException("أحد الحسابات غير موجود.");
        // Receivable/payable control accounts (1201/2101) are governed: they move only
        // with their authorized receipt or payment voucher. Moving 1201 or 2101 by
        // transfer against a plain cash account would zero the account while the
        // customer/supplier CurrentBalance stayed. The voucher path is the only authorized move.
        if (accounts.Values.Any(x => x.Number is "1201" or "2101"))
            throw new InvalidOperationException("حسابا ذمم العملاء والموردين لا يُحوَّل منهما أو إليهما؛ استخدم سند قبض أو صرف مع الطرف. / Receivable and payable control accounts move only with their party (receipt or payment voucher).");
        // Runs after the 1201/2101 check, so those accounts get the party-specific message; every
        // other non-money account is refused here.
        if (accounts.Values.Any(x => x.Type is not AccountType.Cash and not AccountType.Bank and not AccountType.Card))
            throw new InvalidOperationException("التحويل متاح فقط بين الحسابات النقدية والبنك والشبكة / Transfers are limited to cash, bank and card accounts");
        // Only the source account's availability is checked, since the destination only gains.
        await CashGuard.RequireAvailableAsync(_db, accounts[input.FromAccountId], input.Amount, cancellationToken);
        // Transfer numbers come from their own TRN stream, separate from voucher numbers.
        var number = await NextDocumentNumber("AccountTransfer", "TRN", cancellationToken);
        var transfer = new Domain.Finance.AccountTransfer
        {
            Number = number,
            FromAccountId = input.FromAccountId,
            ToAccountId = input.ToAccountId,
            Amount = input.Amount,
            Notes = input.Notes,
            CreatedById = userId
        };
        _db.AccountTransfers.Add(transfer);
        // The source leg is a TransferOut entry of -amount and the destination leg a TransferIn
        // entry of +amount, both pointing at the transfer id. Example: moving 200 from cash at 500
        // to bank at 100 leaves both at 300.
        Apply(accounts[input.FromAccountId], FinancialEntryType.TransferOut,
            -input.Amount, "AccountTransfer", transfer.Id, input.Notes, userId);
        Apply(accounts[input.ToAccountId], FinancialEntryType.TransferIn,
            input.Amount, "AccountTransfer", transfer.Id, input.Notes, userId);
        await _db.SaveChangesAsync(cancellationToken);
        await atomic.CommitAsync(cancellationToken);
        return number;
    }

    /// <summary>
    /// Single-permission guard used by accounts and transfers; throws UnauthorizedAccessException
    /// when the code is missing.
    /// </summary>
    private async Task RequirePermission(Guid userId, string code, CancellationToken ct)
    {
        if (!await PermissionQueries.HasPermissionAsync(_db, userId, code, ct))
            throw new UnauthorizedAccessException("ليست لديك صلاحية تنفيذ الإجراء المالي. / You do not have permission for this financial operation.");
    }
    private void Apply(Domain.Finance.FinancialAccount account, FinancialEntryType type, decimal delta,
        string refType, Guid refId, string description, Guid userId)
    {
        // Every balance change goes through here: read the balance, add delta, then log the entry
        // with the before value. Example: a balance of 200 and a delta of -50 give an entry with
        // before 200, amount -50 and after 150.
        var before = account.Balance;
        account.Balance += delta;
        account.UpdatedById = userId;
        AddEntry(account, type, delta, refType, refId, description, userId, before);
    }

    private void AddEntry(Domain.Finance.FinancialAccount account, FinancialEntryType type,
        decimal amount, string refType, Guid refId, string description,
        Guid userId, decimal? beforeValue = null)
    {
        // Without a supplied before value the entry starts from zero; Apply always supplies one.
        var before = beforeValue ?? 0m;
        // The entry links through the Account navigation, so it also works for a new account that
        // has not been saved yet, as with openings.
        _db.AccountEntries.Add(new Domain.Finance.AccountEntry
        {
            Account = account, Type = type, Amount = amount, BalanceBefore = before,
            BalanceAfter = before + amount, ReferenceType = refType, ReferenceId = refId,
            Description = description, CreatedById = userId
        });
    }

    // One read for the whole account book, so the form never scans a 100k grid
    // to guess "next" and each branch starts from its real maximum.
    public async Task<IReadOnlyDictionary<AccountType, string>> GetNextAccountNumbersAsync(
        Guid userId, CancellationToken cancellationToken = default)
    {
        // Needs accounts.manage, then reads all numbers once and computes each type's next number
        // in memory from that one list.
        await RequirePermission(userId, "accounts.manage", cancellationToken);
        var used = await AccountNumbers(cancellationToken);
        // Every AccountType value is mapped, so a type without a prefix in NextAccountNumber
        // throws out of the whole call.
        return Enum.GetValues<AccountType>().ToDictionary(type => type,
            type => NextAccountNumber(type, used));
    }

    // EVERY account, not only live ones — see GetNextAccountNumbersAsync.
    private async Task<List<string>> AccountNumbers(CancellationToken ct) =>
        await _db.FinancialAccounts.IgnoreQueryFilters().Select(a => a.Number).ToListAsync(ct);

    /// <summary>
    /// Single-type overload used when creating one account; it re-reads all numbers on each call.
    /// </summary>
    private async Task<string> NextAccountNumber(AccountType type, CancellationToken ct) =>
        NextAccountNumber(type, await AccountNumbers(ct));

    /// <summary>
    /// Party-control prefixes 1201- and 2101-, expenses 5101-, equity 9000-, other assets 1300-
    /// and other accounts 9900- follow the same scheme as cash 1001-, bank 1002-, card 1003- and
    /// wallet 1004-.
    /// </summary>
    private static string NextAccountNumber(AccountType type, IReadOnlyList<string> used)
    {
        var prefix = type switch
        {
            AccountType.Cash => "1001-", AccountType.Bank => "1002-", AccountType.Card => "1003-",
            AccountType.Customer => "1201-", AccountType.Supplier => "2101-", AccountType.Expense => "5101-",
            AccountType.Equity => "9000-", AccountType.Wallet => "1004-", AccountType.Asset => "1300-",
            AccountType.Other => "9900-",
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
        // Continue from THIS branch's highest number — discovering an account
        // created externally, or one deactivated, must not recycle its number.
        var max = System.Numerics.BigInteger.Zero;
        // Only numbers made of this prefix followed by plain digits count. NumberStyles.None
        // rejects signs, spaces and separators, so 1001-A1 is skipped, and BigInteger avoids
        // overflow on long suffixes.
        foreach (var existing in used)
            if (existing.StartsWith(prefix, StringComparison.Ordinal)
                && System.Numerics.BigInteger.TryParse(existing.AsSpan(prefix.Length), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var suffix))
                max = System.Numerics.BigInteger.Max(max, suffix);
        // D4 pads to at least four digits. Example: with 1001-0003 and 1001-0010 used, the next is
        // 1001-0011; with no match it is 1001-0001.
        return prefix + (max + 1).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
    }

    // Transfers and vouchers each draw from their own document number stream;
    // existing numbers seed the sequence.
    private async Task<string> NextDocumentNumber(string name, string prefix, CancellationToken ct) =>
        await SequentialDocumentNumbers.NextAsync(_db, name, prefix + "-",
            name == "AccountTransfer"
                ? _db.AccountTransfers.IgnoreQueryFilters().Select(x => x.Number)
                : _db.Vouchers.IgnoreQueryFilters().Where(x => x.Number.StartsWith(prefix + "-")).Select(x => x.Number),
            ct);

    /// <summary>
    /// Rounds to two places with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    internal static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
