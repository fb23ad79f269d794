/*
 * Brings an existing SELVOBEX business data folder onto a new installation. Import checks that the
 * source holds a database (current or legacy name) that passes SQLite's integrity check, refuses a
 * destination that already has one, copies the database through SQLite's backup API into a
 * temporary file that is checked again before it takes the real name, and then copies the media
 * folder, the device preferences and the shared look-and-feel files. The licence folder is never
 * copied: activation stays with each computer.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace SELVOBEX.POS.Desktop;

internal static class InstallationDataImport
{
    private static readonly string[] SharedFiles =
        ["theme.json", "theme-mode.json", "ui-size.json", "ui-font.json", "screen-layout.json", "pos-display.json",
        "pos-zoom.txt", "pos-layout.txt", "pos-menu.json", "ui-language.txt"];

    internal static void Import(string source, string destination)
    {
        var database = new[] { AppPaths.DatabaseEntry, AppPaths.LegacyDatabaseEntry }
            .Select(entry => Path.Combine(source, entry.Replace('/', Path.DirectorySeparatorChar)))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException(UiLanguage.T("المجلد المختار لا يحتوي على بيانات منشأة SELVOBEX (data/smcopos.db).",
                "The selected folder holds no SELVOBEX business data (data/smcopos.db)."));
        var target = AppPaths.Database(destination);
        if (File.Exists(target))
            throw new InvalidOperationException(UiLanguage.T("توجد بيانات منشأة في هذا الجهاز بالفعل.", "Business data already exists on this computer."));
        Check(database);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temporary = target + ".import";
        try
        {
            using (var from = Open(database, SqliteOpenMode.ReadOnly))
            using (var to = Open(temporary, SqliteOpenMode.ReadWriteCreate))
                from.BackupDatabase(to);
            Check(temporary);
            File.Move(temporary, target);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        CopyFolder(Path.Combine(source, "media"), Path.Combine(destination, "media"));
        CopyFolder(Path.Combine(source, "prefs"), Path.Combine(destination, "prefs"));
        foreach (var name in SharedFiles)
            if (File.Exists(Path.Combine(source, name)))
                File.Copy(Path.Combine(source, name), Path.Combine(destination, name), true);
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>Throws unless the file is a healthy SQLite database with the settings table.</summary>
    private static void Check(string path)
    {
        using var connection = Open(path, SqliteOpenMode.ReadOnly);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        var result = Convert.ToString(command.ExecuteScalar());
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='AppSettings'";
        if (result != "ok" || Convert.ToInt64(command.ExecuteScalar()) == 0)
            throw new InvalidDataException(UiLanguage.T("قاعدة البيانات المختارة تالفة أو ليست من SELVOBEX.", "The selected database is damaged or is not a SELVOBEX database."));
    }

    /// <summary>Copies the top-level files of a folder; a missing folder copies nothing.</summary>
    private static void CopyFolder(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
    }
}
