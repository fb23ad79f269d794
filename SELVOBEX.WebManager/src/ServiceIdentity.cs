/*
 * Names and folders of the two Windows services that can run for one data folder: the connected
 * cashier service and the independent web service. Both derive a 16-hex key from the full,
 * upper-cased data root, so every installation gets its own service name and its own folder under
 * the common application-data folder. CashierServiceStatus is the JSON status file the cashier
 * service writes on every tick and the desktop reads to tell whether the service is hosting.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SELVOBEX.WebManager;

public sealed record CashierServiceIdentity(string Root, string Folder, string Name, string Database, string StatusFile)
{
    /// <summary>
    /// Twelve characters, so "SELVOBEX Connected Cashiers " + Name[12..] shows the key alone.
    /// </summary>
    public const string Prefix = "SELVOBEXCash";

    public static CashierServiceIdentity ForRoot(string root)
    {
        var full = ServiceKeys.Root(root);
        var key = ServiceKeys.Key(full);
        var folder = Path.Combine(ServiceKeys.Base("SELVOBEX-Cashier"), key);
        return new(full, folder, Prefix + key, Path.Combine(full, "data", "smcopos.db"), Path.Combine(folder, "status.json"));
    }
}

public sealed record WebServiceIdentity(string Root, string Folder, string Name, string Database)
{
    public const string Prefix = "SELVOBEXWebM";

    public static WebServiceIdentity ForRoot(string root)
    {
        var full = ServiceKeys.Root(root);
        var key = ServiceKeys.Key(full);
        return new(full, Path.Combine(ServiceKeys.Base("SELVOBEX-WebManager"), key),
            Prefix + key, Path.Combine(full, "data", "smcopos.db"));
    }
}

internal static class ServiceKeys
{
    /// <summary>
    /// Set only for tests and console runs: replaces the common application-data folder that
    /// holds the service folders.
    /// </summary>
    public const string BaseVariable = "SELVOBEX_SERVICE_DATA";
    internal static string Base(string kind) => Path.Combine(
        Environment.GetEnvironmentVariable(BaseVariable) is { Length: > 0 } custom ? Path.GetFullPath(custom) : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), kind);
    /// <summary>Full path without a trailing separator, so "C:\x\" and "C:\x" name one service.</summary>
    internal static string Root(string root) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    /// <summary>The first 16 hex characters (64 bits) of SHA-256 over the upper-cased full path.</summary>
    internal static string Key(string fullRoot) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullRoot.ToUpperInvariant())))[..16];
}

/// <summary>
/// States: running, standby, disabled, unlicensed, error, stopped. Port and the certificate fields
/// are set only while a listener runs (standby keeps the port).
/// </summary>
public sealed record CashierServiceStatus(string State, string? Error, DateTime At, int? Port = null,
    string? CertificateSha256 = null, string? PublicKeySha256 = null, DateTime? CertificateNotAfterUtc = null)
{
    /// <summary>The service writes every few seconds; older than this it counts as not responding.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(30);

    /// <summary>Fresh when written within FreshFor and not more than a minute ahead of now.</summary>
    public bool Fresh(DateTime now) => now - At <= FreshFor && At <= now.AddMinutes(1);
    public bool Hosting(DateTime now) => State == "running" && Fresh(now);

    /// <summary>A missing, oversized (over 8 KiB) or unreadable file gives null.</summary>
    public static CashierServiceStatus? Read(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 8192) return null;
            return JsonSerializer.Deserialize<CashierServiceStatus>(File.ReadAllBytes(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Written to a temporary file and moved over the old one, so a reader never sees half a file.</summary>
    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(path, JsonSerializer.SerializeToUtf8Bytes(this));
    }
}
