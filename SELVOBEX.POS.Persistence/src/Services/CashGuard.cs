/*
 * Blocks a positive payout from a cash account when the payout exceeds what the box holds, unless
 * the prevent setting is stored as false.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>يمنع خروج النقد أكثر من رصيد صندوق قابل للتشغيل. / Prevents cash-side payout above an operational cash box balance.</summary>
internal static class CashGuard
{
    internal const string SettingKey = "Finance.PreventNegativeCash";

    internal static async Task RequireAvailableAsync(PosDbContext db, FinancialAccount account,
        decimal amount, CancellationToken ct)
    {
        if (account.Type != AccountType.Cash || amount <= 0) return;
        var enabled = await db.AppSettings.AsNoTracking().Where(x => x.Key == SettingKey)
            .Select(x => x.Value).SingleOrDefaultAsync(ct);
        // A missing or unparsable setting keeps the check on; only a value that parses as false
        // turns it off.
        if (bool.TryParse(enabled, out var on) && !on) return;

        decimal pendingOpening = 0;
        // When that access is disabled, the opening cash of this account's open shifts that have
        // no opening count yet is added to the balance.
        if (!await EmployeeAccountAccess.EnabledAsync(db, ct))
        {
            var openingTotal = await db.CashShifts.AsNoTracking()
                .Where(x => x.AccountId == account.Id && x.Status == CashShiftStatus.Open
                    && !db.ShiftOpeningCounts.Any(c => c.ShiftId == x.Id))
                .Select(x => x.OpeningCash).ToListAsync(ct);
            pendingOpening = openingTotal.Sum();
        }
        var available = account.Balance + pendingOpening;
        // For example, a balance of 100 plus one uncounted opening of 50 gives 150, so a payout of
        // 160 throws. The message never shows a figure below zero.
        if (amount > available)
            throw new InvalidOperationException(
                $"رصيد الصندوق «{account.Name}» لا يكفي؛ المتاح {Math.Max(0, available):N2} ر.س. ادفع من حساب آخر أو أودع في الصندوق أولًا. / Cash box \"{account.Name}\" holds only {Math.Max(0, available):N2} SAR; pay from another account."
                );
    }
}
