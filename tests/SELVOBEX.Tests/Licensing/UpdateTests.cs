using System.Security.Cryptography;
using System.Text.Json;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Security;
using static SELVOBEX.POS.Licensing.Security.UpdateManifestCodec;
using PublicKey = SELVOBEX.POS.Licensing.PublicKey;

namespace SELVOBEX.Tests.Licensing;

/// <summary>App update manifests: trusted only when signed by a trusted key and unchanged; test manifests are signed with a key the test makes.</summary>
public class UpdateTests : IDisposable
{
    private readonly RSA _rsa = RSA.Create(2048);
    private string Key => _rsa.ExportSubjectPublicKeyInfoPem();
    private UpdateManifest Signed => Sign(new("2.1.0", "https://updates.example/selvobex-2.1.0.exe", new string('a', 64),
        new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc), "Fixes"), _rsa.ExportPkcs8PrivateKeyPem());
    public void Dispose() => _rsa.Dispose();

    [Fact]
    public void A_manifest_is_trusted_only_under_the_key_that_signed_it_and_only_unchanged()
    {
        var manifest = Signed;
        Assert.Equal(new string('A', 64), manifest.Sha256);
        Assert.True(Verify(Deserialize(Serialize(manifest))!, Key));
        Assert.All(PublicKey.Trusted, key => Assert.False(Verify(manifest, key)));
        Assert.False(Verify(manifest with { InstallerUrl = "https://other.example/setup.exe" }, Key));
        Assert.False(Verify(manifest with { Sha256 = new string('B', 64) }, Key));
    }

    [Fact]
    public void A_malformed_manifest_is_refused()
    {
        Assert.False(Verify(Signed with { Signature = "not base64!" }, Key));
        Assert.False(Verify(Signed with { Signature = Convert.ToBase64String(new byte[256]) }, PublicKey.Current));
        Assert.Throws<JsonException>(() => Deserialize("{\"version\":"));
    }
}
