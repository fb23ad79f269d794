/*
 * Configures, per user, which cash drawer, card, card-clearing and bank accounts and which till
 * they use, and serves that setup to administrators and to the signed-in user. Every
 * administrative entry point first passes RequireAsync. Every write then runs inside AtomicAsync,
 * which refuses to start if the context already holds unsaved changes and rolls back and clears
 * tracking on any failure. Bindings are guarded against open shifts, nonzero balances on the
 * accounts being released, pending closing variances and double assignment. Drawer cash
 * verification posts a balancing pair of ledger entries against a capital account. Account
 * grouping rejects incompatible types, cycles and chains deeper than eight levels.
 */
namespace SELVOBEX.POS.Persistence.Services;

using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;

public sealed partial class EmployeeAccountSetupService(PosDbContext db, Application.Abstractions.ICurrentUser current) : IEmployeeAccountSetupService, IEmployeeAccountContext
{
    /// <summary>
    /// Shared EF context; every read and write in this class goes through it, so AtomicAsync
    /// commits whatever the action lambdas tracked.
    /// </summary>
    private readonly PosDbContext _db = db;
    /// <summary>
    /// Supplies the signed-in user id and in-memory permissions that RequireAsync and the
    /// account-context read compare against the caller-supplied ids.
    /// </summary>
    private readonly Application.Abstractions.ICurrentUser _current = current;

    private async Task RequireAsync(Guid actor, CancellationToken ct)
    {
        // Fails fast unless the caller is acting as themselves, holds the manage permission in the
        // session, and the context's operation source is not marked remote.
        if (_current.UserId != actor || !_current.HasPermission("accounts.employee.manage") || _db.OperationSource?.Remote == true)
            throw new UnauthorizedAccessException("تهيئة حسابات الموظفين من الإدارة على الرئيسي وبصلاحية / Employee account setup requires primary administration permission");
        // The permission is re-checked against the database, and the general accounts.manage
        // permission is also required, so both grants must be stored.
        await PermissionQueries.RequirePermissionAsync(_db, actor, "accounts.employee.manage", ct);
        await PermissionQueries.RequirePermissionAsync(_db, actor, "accounts.manage", ct);
    }

