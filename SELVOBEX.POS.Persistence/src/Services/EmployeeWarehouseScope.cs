/*
 * Chooses the warehouse an employee works from: an assigned warehouse wins and rejects any
 * different request, otherwise the request or the main warehouse is used, and the result must be
 * active.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence.Services;

public static class EmployeeWarehouseScope
{
    public static async Task<Guid> ResolveAsync(this PosDbContext db, Guid actor, Guid? requested, CancellationToken ct = default)
    {
        // An inactive or unknown user yields null and is treated as unassigned.
        var assigned = await db.Users.AsNoTracking().Where(x => x.Id == actor && x.IsActive).Select(x => x.WarehouseId).SingleOrDefaultAsync(ct);
        if (assigned.HasValue && requested.HasValue && requested.Value != assigned.Value)
            throw new UnauthorizedAccessException("المستودع لا يطابق المستودع المسند للموظف / Warehouse is outside the employee assignment");
        var id = assigned ?? requested ?? Warehouse.MainId;
        if (!await db.Warehouses.AnyAsync(x => x.Id == id && x.IsActive, ct)) throw new InvalidOperationException("المستودع غير فعال / Warehouse is inactive");
        return id;
    }
}
