/*
 * Holds one signed-in till session as an immutable record compared by value.
 */
namespace SELVOBEX.POS.Application.Identity;

/// <summary>
/// WarehouseId is nullable, so a session may carry no warehouse.
/// </summary>
public sealed record CentralSession(
    string Token, Guid UserId, string UserName,
    string TerminalName, string BranchName,
    IReadOnlyList<string> Permissions, Guid? WarehouseId,
    string CompanyName, Guid CompanyId);
