/*
 * Builds the query of vouchers a cash shift owns, from the shift's open time through a
 * caller-given cut-off. It first reads the shift's operation-origin and policy rows and the ids of
 * variance-settlement vouchers. It then folds them into one untracked query that is not yet run,
 * which callers can filter or aggregate further.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// The ONE definition of "the vouchers that belong to a cash shift" — printed
/// on its Z report and settled by its close, so the two always agree.
///
/// On the cash drawer a shift owns the cashier's own vouchers, or every
/// voucher on the drawer when the shift is drawer-wide. Off the drawer it
/// owns its section's card account when that account settles elsewhere, plus
/// the cashier's own vouchers on the section's card or bank account (any
/// account when the shift has no section policy).
/// </summary>
internal static class ShiftVoucherScope
{
    /// <summary>
    /// The through bound is inclusive. The returned query runs only when enumerated, but the
    /// drawer-wide flag, the policy and the settlement ids are fixed when this method runs.
    /// </summary>
    internal static async Task<IQueryable<Voucher>> QueryAsync(
        PosDbContext db, CashShift shift, DateTime through,
        CancellationToken ct)
    {
        // Drawer-wide when an operation origin is recorded for the shift, or
        // when the shift has a section policy row.
        var drawerWide = await db.OperationOrigins.AsNoTracking()
            .AnyAsync(o => o.EntityType == "CashShift" && o.EntityId == shift.Id, ct);
        if (!drawerWide)
        {
            drawerWide = await db.ShiftAccountPolicies
                .AnyAsync(p => p.ShiftId == shift.Id, ct);
        }

        // The section policy answers ONE question: which account does this
        // shift OWN? The card account is owned outright only when the section
        // settles it through a different account; a self-settled card account
        // is reached only through the cashier's own postings.
        var policy = await db.ShiftAccountPolicies.AsNoTracking()
            .SingleOrDefaultAsync(p => p.ShiftId == shift.Id, ct);
        // For example, a card account A settled through account B gives ownedCard = A, so every
        // voucher on A counts, whoever created it. If A settles through A, ownedCard is null.
        // SingleOrDefaultAsync throws if a shift has more than one policy row.
        Guid? ownedCard = policy != null
            && policy.CardAccountId != policy.CardSettlementAccountId
            ? policy.CardAccountId
            : null;

        // Vouchers that settle shift variances are left out.
        var settlements = await ShiftVarianceService.VoucherIdsAsync(db, ct);
        // Because && binds tighter than ||, the cashier-creator test pairs only with the policy
        // account check and never with the owned card. Cash-type vouchers must always sit on the
        // shift's own drawer account.
        return db.Vouchers.AsNoTracking().Where(v =>
            !v.IsVoided
            && !settlements.Contains(v.Id)
            && v.VoucherDateUtc >= shift.OpenedAtUtc
            && v.VoucherDateUtc <= through
            && (v.Account.Type == Domain.Finance.AccountType.Cash
                ? v.AccountId == shift.AccountId
                    && (drawerWide || v.CreatedById == shift.UserId)
                : (ownedCard != null && v.AccountId == ownedCard)
                  || v.CreatedById == shift.UserId
                    && (policy == null
                        || v.AccountId == policy.CardAccountId
                        || v.AccountId == policy.BankAccountId)));
    }
}
