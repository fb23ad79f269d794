/*
 * Builds employee pick lists for sales, sorted by display name: for new sales, active users whose
 * roles grant sales.create; for the history view, every user.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Identity;
namespace SELVOBEX.POS.Persistence.Services;
public sealed partial class SalesService : ISalesService, IEarlierSaleService, IInstallmentSales
{
    public async Task<IReadOnlyList<SalesEmployeeOption>> GetEmployeeOptionsAsync(
        Guid actorId,
        CancellationToken cancellationToken = default)
    {
        // Fails unless the actor may create sales; the assign permission only decides how wide the
        // list is.
        await PermissionQueries.RequirePermissionAsync(db, actorId, "sales.create", cancellationToken);
        var assign = await PermissionQueries.HasPermissionAsync(
            db, actorId, "sales.assignEmployee", cancellationToken);
        // Without sales.assignEmployee the result holds only the actor, and only if the actor is
        // active and one of their roles grants sales.create.
        return await db.Users
            .AsNoTracking()
            .Where(x => x.IsActive && (assign || x.Id == actorId) && x.UserRoles.Any(r =>
                r.Role.RolePermissions.Any(p =>
                    p.Permission.Code == "sales.create")))
            .OrderBy(x => x.DisplayName)
            .Select(x => new SalesEmployeeOption(x.Id, x.DisplayName))
            .ToListAsync(cancellationToken);
    }
    public async Task<IReadOnlyList<SalesEmployeeOption>> GetHistoryEmployeeOptionsAsync(
        CancellationToken cancellationToken = default)
    {
        if (currentUser is not null)
            await PermissionQueries.RequirePermissionAsync(
                db, currentUser.UserId ?? Guid.Empty, "sales.history.view", cancellationToken);

        // Global query filters are bypassed, and unlike the new-sale list there is no active or
        // permission condition.
        return await db.Users
            .IgnoreQueryFilters()
            .OrderBy(x => x.DisplayName)
            .Select(x => new SalesEmployeeOption(x.Id, x.DisplayName))
            .ToListAsync(cancellationToken);
    }
}
