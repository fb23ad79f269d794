/*
 * Holds the account fields, role ids and optional warehouse and discount cap used to save a staff
 * user.
 */
namespace SELVOBEX.POS.Application.Identity;

public sealed record UserInput(
    Guid? Id,
    string UserName,
    string DisplayName,
    string? NewPassword,
    bool IsActive,
    IReadOnlyList<Guid> RoleIds)
{
    public Guid? WarehouseId { get; init; }
    public decimal? MaxDiscountPercent { get; init; }
}
