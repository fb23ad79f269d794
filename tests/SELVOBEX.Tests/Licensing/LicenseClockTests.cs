/*
 * Drives a LicenseService through a clock delegate that reads a local variable, so reassigning the
 * variable moves the service's time. A code valid for ten days is in grace at day 11 and expired
 * by day 20. A small step back is tolerated, but setting the clock back to day 1 is flagged and
 * keeps the verdict expired, even after activating again and in a new service over the same file.
 */
using System.Security.Cryptography;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.Tests.Licensing;

/// <summary>The licence clock: expiry is measured against trusted time, which a clock set back cannot lower.</summary>
public class LicenseClockTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selvobex-clock").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Setting_the_clock_back_is_detected_and_does_not_revive_an_expired_licence()
    {
        using var rsa = RSA.Create(2048);
        var (now, key, file) = (DateTime.UtcNow, rsa.ExportSubjectPublicKeyInfoPem(), Path.Combine(_dir, "license", "activation.lic"));
        var clock = now;
        var service = new LicenseService(file, key, () => clock);
        var code = ActivationCodeCodec.Create(new("L-1", "Test", service.DeviceId, now.AddMinutes(-5), now.AddDays(10), false, ["core"]), rsa.ExportPkcs8PrivateKeyPem());
        Assert.Equal(LicenseStatus.Valid, service.Activate(code).Status);
        clock = now.AddDays(11);
        Assert.Equal(LicenseStatus.Grace, service.GetStatus().Status);
        clock = now.AddDays(20);
        Assert.Equal((LicenseStatus.Expired, LicenseStage.Expired, false), (service.GetStatus().Status, service.Notice().Stage, service.ClockBehind));
        // Being five minutes behind the latest time seen is not flagged.
        clock = now.AddDays(20).AddMinutes(-5);
        Assert.False(service.ClockBehind);
        clock = now.AddDays(1); // set back; pasting the code again (judged by the wall clock) changes nothing
        service.Activate(code);
        var restarted = new LicenseService(file, key, () => clock);
        Assert.Equal((true, LicenseStatus.Expired), (service.ClockBehind, service.GetStatus().Status));
        // The restarted service reports the same, so the latest time seen outlives the first
        // service object.
        Assert.Equal((true, LicenseStatus.Expired), (restarted.ClockBehind, restarted.GetStatus().Status));
    }
}
