/*
 * Checks, before a terminal posts sales or cash, that the session user is the actor, and that the
 * terminal and its branch are active and still bound to the recorded branch and cash account. It
 * also checks that the shift belongs to the actor on the right drawer. Writes with no operation
 * source and no employee drawer binding pass unchecked.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Guard for terminal-originated financial/sales writes.</summary>
internal static class CentralPostingGuard
{
    /// <summary>Ensures the session user matches the actor and the terminal is still active with the same branch and cash account.</summary>
    internal static async Task RequireTerminalAsync(PosDbContext db, Guid actor, CancellationToken ct)
    {
        var scoped = db.OperationSource;
        if (scoped is null) return;
        // The actor is compared only when the session carries a user id.
        if (scoped.UserId is { } principal && principal != actor)
        {
            throw new UnauthorizedAccessException("المستخدم لا يطابق جلسة الكاشير / Cashier session actor mismatch");
        }
        var current = await db.CashierTerminals.AsNoTracking().AnyAsync(x =>
            x.Id == scoped.TerminalId && x.IsActive && x.Branch.IsActive && x.BranchId == scoped.BranchId &&
            x.CashAccountId == scoped.CashAccountId, ct);
        if (!current) throw new UnauthorizedAccessException("الكاشير غير فعال أو تغير ربطه / Terminal is inactive or its assignment changed");
    }

    /// <summary>Requires a shift owned by the actor on the employee's assigned drawer, or on this terminal's drawer.</summary>
    internal static async Task RequireShiftAsync(PosDbContext db, Guid actor, CashShift? shift, CancellationToken ct)
    {
        // An employee drawer binding takes precedence over the terminal's own cash account.
        if (await EmployeeAccountAccess.ForActorAsync(db, actor, ct) is { } binding)
        {
            await RequireTerminalAsync(db, actor, ct);
            // Without a shift, an employee binding fails only when it requires one.
            if (shift is null) { if (binding.RequireShift) throw new InvalidOperationException("افتح مناوبة على الصندوق المخصص / Open a shift on the assigned drawer"); return; }
            if (shift.AccountId != binding.CashAccountId || shift.UserId != actor) throw new InvalidOperationException("المناوبة لا تخص الحساب المخصص لهذا المستخدم / Shift does not match the user's assigned drawer");
            return;
        }
        // With no employee binding, the shift must be the actor's own on this terminal's cash
        // account, so a shift open on another terminal's drawer fails.
        var scoped = db.OperationSource;
        if (scoped is null) return;
        await RequireTerminalAsync(db, actor, ct);
        if (shift is null || shift.AccountId != scoped.CashAccountId || shift.UserId != actor)
        {
            throw new InvalidOperationException("افتح مناوبة لهذا المستخدم على صندوق هذا الكاشير؛ لا تستخدم مناوبته المفتوحة على جهاز آخر / Open a shift on this terminal's drawer; another terminal's shift cannot be reused");
        }
    }
}
