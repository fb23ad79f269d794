/*
 * Gate for removing saved documents. A deletion needs a signed-in user who holds the permission
 * both in the session and in the database, and a subscription that is still usable; an ended
 * subscription can read its data but not delete it.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

internal static class CleanupPolicy
{
    internal static async Task Require(PosDbContext db, ILicenseService? licenses, ICurrentUser user, string permission,
        CancellationToken ct = default)
    {
        var userId = user.UserId ?? throw new UnauthorizedAccessException("سجل الدخول أولًا / Sign in first");
        if (!user.HasPermission(permission))
            throw new UnauthorizedAccessException("ليست لديك الصلاحية المطلوبة. / You do not have the required permission.");
        await PermissionQueries.RequirePermissionAsync(db, userId, permission, ct);
        LicenseAccess.Require(licenses);
    }
}
