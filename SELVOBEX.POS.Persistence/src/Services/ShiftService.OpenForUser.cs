/*
 * Finds the user's open cash shift, limited to one drawer when a drawer is known, and returns its
 * calculated summary.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    public async Task<ShiftSummary?> GetOpenForUserAsync(Guid userId, CancellationToken ct)
    {
        // The actor's own cash account wins over the terminal's; when neither has one, drawer
        // stays null and any drawer matches.
        var drawer = (await EmployeeAccountAccess.ForActorAsync(db, userId, ct))?.CashAccountId ?? db.OperationSource?.CashAccountId;
        // SingleOrDefaultAsync throws if more than one open shift matches.
        var shift = await db.CashShifts.AsNoTracking().SingleOrDefaultAsync(s => s.UserId == userId && s.Status == ShiftStatus.Open && (!drawer.HasValue || s.AccountId == drawer), ct);
        return shift is null ? null : await CalculateAsync(shift, ct);
    }
}
