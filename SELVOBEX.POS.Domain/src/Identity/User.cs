/*
 * Users, roles and permissions. A user signs in with UserName and a salted password hash, holds
 * roles through UserRole rows, and each role grants permission codes through RolePermission rows.
 * MaxDiscountPercent caps the discount a user may give; WarehouseId is the store they sell from.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Identity;

public sealed class User : SoftDeletableEntity
{
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool MustChangePassword { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
    /// Highest discount, as a percent of the invoice, this user may grant alone; null = no ceiling.
    public decimal? MaxDiscountPercent { get; set; }
    public Guid? WarehouseId { get; set; }
    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
}

public sealed class Role : SoftDeletableEntity
{
    public string Name { get; set; } = string.Empty;
    public string DisplayNameAr { get; set; } = string.Empty;
    public bool IsSystem { get; set; }
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
}

public sealed class Permission : AuditableEntity
{
    public string Code { get; set; } = string.Empty;
    public string DisplayNameAr { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}

/// Keyed by (RoleId, PermissionId).
public sealed class RolePermission
{
    public Guid RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public Guid PermissionId { get; set; }
    public Permission Permission { get; set; } = null!;
}

/// Keyed by (UserId, RoleId).
public sealed class UserRole
{
    public Guid UserId { get; set; }
    public User User { get; set; } = null!;
    public Guid RoleId { get; set; }
    public Role Role { get; set; } = null!;
}
