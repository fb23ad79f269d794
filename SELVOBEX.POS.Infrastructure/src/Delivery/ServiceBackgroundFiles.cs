/*
 * Keeps the store's background-job settings in a machine-protected file under the root's
 * central-security folder and accepts them only when they pass validation and belong to the root's
 * company. Read and Save share one entropy value and the same LocalMachine protection, and the
 * delivery outbox uses them too. The backup and delivery revision checks compare revision files on
 * disk with the revisions saved in the settings. Status and configuration files are replaced
 * through Atomic, so a reader sees either the old file or the new one in full.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELVOBEX.POS.Licensing.Companies;

namespace SELVOBEX.POS.Infrastructure.Delivery;

/// <summary>
/// Job state as written by WriteStatus and read back by Status; the last-run times and the error
/// are optional and default to null.
/// </summary>
public sealed record ServiceBackgroundStatus(DateTime At, string State, DateTime? LastBackupUtc = null,
    DateTime? LastDeliveryUtc = null, string? Error = null);

public static class ServiceBackgroundFiles
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SELVOBEX.background-jobs.v1");
    public static string ConfigurationPath(string root) => Path.Combine(Path.GetFullPath(root), "central-security", "background-jobs.machine");
    public static string StatusPath(string root) => Path.Combine(Path.GetFullPath(root), "central-security", "background-status.json");
    public static string BackupRevisionPath(string root) => Path.Combine(Path.GetFullPath(root), "central-security", "backup-source.revision");
    /// <summary>
    /// Returns true when backups are off; otherwise the revision file must exist and its trimmed
    /// text must equal the saved revision.
    /// </summary>
    public static bool BackupSourceMatches(string root, ServiceBackgroundSettings settings) =>
        !settings.Backups || (File.Exists(BackupRevisionPath(root)) && File.ReadAllText(BackupRevisionPath(root)).Trim() == settings.BackupSourceRevision);
    public static string RevisionPath(string root) => Path.Combine(Path.GetFullPath(root), "central-security", "delivery-source.revision");
    /// <summary>
    /// Same rule as BackupSourceMatches, applied to Telegram delivery and the delivery revision
    /// file.
    /// </summary>
    public static bool SourceMatches(string root, ServiceBackgroundSettings settings) =>
        !settings.Telegram || (File.Exists(RevisionPath(root)) && File.ReadAllText(RevisionPath(root)).Trim() == settings.SourceRevision);
    public static string OutboxPath(string root) => Path.Combine(Path.GetFullPath(root), "central-security", "service-outbox");
    [SupportedOSPlatform("windows")]
    public static ServiceBackgroundSettings? Read(string root)
    {
        var path = ConfigurationPath(root);
        if (!File.Exists(path)) return null;
        // Files over 128 KiB are rejected before they are unprotected.
        if (new FileInfo(path).Length > 128 * 1024) throw new InvalidDataException("Invalid background configuration size");
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
        try
        {
            var settings = JsonSerializer.Deserialize<ServiceBackgroundSettings>(plain)
                ?? throw new InvalidDataException("Invalid background configuration");
            settings.Validate();
            if (settings.CompanyId != CompanyLocation.Identity(root)) throw new InvalidDataException("Background configuration belongs to another company");
            return settings;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    [SupportedOSPlatform("windows")]
    public static bool Enabled(string root, Func<ServiceBackgroundSettings, bool> feature)
    {
        // Unreadable, inaccessible, undecryptable or malformed files count as disabled, but
        // InvalidDataException from Read, such as a size or company mismatch, still reaches the
        // caller.
        try
        {
            var settings = Read(root);
            return settings is not null && settings.Enabled && feature(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return false; }
    }
    [SupportedOSPlatform("windows")]
    public static void Save(string root, ServiceBackgroundSettings settings)
    {
        // Runs the same checks as Read, so Read can load any file Save writes for the same
        // company.
        settings.Validate();
        if (settings.CompanyId != CompanyLocation.Identity(root)) throw new InvalidDataException("Company identity mismatch");
        var path = ConfigurationPath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(settings);
        byte[] protectedBytes;
        try { protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        Atomic(path, protectedBytes);
    }
    [SupportedOSPlatform("windows")]
    public static ProtectedDeliveryOutbox<ServiceDeliveryJob> Outbox(string root) => new(OutboxPath(root),
        bytes => ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine),
        bytes => ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine),
        job => job.Channel == "telegram" && job.Text.Length is > 0 and <= 4000 && job.Attempts is >= 0 and <= 100 &&
            job.AuthorId.HasValue && job.DestinationHash is { Length: 64 } &&
            job.Purpose is "consistency" or "closing" or "fiscal");
    /// <summary>
    /// Hashes the token and chat id joined by a newline; the uppercase SHA-256 hex is 64
    /// characters, the length the outbox requires.
    /// </summary>
    public static string Destination(ServiceBackgroundSettings value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value.BotToken + "\n" + value.ChatId)));
    public static ServiceBackgroundStatus? Status(string root)
    {
        try
        {
            var path = StatusPath(root);
            // Returns null for a file that is missing, over 16 KiB, unreadable or malformed, so
            // callers cannot tell these cases apart.
            return File.Exists(path) && new FileInfo(path).Length <= 16 * 1024
                ? JsonSerializer.Deserialize<ServiceBackgroundStatus>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    public static void WriteStatus(string root, ServiceBackgroundStatus status) =>
        Atomic(StatusPath(root), JsonSerializer.SerializeToUtf8Bytes(status));
    public static void Atomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A new GUID gives each write its own temp name, and CreateNew fails rather than reuse an
        // existing file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(bytes); stream.Flush(flushToDisk: true); }
            // Replaces the target only after the bytes have been flushed to disk; if an earlier
            // step throws, the finally block deletes the temp file.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
