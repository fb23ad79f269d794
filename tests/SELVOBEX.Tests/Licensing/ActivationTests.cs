/*
 * Exercises device activation with a LicenseService over a license file in a per-test temporary
 * directory, built with the embedded current and retired public keys. Codes are signed with RSA
 * keys the tests generate, which none of the embedded keys match, so the service must refuse them
 * and write nothing. ActivationCodeCodec.Validate under a generated key tells valid, wrong-device,
 * expired and malformed codes apart. One test also starts ActivationServer on a loopback port and
 * points OnlineActivation at it through an environment variable.
 */
using System.Security.Cryptography;
using SELVOBEX.POS.Desktop;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Licensing.Services;
using PublicKey = SELVOBEX.POS.Licensing.PublicKey;

namespace SELVOBEX.Tests.Licensing;

public class ActivationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selvobex-lic").FullName;
    /// <summary>
    /// The license folder is never created here, so File.Exists staying false shows that a refused
    /// code was not saved.
    /// </summary>
    private string LicenseFile => Path.Combine(_dir, "license", "activation.lic");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Issued five minutes before now and, unless an expiry is given, expiring 30 days after it,
    /// with the core and web features.
    /// </summary>
    private static LicenseDocument Document(DateTime now, string deviceId, DateTime? expires = null) =>
        new("L-1", "Test", deviceId, now.AddMinutes(-5), expires ?? now.AddDays(30), false, ["core", "web"]);

    [Fact]
    public void A_fresh_device_runs_the_trial()
    {
        var status = new LicenseService(LicenseFile, PublicKey.Current, null, PublicKey.Retired).GetStatus();

        Assert.Equal(LicenseStatus.Trial, status.Status);
        Assert.Equal("TRIAL", status.License!.LicenseId);
        // The trial grants only core, whatever features a code would carry.
        Assert.Equal(["core"], status.License.Features);
    }

    [Fact]
    public void A_code_not_signed_by_the_embedded_keys_is_refused_and_not_saved()
    {
        using var rsa = RSA.Create(3072);
        var service = new LicenseService(LicenseFile, PublicKey.Current, null, PublicKey.Retired);
        // The device id matches the service, so the signature is the only thing wrong with this
        // code.
        var code = ActivationCodeCodec.Create(Document(DateTime.UtcNow, service.DeviceId), rsa.ExportPkcs8PrivateKeyPem());

        Assert.Equal(LicenseStatus.InvalidSignature, ActivationCodeCodec.Validate(code, PublicKey.Trusted, service.DeviceId, DateTime.UtcNow).Status);
        Assert.Equal(LicenseStatus.InvalidSignature, service.Activate(code).Status);
        Assert.False(File.Exists(LicenseFile));
        Assert.Equal(LicenseStatus.Trial, service.GetStatus().Status);
    }

    [Fact]
    public async Task A_restore_from_the_activation_server_stand_in_is_refused_and_the_device_stays_on_the_trial()
    {
        // Port 0 lets the system pick a free port, and server.Urls then reports the address it
        // bound.
        await using var server = ActivationServer.Server.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        // Environment variables are process-wide, so this one is cleared in the finally block
        // before other tests run.
        Environment.SetEnvironmentVariable(OnlineActivation.OriginVariable, server.Urls.Single());
        var service = new LicenseService(LicenseFile, PublicKey.Current, null, PublicKey.Retired);
        var online = new OnlineActivation(service);

        try { Assert.Equal("No new activation is available; the saved license is unchanged.", await online.RestoreAsync()); }
        finally { Environment.SetEnvironmentVariable(OnlineActivation.OriginVariable, null); }
        Assert.False(online.Installed);
        Assert.Equal(LicenseStatus.Trial, service.GetStatus().Status);
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public void A_signed_code_is_judged_by_device_then_expiry()
    {
        using var rsa = RSA.Create(3072);
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        var now = DateTime.UtcNow;
        string Sign(LicenseDocument d) => ActivationCodeCodec.Create(d, rsa.ExportPkcs8PrivateKeyPem());
        var device = DeviceFingerprint.GetCurrentDeviceId();

        Assert.Equal(LicenseStatus.Valid, ActivationCodeCodec.Validate(Sign(Document(now, device)), key, device, now).Status);
        Assert.Equal(LicenseStatus.WrongDevice, ActivationCodeCodec.Validate(Sign(Document(now, "D2-OTHER")), key, device, now).Status);
        // Each failing code has a single fault: another device, or an expiry one day past.
        Assert.Equal(LicenseStatus.Expired, ActivationCodeCodec.Validate(Sign(Document(now, device, now.AddDays(-1))), key, device, now).Status);
        Assert.Equal(LicenseStatus.Malformed, ActivationCodeCodec.Validate("hello", key, device, now).Status);
    }
}
