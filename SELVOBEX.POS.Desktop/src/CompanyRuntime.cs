/*
 * Chooses and checks the company this process runs against, then publishes it through the static
 * Catalog, Active and ActiveRoot properties and the AppPaths selection. InitializeAsync must run
 * once at startup. It reads the command-line options, applies any pending primary replacement, and
 * picks a profile from a recovery backup, an explicit id, the login preference or slot 1. It then
 * inspects that profile's database read-only before accepting it. EnsurePrimaryIdentityAsync and
 * RefreshProfile later replace Active from the catalog, and the Restart methods relaunch the
 * executable with options that InitializeAsync understands.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

internal static class CompanyRuntime
{
    /// <summary>
    /// PEM public key handed to LicenseService when checking whether the device license covers a
    /// not-yet-initialized additional company.
    /// </summary>
    private const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx75vmufZdBCGI0oq8H8M\r\nvbsJVTT9aVCUvu3BtVCp5hUj9dLj5nTFC1966l3Biu+CxfzQ3sL6AeD+pm9IPGYi\r\nJk1vzYXy54WZ+dSmOw5oGZakOPUAP5c/4jDQD6x6lURpvQp7oXOJ0pj3THuQKRg3\r\nExHYxIYveu9cZgHt2oKhcSgcVc+rT7DqJ9OhjBrGPNg9DYIGrFxn1KRT1OoFVtEw\r\n5V+g2MyHavXKA0UG8Ntef0lR0wMvdTZ5bF7akX/mTATi/0SWNZW2mOzc8hglIL6S\r\nvMYLSdxoL1B1QOnj41rVPRpM0Q81hhKseh0fvkF99b8/jhHXky1TNJyzE80rzIqG\r\nfXRKJmsSbrdVKJlTGDijehUzmCkk2Bw+pimylPAOmgVJH7kc5pzM0/0zYk2KkSCk\r\nkNAVVR5i03ec9gRghgXL2pGq7AjKw1DIQRWMtw3VnSEqKBqphy3HKbT/WFKE3/hU\r\niF8lRShJjzSeCIZ5I+g8ixrU98lOjpqW+JxRcibrWBbJAgMBAAE=\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Stays null until InitializeAsync succeeds; a non-null value makes a second InitializeAsync
    /// call throw.
    /// </summary>
    internal static CompanyCatalog? Catalog { get; private set; }
    internal static CompanyProfile? Active { get; private set; }
    internal static string? ActiveRoot { get; private set; }

    /// <summary>
    /// Returns at once if --wait-for-process is absent, otherwise waits up to five minutes for that
    /// process. WaitAsync throws TimeoutException if the wait runs out. An id that no longer exists
    /// makes GetProcessById throw ArgumentException, which is swallowed because there is nothing
    /// left to wait for.
    /// </summary>
    internal static async Task WaitForPreviousAsync(string[] args)
    {
        var wait = Array.IndexOf(args, "--wait-for-process");
        if (wait < 0) return;
        // Rejects a missing, non-numeric, zero or negative id, for example when --wait-for-process
        // is the last argument.
        if (wait + 1 >= args.Length || !int.TryParse(args[wait + 1], out var previous) || previous <= 0)
            throw new ArgumentException("Invalid restart process");
        try { using var old = Process.GetProcessById(previous); await old.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5)); }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Each option consumes the next argument, so an option in last position throws. A repeated
    /// --company keeps the last id.
    /// </summary>
    internal static async Task InitializeAsync(string[] args)
    {
        if (Catalog is not null) throw new InvalidOperationException("Company context is already initialized");
        Guid? company = null; string? recovery = null;
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--company")
            {
                // The id must be 32 hex digits without hyphens ("N" format), which is the form
                // Restart writes.
                if (++i == args.Length || !Guid.TryParseExact(args[i], "N", out var id)) throw new ArgumentException("Invalid company selection");
                company = id;
            }
            else if (args[i] == "--recover-backup")
            {
                if (++i == args.Length) throw new ArgumentException("Missing backup file");
                // Made absolute against the current working directory.
                recovery = Path.GetFullPath(args[i]);
            }
            else if (args[i] == "--wait-for-process")
            {
                if (++i == args.Length || !int.TryParse(args[i], out var previous) || previous <= 0) throw new ArgumentException("Invalid restart");
                // The wait finishes before the catalog and any database below are opened.
                try { using var old = Process.GetProcessById(previous); await old.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5)); } catch (ArgumentException) { }
            }

        var catalog = new CompanyCatalog(AppPaths.InstallationRoot);
        // Runs before Read, so the profile list is taken after any pending replacement has been
        // applied.
        PrimaryBackupReplacement.ApplyPending(catalog);
        var profiles = catalog.Read();
        var preferred = LoginPreferences.DefaultCompany(catalog.InstallationRoot);
        // Precedence is recovery backup, then --company, then the login preference. The preferred
        // profile counts only if it is unarchived and initialized. Otherwise Single needs exactly
        // one slot-1 profile and throws if there are none or several.
        var active = recovery is not null ? CompanyBackupRecovery.Restore(catalog, recovery)
            : (company is null
            ? (profiles.FirstOrDefault(x => x.Id == preferred && !x.Archived && x.Initialized) ?? profiles.Single(x => x.Slot == 1))
            : catalog.Get(company.Value));
        var root = catalog.Root(active);
        // An initialized company without its database file stops startup rather than running on
        // new, empty data.
        if (active.Initialized && !File.Exists(AppPaths.Database(root)))
            throw new InvalidOperationException("قاعدة المنشأة مفقودة؛ استعد نسختها ولا تنشئ بيانات بديلة. / Company database is missing; restore its backup.");
        if (File.Exists(AppPaths.Database(root)))
        {
            // Read-only with pooling off, so the check cannot change the file and holds no pooled
            // handle after disposal.
            var builder = new SqliteConnectionStringBuilder { DataSource = AppPaths.Database(root), Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            await using var source = new SqliteConnection(builder.ToString());
            await source.OpenAsync();
            DatabaseTrainingGuard.RequireBusinessDatabase(source);
            await using var command = source.CreateCommand();
            command.CommandText = "SELECT Key,Value FROM AppSettings WHERE Key IN ('Company.ProfileId','Company.Name','Setup.InitialAdminRequired','Company.Archived')";
            string? stored = null, companyName = null, setup = null; var archivedMarker = false;
            await using (var reader = await command.ExecuteReaderAsync())
                while (await reader.ReadAsync()) switch (reader.GetString(0)) { case "Company.ProfileId": stored = reader.GetString(1); break; case "Company.Name": companyName = reader.GetString(1); break; case "Company.Archived": archivedMarker = reader.GetString(1) == "true"; break; default: setup = reader.GetString(1); break; }
            if (archivedMarker && !active.Archived)
                throw new InvalidOperationException("أرشفة هذه المنشأة غير مكتملة؛ أكمل الاستبدال من المنشأة الرئيسية قبل فتحها. / Company archive transition is incomplete; finish replacement from the primary company before opening it.");
            // When companies.json exists, slot 1 gets the same id check as the other slots;
            // without it, slot 1 accepts any stored id. A database with no stored id passes this
            // check.
            var migrated = File.Exists(Path.Combine(catalog.MetadataRoot, "companies.json"));
            if ((active.Slot > 1 || migrated) && stored is not null && stored != active.Id.ToString("N")) throw new InvalidDataException("قاعدة البيانات تخص منشأة أخرى؛ لم تُفتح أو تُرحّل / Database belongs to another company; no upgrade was performed");
            // An additional slot without a stored id is accepted only as a new, empty database: an
            // uninitialized profile with zero products.
            if (active.Slot > 1 && stored is null)
            {
                command.CommandText = "SELECT COUNT(*) FROM Products";
                var products = Convert.ToInt64(await command.ExecuteScalarAsync());
                if (active.Initialized || products > 0)
                    throw new InvalidDataException("قاعدة إضافية بلا هوية؛ استخدم استعادة المنشأة المستقلة / Use independent recovery for this unidentified database");
            }
            // The database already carries this profile's id and reports that setup has finished,
            // so the catalog is marked initialized. The profile is then re-read so the license
            // check below sees the change.
            if (active.Slot > 1 && !active.Initialized && stored == active.Id.ToString("N") && setup == "false")
            { catalog.MarkInitialized(active.Id, companyName); active = catalog.Get(active.Id); }
        }
        // An uninitialized additional company needs a license covering that profile, except when
        // it is opened by backup recovery.
        if (active.Slot > 1 && !active.Initialized && recovery is null)
        {
            var licensePath = Path.Combine(catalog.InstallationRoot, "license", "activation.lic");
            var status = CompanyLicenseService.ForProfile(new LicenseService(licensePath, LicensePublicKeyPem, null, PublicKey.Retired).GetStatus(), active);
            if (!status.IsValid) throw new InvalidOperationException("المنشأة لم تجهز بعد؛ حدّث ترخيص الجهاز ليشملها أولًا. / Activate the company's device entitlement before setup.");
        }
        // Static state is assigned only after every check has passed, so any exception leaves
        // Catalog null.
        Catalog = catalog; Active = active; ActiveRoot = root;
        AppPaths.SelectedInstallationRoot = catalog.InstallationRoot; AppPaths.SelectedCompanyRoot = root;
    }

    /// <summary>
    /// Acts only for slot 1 after initialization. It reads the id, name and activity type from the
    /// primary database if the file exists, and passes them, with that existence flag, to
    /// EnsurePrimary, whose result becomes Active. A stored id that is not in "N" format makes
    /// ParseExact throw FormatException.
    /// </summary>
    internal static async Task EnsurePrimaryIdentityAsync()
    {
        if (Catalog is null || Active?.Slot != 1) return;
        Guid? identity = null; string? name = null; string? activity = null;
        var exists = File.Exists(AppPaths.Database(AppPaths.Root));
        if (exists)
        {
            var builder = new SqliteConnectionStringBuilder
            { DataSource = AppPaths.Database(AppPaths.Root), Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            await using var db = new SqliteConnection(builder.ToString());
            await db.OpenAsync();
            await using var command = db.CreateCommand();
            command.CommandText = "SELECT Key,Value FROM AppSettings WHERE Key IN ('Company.ProfileId','Company.Name','Company.ActivityType')";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) switch (reader.GetString(0))
            {
                case "Company.ProfileId": identity = Guid.ParseExact(reader.GetString(1), "N"); break;
                case "Company.Name": name = reader.GetString(1); break;
                default: activity = reader.GetString(1); break;
            }
        }
        Active = Catalog.EnsurePrimary(identity, name, activity, exists);
    }

    /// <summary>
    /// Does nothing before initialization.
    /// </summary>
    internal static void RefreshProfile()
    {
        if (Catalog is not null && Active is not null) Active = Catalog.Get(Active.Id);
    }

    internal static void Restart(Guid companyId)
    {
        if (App.IsVisualCheck) throw new InvalidOperationException("Restart is disabled in visual checks");
        (Catalog ?? throw new InvalidOperationException("Company catalog is unavailable")).Get(companyId);
        RestartProcess(["--company", companyId.ToString("N")]);
    }
    internal static void RestartRecovery(string backup)
    {
        if (!File.Exists(backup)) throw new FileNotFoundException("Backup missing", backup);
        // Made absolute because the new process runs with the application base directory as its
        // working directory.
        RestartProcess(["--recover-backup", Path.GetFullPath(backup)]);
    }
    internal static void RestartCurrent() => RestartProcess([]);

    /// <summary>
    /// The new instance gets the installation root through SMCOPOS_DATA_DIR and this process id
    /// after --wait-for-process, so its InitializeAsync waits for this shutdown. Restart(id)
    /// therefore launches "&lt;exe&gt; --company &lt;32 hex&gt; --wait-for-process &lt;this
    /// pid&gt;".
    /// </summary>
    private static void RestartProcess(IReadOnlyList<string> arguments)
    {
        if (App.IsVisualCheck) throw new InvalidOperationException("Restart is disabled in visual checks");
        var installationRoot = (Catalog?.InstallationRoot) ?? AppPaths.InstallationRoot;
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Application path is unavailable");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        // When hosted by dotnet, the assembly path must come first so the host knows which app to
        // run.
        if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(App).Assembly.Location);
        start.Environment["SMCOPOS_DATA_DIR"] = installationRoot;
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add("--wait-for-process");
        start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not restart application");
        // Disposing the Process object only releases its handle, so the child keeps running while
        // this app shuts down.
        System.Windows.Application.Current.Shutdown();
    }
}
