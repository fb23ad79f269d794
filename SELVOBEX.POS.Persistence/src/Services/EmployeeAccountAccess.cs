/*
 * Decides which financial accounts a staff member may use when the employee-accounts setting is
 * on. ForActorAsync loads the user's single binding, checks it with ValidateAsync, then ties it to
 * the calling terminal or selling session. CashForSaleAsync and RequireMoneyAccountAsync build on
 * it to pick the sale drawer or to gate a payment. With the setting off, ForActorAsync returns
 * null and callers use their own rules.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

internal static class EmployeeAccountAccess
{
    /// <summary>
    /// Only the exact value "true" under this key turns the feature on; a missing row or any other
    /// value leaves it off.
    /// </summary>
    internal static Task<bool> EnabledAsync(PosDbContext db, CancellationToken ct = default) =>
        db.AppSettings.AsNoTracking().AnyAsync(x => x.Key == "Finance.EmployeeAccounts.Enabled" && x.Value == "true", ct);

    internal static async Task<EmployeeAccountBinding?> ForActorAsync(PosDbContext db, Guid actor,
        CancellationToken ct = default)
    {
        if (!await EnabledAsync(db, ct)) return null;
        // SingleOrDefaultAsync throws if a user has more than one binding, so at most one row per
        // user is expected.
        var b = await db.EmployeeAccountBindings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.UserId == actor, ct);
        if (b == null)
            throw new InvalidOperationException(
                "لم تُخصص حسابات هذا المستخدم؛ راجع المدير / This user has no assigned accounts; contact the manager");
        await ValidateAsync(db, b, ct);
        // With a non-null device policy, the terminal checks below are skipped, and only the actor
        // match and the selling session are enforced.
        if (await EmployeeDeviceAccessService.PolicyAsync(db, actor, ct) != null)
        {
            if (db.OperationSource?.UserId is { } raw && raw != actor)
                throw new UnauthorizedAccessException("المستخدم لا يطابق جلسة الكاشير / Cashier actor mismatch");
            await EmployeeSellingSessions.AssertCurrentAsync(db, actor, ct);
            return b;
        }

        // With a null source, the actor and remote checks are skipped, and only a bound terminal
        // is checked, which must be primary and active.
        var source = db.OperationSource;
        if (source is not null)
        {
            if (source.UserId is { } raw && raw != actor)
                throw new UnauthorizedAccessException("المستخدم لا يطابق جلسة الكاشير / Cashier actor mismatch");
            // A bound terminal must equal the source terminal. An unbound binding instead needs a
            // local source on a primary, active terminal.
            var invalid = b.TerminalId is { } bound ? bound != source.TerminalId : source.Remote ||
                !await db.CashierTerminals.AnyAsync(t => t.Id == source.TerminalId && t.IsPrimary && t.IsActive, ct);
            if (invalid)
                throw new UnauthorizedAccessException(
                    "حساب المستخدم مربوط بكاشير آخر؛ عدّل الربط من الإدارة / This user is assigned to another cashier");
        }
        else if (b.TerminalId is { } terminal &&
            !await db.CashierTerminals.AnyAsync(t => t.Id == terminal && t.IsPrimary && t.IsActive, ct))
            throw new UnauthorizedAccessException(
                "حساب المستخدم مربوط بكاشير إضافي / This user is assigned to a connected cashier");
        return b;
    }

    internal static async Task ValidateAsync(PosDbContext db, EmployeeAccountBinding b, CancellationToken ct)
    {
        var ids = new Guid?[] { b.CashAccountId, b.BankAccountId, b.CardAccountId, b.CardSettlementAccountId }
            .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToArray();
        var accounts = await db.FinancialAccounts.AsNoTracking().Where(a => ids.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, ct);
        bool r(Guid id, AccountType t) => accounts.TryGetValue(id, out var a) && a.Type == t;
        // The cash account must be Cash-typed and the card account Card-typed; a bank account,
        // when set, must be Bank-typed and a card settlement account Card or Bank; an assigned
        // terminal must also exist. For example, a card account of type Bank throws.
        if (!r(b.CashAccountId, AccountType.Cash) ||
            b.BankAccountId is { } x && !r(x, AccountType.Bank) ||
            !r(b.CardAccountId, AccountType.Card) ||
            b.CardSettlementAccountId is { } c && !(r(c, AccountType.Card) || r(c, AccountType.Bank)) ||
            b.TerminalId is { } t2 && !await db.CashierTerminals.AnyAsync(x => x.Id == t2, ct))
            throw new InvalidOperationException(
                "حسابات المستخدم غير متوافقة مع حسابات الكاشير الحالية / Employee accounts no longer match this cashier");
    }

    internal static async Task<Guid> CashForSaleAsync(PosDbContext db, Guid actor,
        CashShift? shift, CancellationToken ct)
    {
        var b = await ForActorAsync(db, actor, ct);
        // With the feature off, a shift is mandatory and its account becomes the sale drawer.
        if (b is null) return (shift ?? throw new InvalidOperationException(
            "افتح مناوبة قبل إتمام البيع / Open a shift before completing a sale")).AccountId;
        // A given shift must be the actor's and on the assigned cash account. With no shift, the
        // sale still goes to that account unless RequireShift is set.
        if (shift is not null && (shift.UserId != actor || shift.AccountId != b.CashAccountId))
            throw new InvalidOperationException(
                "المناوبة لا تخص الصندوق المخصص للمستخدم / Shift does not belong to the assigned drawer");
        if (shift is null && b.RequireShift)
            throw new InvalidOperationException(
                "افتح مناوبة قبل إتمام البيع / Open a shift before completing a sale");
        return b.CashAccountId;
    }

    internal static async Task RequireMoneyAccountAsync(PosDbContext db, Guid actor, Guid accountId,
        CancellationToken ct)
    {
        if (!await EnabledAsync(db, ct)) return;
        // A null source counts as local, so a holder of accounts.manage skips the binding checks
        // unless the operation is remote.
        if (db.OperationSource?.Remote != true &&
            await PermissionQueries.HasPermissionAsync(db, actor, "accounts.manage", ct)) return;
        var b = await ForActorAsync(db, actor, ct);
        if (b is null || accountId != b.CashAccountId && accountId != b.CardAccountId &&
            accountId != b.BankAccountId)
            throw new UnauthorizedAccessException(
                "استخدم حساب القبض أو الدفع المخصص للمستخدم / Use the user's assigned collection or payment account");
        // Even for bank or card payments, RequireShift demands an open shift by this actor on the
        // assigned cash account.
        if (b.RequireShift && !await db.CashShifts.AnyAsync(
                s => s.UserId == actor && s.AccountId == b.CashAccountId &&
                     s.Status == ShiftStatus.Open, ct))
            throw new InvalidOperationException(
                "افتح مناوبة على الصندوق المخصص قبل القبض أو الدفع / Open the assigned drawer shift before receiving or paying");
    }
}
