/*
 * Works out where the application keeps its data and moves older installations to the current
 * layout. A folder chosen at run time comes first, then the environment variable, then the
 * per-user local default. The company folder, when one is selected, takes over from the
 * installation folder as the data root. MigrateLegacy renames the old folder and database files
 * only where nothing exists yet at the new name.
 */
using System;
using System.IO;

namespace SELVOBEX.POS.Desktop;

/// <summary>Application data folder: a selected folder, the environment variable below, or the
/// default local folder.</summary>
internal static class AppPaths
{
    internal const string DataDirVariable = "SMCOPOS_DATA_DIR";

    internal const string DatabaseFile = "smcopos.db";
    /// <summary>
    /// A relative entry that always uses a forward slash, whatever the platform's path separator.
    /// </summary>
    internal const string DatabaseEntry = "data/" + DatabaseFile;

    /// Before database names carried the software name.
    private const string LegacyFolder = "BayanPOS";
    private const string LegacyDatabase = "bayanpos.db";
    internal const string LegacyDatabaseEntry = "data/" + LegacyDatabase;

    /// Local rather than roaming application data.
    internal static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SMCOPOS");

    /// <summary>
    /// True only for a value that is not whitespace, and MigrateLegacy then leaves the folder where
    /// it is.
    /// </summary>
    internal static bool CustomRoot =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(DataDirVariable));

    internal static string? SelectedInstallationRoot { get; set; }
    internal static string? SelectedCompanyRoot { get; set; }

    /// <summary>
    /// Precedence runs selected folder, then a non-empty environment value, then DefaultRoot.
    /// </summary>
    internal static string InstallationRoot =>
        SelectedInstallationRoot ?? (Environment.GetEnvironmentVariable(DataDirVariable) is { Length: > 0 } custom
            ? custom
            : DefaultRoot);

    /// <summary>License state outside the document database: preserved when the database is
    /// replaced, and not user-visible document data.</summary>
    internal static string LicenseRoot => Path.Combine(InstallationRoot, "license");

    /// <summary>Selected company database/data folder. Without a registered company, the installation
    /// folder remains the compatibility root.</summary>
    internal static string Root => SelectedCompanyRoot ?? InstallationRoot;

    /// <summary>Database file in the data folder of the given root.</summary>
    internal static string Database(string root) => Path.Combine(root, "data", DatabaseFile);

    /// Renames the database and data folder of older installations. A custom folder is not
    /// moved.
    internal static void MigrateLegacy()
    {
        // The old folder is the sibling of DefaultRoot under the same parent, and it is moved only
        // when DefaultRoot does not exist, so existing data is never overwritten.
        if (!CustomRoot && Path.Combine(Path.GetDirectoryName(DefaultRoot)!, LegacyFolder) is { } old
            && Directory.Exists(old) && !Directory.Exists(DefaultRoot))
            Directory.Move(old, DefaultRoot);

        var dir = Path.Combine(Root, "data");
        // Nothing is renamed when there is no old database or a new one already exists.
        if (!File.Exists(Path.Combine(dir, LegacyDatabase)) || File.Exists(Path.Combine(dir, DatabaseFile)))
            return;
        // The SQLite write-ahead log and shared-memory files move with the main file, so the
        // journal stays paired with its database.
        foreach (var extra in new[] { "", "-wal", "-shm" })
        {
            var source = Path.Combine(dir, LegacyDatabase + extra);
            if (File.Exists(source))
                File.Move(source, Path.Combine(dir, DatabaseFile + extra));
        }
    }
}
