/*
 * Keeps the primary machine's cashier TLS certificate in a file protected with DPAPI machine
 * scope, and issues pairing codes that cashier terminals redeem. LoadForHost reads the vault and,
 * when the certificate is close to expiry, renews it through Renew and saves it through
 * SaveMachine before returning a serving certificate. Create makes the first certificate.
 * CreateAsync checks the request, then stores a hashed code in one settings row. FindAsync and
 * ConsumeAsync later read and rewrite that same row, and each read drops expired entries.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.WebManager;

public sealed class CentralHostBusyException() : InvalidOperationException("الكاشيرات المرتبطة تعمل من خدمة Windows أو نسخة أخرى على هذا الجهاز / Connected cashiers are served by the Windows service or another instance on this device");

/// <summary>DPAPI machine store: it follows the Windows installation instead of a user or disk serial.</summary>
public static class CentralCertificateVault
{
    /// <summary>
    /// Renewal starts once fewer than 60 days remain. A certificate expiring in 45 days gives 45
    /// &lt; 60 and is renewed, while one with 90 days left is kept.
    /// </summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromDays(60);
    /// <summary>
    /// Used as DPAPI entropy for both Protect and Unprotect, so changing this text makes existing
    /// vault files unreadable.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("SELVOBEX.central.certificate.machine.v1");
    /// <summary>
    /// Serializes vault reads and writes within this process, so a read never overlaps the file
    /// replacement in SaveMachine.
    /// </summary>
    private static readonly object Gate = new();
    public static string MachineFile(string root) => Path.Combine(root, "central-security", "server.machine");
    public static bool HasMachine(string root) => File.Exists(MachineFile(root));
    public static byte[] ReadMachine(string root)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        lock (Gate)
        {
            var path = MachineFile(root);
            // Files over 64 KiB are refused before being read into memory. Length throws if the
            // file is absent.
            if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Invalid cashier certificate vault");
            // LocalMachine scope means any account on this Windows installation can decrypt the
            // file, but a copy taken to another machine cannot.
            return ProtectedData.Unprotect(File.ReadAllBytes(path), Purpose, DataProtectionScope.LocalMachine);
        }
    }
    public static void SaveMachine(string root, byte[] pfx)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Opened with an ephemeral key set only to prove the PFX carries an RSA private key before
        // anything is written.
        using (var cert = new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.EphemeralKeySet))
        {
            if (!cert.HasPrivateKey || cert.GetRSAPrivateKey() is null) throw new InvalidDataException("Cashier certificate requires its RSA key");
        }
        lock (Gate)
        {
            var path = MachineFile(root);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var protectedBytes = ProtectedData.Protect(pfx, Purpose, DataProtectionScope.LocalMachine);
            var file = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The protected bytes go to a uniquely named temporary file, are flushed to disk and
            // are then moved over the vault. The vault path is therefore only replaced by a
            // complete file, and the finally block deletes the temporary file if the move never
            // happened.
            try
            {
                using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    output.Write(protectedBytes);
                    output.Flush(true);
                }
                File.Move(file, path, true);
            }
            finally { if (File.Exists(file)) File.Delete(file); }
        }
    }
    public static X509Certificate2 LoadForHost(string root, DateTimeOffset now)
    {
        if (!HasMachine(root)) throw new InvalidOperationException("جهّز خدمة الكاشيرات من البرنامج على الرئيسي أولًا / Prepare the cashier service from the primary application first");
        var host = ReadMachine(root);
        try
        {
            // The renewed bytes are saved before they replace the old buffer, so a failed save
            // throws and the host never serves a certificate missing from the vault.
            if (NeedsRenewal(host, now))
            {
                var renewed = Renew(host, now);
                SaveMachine(root, renewed);
                CryptographicOperations.ZeroMemory(host);
                host = renewed;
            }
            // Both buffers are zeroed in the finally block, leaving the returned certificate as
            // the only copy of the key material.
            return Serving(host);
        }
        finally { CryptographicOperations.ZeroMemory(host); }
    }
    public static X509Certificate2 Serving(byte[] pfx) => new(pfx, (string?)null, X509KeyStorageFlags.UserKeySet);
    /// <summary>
    /// Reloading RawData yields a certificate without the private key. The temporary copy that
    /// holds the key is disposed on return.
    /// </summary>
    public static X509Certificate2 Public(byte[] pfx)
    {
        using var temporary = new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.EphemeralKeySet);
        return new X509Certificate2(temporary.RawData);
    }
    public static bool NeedsRenewal(byte[] pfx, DateTimeOffset now)
    {
        using var cert = Public(pfx);
        // NotAfter is local time, so it is converted to UTC before the UTC now is subtracted.
        return cert.NotAfter.ToUniversalTime() - now.UtcDateTime < RenewBefore;
    }
    public static byte[] Create(DateTimeOffset now)
    {
        // The only place a new key is made. Renew reuses the existing key.
        using var key = RSA.Create(2048);
        using var cert = WebCertificateFactory.IssueCentral(key, CurrentDnsNames(), CurrentAddresses(), now);
        return cert.Export(X509ContentType.Pfx);
    }
    /// <summary>Same public identity, fresh leaf. Changing the key would invalidate every confirmed terminal.</summary>
    public static byte[] Renew(byte[] pfx, DateTimeOffset now)
    {
        using var existing = new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        using var key = existing.GetRSAPrivateKey() ?? throw new InvalidDataException("Cashier certificate requires its RSA key");
        using var copy = RSA.Create();
        // Copies the key into an RSA object independent of the certificate by exporting it as
        // encrypted PKCS#8 under a random one-time password and importing it again. The exported
        // bytes are zeroed once they are imported.
        var transient = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var bytes = key.ExportEncryptedPkcs8PrivateKey(transient, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1));
        try { copy.ImportEncryptedPkcs8PrivateKey(transient, bytes, out _); } finally { CryptographicOperations.ZeroMemory(bytes); }

        // Names and addresses from the old certificate's alternative-name extension are kept, and
        // the current ones are appended. An address that terminals already use therefore still
        // matches after the machine's addresses change.
        var previousSan = existing.Extensions.Cast<X509Extension>().FirstOrDefault(x => x.Oid?.Value == "2.5.29.17");
        var san = previousSan is null ? null : new X509SubjectAlternativeNameExtension(previousSan.RawData, false);
        var names = (san?.EnumerateDnsNames() ?? [])
            .Concat(CurrentDnsNames()).ToList();
        var addresses = (san?.EnumerateIPAddresses() ?? [])
            .Concat(CurrentAddresses()).ToList();
        using var renewed = WebCertificateFactory.IssueCentral(copy, names, addresses, now);
        // Renewal fails unless the new certificate carries exactly the old public key, which is
        // what PublicKeySha256 fingerprints.
        if (!renewed.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(existing.PublicKey.ExportSubjectPublicKeyInfo()))
            throw new CryptographicException("Renewal changed the cashier key");
        return renewed.Export(X509ContentType.Pfx);
    }
    private static IEnumerable<string> CurrentDnsNames() => new[] { "localhost", Environment.MachineName }.Where(x => !string.IsNullOrWhiteSpace(x));
    private static IEnumerable<IPAddress> CurrentAddresses()
    {
        // Loopback is always present. Only IPv4 unicast addresses of interfaces that are up are
        // added. If enumeration fails, the list keeps whatever was gathered so far.
        var result = new List<IPAddress> { IPAddress.Loopback };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up))
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address)) result.Add(address.Address);
        }
        catch (NetworkInformationException) { }
        return result;
    }
}

public static class CentralPairingInvitations
{
    public const string SettingKey = "Central.PairingIntents";
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// With 20 unexpired codes open, CreateAsync is rejected until one is consumed or expires.
    /// </summary>
    internal const int MaximumOpen = 20;
    /// <summary>
    /// The key fingerprint survives renewal, while CertificateSha256 changes with every renewal
    /// because it hashes the whole certificate.
    /// </summary>
    public static string PublicKeySha256(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    public static string CertificateSha256(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData));
    public static async Task<CentralConnectionInvitation> CreateAsync(PosDbContext db, IUserStore users, ILicenseService license, CentralCashierOptions options,
        X509Certificate2 certificate, Guid actor, Guid branch, string name, string endpoint, Guid? recoverTerminal = null, CancellationToken ct = default)
    {
        if (!options.Enabled) throw new InvalidOperationException("شغّل الجهاز كرئيسي أولًا / Enable primary mode first");
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Port != options.Port ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.AbsolutePath != "/" || !certificate.MatchesHostname(uri.Host, allowWildcards: false, allowCommonName: true))
            throw new ArgumentException("عنوان الاتصال لا يطابق شهادة الرئيسي / Connection address does not match the primary certificate");
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100) throw new ArgumentException("أدخل اسم الكاشير بحد100حرف / Enter a terminal name up to100 characters");
        if (!await db.Users.AnyAsync(x => x.Id == actor && x.IsActive, ct) || !(await users.GetPermissionCodesAsync(actor, ct)).Contains("settings.manage"))
            throw new UnauthorizedAccessException("ليست لديك صلاحية إعداد الكاشيرات / Cashier setup permission required");
        if (!await db.BusinessBranches.AnyAsync(x => x.Id == branch && x.IsActive, ct)) throw new ArgumentException("اختر فرعًا فعالًا / Select an active branch");
        if (!CentralFeaturePolicy.Allows(license.GetStatus(), false)) throw new UnauthorizedAccessException("Central pairing entitlement required");
        // For recovery, SingleAsync throws if no non-primary terminal has that id. The terminal
        // must also belong to the chosen, active branch.
        SELVOBEX.POS.Domain.Identity.CashierTerminal? target = recoverTerminal is { } targetId
            ? await db.CashierTerminals.AsNoTracking().SingleAsync(x => x.Id == targetId && !x.IsPrimary, ct) : null;
        if (target is not null && (target.BranchId != branch || !await db.BusinessBranches.AnyAsync(x => x.Id == target.BranchId && x.IsActive, ct)))
            throw new ArgumentException("اختر فرع الجهاز المسجل نفسه / Select the registered terminal's branch");
        // The licensed count applies only when a new active terminal would result. With a limit of
        // 5 and 5 active terminals, a new pairing fails, but recovering an already active terminal
        // passes.
        if ((target is null || !target.IsActive) && await db.CashierTerminals.CountAsync(x => x.IsActive, ct) >= CentralFeaturePolicy.Terminals(license.GetStatus()))
            throw new InvalidOperationException("بلغت عدد الكاشيرات المرخصة / Terminal limit reached");
        var now = DateTime.UtcNow;
        var (row, open) = await ReadAsync(db, now, ct);
        if (open.Count >= MaximumOpen) throw new InvalidOperationException("أكمل طلبات الربط السابقة أولًا / Complete existing pairing requests first");
        string code;
        // Codes are eight digits, from 10000000 to 99999999, since the upper bound is exclusive. A
        // draw whose hash is already open is redrawn, so each hash maps to one entry. Only the
        // hash is stored, and the plain code is returned once.
        do { code = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString(CultureInfo.InvariantCulture); } while (open.Any(x => x.CodeHash == WorkstationAdministration.Hash(code)));
        var expires = now.Add(Lifetime);
        open.Add(new(WorkstationAdministration.Hash(code), actor, branch, name.Trim(), expires, recoverTerminal));
        Write(db, row, open, actor);
        await db.SaveChangesAsync(ct);
        // Falls back to a fixed name when no company name setting exists.
        var companyName = await db.AppSettings.Where(x => x.Key == "Company.Name").Select(x => x.Value).SingleOrDefaultAsync(ct) ?? "SELVOBEX";

        // GetLeftPart(Authority) trims the endpoint to scheme, host and port.
        return new(uri.GetLeftPart(UriPartial.Authority), CertificateSha256(certificate), code, expires, options.CompanyId, companyName, recoverTerminal,
            PublicKeySha256(certificate));
    }
    /// <summary>
    /// Hashes the code the same way CreateAsync stored it. Null means the code is unknown or
    /// expired.
    /// </summary>
    internal static async Task<Intent?> FindAsync(PosDbContext db, string code, CancellationToken ct)
    {
        var hash = WorkstationAdministration.Hash(code);
        return (await ReadAsync(db, DateTime.UtcNow, ct)).Open.FirstOrDefault(x => x.CodeHash == hash);
    }
    /// <summary>
    /// Removes by hash and also persists the pruning of expired entries. The null actor leaves
    /// UpdatedById unchanged.
    /// </summary>
    internal static async Task ConsumeAsync(PosDbContext db, string codeHash, CancellationToken ct)
    {
        var (row, open) = await ReadAsync(db, DateTime.UtcNow, ct);
        open.RemoveAll(x => x.CodeHash == codeHash);
        Write(db, row, open, null);
        await db.SaveChangesAsync(ct);
    }
    private static async Task<(AppSetting? Row, List<Intent> Open)> ReadAsync(PosDbContext db, DateTime now, CancellationToken ct)
    {
        var row = await db.AppSettings.SingleOrDefaultAsync(x => x.Key == SettingKey, ct);
        List<Intent> loaded;
        // A missing row, an empty value, null JSON and malformed JSON all yield an empty list,
        // which discards outstanding codes instead of throwing.
        try { loaded = row is { Value.Length: > 0 } ? JsonSerializer.Deserialize<List<Intent>>(row.Value) ?? [] : []; }
        catch (JsonException) { loaded = []; }
        // Keeps entries expiring after now but no later than now plus Lifetime. An entry claiming
        // 15 minutes left is out of range and dropped.
        return (row, loaded.Where(x => x.ExpiresUtc > now && x.ExpiresUtc <= now.Add(Lifetime)).ToList());
    }
    private static void Write(PosDbContext db, AppSetting? setting, List<Intent> open, Guid? actor)
    {
        var value = JsonSerializer.Serialize(open);
        // The first write adds the row. Later writes update it in place and set UpdatedById only
        // when an actor is given. Callers save the changes.
        if (setting is null) db.AppSettings.Add(new() { Key = SettingKey, Value = value, CreatedById = actor });
        else { setting.Value = value; if (actor is not null) setting.UpdatedById = actor; }
    }
    /// <summary>
    /// Serialized as JSON into the setting. TargetTerminal is set only when an existing terminal is
    /// being recovered.
    /// </summary>
    internal sealed record Intent(string CodeHash, Guid Actor, Guid Branch, string Name, DateTime ExpiresUtc, Guid? TargetTerminal = null);
}
