/*
 * Creates the folder if needed, then replaces its access list so that only the current Windows
 * user, LocalSystem and the built-in Administrators group have full control, and subfolders and
 * files inherit those rules.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SELVOBEX.POS.Desktop;

internal static class PrivateRecoveryDirectory
{
    internal static void Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        SecurityIdentifier owner = WindowsIdentity.GetCurrent().User ?? throw new UnauthorizedAccessException("Unable to protect recovery files");
        DirectorySecurity security = new();
        // Turning protection on without keeping inherited rules removes every rule that came from
        // the parent folder, so only the three rules added below apply.
        security.SetAccessRuleProtection(true, false);
        SecurityIdentifier[] trusted =
        [
            owner,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
        ];
        foreach (SecurityIdentifier identity in trusted)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                identity,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        new DirectoryInfo(folder).SetAccessControl(security);
    }
}
