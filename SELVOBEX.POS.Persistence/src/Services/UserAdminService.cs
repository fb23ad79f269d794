/*
 * Reads and saves staff accounts, roles and role permissions through the EF Core context. The read
 * methods use no-tracking queries and project users, roles and warehouses into list items. The two
 * save methods share one pattern: check the caller's permission, open a transaction, compare the
 * stored state with the request, record the difference with EmployeeActivity.Add, apply the
 * change, then save and commit. Because the activity entry is added to the same context, it is
 * saved by the same SaveChangesAsync call and in the same transaction as the change it describes.
 */
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Abstractions;
namespace SELVOBEX.POS.Persistence.Services;

/// <summary>إدارة الموظفين وأدوارهم وصلاحيات الأدوار.</summary>
public sealed class UserAdminService(PosDbContext db, IPasswordHasher passwordHasher) : IUserAdminService
{
    /// <summary>يرجع رموز الصلاحيات الممنوحة للدور.</summary>
    public async Task<IReadOnlyList<string>> GetRolePermissionsAsync(Guid roleId)
    {
        // An unknown role id returns an empty list and does not throw.
        return await db.RolePermissions.Where(x => x.RoleId == roleId).Select(x => x.Permission.Code).ToListAsync();
    }

    /// <summary>يحدث صلاحيات الدور ويسجل المضافة والمحذوفة في نشاط الموظف.</summary>
    public async Task SaveRolePermissionsAsync(Guid roleId, IReadOnlyList<string> codes, Guid actorId)
    {
        // The permission check runs before any read or transaction, so a refused caller leaves
        // nothing behind.
        if (!await PermissionQueries.HasPermissionAsync(db, actorId, "roles.manage"))
            throw new UnauthorizedAccessException("ليست لديك صلاحية إدارة الأدوار.");
        // SingleAsync throws when no role has this id, so a missing role fails before the
        // transaction begins.
        var role = await db.Roles.SingleAsync(x => x.Id == roleId);
        await using var tx = await AtomicWrite.BeginAtomicAsync(db);
        // The current codes are read inside the transaction, so the difference is taken against
        // the state that is about to be replaced.
        var before = await db.RolePermissions.Where(x => x.RoleId == roleId).Select(x => x.Permission.Code).ToListAsync();
        // Example: stored {a, b} and requested {b, c, c} give added {c} and removed {a}, and b is
        // left alone.
        var added = codes.Except(before).Distinct().ToList();
        var removed = before.Except(codes).ToList();
        // Two guards cover the Administrator role. The call is refused when the operation source
        // is marked remote or when the actor does not hold this role. Otherwise, every added or
        // removed code must be in PermissionCodes.ExplicitOptIns. Both guards run before anything
        // is written.
        if (role.Name == "Administrator")
        {
            var remote = db.OperationSource is { Remote: true };
            if (remote || !await db.UserRoles.AnyAsync(x => x.UserId == actorId && x.RoleId == roleId))
                throw new UnauthorizedAccessException("تعديل الصلاحيات الاختيارية لدور مدير النظام من حساب مدير النظام على الرئيسي");
            if ((added.Concat(removed)).Any(code => !PermissionCodes.ExplicitOptIns.Contains(code)))
                throw new InvalidOperationException("يمكن تغيير الصلاحيات الاختيارية لدور مدير النظام فقط");
        }
        // An activity entry is written only when something actually changes.
        if (added.Count > 0 || removed.Count > 0)
        {
            // Each code maps to its Arabic display name, or to the code itself when that name is
            // blank. Name also falls back to the code when the code is not in the table. A logged
            // line looks like "+ X، Y | − Z".
            var titles = await db.Permissions.AsNoTracking()
                .ToDictionaryAsync(x => x.Code, x => string.IsNullOrWhiteSpace(x.DisplayNameAr) ? x.Code : x.DisplayNameAr);
            string Name(string code) => titles.GetValueOrDefault(code, code);
            EmployeeActivity.Add(db, actorId, "RolePermissions", role.Name,
                string.Join(" | ", new[] { added.Count > 0 ? "+ " + string.Join("، ", added.Select(Name)) : null,
                    removed.Count > 0 ? "− " + string.Join("، ", removed.Select(Name)) : null }.Where(x => x != null)));
        }
        // Only rows whose permission code is in the removed set are deleted.
        db.RolePermissions.RemoveRange(await db.RolePermissions.Where(x => x.RoleId == roleId && removed.Contains(x.Permission.Code)).ToListAsync());
        // An added code with no matching Permission row produces no RolePermission.
        foreach (var permissionId in await db.Permissions.Where(x => added.Contains(x.Code)).Select(x => x.Id).ToListAsync())
            db.RolePermissions.Add(new RolePermission { RoleId = roleId, PermissionId = permissionId });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
    /// <summary>يرجع قائمة المستخدمين للعرض والاختيار من الواجهة / Reads list</summary>
    public async Task<IReadOnlyList<UserListItem>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        // Role entities are loaded so each user's Arabic role names can be joined with an Arabic
        // comma. The sort by UserName runs in the database.
        var users = await db.Users.AsNoTracking().Include(x => x.UserRoles).ThenInclude(x => x.Role).OrderBy(x => x.UserName).ToListAsync(cancellationToken);
        return users.Select(x => new UserListItem(x.Id, x.UserName, x.DisplayName, x.IsActive, string.Join("، ", x.UserRoles.Select(r => r.Role.DisplayNameAr)))
            { WarehouseId = x.WarehouseId, MaxDiscountPercent = x.MaxDiscountPercent }).ToList();
    }
    public async Task<IReadOnlyList<RoleListItem>> GetRolesAsync(CancellationToken cancellationToken = default)
    {
        return await db.Roles.AsNoTracking().OrderBy(x => x.DisplayNameAr).Select(x => new RoleListItem(x.Id, x.Name, x.DisplayNameAr)).ToListAsync(cancellationToken);
    }
    public async Task<IReadOnlyList<UserWarehouseOption>> GetAssignableWarehousesAsync(Guid actor, CancellationToken cancellationToken = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "users.manage", cancellationToken);
        // Inactive warehouses are returned too, with their IsActive flag, and are ordered by Code.
        return await db.Warehouses.AsNoTracking().OrderBy(x => x.Code).Select(x => new UserWarehouseOption(x.Id, x.NameAr, x.NameEn, x.IsActive)).ToListAsync(cancellationToken);
    }
    /// <summary>ينشئ مستخدمًا جديدًا أو يحدث بياناته وأدواره بخطوة معتمدة / Save user</summary>
    public async Task<Guid> SaveUserAsync(UserInput input, Guid actingUserId, CancellationToken cancellationToken = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actingUserId, "users.manage", cancellationToken);
        // All input checks run before the transaction opens.
        if (string.IsNullOrWhiteSpace(input.UserName) || string.IsNullOrWhiteSpace(input.DisplayName)) throw new ArgumentException("اسم المستخدم والاسم المعروض مطلوبان.");
        if (input.RoleIds.Count == 0) throw new ArgumentException("اختر دورًا واحدًا على الأقل.");
        // The check rejects anything that changes when rounded to two places. For example, 12.5
        // passes, while 12.345 fails because rounding gives a different value. A null discount
        // skips the check.
        if (input.MaxDiscountPercent is { } disc && (disc < 0 || disc > 100 || decimal.Round(disc, 2) != disc))
            throw new ArgumentException("حد الخصم نسبة من صفر إلى100 وبمنزلتين كحد أقصى / Maximum discount must be between 0 and 100 percent with at most two decimal places");
        // A null warehouse is allowed. A given warehouse must exist and be active.
        if (input.WarehouseId is { } warehouse && !await db.Warehouses.AnyAsync(x => x.Id == warehouse && x.IsActive, cancellationToken))
            throw new ArgumentException("المستودع المسند للموظف غير فعال / Assigned warehouse is inactive");
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        User user;
        if (input.Id is { } id)
        {
            user = await db.Users.Include(x => x.UserRoles).ThenInclude(x => x.Role).SingleAsync(x => x.Id == id, cancellationToken);
            // SingleAsync throws unless exactly one role is named Administrator.
            var administratorRole = await db.Roles.Where(x => x.Name == "Administrator").Select(x => x.Id).SingleAsync(cancellationToken);
            // This guard applies only when the edited user holds Administrator now and is being
            // deactivated or losing that role. With two active administrators the count is 2 and
            // the change proceeds; with one it is refused.
            if ((!input.IsActive || !input.RoleIds.Contains(administratorRole))
                && user.UserRoles.Any(x => x.Role.Name == "Administrator")
                && await db.Users.CountAsync(x => x.IsActive && x.UserRoles.Any(r => r.Role.Name == "Administrator"), cancellationToken) <= 1)
            {
                throw new InvalidOperationException("لا يمكن تعطيل آخر مدير فعال.");
            }
            user.UpdatedById = actingUserId;
            // The existing role rows are replaced; the new ones are added further down from
            // input.RoleIds.
            db.UserRoles.RemoveRange(user.UserRoles);
        }
        else
        {
            // A password is required only when creating a user.
            if (string.IsNullOrWhiteSpace(input.NewPassword)) throw new ArgumentException("أدخل كلمة مرور غير فارغة.");
            user = new User { CreatedById = actingUserId, MustChangePassword = true }; db.Users.Add(user);
        }
        // فروق ملف الموظف قبل الاستبدال لتسجيل ما كان وما صار أثر تدقيق
        var oldRoles = user.UserRoles.Select(x => x.RoleId).OrderBy(x => x).ToList();
        // Both lists are sorted, and the new one is de-duplicated, so SequenceEqual compares
        // membership rather than input order.
        var newRoles = input.RoleIds.Distinct().OrderBy(x => x).ToList();
        var roleNames = await db.Roles.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        var changes = new List<string>();
        if (input.Id is null) changes.Add("موظف جديد / New employee");
        else
        {
            // A role id with no matching role is shown as an empty name.
            if (!oldRoles.SequenceEqual(newRoles)) changes.Add("الدور / Role: " + string.Join("، ", oldRoles.Select(x => roleNames.GetValueOrDefault(x, ""))) + " → " + string.Join("، ", newRoles.Select(x => roleNames.GetValueOrDefault(x, ""))));
            if (user.IsActive != input.IsActive) changes.Add(input.IsActive ? "تفعيل / Activated" : "إيقاف / Deactivated");
            // The "0.##" format turns 12.50 into "12.5", and a null value is shown as "—".
            if (user.MaxDiscountPercent != input.MaxDiscountPercent) changes.Add("حد الخصم / Discount ceiling: " + (user.MaxDiscountPercent?.ToString("0.##") ?? "—") + " → " + (input.MaxDiscountPercent?.ToString("0.##") ?? "—"));
            if (user.WarehouseId != input.WarehouseId) changes.Add("المستودع / Warehouse");
            if (!string.IsNullOrWhiteSpace(input.NewPassword)) changes.Add("كلمة مرور جديدة / Password reset");
        }
        if (changes.Count > 0) EmployeeActivity.Add(db, actingUserId, "EmployeeChanged", input.DisplayName.Trim(), string.Join(" | ", changes));
        // These assignments must come after the change list, because the comparisons above read
        // the stored values.
        user.UserName = input.UserName.Trim();
        user.DisplayName = input.DisplayName.Trim();
        user.IsActive = input.IsActive;
        user.WarehouseId = input.WarehouseId;
        user.MaxDiscountPercent = input.MaxDiscountPercent;
        if (!string.IsNullOrWhiteSpace(input.NewPassword))
        {
            if (string.IsNullOrWhiteSpace(input.NewPassword)) throw new ArgumentException("أدخل كلمة مرور غير فارغة.");
            // Any new password, for a new user or a reset, stores a fresh hash and salt and forces
            // a password change.
            var (h, s) = passwordHasher.Hash(input.NewPassword);
            user.PasswordHash = h; user.PasswordSalt = s; user.MustChangePassword = true;
        }
        // Distinct ensures a repeated role id adds only one UserRole row.
        foreach (var roleId in input.RoleIds.Distinct()) user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = roleId });
        await db.SaveChangesAsync(cancellationToken);
        // The transaction is committed only after SaveChangesAsync succeeds.
        await transaction.CommitAsync(cancellationToken);
        return user.Id;
    }
}
