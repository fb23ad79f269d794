/*
 * Reads and updates keyboard shortcut rows through the injected PosDbContext. GetAllAsync returns
 * untracked snapshots sorted by scope, then by display name. SaveAsync edits one tracked row and
 * commits it, but refuses an enabled gesture that another enabled shortcut in the same scope
 * already uses.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class ShortcutService : IShortcutService
{
    private readonly PosDbContext _db;

    public ShortcutService(PosDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<ShortcutItem>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _db.KeyboardShortcuts.AsNoTracking()
            .OrderBy(x => x.Scope)
            .ThenBy(x => x.DisplayNameAr)
            .Select(x => new ShortcutItem(
                x.Id,
                x.ActionCode,
                x.DisplayNameAr,
                x.Gesture,
                x.Scope,
                x.IsEnabled))
            .ToListAsync(cancellationToken);

    public async Task SaveAsync(
        Guid id,
        string gesture,
        bool isEnabled,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // SingleAsync throws when no row has this id, so an unknown id fails before any duplicate
        // check.
        var shortcut = await _db.KeyboardShortcuts.SingleAsync(x => x.Id == id, cancellationToken);
        var normalized = gesture.Trim().ToUpperInvariant();

        // The check ignores case and surrounding spaces in the new gesture: " ctrl+s " becomes
        // "CTRL+S" and matches a stored "Ctrl+S". Disabling skips the check, so disabled rows may
        // share a gesture.
        if (isEnabled && await _db.KeyboardShortcuts.AnyAsync(x =>
                x.Id != id
                && x.IsEnabled
                && x.Scope == shortcut.Scope
                && x.Gesture.ToUpper() == normalized,
            cancellationToken))
        {
            throw new InvalidOperationException("هذا الاختصار مستخدم لأمر آخر في الشاشة نفسها.");
        }

        // The gesture keeps its own case and is only trimmed; the uppercase form serves only for
        // comparison.
        shortcut.Gesture = gesture.Trim();
        shortcut.IsEnabled = isEnabled;
        shortcut.UpdatedById = userId;
        await _db.SaveChangesAsync(cancellationToken);
    }
}
