/*
 * Seals each unit record as JSON under Windows DPAPI in a per-environment folder and reads it back
 * the same way. Get and Put check the scope marker on every call, so an existing instance follows
 * a profile's move from user to machine scope without being rebuilt. ConvertToMachineScope
 * re-seals every user-scope record as a verified machine-scope copy and writes the marker only
 * afterwards. From then on Get, Put and Exists address only the .msealed files. Reads, writes and
 * the migration share one static lock and a temp-then-move write.
 */
namespace SELVOBEX.POS.Zatca;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Concrete, DPAPI-backed storage for the ONE device-unit certificate tree.
// Every environment gets its own vault directory and every record is sealed
// with an environment-specific purpose, so two environments never mix.
//
// Windows-only protection (ProtectedData/DPAPI). On non-Windows the reading,
// writing and migration calls fail fast with PlatformNotSupportedException;
// nothing here falls back to soft obfuscation.

public sealed class ZatcaProtectedVault : IZatcaVault
{
    // A profile directory whose records are sealed under machine scope
    // carries this root marker file.
    private const string MachineMarker = "machine-scope.v1";

    // Vault file operations are serialised through this lock.
    private static readonly object IoLock = new();

    /// <summary>
    /// Folder "zatca-unit-{Key}" under the given root; it holds every record, the marker and any
    /// leftover .new temp files.
    /// </summary>
    private readonly string _directory;

    /// <summary>
    /// Nothing is created on disk here; the folder appears on the first Put.
    /// </summary>
    public ZatcaProtectedVault(ZatcaEnvironment environment, string root)
    {
        Environment = environment;
        _directory = Directory(root, environment);
    }

    public ZatcaEnvironment Environment { get; }

    /// <summary>
    /// Shared by the instance and the static members, so IsMachineScope and ConvertToMachineScope
    /// look in the same folder as Get and Put.
    /// </summary>
    private static string Directory(string root, ZatcaEnvironment environment) =>
        Path.Combine(root, "zatca-unit-" + environment.Key);

    // The installed scope is a per-PROFILE property (file marker), not a
    // construction flag.
    private bool Machine => File.Exists(Path.Combine(_directory, MachineMarker));

    /// <summary>
    /// The pattern admits no dot or path separator, so an id cannot leave the folder or name the
    /// marker or a temp file. For example, id "cert-1" maps to "cert-1.sealed" in user scope or
    /// "cert-1.msealed" in machine scope, so both copies can sit side by side.
    /// </summary>
    private string RecordFile(string id, bool machine)
    {
        // Canonical loaded-tree records align to MaxLength 120.
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,120}$"))
        {
            throw new ArgumentException("Invalid vault record id");
        }

