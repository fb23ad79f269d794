/*
 * Computes where the app keeps its files: an installation root (the selected folder, else the
 * environment variable, else a folder under local application data), a licence folder inside it,
 * and a data root that switches to the company folder once one is selected. MigrateLegacy moves an
 * older installation folder and renames its database files to the current names.
 */
using System;
using System.IO;

namespace SELVOBEX.POS.Desktop;

// Single source of truth for SELVOBEX POS's on-disk location under the user's
// local application data folder. The database lives one level down at
// data/smcopos.db; an environment variable may redirect the data tree.
internal static class AppPaths
{
    /// <summary>
    /// Any non-empty value replaces the default installation root, unless SelectedInstallationRoot
    /// is set.
    /// </summary>
    internal const string DataDirVariable = "SMCOPOS_DATA_DIR";

    internal const string DatabaseFile = "smcopos.db";
    internal const string DatabaseEntry = "data/smcopos.db";
    // Legacy on-disk identity.
    private const string LegacyFolder = "BayanPOS";
    private const string LegacyDatabase = "bayanpos.db";
    internal const string LegacyDatabaseEntry = "data/bayanpos.db";

    /// <summary>Default data folder under the local application data folder.</summary>
    internal static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SMCOPOS");

    /// <summary>Tests and controlled deployments may still direct the complete local data tree elsewhere.</summary>
    internal static bool CustomRoot => !string.IsNullOrWhiteSpace(
        Environment.GetEnvironmentVariable(DataDirVariable));

    /// <summary>The physical device/product folder selected or preserved at login.</summary>
    internal static string? SelectedInstallationRoot { get; set; }

    /// <summary>The company folder selected for the current session.</summary>
    internal static string? SelectedCompanyRoot { get; set; }

    /// <summary>Device/product folder used before a company database is chosen.</summary>
    internal static string InstallationRoot => SelectedInstallationRoot
        ?? (Environment.GetEnvironmentVariable(DataDirVariable) is { Length: > 0 } custom
            ? custom : DefaultRoot);

    /// <summary>One device may hold licences for several company databases.</summary>
    internal static string LicenseRoot => Path.Combine(InstallationRoot, "license");

    /// <summary>Logical data root: the company folder after an owner logs in, same-folder mode before login.</summary>
    internal static string Root => SelectedCompanyRoot ?? InstallationRoot;

    /// <summary>
    /// For example, a root of C:\x gives C:\x\data\smcopos.db.
    /// </summary>
    internal static string Database(string root) => Path.Combine(root, "data", DatabaseFile);

    /// <summary>Moves the historical installation folder and renames the bayanpos.* database files.</summary>
    internal static void MigrateLegacy()
    {
        if (!CustomRoot)
        {
            // The legacy folder sits next to the default root and is moved only while the default
            // folder does not exist, so existing current data is left as it is.
            var legacyRoot = Path.Combine(Path.GetDirectoryName(DefaultRoot)!, LegacyFolder);
            if (Directory.Exists(legacyRoot) && !Directory.Exists(DefaultRoot))
                Directory.Move(legacyRoot, DefaultRoot);
        }
        // Runs after the folder move, so a Root that resolves to the default folder already sees
        // the moved data.
        var dataDir = Path.Combine(Root, "data");
        // Files are renamed only when the old database exists and the new one does not; the -wal
        // and -shm files go with it when present, so the database keeps its journal.
        if (!File.Exists(Path.Combine(dataDir, LegacyDatabase))
            || File.Exists(Path.Combine(dataDir, DatabaseFile))) return;
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            if (File.Exists(Path.Combine(dataDir, LegacyDatabase + suffix)))
                File.Move(Path.Combine(dataDir, LegacyDatabase + suffix),
                    Path.Combine(dataDir, DatabaseFile + suffix));
    }
}
