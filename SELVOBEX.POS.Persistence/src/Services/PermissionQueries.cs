/*
 * Decides whether a user holds a permission code, granted through the user's roles or, for
 * "repairs.work" only, through an active technician record. RequirePermissionAsync turns a false
 * answer into an UnauthorizedAccessException for callers such as the inventory switch.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Service;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Permission check against the calling user's roles.
/// Raises <see cref="UnauthorizedAccessException"/> when the permission is missing.
/// </summary>
internal static class PermissionQueries
{
    internal static async Task RequirePermissionAsync(this PosDbContext db, Guid userId, string code,
        CancellationToken ct = default)
    {
        if (!await db.HasPermissionAsync(userId, code, ct))
            throw new UnauthorizedAccessException("ليست لديك صلاحية تنفيذ هذه العملية. / You do not have permission for this operation.");
    }

    internal static async Task<bool> HasPermissionAsync(this PosDbContext db, Guid userId, string code,
        CancellationToken ct = default)
    {
        // Walks the user's role links to each role's permissions; a deactivated or deleted user
        // gets false even while still holding the role.
        var viaRole = await db.UserRoles
            .Where(x => x.UserId == userId && x.User.IsActive && !x.User.IsDeleted)
            .SelectMany(x => x.Role.RolePermissions)
            .AnyAsync(x => x.Permission.Code == code, ct);
        // An active technician record also grants repair work.
        return viaRole || (code == "repairs.work" && await IsTechnicianAsync(db, userId, ct));
    }

    /// <summary>
    /// One query requires both an active technician row and an active, non-deleted user with the
    /// same id.
    /// </summary>
    internal static Task<bool> IsTechnicianAsync(PosDbContext db, Guid userId, CancellationToken ct) =>
        db.RepairTechnicians.AnyAsync(t => t.UserId == userId && t.IsActive
            && db.Users.Any(u => u.Id == userId && u.IsActive && !u.IsDeleted), ct);

    /// <summary>The permission that reveals item costs (purchase prices) on documents.</summary>
    internal const string ProductsCost = "products.purchasePrice.view";

    /// <summary>
    /// Whether the signed-in session is an administrator's: only the Administrator role holds both
    /// the user and the role management rights by default.
    /// </summary>
    internal static bool IsAdministrator(Application.Abstractions.ICurrentUser user) =>
        user.UserId is not null && user.HasPermission("users.manage") && user.HasPermission("roles.manage");
}
