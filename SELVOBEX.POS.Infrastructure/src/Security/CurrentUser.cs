/*
 * Holds who is signed in on this device or, on a host, in this request scope: the user id,
 * display name and permission codes given at sign-in. An optional permission filter narrows what
 * the licence allows (trial, read-only or settlement), so a code passes only when the user holds
 * it and the filter accepts it; Permissions is filtered the same way.
 */
using SELVOBEX.POS.Application.Abstractions;

namespace SELVOBEX.POS.Infrastructure.Security;

public sealed class CurrentUser : ICurrentUser
{
    private readonly object sync = new();
    private Guid? userId;
    private string displayName = "";
    private HashSet<string> granted = new(StringComparer.Ordinal);

    /// <summary>Licence restriction applied on top of the user's own permissions; null allows all.</summary>
    public Func<string, bool>? PermissionFilter { get; set; }

    public Guid? UserId { get { lock (sync) return userId; } }

    public string DisplayName { get { lock (sync) return displayName; } }

    public IReadOnlySet<string> Permissions
    {
        get
        {
            HashSet<string> codes;
            lock (sync) codes = granted;
            var filter = PermissionFilter;
            return filter is null ? codes : codes.Where(filter).ToHashSet(StringComparer.Ordinal);
        }
    }

    public bool HasPermission(string permission)
    {
        bool held;
        lock (sync) held = granted.Contains(permission);
        return held && (PermissionFilter?.Invoke(permission) ?? true);
    }

    /// <summary>The permission set is copied, so later changes to the caller's collection do not leak in.</summary>
    public void SignIn(Guid userId, string displayName, IEnumerable<string> permissions)
    {
        var codes = new HashSet<string>(permissions, StringComparer.Ordinal);
        lock (sync) { this.userId = userId; this.displayName = displayName ?? ""; granted = codes; }
    }

    public void SignOut()
    {
        lock (sync) { userId = null; displayName = ""; granted = new(StringComparer.Ordinal); }
    }
}
