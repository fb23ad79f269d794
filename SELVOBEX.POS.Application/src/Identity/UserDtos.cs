/*
 * Read-only summaries of users, roles and warehouses for the administration screens. A user's
 * Roles is a single string, and WarehouseId and MaxDiscountPercent are optional init values.
 */
namespace SELVOBEX.POS.Application.Identity;

/// <summary>ملخص مستخدم لشاشة الإدارة.</summary>
public sealed record UserListItem(
    Guid Id,
    string UserName,
    string DisplayName,
    bool IsActive,
    string Roles)
{
    public Guid? WarehouseId { get; init; }

    /// <summary>الحد الأقصى لنسبة الخصم المباشر للمستخدم.</summary>
    public decimal? MaxDiscountPercent { get; init; }
}

/// <summary>ملخص دور لشاشة الإدارة.</summary>
public sealed record RoleListItem(Guid Id, string Name, string DisplayNameAr);

/// <summary>مستودع متاح لتعيينه للمستخدم.</summary>
public sealed record UserWarehouseOption(Guid Id, string Name, string NameEn, bool IsActive);
