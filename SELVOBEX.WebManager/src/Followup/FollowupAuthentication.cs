/*
 * Who a follow-up request acts for. A FollowupPrincipal is a local user with the permission codes
 * they hold now and a stamp that changes whenever the password or the rights change, so a remote
 * device paired under an older stamp loses access. Json holds the serializer options every
 * follow-up file and message uses (web defaults: camelCase, case-insensitive).
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Stores;

namespace SELVOBEX.WebManager.Followup;

/// <summary>UserId is the user's id in "N" form (32 hex digits).</summary>
public sealed record FollowupPrincipal(string UserId, string Stamp, IReadOnlySet<string> Rights);

public static class FollowupAuthentication
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Null for an inactive or deleted user or one who must change the password; such a user acts
    /// for no follow-up work.
    /// </summary>
    public static async Task<FollowupPrincipal?> PrincipalAsync(PosDbContext db, SELVOBEX.POS.Domain.Identity.User user, CancellationToken ct)
    {
        if (!user.IsActive || user.IsDeleted || user.MustChangePassword) return null;
        var rights = await new UserStore(db).GetPermissionCodesAsync(user.Id, ct);
        var stamp = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            user.Id.ToString("N") + "|" + user.PasswordHash + "|" + user.PasswordSalt + "|" + string.Join(",", rights.Order(StringComparer.Ordinal)))));
        return new FollowupPrincipal(user.Id.ToString("N"), stamp, rights);
    }
}
