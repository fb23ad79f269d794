/*
 * Runs the voucher workflow for a remote companion cashier. Every public method first calls
 * RequireActorAsync. AllowedAsync then limits the actor by voucher-type permission, and
 * MoneyAccountsAsync limits them to the accounts of their employee binding or of this terminal.
 * ReadAccountsAsync builds its list from the same checks that CreateAsync enforces, so what is
 * listed and what may be posted match. Creation and detailed reads are handed to the finance and
 * document services only after every check passes.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Services;

// Voucher workflow for a remote cashier device. Receipt/payment locations are
// the signed-in user's assigned accounts, or this terminal's own accounts, so
// an operator can never choose another employee's till, card or bank account.
public sealed class CashierVoucherService(
    PosDbContext db,
    ICurrentUser current,
    IFinanceService finance,
    IDocumentService documents) : ICashierVoucherService
{
    // The dropdown only ever shows THIS device's own money accounts plus the
    // counter accounts the user may post against: the customer account for
    // receipts, the supplier account for payments and non-automatic expense
    // accounts for expenses. Every other account is not listed and is
    // rejected by CreateAsync too.
    public async Task<IReadOnlyList<AccountItem>> ReadAccountsAsync(
        Guid actor, CancellationToken ct = default)
    {
        // This fails before any account is read, so an unauthorized caller gets an exception, not
        // an empty list.
        await RequireActorAsync(actor, ct);
        var ids = await MoneyAccountsAsync(actor, ct);
        // Each flag decides whether that type's counter accounts join the list. For example, a
        // user with only receipt permission sees their money accounts plus 1201, and nothing for
        // payments or expenses.
        var receipt = await AllowedAsync(actor, VoucherType.Receipt, ct);
        var payment = await AllowedAsync(actor, VoucherType.Payment, ct);
        var expense = await AllowedAsync(actor, VoucherType.Expense, ct);
        // Balances are shown only for the device's own money accounts, and
        // only to users allowed to see balances or manage accounts.
        var reveal = await PermissionQueries.HasPermissionAsync(db, actor, "dashboard.balances", ct) ||
                     await PermissionQueries.HasPermissionAsync(db, actor, "accounts.manage", ct);
        // Counter accounts always get balance 0, even when reveal is true, because the balance
        // test needs both membership in ids and reveal. ShowOnDashboard is cleared on every
        // returned item.
        return (await finance.GetAccountsAsync(false, ct))
            .Where(a => ids.Contains(a.Id) ||
                        (receipt && a.Number == "1201") ||
                        (payment && a.Number == "2101") ||
                        (expense && a.Type == AccountType.Expense &&
                         !a.IsAutomaticStockAccount))
            .Select(a => a with
            {
                Balance = ids.Contains(a.Id) && reveal ? a.Balance : 0,
                ShowOnDashboard = false,
            })
            .ToArray();
    }

    public async Task<string> CreateAsync(
        VoucherInput input, Guid actor, CancellationToken ct = default)
    {
        // The checks run in a fixed order: identity, voucher-type permission, the chosen money
        // account, then the counter account. The first failure throws, and nothing is posted.
        await RequireActorAsync(actor, ct);
        // Any voucher type other than receipt, payment or expense always fails here, because
        // AllowedAsync returns false for it.
        if (!await AllowedAsync(actor, input.Type, ct))
            throw new UnauthorizedAccessException(
                "ليست لديك صلاحية هذا النوع من السندات / No permission for this voucher type");
        // The selected money account must be one of this user's or this
        // terminal's own accounts, never another user's or terminal's account.
        if ((await MoneyAccountsAsync(actor, ct)).Contains(input.AccountId) is false)
            throw new UnauthorizedAccessException(
                "اختر حساب القبض أو الدفع المخصص لك؛ حسابات الإدارة غير متاحة / Use your assigned receipt or payment account; administration accounts are unavailable");
        // An inactive or deleted counter account comes back as null, and the test below rejects
        // it.
        var counter = await db.FinancialAccounts.AsNoTracking().SingleOrDefaultAsync(a =>
            a.Id == input.CounterAccountId && a.IsActive && !a.IsDeleted, ct);
        // Customer and supplier settlements post against the customer (1201)
        // or supplier (2101) account with exactly that counterparty set.
        if (counter is null || input.Type switch
        {
            VoucherType.Receipt =>
                (counter.Number != "1201" || input.CustomerId is null ||
                 input.SupplierId is not null),
            VoucherType.Payment =>
                (counter.Number != "2101" || input.SupplierId is null ||
                 input.CustomerId is not null),
            // An expense voucher's counter account is the expense being
            // recorded; the controlled stock accounts are never allowed.
            VoucherType.Expense =>
                (counter.Type != AccountType.Expense ||
                 SystemStockAccounts.IsControlled(counter.Id) ||
                 input.CustomerId is not null || input.SupplierId is not null),
            _ => true,
        })
            throw new InvalidOperationException(
                "اختر عميل القبض أو مورد الدفع أو بند المصروف؛ الحسابات الإدارية والتحويلات تُدار من الرئيسي / Select the receipt customer, payment supplier or expense category; administrative accounts and transfers are managed on the primary");
        // This is reached only after all checks pass, and the input is passed on unchanged.
        return await finance.CreateVoucherAsync(input, actor, ct);
    }

    public async Task<VoucherDetails?> ReadAsync(
        string number, Guid actor, CancellationToken ct = default)
    {
        await RequireActorAsync(actor, ct);
        // Only vouchers created by this user and originating on this terminal.
        var terminal = db.OperationSource.TerminalId;
        // A match needs both the voucher's creator and an origin row for this terminal and user,
        // so a voucher this user made on another device is not found. SingleOrDefaultAsync throws
        // if more than one such voucher has the number.
        var candidate = await db.Vouchers.AsNoTracking()
            .Where(v => v.Number == number && v.CreatedById == actor && db.OperationOrigins
                .Any(o => o.EntityType == "Voucher" && o.EntityId == v.Id &&
                    o.TerminalId == terminal && o.UserId == actor))
            .Select(v => new { v.Type })
            .SingleOrDefaultAsync(ct);
        // A missing voucher and one whose type the user may no longer create raise the same
        // exception, so the caller cannot tell the two apart.
        if (candidate is null ||
            !await AllowedAsync(actor, candidate.Type, ct))
            throw new UnauthorizedAccessException(
                "السند غير متاح؛ يعرض هذا الجهاز سندات مستخدمه المسجلة عليه فقط / Voucher unavailable; this device only shows its signed-in user's own vouchers");
        // Details are loaded by number alone, once the query above has tied that number to this
        // actor and terminal.
        return await documents.GetVoucherByNumberAsync(number);
    }

    private async Task RequireActorAsync(Guid actor, CancellationToken ct)
    {
        // The actor must be the current user and also the remote operation source's user, and an
        // active, undeleted user row must exist. A non-remote source, or a source with no user,
        // fails the pattern match.
        if (current.UserId != actor || db.OperationSource is not
                { Remote: true, UserId: { } origin } ||
            origin != actor || !await db.Users.AnyAsync(
                u => u.Id == actor && u.IsActive && !u.IsDeleted, ct))
            throw new UnauthorizedAccessException(
                "يلزم مستخدم مصرح مسجل على الكاشير المصاحب / An authorized signed-in companion user is required");
        // Passing the identity check is not enough: the user also needs at least one of the three
        // voucher permissions. A user with none is refused, even when only listing accounts.
        if (!await AllowedAsync(actor, VoucherType.Receipt, ct) &&
            !await AllowedAsync(actor, VoucherType.Payment, ct) &&
            !await AllowedAsync(
                actor, VoucherType.Expense, ct))
            throw new UnauthorizedAccessException(
                "ليست لديك صلاحية السندات / Voucher permission required");
    }

    /// <summary>
    /// An employee binding takes precedence over the terminal: when one exists, only its cash, card
    /// and bank ids are returned. OfType drops null slots, so a binding with only a cash account
    /// yields one id.
    /// </summary>
    private async Task<HashSet<Guid>> MoneyAccountsAsync(Guid actor, CancellationToken ct)
    {
        // A bound employee may use only those concrete rows. Without an
        // explicit binding, use this non-primary terminal's own cash, card
        // and bank accounts.
        if (await EmployeeAccountAccess.ForActorAsync(db, actor, ct) is { } binding)
            return new Guid?[] { binding.CashAccountId, binding.CardAccountId, binding.BankAccountId }
                .OfType<Guid>().ToHashSet();

        var terminal = db.OperationSource.TerminalId;
        // SingleAsync throws unless the source terminal exists, is active and is not primary.
        // Without a binding, a primary or inactive terminal therefore cannot reach the voucher
        // workflow.
        var primaryTerminal = await db.CashierTerminals.AsNoTracking().SingleAsync(
            t => t.Id == terminal && t.IsActive && !t.IsPrimary, ct);
        return new Guid?[] { primaryTerminal.CashAccountId, primaryTerminal.CardAccountId, primaryTerminal.BankAccountId }
            .OfType<Guid>().ToHashSet();
    }

    /// <summary>
    /// Each type accepts either its own create permission or the general vouchers.create. The ||
    /// short-circuits, so the second query runs only when the first returns false.
    /// </summary>
    private async Task<bool> AllowedAsync(
        Guid actor, VoucherType type, CancellationToken ct) =>
        type switch
        {
            VoucherType.Receipt => await PermissionQueries.HasPermissionAsync(db, actor, "vouchers.receipt.create", ct) ||
                                   await PermissionQueries.HasPermissionAsync(db, actor, "vouchers.create", ct),
            VoucherType.Payment => await PermissionQueries.HasPermissionAsync(db, actor, "vouchers.payment.create", ct) ||
                                   await PermissionQueries.HasPermissionAsync(db, actor, "vouchers.create", ct),
            VoucherType.Expense => await PermissionQueries.HasPermissionAsync(db, actor, "vouchers.expense.create", ct) ||
                                   await PermissionQueries.HasPermissionAsync(db, actor, "vouchers.create", ct),
            _ => false,
        };
}
