/*
 * Answers whether the signed-in user may manage cashier connections, which requires both the
 * connection permission and the settings permission.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>يثبت مشرف ربط نقاط الدفع قبل العملية ويحظر تجاوزه. / Verifies cashier-connection managers before use and forbids bypassing.</summary>
public sealed class CashierConnectionAccess(PosDbContext db, ICurrentUser current) : ICashierConnectionAccess
{
    public async Task<bool> CanManageAsync(Guid actor, CancellationToken ct = default)
    {
        // Asking about any other user throws instead of returning false.
        if (current.UserId != actor)
            throw new UnauthorizedAccessException("Connection access is for the signed-in user only");
        return await PermissionQueries.HasPermissionAsync(db, actor, "cashiers.connection.manage", ct)
            && await PermissionQueries.HasPermissionAsync(db, actor, "settings.manage", ct);
    }
}
