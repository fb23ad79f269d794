/*
 * Computes per-account balances for a cash shift using untracked reads, so nothing is saved. A
 * closed shift's stored reconciliation comes first, then a shift-specific policy, and only then a
 * live calculation. The live path sums each account's movements up to close time or now, negates
 * the sum for credit-normal accounts, and adds an opening amount.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    public async Task<IReadOnlyList<ShiftAccountBalance>> GetAccountBalancesAsync(Guid shiftId, CancellationToken ct = default)
    {
        // SingleAsync throws when no shift has this id.
        var shift = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == shiftId, ct);
        // A closed shift with no saved JSON falls through and is recalculated live.
        if (shift.Status == CashShiftStatus.Closed && !string.IsNullOrWhiteSpace(shift.AccountReconciliationJson))
            return JsonSerializer.Deserialize<List<ShiftAccountBalance>>(shift.AccountReconciliationJson) ?? [];

        var policy = await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(p => p.ShiftId == shiftId, ct);
        if (policy is not null)
            return await PolicyBalancesAsync(shift, policy, ct);
        var to = shift.ClosedAtUtc ?? DateTime.UtcNow;
        var central = await IsCentralShiftAsync(shift.Id, ct);
        // The nullable cast makes a missing opening count yield null, so the shift's OpeningCash
        // is used instead.
        var cashOpening = await db.ShiftOpeningCounts.Where(c => c.ShiftId == shift.Id).Select(c => (Nullable<decimal>)c.BookBalance).SingleOrDefaultAsync(ct) ?? shift.OpeningCash;
        var entries = await ShiftMovement.Query(db, shift, to, central).AsNoTracking()
            .Select(x => new { x.AccountId, x.Amount }).ToListAsync(ct);
        var used = entries.Select(x => x.AccountId).Distinct().ToList();
        // The shift's own account is always included, and inactive cash or bank accounts stay in
        // only if they have movements.
        var accounts = await db.FinancialAccounts.AsNoTracking()
            .Where(x => x.Id == shift.AccountId || ((x.Type == AccountType.Cash || x.Type == AccountType.Bank) && (x.IsActive || used.Contains(x.Id))))
            .OrderBy(x => x.Type).ThenBy(x => x.Number).ToListAsync(ct);
        return accounts.Select(a =>
        {
            var entrySum = entries.Where(x => x.AccountId == a.Id).Sum(x => x.Amount);
            // Money accounts are debit-normal, so the movements add to the opening: the shift's
            // own drawer opens at its counted book balance, any other account at zero for the
            // shift. For example, opening 100 and entries summing -50 end at 50.
            return new ShiftAccountBalance(a.Id, a.Name, a.Type,
                (a.Id == shift.AccountId ? cashOpening : 0m) + entrySum);
        }).ToList();
    }
}
