/*
 * Decides what the Telegram channel may see and who may talk to it. PermissionsAsync reads the
 * permission codes of the account the reports are sent for, straight from the database, so a
 * right removed after the channel was set up stops the matching answers at once; no account, or a
 * deactivated or deleted one, has no rights. AllowedSender accepts only humans writing in the
 * configured chat: listed user ids when a list is set, otherwise only the owner of a private
 * configured chat.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

internal static class TelegramAccess
{
    internal static async Task<IReadOnlySet<string>> PermissionsAsync(PosDbContext db, Guid? userId, CancellationToken ct)
    {
        if (userId is not { } id) return new HashSet<string>();
        var codes = await db.UserRoles.AsNoTracking()
            .Where(x => x.UserId == id && x.User.IsActive && !x.User.IsDeleted)
            .SelectMany(x => x.Role.RolePermissions)
            .Select(x => x.Permission.Code)
            .Distinct()
            .ToListAsync(ct);
        return codes.ToHashSet(StringComparer.Ordinal);
    }

    internal static bool AllowedSender(long configuredChat, long chatId, long fromId, IReadOnlySet<long> allowed, bool isBot) =>
        !isBot && configuredChat != 0 && chatId == configuredChat
        && (allowed.Count > 0 ? allowed.Contains(fromId) : fromId == configuredChat);
}
