/*
 * Seeds first-run data through the context. Settings, roles with their permission links, and
 * keyboard shortcuts are each added only when no row with the same key, name or action code
 * exists, so repeated runs add nothing twice; a role that exists gets links only for the codes
 * this run added to the catalogue. InitializeAsync sets the context's Initializing flag
 * for the whole run and clears it even on failure. Apart from the single save in SeedRoleAsync,
 * the helpers leave their additions unsaved in the context.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence;

public sealed partial class DatabaseInitializer(PosDbContext db, IPasswordHasher passwordHasher) : IDatabaseInitializer
{
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        db.Initializing = true;
        try { await InitializeCoreAsync(cancellationToken); }
        finally { db.Initializing = false; }
    }

    private async Task SeedSettingAsync(string key, string value, string description, CancellationToken cancellationToken)
    {
        if (await db.AppSettings.AnyAsync(x => x.Key == key, cancellationToken) == false)
            db.AppSettings.Add(new AppSetting { Key = key, Value = value, DescriptionAr = description });
    }

    private async Task SeedRoleAsync(string name, string displayName, IReadOnlyCollection<string> codes, IReadOnlySet<string> added, CancellationToken cancellationToken)
    {
        // A role stored by an earlier run gets only the codes new to the catalogue, so a code a
        // user took off the role stays off.
        var role = await db.Roles.FirstOrDefaultAsync(x => x.Name == name, cancellationToken);
        if (role is not null)
            codes = codes.Where(added.Contains).ToArray();
        else
        {
            role = new Role { Name = name, DisplayNameAr = displayName, IsSystem = false };
            db.Roles.Add(role);
            // Saving here gives the new role its Id, which the permission links below need. The
            // links themselves stay unsaved.
            await db.SaveChangesAsync(cancellationToken);
        }
        // Codes with no matching permission are skipped without error.
        foreach (var permissionId in await db.Permissions.Where(x => codes.Contains(x.Code)).Select(x => x.Id).ToListAsync(cancellationToken))
            db.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionId = permissionId });
    }

    private async Task SeedShortcutAsync(string actionCode, string displayName, string gesture, string scope, CancellationToken cancellationToken)
    {
        if (await db.KeyboardShortcuts.AnyAsync(x => x.ActionCode == actionCode, cancellationToken) == false)
        {
            // Loading the scope's stored rows lets the Local check below see both saved shortcuts
            // and those added but not yet saved in this run.
            await db.KeyboardShortcuts.Where(x => x.Scope == scope).LoadAsync(cancellationToken);
            // A new shortcut starts disabled when its gesture is already enabled in the same scope.
            db.KeyboardShortcuts.Add(new KeyboardShortcut
            {
                ActionCode = actionCode,
                DisplayNameAr = displayName,
                Gesture = gesture,
                Scope = scope,
                IsEnabled = !db.KeyboardShortcuts.Local.Any(x => x.Scope == scope && x.IsEnabled
                    && x.Gesture.Equals(gesture, StringComparison.OrdinalIgnoreCase))
            });
        }
    }
}
