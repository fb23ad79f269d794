/*
 * Manages users and roles: reading and saving a role's permission codes, listing users and roles,
 * listing the warehouses an actor may assign, and saving a user. The two permission methods take
 * no cancellation token, unlike the rest.
 */
namespace SELVOBEX.POS.Application.Identity;

public interface IUserAdminService
{
    Task<IReadOnlyList<string>> GetRolePermissionsAsync(Guid roleId);
    Task SaveRolePermissionsAsync(Guid roleId, IReadOnlyList<string> codes, Guid actorId);
    Task<IReadOnlyList<UserListItem>> GetUsersAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RoleListItem>> GetRolesAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UserWarehouseOption>> GetAssignableWarehousesAsync(
        Guid actor, CancellationToken cancellationToken = default);
    Task<Guid> SaveUserAsync(UserInput input, Guid actingUserId,
        CancellationToken cancellationToken = default);
}
