/*
 * Checks a manual discount against the acting user's saved maximum percentage of the gross. It
 * returns false when no approval is needed, true when a supplied supervisor approval covers the
 * excess, and throws otherwise.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Services;

internal static class SalesDiscountLimit
{
    internal static async Task<bool> RequireAsync(
        PosDbContext db,
        Guid actor,
        decimal gross,
        decimal manualDiscount,
        CancellationToken ct = default,
        SupervisorApproval? approval = null)
    {
        if (manualDiscount <= 0m) return false;
        // SingleAsync throws when the actor is missing, inactive or deleted.
        var percent = await db.Users.AsNoTracking()
            .Where(x => x.Id == actor && x.IsActive && !x.IsDeleted)
            .Select(x => x.MaxDiscountPercent)
            .SingleAsync(ct);
        // A null percentage means no limit is set, so any discount passes without approval.
        if (percent is null) return false;
        if (percent.Value < 0m || percent.Value > 100m)
            throw new InvalidOperationException("حد الخصم المحفوظ غير صحيح؛ راجع المدير / Invalid saved discount limit; contact the administrator");
        // The limit is rounded down to whole cents: a gross of 123.45 at 10% gives Floor(1234.5) /
        // 100 = 12.34.
        var limit = Math.Floor(gross * percent.Value) / 100m;
        if (manualDiscount <= limit) return false;
        if (approval is not null && manualDiscount <= approval.Limit) return true;
        throw Application.Identity.SupervisorApprovalSignal.Mark(new InvalidOperationException(
            $"الخصم اليدوي يتجاوز حد الموظف {percent.Value:0.##}٪؛ المسموح {limit:N2}. / " +
            $"Manual discount exceeds the employee's {percent.Value:0.##}% limit; maximum {limit:N2}."), "SalesDiscount");
    }
}
