/*
 * Installs and manages one Windows service per data folder, each running this executable with
 * --cashier and its own profile file. ConfigureAsync checks the folders and reads settings from
 * the database in read-only mode. It then creates or reuses the registration, builds protected
 * access rules around the profile folder and grants the service's own SID rights on the data
 * subfolders. After that it writes profile.json, opens the firewall port, sets restart actions and
 * starts the service. Installed finds profiles under the common application-data folder whose
 * registry entry matches, and the stop, start and remove operations work from that list. Every
 * entry point calls ServiceSetup.Admin first.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Zatca;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.WebManager;
using Microsoft.Data.Sqlite;

namespace SELVOBEX.WebService;

/// <summary>
/// Value equality on all three fields is what Load relies on to compare a stored profile with a
/// freshly computed one.
/// </summary>
internal sealed record CashierProfile(string OwnerRoot, string Folder, string ServiceName)
{
    internal static CashierProfile ForRoot(string root)
    {
        var identity = CashierServiceIdentity.ForRoot(root);
        return new(identity.Root, identity.Folder, identity.Name);
    }

    /// <summary>
    /// A stored profile is accepted only if it equals what ForRoot computes from its OwnerRoot and
    /// the file sits exactly at Folder/profile.json. A changed ServiceName or a copied file throws
    /// InvalidDataException.
    /// </summary>
    internal static CashierProfile Load(string file)
    {
        var value = JsonSerializer.Deserialize<CashierProfile>(File.ReadAllText(file))
            ?? throw new InvalidDataException();
        var expected = ForRoot(value.OwnerRoot);
        if (value != expected || Path.GetFullPath(file) != Path.Combine(expected.Folder, "profile.json"))
            throw new InvalidDataException("Unexpected cashier service profile");
        return value;
    }

    internal CashierServiceIdentity Identity => CashierServiceIdentity.ForRoot(OwnerRoot);
}

internal static class CashierSetup
{
    /// <summary>
    /// The earlier shared rule name, which is deleted along with the per-service rules in
    /// RemoveInstalled.
    /// </summary>
    private const string LegacyFirewallRule = "SELVOBEX Connected Cashiers Service";

    /// <summary>
    /// Each service gets its own rule, so the delete in Firewall replaces only this installation's
    /// rule.
    /// </summary>
    private static string FirewallRule(CashierProfile profile)
        => $"SELVOBEX Connected Cashiers ({profile.ServiceName})";

    /// <summary>
    /// Both the executable and the profile path are quoted, and Existing compares this exact string
    /// against the registry.
    /// </summary>
    private static string ImagePath(CashierProfile profile)
        => $"\"{Environment.ProcessPath}\" --cashier \"{Path.Combine(profile.Folder, "profile.json")}\"";

    /// <returns><c>false</c> when the service is absent and a new registration may be created.</returns>
    private static bool Existing(CashierProfile profile, bool ignoreOtherInstallation = false)
    {
        using var item = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + profile.ServiceName);
        if (item is null) return false;
        // The comparison ignores case. A mismatch means the name belongs to another executable or
        // profile: it throws, or reports false when ignoreOtherInstallation is set so that
        // Installed skips it.
        if (!string.Equals(item.GetValue("ImagePath") as string, ImagePath(profile), StringComparison.OrdinalIgnoreCase))
        {
            if (ignoreOtherInstallation) return false;
            throw new InvalidOperationException("Refusing an existing service with a different executable/profile");
        }
        return true;
    }

    internal static async Task ConfigureAsync(string root)
    {
        ServiceSetup.Admin();
        var profile = CashierProfile.ForRoot(root);
        // From here on, root is the OwnerRoot taken from the identity, so the paths below agree
        // with the profile.
        root = profile.OwnerRoot;
        foreach (var path in new[]
        {
            root, Path.Combine(root, "data"), Path.Combine(root, "license"), Path.Combine(root, "media"),
            Path.Combine(root, "central-security")
        })
        {
            // Only folders that already exist are checked, and a missing folder passes.
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Data folders must not be links or junctions");
        }
        var database = profile.Identity.Database;
        if (!File.Exists(database))
            throw new FileNotFoundException("Database is missing");
        CentralCashierOptions options;
        string? fiscalMode;
        string? fiscalEnvironment;
        // Read-only mode with pooling off, so the file is closed when this block ends, before the
        // services and access rules are changed.
        await using (var db = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        {
            await db.OpenAsync();
            // Returns the AppSettings value for the key, or null when the key is missing.
            async Task<string?> setting(string key)
            {
                await using var c = db.CreateCommand();
                c.CommandText = "SELECT Value FROM AppSettings WHERE Key=$key";
                c.Parameters.AddWithValue("$key", key);
                return (string?)await c.ExecuteScalarAsync();
            }
            // A missing setting is parsed as "{}". A JSON null literal falls back to options with
            // Enabled false, which the check below then rejects.
            options = JsonSerializer.Deserialize<CentralCashierOptions>(
                          await setting("Central.Configuration") ?? "{}")
                      ?? new(false, 5795, Guid.Empty, Guid.Empty);
            fiscalMode = await setting("Fiscal.Mode");
            fiscalEnvironment = await setting("Fiscal.Environment");
        }
        options.Validate();
        if (!options.Enabled)
            throw new InvalidOperationException("Save primary mode first");
        await NetworkPortPolicy.ValidateCashierAsync(database, options);
        if (!CentralCertificateVault.HasMachine(root))
            throw new InvalidOperationException("Prepare the cashier service from the primary application first");
        // Only the Phase2 fiscal mode needs a machine-scope tax unit vault. A missing environment
        // setting is passed as an empty string.
        if (fiscalMode == "Phase2"
            && !ZatcaProtectedVault.IsMachineScope(root, ZatcaEnvironment.Parse(fiscalEnvironment ?? "")))
            throw new InvalidOperationException("Tax unit vault is not prepared for the service");

        // A matching service is stopped before it is reconfigured. A new one is created disabled,
        // so it cannot start until its access rules and profile exist, and it is switched to
        // automatic only at the end.
        if (Existing(profile))
            Stop(profile);
        else
            ServiceSetup.Sc("create", profile.ServiceName, "binPath=", ImagePath(profile),
                "obj=", "NT AUTHORITY\\LocalService", "start=", "disabled",
                "DisplayName=", "SELVOBEX Connected Cashiers " + profile.ServiceName[12..]);
        // An unrestricted SID type gives the service its own NT SERVICE account SID, which is
        // translated next and used in every access rule.
        ServiceSetup.Sc("sidtype", profile.ServiceName, "unrestricted");
        var service = (SecurityIdentifier)new NTAccount("NT SERVICE", profile.ServiceName)
            .Translate(typeof(SecurityIdentifier))!;
        var owner = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        // The parent folder shared by all profile folders.
        var serviceData = Path.GetDirectoryName(profile.Folder)!;
        ServiceSetup.RejectLinks(serviceData);
        Directory.CreateDirectory(serviceData);
        // The check runs again after creation, which covers a folder that did not exist at the
        // first check.
        ServiceSetup.RejectLinks(serviceData);
        var serviceDataAcl = new DirectorySecurity();
        // Protected with no inherited rules kept, so only the rules added below apply.
        serviceDataAcl.SetAccessRuleProtection(true, false);
        serviceDataAcl.SetOwner(owner);
        foreach (var sid in new[] { system, owner })
            serviceDataAcl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        // This rule has no inheritance flags, so users can read the parent folder itself but gain
        // nothing on the profile folders, whose protected rules are set separately.
        serviceDataAcl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        new DirectoryInfo(serviceData).SetAccessControl(serviceDataAcl);
        Directory.CreateDirectory(profile.Folder);
        ServiceSetup.RejectLinks(profile.Folder);
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(true, false);
        acl.SetOwner(owner);
        foreach (var sid in new[] { system, owner })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        // The service SID gets Modify on its own profile folder, while SYSTEM and Administrators
        // keep full control.
        acl.AddAccessRule(new FileSystemAccessRule(service, FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
            AccessControlType.Allow));
        // OfType drops a null SID, and Distinct avoids a duplicate rule when the installing user
        // is also the data owner.
        foreach (var sid in new[] { WindowsIdentity.GetCurrent().User, ServiceSetup.DataOwner(root) }
                     .OfType<SecurityIdentifier>().Distinct())
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        new DirectoryInfo(profile.Folder).SetAccessControl(acl);
        // On a folder, ExecuteFile is the traverse right, so the service can pass through the root
        // to reach the subfolders granted below.
        ServiceSetup.Grant(root, service, FileSystemRights.ExecuteFile, false);
        var companyRoot = CompanyLocation.Resolve(root);
        // Only when CompanyLocation reports a generation above 1 do the selected root and its
        // companies and license folders get traverse or read rights too.
        if (companyRoot.Generation > 1)
        {
            ServiceSetup.Grant(companyRoot.Selected, service, FileSystemRights.ExecuteFile, false);
            ServiceSetup.Grant(Path.Combine(companyRoot.Selected, "companies"), service, FileSystemRights.ExecuteFile, false);
            ServiceSetup.Grant(Path.Combine(companyRoot.Selected, "license"), service, FileSystemRights.ReadAndExecute, true);
        }
        var companies = new CompanyCatalog(companyRoot.Selected);
        var companyMetadata = companies.MetadataRoot;
        if (Directory.Exists(companyMetadata))
            ServiceSetup.Grant(companyMetadata, service, FileSystemRights.ReadAndExecute, true);
        // Media is created so that it always receives its grant, while the other entries are
        // skipped when missing. A tax unit folder created later gets no rights until configuration
        // runs again.
        Directory.CreateDirectory(Path.Combine(root, "media"));
        // Data, media and central-security can be modified by the service, while license and both
        // tax unit folders are read-only.
        foreach (var (entry, rights) in new[]
        {
            ("data", FileSystemRights.Modify), ("media", FileSystemRights.Modify),
            ("central-security", FileSystemRights.Modify), ("license", FileSystemRights.ReadAndExecute),
            ("zatca-unit-" + ZatcaEnvironment.Simulation.Key, FileSystemRights.ReadAndExecute),
            ("zatca-unit-" + ZatcaEnvironment.Production.Key, FileSystemRights.ReadAndExecute)
        })
        {
            var path = Path.Combine(root, entry);
            if (!Directory.Exists(path)) continue;
            ServiceSetup.RejectLinks(path);
            ServiceSetup.Grant(path, service, rights, true);
        }
        // Written only after the access rules are in place. This is the file named in the image
        // path and checked by Load.
        await File.WriteAllTextAsync(Path.Combine(profile.Folder, "profile.json"), JsonSerializer.Serialize(profile));
        Firewall(profile, options.Port);
        ServiceSetup.Sc("description", profile.ServiceName,
            "SELVOBEX connected cashiers from Windows startup, without a signed-in user. Background tax document sending.");
        // After a failure the service restarts after 5, 15 and then 60 seconds, and the failure
        // count resets after 86400 seconds, one day.
        ServiceSetup.Sc("failure", profile.ServiceName, "reset=", "86400",
            "actions=", "restart/5000/restart/15000/restart/60000");
        ServiceSetup.Sc("config", profile.ServiceName, "start=", "auto");
        ServiceSetup.Sc("start", profile.ServiceName);
    }

    private static void Firewall(CashierProfile profile, int port)
    {
        // netsh is run from the system directory by full path.
        var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        // The delete is not checked, so a rule that is missing does not fail setup. The add is
        // checked.
        Netsh(false, "advfirewall", "firewall", "delete", "rule", "name=" + FirewallRule(profile));
        // The rule allows inbound TCP only on the configured port, only for this executable and
        // only from the local subnet, without edge traversal.
        Netsh(true, "advfirewall", "firewall", "add", "rule",
            "name=" + FirewallRule(profile), "dir=in", "action=allow", "enable=yes", "protocol=TCP",
            "localport=" + port, "program=" + Path.GetFullPath(Environment.ProcessPath!), "profile=any",
            "remoteip=localsubnet", "edge=no");

        void Netsh(bool check, params string[] args)
        {
            var info = new ProcessStartInfo(netsh)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
              RedirectStandardError = true };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            using var p = Process.Start(info) ?? throw new InvalidOperationException("Cannot configure Windows Firewall");
            // Both streams are read to the end before WaitForExit, so a full output pipe cannot
            // block the child process.
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (check && p.ExitCode != 0)
                throw new InvalidOperationException("Firewall configuration failed");
        }
    }

    private static void Stop(CashierProfile profile)
    {
        using var controller = new ServiceController(profile.ServiceName);
        // A stopped service returns at once. Otherwise the call waits up to 30 seconds, and
        // WaitForStatus throws a timeout exception if the service has not stopped by then.
        if (controller.Status == ServiceControllerStatus.Stopped) return;
        controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    /// <summary>Stops the service of this data folder and disables its start.</summary>
    internal static void Disable(string root)
    {
        ServiceSetup.Admin();
        var profile = CashierProfile.ForRoot(root);
        // Does nothing when the service is not registered, and throws when the name is registered
        // to another image path.
        if (!Existing(profile))
            return;
        Stop(profile);
        ServiceSetup.Sc("config", profile.ServiceName, "start=", "disabled");
    }

    /// <summary>
    /// A lazy sequence: registry checks happen as it is enumerated. Folders need a 16-character
    /// upper-case hexadecimal name and a profile that loads and matches the registry, and anything
    /// else is skipped silently.
    /// </summary>
    private static IEnumerable<CashierProfile> Installed()
    {
        var parent = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "SELVOBEX-Cashier");
        if (!Directory.Exists(parent)) yield break;
        ServiceSetup.RejectLinks(parent);
        foreach (var folder in Directory.GetDirectories(parent))
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(folder),
                    "^[A-F0-9]{16}$") ||
                !File.Exists(Path.Combine(folder, "profile.json")))
                continue;
            CashierProfile profile;
            try { profile = CashierProfile.Load(Path.Combine(folder, "profile.json")); }
            catch (Exception) { continue; }
            if (Existing(profile, true)) yield return profile;
        }
    }

    /// <summary>Stops every installed connected cashier service.</summary>
    internal static void StopInstalled()
    {
        ServiceSetup.Admin();
        foreach (var profile in Installed())
            Stop(profile);
    }

    /// <summary>Restarts the automatically started services stopped for a database operation.</summary>
    internal static void StartInstalled()
    {
        ServiceSetup.Admin();
        foreach (var profile in Installed())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + profile.ServiceName);
            // Only services whose registry Start value is 2, automatic, are started. Ones switched
            // to disabled by Disable stay stopped, and Start does not wait for them to run.
            if (key?.GetValue("Start") is not int start || start != 2) continue;
            using var controller = new ServiceController(profile.ServiceName);
            if (controller.Status == ServiceControllerStatus.Stopped) controller.Start();
        }
    }

    /// <summary>Removes every connected-cashier service before a database replacing restore.</summary>
    internal static void RemoveInstalled()
    {
        ServiceSetup.Admin();
        // The list is taken once, before any service is deleted.
        var profiles = Installed().ToList();
        // When no profile is installed, no rule is deleted at all, including the legacy one.
        foreach (var rule in profiles.Select(FirewallRule).Append(LegacyFirewallRule)
                     .Where(_ => profiles.Count > 0))
        {
            try
            {
                var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"))
                { UseShellExecute = false, CreateNoWindow = true };
                foreach (var arg in new[] { "advfirewall", "firewall", "delete", "rule", "name=" + rule })
                    info.ArgumentList.Add(arg);
                using var p = Process.Start(info);
                p?.WaitForExit();
            }
            // An old or access-restricted firewall configuration must not stop cashier
            // restoration, whose bounded service removal is the security-relevant operation.
            catch (Exception) { }
        }
        foreach (var profile in profiles)
        {
            // The service SID is resolved before the service is stopped and deleted.
            var account = (SecurityIdentifier)new NTAccount("NT SERVICE", profile.ServiceName)
                .Translate(typeof(SecurityIdentifier))!;
            Stop(profile);
            ServiceSetup.Sc("delete", profile.ServiceName);
            foreach (var entry in new[]
            {
                "", "data", "media", "central-security", "license",
                "zatca-unit-" + ZatcaEnvironment.Simulation.Key,
                "zatca-unit-" + ZatcaEnvironment.Production.Key
            })
            {
                // An empty entry stands for the owner root itself.
                var path = entry.Length == 0 ? profile.OwnerRoot : Path.Combine(profile.OwnerRoot, entry);
                if (!Directory.Exists(path)) continue;
                ServiceSetup.RejectLinks(path);
                var info = new DirectoryInfo(path);
                var acl = info.GetAccessControl();
                // Only explicit rules are read, and only those for this service's SID are removed.
                // The profile folder and its profile.json are left in place.
                foreach (FileSystemAccessRule rule in acl.GetAccessRules(
                             true, false, typeof(SecurityIdentifier)))
                    if (rule.IdentityReference.Equals(account))
                        acl.RemoveAccessRuleSpecific(rule);
                info.SetAccessControl(acl);
            }
        }
    }
}
