/*
 * Supports staff sign-in with EF Core queries over users, roles and permissions. Lookups read
 * without tracking, and permission codes merge role grants with a per-technician grant. Password
 * changes and sign-in outcomes are written back and logged as employee activity. PolicyStamp
 * hashes credentials, warehouse and effective permissions, so a change to any of them gives a
 * different stamp.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Stores;

public sealed class UserStore : IUserStore
{
    private readonly PosDbContext _db;

    public UserStore(PosDbContext db)
    {
        _db = db;
    }

    /// <summary>بصمة تغيّر اعتماد المستخدم أو صلاحياته الفعلية / Credential+permission stamp.</summary>
    public static string PolicyStamp(User user, IEnumerable<string> permissions)
    {
        // Permissions are sorted ordinally, so the same set in any order gives one stamp:
        // ["b","a"] and ["a","b"] both end the text with "|a|b".
        var raw = user.PasswordHash + "|" + user.PasswordSalt + "|" + user.WarehouseId
                  + "|" + string.Join("|", permissions.Order(StringComparer.Ordinal));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    public async Task<IReadOnlyList<string>> GetLoginNamesAsync(CancellationToken cancellationToken = default)
        => await _db.Users.AsNoTracking()
            .Where(x => x.IsActive && !x.IsDeleted)
            .OrderBy(x => x.UserName)
            .Select(x => x.UserName)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// There is no IsActive or IsDeleted filter, so callers also get disabled users; two users with
    /// this name make SingleOrDefaultAsync throw.
    /// </summary>
    public Task<User?> FindForAuthenticationAsync(string userName, CancellationToken cancellationToken = default)
        => _db.Users.AsNoTracking().SingleOrDefaultAsync(x => x.UserName == userName, cancellationToken);

    public async Task<IReadOnlySet<string>> GetPermissionCodesAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var codes = await _db.UserRoles.Where(x => x.UserId == userId)
            .SelectMany(x => x.Role.RolePermissions)
            .Select(x => x.Permission.Code)
            .Distinct()
            .ToListAsync(cancellationToken);

        // صلاحيات الفنيين تُمنح ديناميكيًا لكل فني / Technician grants are dynamic.
        var result = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
        if (await Services.PermissionQueries.IsTechnicianAsync(_db, userId, cancellationToken))
        {
            result.Add("repairs.work");
        }
        return result;
    }

    public async Task SetPasswordAsync(Guid userId, string hash, string salt, CancellationToken cancellationToken = default)
    {
        // SingleAsync throws when no active user has this id, so an inactive user's password is
        // never changed; the user is recorded as their own updater.
        var user = await _db.Users.SingleAsync(x => x.Id == userId && x.IsActive, cancellationToken);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        user.MustChangePassword = false;
        user.UpdatedById = userId;
        user.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveAuthenticatedPasswordAsync(userId, cancellationToken);
    }

    public async Task RecordSuccessfulLoginAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // ExecuteUpdateAsync writes to the database without loading the user; an unknown id
        // updates no rows and raises no error.
        await _db.Users.Where(x => x.Id == userId)
            .ExecuteUpdateAsync(x => x.SetProperty(u => u.LastLoginAtUtc, DateTime.UtcNow), cancellationToken);
        // تسجيل نشاط الدخول / Sign-in is logged as employee activity.
        await Services.EmployeeActivity.RecordAsync(_db, userId, "SignIn", string.Empty, null, cancellationToken);
    }

    /// <summary>
    /// userId is null when the name matches no user; a name over 60 characters is cut, so a
    /// 75-character name is logged as its first 60.
    /// </summary>
    public Task RecordFailedLoginAsync(string userName, Guid? userId, CancellationToken cancellationToken = default)
        => Services.EmployeeActivity.RecordAsync(_db, userId, "SignInFailed",
            userName.Length > 60 ? userName[..60] : userName, null, cancellationToken);
}