    private async Task<T> AtomicAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // Refuses to start while other tracked changes exist, because SaveChangesAsync below would
        // otherwise commit them inside this transaction.
        if (_db.ChangeTracker.HasChanges()) throw new InvalidOperationException("احفظ أو ألغ التغييرات الأخرى أولًا / Save or discard pending changes first");
        await using var tx = await AtomicWrite.BeginAtomicAsync(_db, ct);
        // The action only stages changes; they are saved and committed together, so a throw
        // anywhere leaves the database untouched.
        try { var result = await action(); await _db.SaveChangesAsync(ct); await tx.CommitAsync(ct); return result; }
        catch { await tx.RollbackAsync(CancellationToken.None); _db.ChangeTracker.Clear(); throw; }
    }
    /// <summary>
    /// Builds the admin screen model: users, current bindings with each user's stored payment
    /// access, account parent links, verified drawers and whether the feature is enabled.
    /// </summary>
    public async Task<EmployeeAccountSetup> ReadAsync(Guid actor, CancellationToken ct = default)
    {
        await RequireAsync(actor, ct);
        // Query filters are bypassed so inactive or deleted users who still hold a binding stay
        // listed; these get an Inactive suffix rather than disappearing.
        var users = await _db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => (u.IsActive && !u.IsDeleted) || _db.EmployeeAccountBindings.Any(b => b.UserId == u.Id))
            .OrderBy(u => u.DisplayName)
            .Select(u => new EmployeeAccountPerson(u.Id, u.DisplayName + (u.IsActive && !u.IsDeleted ? "" : " (غير فعال / Inactive)")))
            .ToListAsync(ct);
        var names = users.ToDictionary(u => u.Id, u => u.Name);
        var bindings = await _db.EmployeeAccountBindings.AsNoTracking().ToListAsync(ct);
        var verifiedDrawers = await VerifiedDrawersAsync(ct);
        var paymentAccess = await _db.AppSettings.AsNoTracking().Where(s => s.Key.StartsWith("Sales.PaymentAccess.")).ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        var enabled = await EmployeeAccountAccess.EnabledAsync(_db, ct);
        // A binding whose user is missing from the list shows "—" as its name. A user with no
        // stored PaymentAccess setting is passed as a missing value to SalePaymentPolicy.Read.
        var views = bindings.Select(b => new EmployeeAccountView(new EmployeeAccountInput(
            b.UserId, b.CashAccountId, b.CardAccountId, b.CardSettlementAccountId, b.BankAccountId,
            b.TerminalId, b.RequireShift){ PaymentAccess = SalePaymentPolicy.Read(paymentAccess.GetValueOrDefault(SalePaymentPolicy.Key(b.UserId))) }, names.GetValueOrDefault(b.UserId, "—"))).ToArray();
        var parents = await _db.FinancialAccountParents.AsNoTracking()
            .Select(p => new AccountParentView(p.ChildId, p.ParentId)).ToListAsync(ct);
        return new EmployeeAccountSetup(enabled, views, parents, users, verifiedDrawers);
    }

    /// <summary>
    /// Returns a string map describing the signed-in user's own accounts; only the current user may
    /// ask, and they need at least one of the listed sales, shift, purchase, account or voucher
    /// permissions.
    /// </summary>
    async Task<IReadOnlyDictionary<string, string>> IEmployeeAccountContext.ReadAsync(Guid userId, CancellationToken ct)
    {
        if (_current.UserId != userId)
            throw new UnauthorizedAccessException("سياق الحساب يخص المستخدم الحالي فقط / Account context is for the signed-in user only");
        if (!await PermissionQueries.HasPermissionAsync(_db, userId, "sales.create", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, userId, "shifts.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, userId, "purchases.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, userId, "accounts.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, userId, "vouchers.create", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, userId, "vouchers.receipt.create", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, userId, "vouchers.payment.create", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, userId, "vouchers.expense.create", ct))
            throw new UnauthorizedAccessException("Account operation permission required");
        var binding = await EmployeeAccountAccess.ForActorAsync(_db, userId, ct);
        var access = await EmployeeSalePayments.ReadAsync(_db, userId, ct);
        // Without a binding, only the stored payment access is reported, unfiltered, with enabled
        // set to false.
        if (binding is null) return new Dictionary<string, string> {
            ["enabled"] = "false", ["paymentAccess"] = ((int)access).ToString(System.Globalization.CultureInfo.InvariantCulture) };
        // Card is masked out unless shifts are required and a clearing account exists. Transfer is
        // masked out without a bank account. For example, a stored Card|Transfer grant with
        // RequireShift false and no bank ends as neither.
        if (!binding.RequireShift || binding.CardSettlementAccountId is null)
            access &= ~SalePaymentAccess.Card;
        if (binding.BankAccountId is null)
            access &= ~SalePaymentAccess.Transfer;
        // SingleAsync throws if the bound cash account row no longer exists.
        var cash = await _db.FinancialAccounts.AsNoTracking().SingleAsync(a => a.Id == binding.CashAccountId, ct);
        // The drawer balance is revealed only with a balance-viewing or account-management
        // permission, or when the user has no open shift; otherwise cashBalance is an empty
        // string.
        var showCash = await PermissionQueries.HasPermissionAsync(_db, userId, "shifts.closingBalances", ct)
            || await PermissionQueries.HasPermissionAsync(_db, userId, "accounts.manage", ct)
            || await PermissionQueries.HasPermissionAsync(_db, userId, "dashboard.balances", ct)
            || !await _db.CashShifts.AnyAsync(s => s.UserId == userId && s.Status == CashShiftStatus.Open, ct);
        var result = new Dictionary<string, string> {
            ["enabled"] = "true",
            ["paymentAccess"] = ((int)access).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["cash"] = binding.CashAccountId.ToString(), ["card"] = binding.CardAccountId.ToString(),
            ["bank"] = binding.BankAccountId?.ToString() ?? "",
            ["requiresShift"] = binding.RequireShift ? "true" : "false",
            ["cashBalance"] = showCash ? cash.Balance.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""
        };
        // The employeeDevices key is added only when a device policy exists for the user; callers
        // must treat its absence as no policy.
        if (await EmployeeDeviceAccessService.PolicyAsync(_db, userId, ct) is not null)
            result["employeeDevices"] = "true";
        return result;
    }

    /// <summary>
    /// A drawer counts as verified if it has an initialization record or an "Account"
    /// opening-balance posting on a Cash-type account. Distinct removes drawers found in both
    /// sources.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> VerifiedDrawersAsync(CancellationToken ct)
    {
        var initialized = await _db.EmployeeCashInitializations.AsNoTracking().Select(x => x.CashAccountId).ToListAsync(ct);
        var legacyOpening = await _db.OpeningBalancePostings.AsNoTracking()
            .Where(p => p.Kind == "Account" && _db.FinancialAccounts.Any(a => a.Id == p.AccountId && a.Type == AccountType.Cash))
            .Select(p => p.AccountId).ToListAsync(ct);
        return initialized.Concat(legacyOpening).Distinct().ToArray();
    }

    /// <summary>
    /// Creates or updates a user's binding after a chain of guards, each of which throws and rolls
    /// back the whole save.
    /// </summary>
    public async Task SaveBindingAsync(EmployeeAccountInput input, Guid actor, CancellationToken ct = default)
    {
        await RequireAsync(actor, ct);
        await AtomicAsync(async () =>
        {
            if (!await _db.Users.AnyAsync(u => u.Id == input.UserId && u.IsActive, ct))
                throw new InvalidOperationException("اختر مستخدمًا فعالًا / Select an active user");
            var old = await _db.EmployeeAccountBindings.SingleOrDefaultAsync(b => b.UserId == input.UserId, ct);
            // Moving an existing binding to a different drawer, card account or till requires the
            // user to have no pending closing variances; other field changes skip this check.
            if (old is not null && (old.CashAccountId != input.CashAccountId || old.CardAccountId != input.CardAccountId || old.TerminalId != input.TerminalId))
                await RequireReviewedAsync(input.UserId, ct);
            // Any open shift, for either this user or the target drawer, blocks the change,
            // including when nothing else changes.
            if (await _db.CashShifts.AnyAsync(s => s.Status == CashShiftStatus.Open && (s.UserId == input.UserId || s.AccountId == input.CashAccountId), ct))
                throw new InvalidOperationException("أقفل مناوبات المستخدم والصندوق قبل تعديل الربط / Close the affected shifts before changing the assignment");
            // An old cash or card account being released, by an account change or a till change,
            // must have a zero balance. Accounts that stay bound keep their balance.
            if (old is not null && await _db.FinancialAccounts.AnyAsync(a =>
                    ((a.Id == old.CashAccountId && (old.CashAccountId != input.CashAccountId || old.TerminalId != input.TerminalId))
                    || (a.Id == old.CardAccountId && (old.CardAccountId != input.CardAccountId || old.TerminalId != input.TerminalId)))
                    && a.Balance != 0, ct))
                throw new InvalidOperationException("حوّل أرصدة الحسابات القديمة قبل تغيير ربطها / Transfer the previous account balances before reassignment");
            // Each drawer and each card account may belong to at most one user.
            if (await _db.EmployeeAccountBindings.AnyAsync(b => b.UserId != input.UserId && (b.CashAccountId == input.CashAccountId || b.CardAccountId == input.CardAccountId), ct))
                throw new InvalidOperationException("الصندوق أو حساب الشبكة مخصص لموظف آخر / Drawer or card account is already assigned to another user");
            if (input.TerminalId is { } terminalId && !await _db.CashierTerminals.AnyAsync(
                t => t.Id == terminalId && t.IsActive && t.Branch.IsActive, ct))
                throw new InvalidOperationException("اختر كاشيرًا فعالًا / Select an active cashier");
            // The drawer must not be a different till's drawer. With no till chosen, only a
            // primary till may already use it; for example, binding the drawer of non-primary till
            // T2 with TerminalId null is rejected.
            if (await _db.CashierTerminals.AnyAsync(t => t.CashAccountId == input.CashAccountId
                    && (input.TerminalId.HasValue ? t.Id != input.TerminalId : !t.IsPrimary), ct))
                throw new InvalidOperationException("الصندوق هو صندوق جهاز آخر؛ اختر صندوقًا مستقلًا أو جهازه الصحيح / This drawer belongs to another device");
            // Reusing the tracked old entity turns the save into an update. If validation below
            // throws, AtomicAsync clears the tracker, so the in-memory mutation is discarded.
            var binding = old ?? new EmployeeAccountBinding { UserId = input.UserId, CreatedById = actor };
            binding.CashAccountId = input.CashAccountId; binding.CardAccountId = input.CardAccountId;
            binding.CardSettlementAccountId = input.CardSettlementAccountId;
            binding.BankAccountId = input.BankAccountId;
            binding.TerminalId = input.TerminalId; binding.RequireShift = input.RequireShift;
            binding.UpdatedById = actor;
            await EmployeeAccountAccess.ValidateAsync(_db, binding, ct);
            // When shifts are required and no clearing account is given, card sales settle into
            // the card account itself; this default is applied after validation.
            if (binding.RequireShift)
                binding.CardSettlementAccountId ??= binding.CardAccountId;
            if (old is null) _db.EmployeeAccountBindings.Add(binding);
            // A null PaymentAccess leaves the stored setting untouched. Otherwise it is checked
            // against the binding just assembled, so a grant can never allow a method the binding
            // cannot support.
            if (input.PaymentAccess is { } access)
            {
                // Only values 0 through 31 are accepted as the flag value.
                if ((int)access is < 0 or > 31) throw new ArgumentException("Invalid payment access");
                // The derived capability must not contradict stored grants
                if (SalePaymentPolicy.Allows(access, PaymentMethod.Card) && !binding.RequireShift)
                    throw new ArgumentException("الشبكة تتطلب مناوبة وحساب تجميع / Card payments require a shift and a clearing account");
                if (SalePaymentPolicy.Allows(access, PaymentMethod.Transfer) && binding.BankAccountId is null)
                    throw new ArgumentException("اختر حساب البنك لإتاحة التحويل / Assign a bank account to allow transfers");
                var key = SalePaymentPolicy.Key(input.UserId);
                var setting = await _db.AppSettings.SingleOrDefaultAsync(s => s.Key == key, ct);
                if (setting is null) { setting = new AppSetting { Key = key, CreatedById = actor }; _db.AppSettings.Add(setting); }
                // Stored as an invariant-culture integer string under the per-user key; the first
                // save creates the setting row.
                setting.Value = ((int)access).ToString(System.Globalization.CultureInfo.InvariantCulture); setting.UpdatedById = actor;
            }
            return true;
        }, ct);
    }

    /// <summary>
    /// Throws when the shift variance service still lists unresolved closing differences for this
    /// employee.
    /// </summary>
    private async Task RequireReviewedAsync(Guid userId, CancellationToken ct)
    {
        var pending = await new ShiftVarianceService(_db).GetPendingVariancesAsync(ct);
        if (pending.Any(p => p.EmployeeId == userId))
            throw new InvalidOperationException("راجع فروق إقفالات المستخدم قبل نقل ربطه / Resolve this employee's closing differences before reassignment");
    }

    /// <summary>
    /// Removes a binding; SingleAsync throws if the user has none.
    /// </summary>
    public async Task DeleteBindingAsync(Guid userId, Guid actor, CancellationToken ct = default)
    {
        await RequireAsync(actor, ct);
        await AtomicAsync(async () =>
        {
            var binding = await _db.EmployeeAccountBindings.SingleAsync(b => b.UserId == userId, ct);
            if (await _db.CashShifts.AnyAsync(s => s.Status == CashShiftStatus.Open && (s.UserId == userId || s.AccountId == binding.CashAccountId), ct))
                throw new InvalidOperationException("أقفل مناوبات المستخدم والصندوق قبل فك الربط / Close this employee's drawer shifts first");
            // While the feature is enabled, an active user who can still create sales cannot be
            // unbound, since they would be left without accounts.
            if (await EmployeeAccountAccess.EnabledAsync(_db, ct) && await _db.Users.AnyAsync(u => u.Id == userId && u.IsActive, ct)
                && await PermissionQueries.HasPermissionAsync(_db, userId, "sales.create", ct))
                throw new InvalidOperationException("المستخدم فعال للبيع؛ عدّل ربطه أو عطله قبل فك الربط / Reassign or deactivate this active sales user first");
            // Both the drawer and the card account must be at zero balance; the clearing and bank
            // accounts are not checked here.
            if (await _db.FinancialAccounts.AnyAsync(a => (a.Id == binding.CashAccountId || a.Id == binding.CardAccountId) && a.Balance != 0, ct))
                throw new InvalidOperationException("حوّل أرصدة الحسابات المخصصة قبل فك الربط / Transfer assigned balances before removing the assignment");
            // Runs last, after the cheaper checks, and blocks removal while closing differences
            // are pending.
            await RequireReviewedAsync(userId, ct);
            _db.EmployeeAccountBindings.Remove(binding);
            return true;
        }, ct);
    }

    // Ledger-visible cash initialization/verification — one audited activity
    public Task InitializeCashAsync(Guid accountId, decimal counted, string reason, Guid actor, CancellationToken ct = default)
        => InitializeCashCoreAsync(accountId, counted, null, reason, actor, ct);

    /// <summary>
    /// Verification passes the balance the reviewer saw as expectedBook; with no new opening, the
    /// counted amount equals it. Example: book 150 with newOpening null leaves amount 0, which
    /// writes a record but no ledger entries.
    /// </summary>
    public Task VerifyCashAsync(Guid accountId, decimal expectedBook, decimal? newOpening, string reason, Guid actor, CancellationToken ct = default)
        => InitializeCashCoreAsync(accountId, newOpening ?? expectedBook, expectedBook, reason, actor, ct);

    /// <summary>
    /// Shared core for the two entry points. Argument checks run before any transaction is opened,
    /// and each drawer can be initialized at most once.
    /// </summary>
    private async Task InitializeCashCoreAsync(Guid accountId, decimal counted, decimal? expectedBook, string reason, Guid actor, CancellationToken ct)
    {
        await RequireAsync(actor, ct);
        SELVOBEX.POS.Domain.Common.CurrencyAmount.RequirePrecision(counted, "counted");
        reason = (reason ?? "").Trim();
        // Reason is trimmed first, so whitespace padding does not count toward the 3–500 character
        // limit.
        if (counted < 0 || reason.Length is < 3 or > 500 || reason.Any(char.IsControl))
            throw new ArgumentException("حدد رصيدًا غير سالب وسبب اعتماد واضحًا / Enter nonnegative verified cash and a clear reason");
        await AtomicAsync(async () =>
        {
            if (await _db.EmployeeCashInitializations.AnyAsync(x => x.CashAccountId == accountId, ct))
                throw new InvalidOperationException("رصيد الصندوق مهيأ مسبقًا؛ أي تصحيح لاحق يكون بسند مستقل / Cash was already initialized; use a separate document for later corrections");
            // A drawer already approved through the opening balances needs no second verification.
            if (await _db.OpeningBalancePostings.AnyAsync(p => p.Kind == "Account" && p.TargetId == accountId, ct))
                throw new InvalidOperationException("رصيد الصندوق معتمد في الأرصدة الافتتاحية؛ لا يحتاج اعتمادًا ثانيًا / This drawer already has an approved opening; no second verification is required");
            if (await _db.CashShifts.AnyAsync(s => s.AccountId == accountId && s.Status == CashShiftStatus.Open, ct))
                throw new InvalidOperationException("أقفل مناوبة الصندوق قبل تهيئة رصيده / Close the drawer shift before initialization");
            // Throws unless the id is an active, undeleted Cash account.
            var cash = await _db.FinancialAccounts.SingleAsync(a => a.Id == accountId && a.Type == AccountType.Cash && a.IsActive && !a.IsDeleted, ct);
            _db.RequireAdditionalAccountUse(actor, [accountId]);
            // Optimistic check: if the balance moved since the reviewer saw it, the verification
            // is refused rather than posted against a different figure.
            if (expectedBook is decimal expected && cash.Balance != expected)
                throw new InvalidOperationException("تغير رصيد الصندوق بعد عرض المراجعة؛ حدث الصفحة وراجعه قبل الاعتماد / Drawer balance changed after review; refresh before verifying");
            // The record keeps both the pre-adjustment balance and the counted figure, so the
            // adjustment can be reconstructed later.
            var record = new EmployeeCashInitialization { CashAccountId = accountId, OriginalBalance = cash.Balance, CountedBalance = counted, Reason = reason, CreatedById = actor };
            _db.EmployeeCashInitializations.Add(record);
            // Example: balance 120 and counted 150 give amount 30; the cash account is entered +30
            // and the capital account −30.
            var amount = counted - cash.Balance;
            // Changing the balance needs the opening-management permission as well; a
            // zero-difference verification does not.
            if (amount != 0)
                await PermissionQueries.RequirePermissionAsync(_db, actor, "accounts.opening.manage", ct);
            if (amount != 0)
            {
                // The capital account is looked up by its fixed number and created as a system
                // account when absent.
                var capital = await _db.FinancialAccounts.SingleOrDefaultAsync(a => a.Number == "3102", ct);
                if (capital is null)
                {
                    capital = new FinancialAccount { Number = "3102", Name = "رأس مال افتتاح الصناديق", Type = AccountType.Equity, IsSystem = true, ShowOnDashboard = false, CreatedById = actor };
                    _db.FinancialAccounts.Add(capital);
                }
                // A pre-existing account with that number that is inactive, deleted or not Equity
                // aborts the posting.
                if (!capital.IsActive || capital.IsDeleted || capital.Type != AccountType.Equity)
                    throw new InvalidOperationException("حساب افتتاح الصناديق غير صالح / Invalid cash opening capital account");
                CashOverShort.Entry(_db, cash, amount, "EmployeeCashOpening", record.Id, reason, actor);
                CashOverShort.Entry(_db, capital, -amount, "EmployeeCashOpening", record.Id, reason, actor);
                // After both entries are created, every locally tracked entry referencing this
                // record has its Type overwritten to OpeningBalance.
                foreach (var entry in _db.AccountEntries.Local.Where(e => e.ReferenceType == "EmployeeCashOpening" && e.ReferenceId == record.Id))
                    entry.Type = FinancialEntryType.OpeningBalance;
            }
            return true;
        }, ct);
    }

    /// <summary>
    /// Sets or clears an account's parent. A null parent removes any existing link and returns
    /// early.
    /// </summary>
    public async Task SetParentAsync(Guid child, Guid? parent, Guid actor, CancellationToken ct = default)
    {
        await RequireAsync(actor, ct);
        await AtomicAsync(async () =>
        {
            if (parent == child) throw new ArgumentException("الحساب لا يتبع نفسه / An account cannot be its own parent");
            var old = await _db.FinancialAccountParents.SingleOrDefaultAsync(p => p.ChildId == child, ct);
            if (parent is null) { if (old is not null) _db.FinancialAccountParents.Remove(old); return true; }
            var accounts = await _db.FinancialAccounts.AsNoTracking().Where(a => (a.Id == child || a.Id == parent) && a.IsActive && !a.IsDeleted).ToDictionaryAsync(a => a.Id, ct);
            // Both accounts must be active and undeleted, so a count other than 2 means one is
            // missing. Cash may sit only under Cash, Bank only under Bank, and Card under Bank or
            // Card; any other child type is rejected.
            if (accounts.Count != 2 || accounts[child].Type switch
            {
                AccountType.Cash => accounts[parent.Value].Type != AccountType.Cash,
                AccountType.Bank => accounts[parent.Value].Type != AccountType.Bank,
                AccountType.Card => accounts[parent.Value].Type is not (AccountType.Bank or AccountType.Card),
                _ => true
            })
                throw new ArgumentException("اربط الحسابات النقدية والمتجانسة فقط؛ الشبكة يمكن تنظيمها تحت البنك / Use compatible monetary accounts; card clearing may be grouped under a bank");
            // The proposed link is overlaid on all other stored links, then the chain is walked
            // upward from the child.
            var ids = await _db.FinancialAccountParents.AsNoTracking().Where(p => p.ChildId != child).ToDictionaryAsync(p => p.ChildId, p => p.ParentId, ct);
            ids[child] = parent.Value; var seen = new HashSet<Guid>(); var cursor = child;
            // Revisiting a node means a cycle. Example: with A under B, setting B under A walks B,
            // A, B and the second B fails. Reaching nine nodes that still have parents fails as
            // too deep.
            while (ids.TryGetValue(cursor, out var next)) { if (!seen.Add(cursor) || seen.Count > 8) throw new ArgumentException("تسلسل الحسابات دائري أو يتجاوز8مستويات / Cyclic account hierarchy or more than 8 levels"); cursor = next; }
            if (old is null) _db.FinancialAccountParents.Add(new Domain.Finance.FinancialAccountParent { ChildId = child, ParentId = parent.Value, CreatedById = actor });
            else { old.ParentId = parent.Value; old.UpdatedById = actor; }
            return true;
        }, ct);
    }

    /// <summary>
    /// Gates on the same administrative permissions, then returns ReadinessCoreAsync's requirement
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<EmployeeAccountRequirement>> ReadinessAsync(Guid actor, CancellationToken ct = default)
    {
        await RequireAsync(actor, ct);
        return await ReadinessCoreAsync(ct);
    }
}
