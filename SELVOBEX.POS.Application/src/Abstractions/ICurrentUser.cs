/*
 * Holds who is signed in: SignIn stores the id, display name and permissions, and UserId is
 * nullable.
 */
namespace SELVOBEX.POS.Application.Abstractions;

public interface ICurrentUser
{
    Guid? UserId { get; }
    string DisplayName { get; }
    IReadOnlySet<string> Permissions { get; }
    bool HasPermission(string permission);
    void SignIn(Guid userId, string displayName, IEnumerable<string> permissions);
    void SignOut();
}
