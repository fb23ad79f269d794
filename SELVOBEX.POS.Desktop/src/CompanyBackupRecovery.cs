/*
 * Restores a company from either a ZIP backup or a single SQLite database file into a new company
 * folder. Everything is first staged in a per-call scratch folder: archive entries are extracted
 * under remapped paths, or the database is copied with SQLite's online backup. The staged database
 * is then checked, and its company identity, name, activity and archived flag are read or
 * assigned. The company is registered through the catalog, and each staged file is copied into the
 * company root, hash-verified, then renamed into place. On failure the renamed files are deleted,
 * and temporary copies and the scratch folder are always removed.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Licensing.Companies;
namespace SELVOBEX.POS.Desktop;
internal static class CompanyBackupRecovery
{
    /// <summary>
    /// Returns the profile re-read from the catalog after it is marked initialized, and throws on
    /// an unknown extension, a damaged or incomplete database, conflicting identities, an existing
    /// database or an unsafe path.
    /// </summary>
    internal static CompanyProfile Restore(CompanyCatalog catalog, string file)
    {
        string root = catalog.InstallationRoot;
        // A fresh GUID per call gives each restore its own scratch folder.
        var scratch = Path.Combine(root, "recovery-work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        // Both branches must leave the database at this fixed staged path, because every later
        // check opens it here.
        string stage = Path.Combine(scratch, "data", "smcopos.db");
        Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
        // committed holds final destinations to delete on failure; journals holds temporary copy
        // names to remove in any case.
        var committed = new List<string>();
        var journals = new List<string>();
        try
        {
            // archived can be set by the manifest or by the database, and the two sources are
            // OR'ed.
            Guid? identity = null; bool archived = false;
            if (Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                BackupManager.CheckArchive(file);
                using ZipArchive arch = ZipFile.OpenRead(file);
                using var doc = JsonDocument.Parse(arch.GetEntry("manifest.json")!.Open());
                if (doc.RootElement.TryGetProperty("CompanyId", out var i) && i.ValueKind == JsonValueKind.String) identity = i.GetGuid();
                if (doc.RootElement.TryGetProperty("CompanyArchived", out var a) && a.ValueKind == JsonValueKind.True) archived = true;
                foreach (var entry in arch.Entries.Where(x => x.FullName != "manifest.json"))
                {
                    // For example, data/bayanpos.db becomes data/smcopos.db, prefs/a.json becomes
                    // a.json at the scratch root, device/b.json becomes prefs/b.json, and other
                    // names are kept.
                    string logical = entry.FullName == "data/bayanpos.db" ? "data/smcopos.db"
                        : entry.FullName.StartsWith("prefs/", StringComparison.Ordinal) ? entry.FullName[6..]
                        : entry.FullName.StartsWith("device/", StringComparison.Ordinal) ? "prefs/" + entry.FullName[7..] : entry.FullName;
                    var destination = Path.GetFullPath(Path.Combine(scratch, logical.Replace('/', Path.DirectorySeparatorChar)));
                    // The trailing separator stops a sibling folder sharing the prefix from
                    // passing, and GetFullPath resolves any ".." segments before the check.
                    if (!destination.StartsWith(Path.GetFullPath(scratch) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe recovery path");
                    // Without overwrite, two entries mapping to one path, such as data/bayanpos.db
                    // and data/smcopos.db, make extraction throw.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!); entry.ExtractToFile(destination, false);
                }
            }
            else if (Path.GetExtension(file).Equals(".db", StringComparison.OrdinalIgnoreCase))
            {
                var source = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
                using var sourceConnection = new SqliteConnection(source.ToString()); sourceConnection.Open();
                var target = new SqliteConnectionStringBuilder { DataSource = stage, Pooling = false };
                using var targetConnection = new SqliteConnection(target.ToString()); targetConnection.Open(); sourceConnection.BackupDatabase(targetConnection); DatabaseJournal.SingleFile(targetConnection);
            }
            else throw new InvalidDataException("اختر نسخة SELVOBEX من نوع ZIP أو DB / Select a SELVOBEX ZIP or DB backup");
            string name = ""; string activity = "Unspecified";
            Guid profileIdentity;
            // ReadWrite rather than ReadWriteCreate, so if no staged database exists, Open throws
            // instead of creating an empty file.
            var builder = new SqliteConnectionStringBuilder { DataSource = stage, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // When nothing is wrong, integrity_check returns the single row "ok"; any other
                // first row aborts.
                command.CommandText = "PRAGMA integrity_check"; if (Convert.ToString(command.ExecuteScalar()) != "ok") throw new InvalidDataException("Invalid recovery database");
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Users','Products','SalesInvoices','__EFMigrationsHistory')";
                // Table names are unique, so all four required tables give exactly 4.
                if (Convert.ToInt32(command.ExecuteScalar()) != 4) throw new InvalidDataException("Not a complete SELVOBEX database");
                DatabaseTrainingGuard.RequireBusinessDatabase(connection);
                command.CommandText = "SELECT Key,Value FROM AppSettings WHERE Key IN ('Company.ProfileId','Company.Name','Company.ActivityType','Company.Archived')";
                Guid? databaseId = null;
                // Unrecognised keys are ignored, and a repeated key keeps its last value.
                using (var reader = command.ExecuteReader()) while (reader.Read()) switch (reader.GetString(0))
                {
                    // Format "N" requires 32 hex digits without hyphens; any other form throws and
                    // aborts the restore.
                    case "Company.ProfileId": databaseId = Guid.ParseExact(reader.GetString(1), "N"); break;
                    case "Company.Name": name = reader.GetString(1); break;
                    case "Company.ActivityType": activity = reader.GetString(1); break;
                    // Only the exact lowercase "true" counts.
                    case "Company.Archived": archived |= reader.GetString(1) == "true"; break;
                }
                // Identities are compared only when both the manifest and the database supply one.
                if (databaseId != null && identity != null && databaseId != identity) throw new InvalidDataException("Archive and database company identities differ");
                // Priority: the database id, then a non-empty archive id, otherwise a new GUID.
                profileIdentity = databaseId ?? (identity is Guid archiveId && archiveId != Guid.Empty ? archiveId : Guid.NewGuid());
                if (databaseId == null)
                {
                    // Writing the id back makes the restored database carry the same identity that
                    // the catalog registers.
                    command.CommandText = "INSERT INTO AppSettings(Id,Key,Value,CreatedAtUtc) VALUES($id,'Company.ProfileId',$identity,$at)"; command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString().ToUpperInvariant()); command.Parameters.AddWithValue("$identity", profileIdentity.ToString("N")); command.Parameters.AddWithValue("$at", DateTime.UtcNow); command.ExecuteNonQuery();
                }
            }
            var profile = catalog.RegisterRecovery(profileIdentity, name, activity, archived);
            string targetRoot = catalog.Root(profile);
            if (File.Exists(AppPaths.Database(targetRoot))) throw new InvalidOperationException("لن تُستبدل قاعدة موجودة من استعادة منشأة مستقلة / Independent recovery cannot overwrite an existing database");
            // Refuse to publish through links in the managed folder.
            foreach (var source in Directory.EnumerateFiles(scratch, "*", SearchOption.AllDirectories))
            {
                string destination = Path.GetFullPath(Path.Combine(targetRoot, Path.GetRelativePath(scratch, source)));
                if (!destination.StartsWith(Path.GetFullPath(targetRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe recovery destination");
                // Each ancestor from the destination folder up to targetRoot is checked, so an
                // existing link anywhere on the path is rejected.
                for (var ancestor = new DirectoryInfo(Path.GetDirectoryName(destination)!); ancestor != null && ancestor.FullName.StartsWith(Path.GetFullPath(targetRoot), StringComparison.OrdinalIgnoreCase); ancestor = ancestor.Parent)
                    if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked recovery folders are not supported");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The temporary name sits beside its destination, so the later Move is a rename
                // within one folder.
                string candidate = destination + ".recover-" + Guid.NewGuid().ToString("N");
                // It is recorded before copying, so a partial copy is still removed in finally.
                journals.Add(candidate);
                File.Copy(source, candidate);
                using (var original = File.OpenRead(source)) using (var copy = File.OpenRead(candidate))
                    if (!System.Security.Cryptography.SHA256.HashData(original).AsSpan().SequenceEqual(System.Security.Cryptography.SHA256.HashData(copy))) throw new IOException("Recovery copy verification failed");
                // Move does not overwrite and throws if the destination already exists.
                File.Move(candidate, destination);
                committed.Add(destination);
            }
            catalog.MarkInitialized(profile.Id, null);
            return catalog.Get(profile.Id);
        }
        catch
        {
            // Only renamed files are deleted; the folders created for them remain.
            foreach (var item in committed) File.Delete(item);
            throw;
        }
        finally
        {
            // Copies already renamed no longer exist under their temporary names and are skipped.
            foreach (var item in journals.Where(File.Exists)) File.Delete(item);
            Directory.Delete(scratch, true);
        }
    }
}
