/*
 * A hosted loop that decides on each pass between two modes. If a follow-up configuration file
 * exists under the owner root, it stops any web host and keeps at most one follow-up tick in
 * flight. Otherwise it reads the web options from the local SQLite settings table and then starts,
 * restarts or stops the HTTPS management host, depending on whether those options are enabled,
 * independent and licensed. Licence status comes from an activation file checked against the
 * embedded and retired public keys. Every outcome is reported through the profile's State calls.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.WebManager;
using SELVOBEX.WebManager.Followup;
using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SELVOBEX.WebService;

internal sealed class WebWorker(ServiceProfile profile) : BackgroundService
{
    /// <summary>
    /// Passed together with PublicKey.Retired as the candidate verification keys, so an activation
    /// file signed with any of them can validate.
    /// </summary>
    internal const string ProductionKey = "-----BEGIN PUBLIC KEY-----\r\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx75vmufZdBCGI0oq8H8M\r\nvbsJVTT9aVCUvu3BtVCp5hUj9dLj5nTFC1966l3Biu+CxfzQ3sL6AeD+pm9IPGYi\r\nJk1vzYXy54WZ+dSmOw5oGZakOPUAP5c/4jDQD6x6lURpvQp7oXOJ0pj3THuQKRg3\r\nExHYxIYveu9cZgHt2oKhcSgcVc+rT7DqJ9OhjBrGPNg9DYIGrFxn1KRT1OoFVtEw\r\n5V+g2MyHavXKA0UG8Ntef0lR0wMvdTZ5bF7akX/mTATi/0SWNZW2mOzc8hglIL6S\r\nvMYLSdxoL1B1QOnj41rVPRpM0Q81hhKseh0fvkF99b8/jhHXky1TNJyzE80rzIqG\r\nfXRKJmsSbrdVKJlTGDijehUzmCkk2Bw+pimylPAOmgVJH7kc5pzM0/0zYk2KkSCk\r\nkNAVVR5i03ec9gRghgXL2pGq7AjKw1DIQRWMtw3VnSEqKBqphy3HKbT/WFKE3/hU\r\niF8lRShJjzSeCIZ5I+g8ixrU98lOjpqW+JxRcibrWBbJAgMBAAE=\r\n-----END PUBLIC KEY-----";

    private ServiceProfile _profile = profile;
    /// <summary>
    /// Lazy, so each fingerprint is computed at most once per worker and only when a validation
    /// first needs it.
    /// </summary>
    private readonly System.Lazy<string> _device = new(DeviceFingerprint.GetCurrentDeviceId);
    private readonly System.Lazy<string> _legacy = new(DeviceFingerprint.GetLegacyDeviceId);
    /// <summary>
    /// Checks the pending file before the installed one, and uses the pending file only when it is
    /// fully Valid. A file larger than 16 KiB (16384 bytes) is skipped. Any exception, or no usable
    /// file, yields Missing.
    /// </summary>
    private LicenseValidationResult DeviceStatus()
    {
        try
        {
            var location = CompanyLocation.Resolve(_profile.OwnerRoot);
            foreach (var attempt in new[] { ".pending", "" })
            {
                var path = Path.Combine(location.Root, "license", $"activation.lic{attempt}");
                if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) continue;
                var raw = File.ReadAllText(path);
                var current = ActivationCodeCodec.Validate(raw, new[] { ProductionKey }.Concat(SELVOBEX.POS.Licensing.PublicKey.Retired), _device.Value, DateTime.UtcNow);
                // A device mismatch gets one retry with the legacy device id before the result is
                // judged.
                if (current.Status == LicenseStatus.DeviceMismatch)
                    current = ActivationCodeCodec.Validate(raw, new[] { ProductionKey }.Concat(SELVOBEX.POS.Licensing.PublicKey.Retired), _legacy.Value, DateTime.UtcNow);
                if (attempt == ".pending" && current.Status != LicenseStatus.Valid) continue;
                // An expired licence still inside the grace window is reported as
                // SubscriptionDegraded rather than Expired. For example, a licence expiring at
                // time E, checked before E plus Grace, becomes degraded.
                if (current.Status == LicenseStatus.Expired && current.License?.ExpiresAtUtc is { } expires && DateTime.UtcNow < expires + LicenseService.Grace)
                    current = current with { Status = LicenseStatus.SubscriptionDegraded };
                return current;
            }
        }
        catch { }
        return new LicenseValidationResult(LicenseStatus.Missing, "License missing", null);
    }
    /// <summary>
    /// Re-reads the activation files on every call, and the host receives this as a delegate, so
    /// licence changes take effect without a restart.
    /// </summary>
    private bool Licensed() => WebFeaturePolicy.Allows(CompanyLicenseService.ForRoot(DeviceStatus(), _profile.OwnerRoot));

    /// <summary>
    /// Decrypts the key file with machine scope. The decrypted bytes are zeroed in every case, and
    /// the certificate is disposed if trust validation throws, so callers only ever receive a
    /// validated certificate.
    /// </summary>
    private X509Certificate2 Certificate(WebManagerOptions options)
    {
        var protectedKey = File.ReadAllBytes(Path.Combine(_profile.Folder, "server.machine"));
        var key = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.LocalMachine);
        try
        {
            var certificate = new X509Certificate2(key, (string?)null, X509KeyStorageFlags.UserKeySet);
            try
            {
                using var trust = new X509Certificate2(File.ReadAllBytes(Path.Combine(_profile.Folder, "trust.cer")));
                WebCertificateFactory.ValidateServer(certificate, trust, options);
                return certificate;
            }
            catch { certificate.Dispose(); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Redirects are disabled and calls time out after 20 seconds. This client serves the
        // follow-up runner for the worker's whole lifetime.
        using var mainSweepApi = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = FollowupClient.Origin,
            Timeout = TimeSpan.FromSeconds(20)
        };
        var followup = new FollowupRunner(_profile.OwnerRoot, () => CompanyLicenseService.ForRoot(DeviceStatus(), _profile.OwnerRoot), new FollowupClient(mainSweepApi));
        Task? followupTask = null;
        WebManagerHost? server = null; WebManagerOptions? running = null;
        // On shutdown the finally block disposes any host and awaits the follow-up tick, which
        // swallows its own exceptions. Only then is the stopped state reported.
        try
        {
        try
        {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The mere presence of the configuration file selects follow-up mode, even when
                // the file disables it, and the web host is always stopped in this mode.
                if (File.Exists(FollowupFiles.ConfigurationPath(_profile.OwnerRoot)))
                {
                    if (server is not null) { await server.DisposeAsync(); server = null; running = null; }
                    var config = FollowupFiles.Read(_profile.OwnerRoot);
                    if (config is not null && config.Enabled)
                    {
                        // A new tick starts only once the previous one has finished. Passing
                        // CancellationToken.None ensures the task always starts, and failures
                        // inside it become an error state instead of faulting the loop.
                        if (followupTask is null || followupTask.IsCompleted)
                            followupTask = Task.Run(async () => { try { await followup.TickAsync(DateTime.UtcNow, stoppingToken); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { } catch { _profile.State("error", null, "Follow-up needs attention"); } }, CancellationToken.None);
                        _profile.State("running", "SELVOBEX متابعة", null);
                    }
                    else _profile.State("stopped", null, null);
                    // Follow-up mode polls every 3 seconds and skips the 5-second delay at the
                    // bottom of the loop.
                    await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);
                    continue;
                }

                // Read-only and unpooled, so each pass opens and fully closes its own connection.
                await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _profile.Database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                await connection.OpenAsync(stoppingToken);
                await using var command = connection.CreateCommand();
                command.CommandText = "SELECT Value FROM AppSettings WHERE Key=$key"; command.Parameters.AddWithValue("$key", "Web.Configuration");
                var raw = await command.ExecuteScalarAsync(stoppingToken) as string;
                // A missing row or a JSON null falls back to default options. If Validate throws,
                // the generic catch below handles it.
                var options = raw is not null
                    ? JsonSerializer.Deserialize<WebManagerOptions>(raw) ?? new WebManagerOptions()
                    : new WebManagerOptions();
                options.Validate();
                if (!options.Enabled || !options.IndependentHost || !Licensed())
                {
                    if (server is not null) { await server.DisposeAsync(); server = null; running = null; }
                    _profile.State("stopped", null, options.Enabled && !Licensed() ? "ميزة الويب غير مرخصة / Web is not licensed" : null);
                }
                else if (options != running || server is null)
                {
                    // A restart happens when the options differ from the running ones or no host
                    // exists. LAN exposure without a managed certificate is refused before the old
                    // host is disposed.
                    if (!options.ManagedCertificate && options.Lan) throw new InvalidOperationException("Independent HTTPS requires a managed certificate");
                    if (server is not null) { await server.DisposeAsync(); server = null; running = null; }
                    var location = CompanyLocation.Resolve(_profile.OwnerRoot);
                    var companyId = CompanyLocation.Identity(_profile.OwnerRoot);
                    // The certificate, company directory and licence are supplied as delegates, so
                    // the host can fetch them when it needs them.
                    server = await WebManagerHost.StartAsync(_profile.Database, Path.Combine(_profile.Folder, "session-keys"), options, Licensed, stoppingToken,
                        () => Certificate(options),
                        includeRemote => WebCompanyDirectory.Read(location.Root, DeviceStatus(), companyId, includeRemote),
                        () => CompanyLicenseService.ForRoot(DeviceStatus(), _profile.OwnerRoot));
                    // Recorded only after a successful start, so a failed start is retried on the
                    // next pass.
                    running = options;
                }
                if (server is not null) _profile.State("running", options.LocalUrl, null);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch { if (server is not null) { await server.DisposeAsync(); server = null; running = null; } _profile.State("error", null, "تعذر تشغيل الهوست. راجع الترخيص والإعداد والشهادة وصلاحيات ملفات البيانات. / Check license, settings, certificate and data-file permissions."); }
            // Any failure in the pass disposes the host and reports an error, and the next pass
            // retries. A cancellation during this delay exits through the outer catch.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
    finally { if (server is not null) await server.DisposeAsync(); if (followupTask is not null) await followupTask; _profile.State("stopped", null, null); }
    }
}