        return Path.Combine(_directory, id + (machine ? ".msealed" : ".sealed"));
    }

    /// <summary>
    /// Used as DPAPI entropy, which must match on unprotect, so a sealed file renamed to another id
    /// or copied to another environment fails to open.
    /// </summary>
    private static byte[] Purpose(ZatcaEnvironment environment, string id)
        => Encoding.UTF8.GetBytes($"selvobex.zatca.{environment.Key}:{id}:v1");

    private static DataProtectionScope Scope(bool machine) =>
        machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    /// <summary>
    /// Checks only the file for the current scope and does no decryption. After migration, leftover
    /// .sealed files do not count. A malformed id throws instead of returning false.
    /// </summary>
    public bool Exists(string id) => File.Exists(RecordFile(id, Machine));

    /// <summary>
    /// Reading the marker inside the lock keeps the chosen scope and file name consistent. A
    /// missing file, a wrong purpose or scope, or JSON that is not an object (for example an array)
    /// all throw rather than return null.
    /// </summary>
    public JsonObject Get(string id)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException(); }
        lock (IoLock)
        {
            var machine = Machine;
            var bytes = ProtectedData.Unprotect(
                File.ReadAllBytes(RecordFile(id, machine)),
                Purpose(Environment, id), Scope(machine));
        try
        {
            return JsonNode.Parse(bytes) as JsonObject
                ?? throw new InvalidDataException("Invalid vault record");
        }
        finally
        {
            // Only the decrypted byte buffer is wiped; the returned JsonObject still holds the
            // values.
            CryptographicOperations.ZeroMemory(bytes);
        }
        }
    }

    public void Put(string id, JsonObject value)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException(); }
        lock (IoLock)
        {
            // Needed on the first Put, because the constructor does not create the folder.
            System.IO.Directory.CreateDirectory(_directory);
            var payload = Encoding.UTF8.GetBytes(value.ToJsonString());
            try
            {
                Write(RecordFile(id, Machine), ProtectedData.Protect(
                    payload, Purpose(Environment, id), Scope(Machine)));
            }
            finally
            {
                // Only the plaintext is wiped; the protected bytes carry no readable content.
                CryptographicOperations.ZeroMemory(payload);
            }
        }
    }

    /// <summary>
    /// Same marker test as the instance property, but without an instance or the lock.
    /// </summary>
    public static bool IsMachineScope(string root, ZatcaEnvironment environment)
        => File.Exists(Path.Combine(Directory(root, environment), MachineMarker));

    // Installation-scope migration. Idempotent: every current-user record is
    // unprotected and re-protected under LocalMachine into a machine-scope
    // file, and each copy is VERIFIED. The marker is written only after every
    // record has a verified machine copy, so a crash never leaves a marker
    // beside an incomplete tree.
    public static int ConvertToMachineScope(string root, ZatcaEnvironment environment)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException(); }
        var directory = Directory(root, environment);
        lock (IoLock)
        {
            // With no folder there is nothing to migrate, and no marker is written.
            if (!System.IO.Directory.Exists(directory)) { return 0; }
            var marker = Path.Combine(directory, MachineMarker);
            // A second call does no work and reports how many machine-scope files exist.
            if (File.Exists(marker))
            {
                return System.IO.Directory.GetFiles(directory, "*.msealed").Length;
            }

            var converted = 0;
            foreach (var file in System.IO.Directory.GetFiles(directory, "*.sealed"))
            {
                // For example, "cert-1.sealed" yields id "cert-1".
                var id = Path.GetFileNameWithoutExtension(file);
                // Canonical loaded-tree records align to MaxLength 120.
                if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,120}$"))
                {
                    // Skipped files are neither counted nor converted, and they do not block the
                    // marker.
                    continue;
                }

                var purpose = Purpose(environment, id);
                // Works only for the Windows user who sealed the record. A failure throws before
                // the marker is written, so a later call retries the whole folder.
                var plain = ProtectedData.Unprotect(
                    File.ReadAllBytes(file), purpose, DataProtectionScope.CurrentUser);
                try
                {
                    // Overwrites a machine copy left by an interrupted earlier run. The user-scope
                    // original is not deleted here.
                    var target = Path.Combine(directory, id + ".msealed");
                    Write(target, ProtectedData.Protect(
                        plain, purpose, DataProtectionScope.LocalMachine));
                    // Verify the machine copy round-trips exactly before the
                    // marker is allowed to be written.
                    var check = ProtectedData.Unprotect(
                        File.ReadAllBytes(target), purpose, DataProtectionScope.LocalMachine);
                    try
                    {
                        // Also returns false when the lengths differ, so a truncated copy fails
                        // the check.
                        if (!CryptographicOperations.FixedTimeEquals(check, plain))
                        {
                            throw new CryptographicException("Vault record verification failed");
                        }
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(check);
                    }
                    converted++;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }

            // Only the marker's existence is ever checked; its content is a round-trip UTC
            // timestamp. A folder with no .sealed files still gets the marker and returns 0.
            Write(marker, Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("O")));
            return converted;
        }
    }

    // Durable temp→move with write-through: a power-cut must not leave a
    // half-written vault record or marker.
    private static void Write(string target, byte[] bytes)
    {
        // The temp file sits beside the target, so the move stays within one folder.
        var temp = target + ".new";
        // FileMode.Create truncates a .new file left by an earlier crash. The using block closes
        // the handle before the move.
        using (var stream = new FileStream(
                   temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                   FileOptions.WriteThrough))
        {
            stream.Write(bytes);
        }

        // Replaces any existing record or marker in one step.
        File.Move(temp, target, overwrite: true);
    }
}
