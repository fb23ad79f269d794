/*
 * Checks UpdateManifestCodec signing and verification, then UpdateService against a small HTTP
 * site. The constructor finds a free loopback port, starts an HttpListener on it, names it in the
 * site environment variable and serves files from a temporary folder in a background loop; Serve
 * writes those files. Manifests are signed with a generated key, so a service that trusts only the
 * embedded keys must refuse them, while one given the test key accepts them.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Persistence.Services;
using static SELVOBEX.POS.Licensing.Security.UpdateManifestCodec;
using PublicKey = SELVOBEX.POS.Licensing.PublicKey;

namespace SELVOBEX.Tests.Licensing;

/// <summary>App update manifests: trusted only when signed by a trusted key and unchanged; test manifests are signed with a key the test makes.
/// The update site is a static folder served on loopback and named by SELVOBEX_UPDATE_SITE.</summary>
public class UpdateTests : IDisposable
{
    private readonly RSA _rsa = RSA.Create(2048);
    private string Key => _rsa.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Each read signs a fresh manifest whose hash is 64 lowercase 'a' characters; the codec stores
    /// it in upper case, as the first test shows.
    /// </summary>
    private UpdateManifest Signed => Sign(new("2.1.0", "https://updates.example/selvobex-2.1.0.exe", new string('a', 64),
        new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc), "Fixes"), _rsa.ExportPkcs8PrivateKeyPem());
    private readonly string _folder = Directory.CreateTempSubdirectory("selvobex-site").FullName;
    private readonly HttpListener _site = new();
    private readonly string _url;

    public UpdateTests()
    {
        // The probe only finds a free port and is stopped before HttpListener takes that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _site.Prefixes.Add(_url);
        _site.Start();
        Environment.SetEnvironmentVariable(UpdateService.SiteVariable, _url);
        _ = Task.Run(async () =>
        {
            while (_site.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                // loop.
                try { context = await _site.GetContextAsync(); } catch (Exception) { return; }
                var file = Path.Combine(_folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                // Missing files are answered with 404 and an empty body.
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                context.Response.Close(File.Exists(file) ? File.ReadAllBytes(file) : [], false);
            }
        });
    }

    private void Serve(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_folder, path))!);
        File.WriteAllText(Path.Combine(_folder, path), content);
    }

    public void Dispose()
    {
        // Clearing the variable first keeps the site address from reaching later tests.
        Environment.SetEnvironmentVariable(UpdateService.SiteVariable, null);
        _site.Close();
        _rsa.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void A_manifest_is_trusted_only_under_the_key_that_signed_it_and_only_unchanged()
    {
        var manifest = Signed;
        Assert.Equal(new string('A', 64), manifest.Sha256);
        // A serialize and deserialize round trip keeps the signature valid, while changing the URL
        // or the hash breaks it.
        Assert.True(Verify(Deserialize(Serialize(manifest))!, Key));
        Assert.All(PublicKey.Trusted, key => Assert.False(Verify(manifest, key)));
        Assert.False(Verify(manifest with { InstallerUrl = "https://other.example/setup.exe" }, Key));
        Assert.False(Verify(manifest with { Sha256 = new string('B', 64) }, Key));
    }

    [Fact]
    public void A_malformed_manifest_is_refused()
    {
        // Bad base64, a null hash and a signature the key did not make all give false rather than
        // throwing; only the truncated JSON throws.
        Assert.False(Verify(Signed with { Signature = "not base64!" }, Key));
        Assert.False(Verify(Signed with { Sha256 = null! }, Key));
        Assert.False(Verify(Signed with { Signature = Convert.ToBase64String(new byte[256]) }, PublicKey.Current));
        Assert.Throws<JsonException>(() => Deserialize("{\"version\":"));
    }

    [Fact]
    public async Task The_site_refuses_a_manifest_unsigned_or_signed_by_a_key_the_program_does_not_trust()
    {
        var service = new UpdateService(PublicKey.Trusted);
        Serve("stable/manifest.json", JsonSerializer.Serialize(new UpdateManifestPayload("9.0.0", _url + "setup.exe", new string('A', 64), DateTime.UtcNow, "")));
        // The first manifest is unsigned and the second is signed by the test key; both are
        // refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckSiteAsync("stable", "device-1"));
        Serve("stable/manifest.json", Serialize(Signed));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckSiteAsync("stable", "device-1"));
    }

    [Fact]
    public async Task The_installer_is_downloaded_only_with_the_hash_the_signed_manifest_names()
    {
        var service = new UpdateService([Key]);
        Serve("setup.exe", "installer");
        // The hash is the upper-case hex SHA-256 of the bytes that will be served.
        Serve("beta/manifest.json", Serialize(Sign(new("9.0.0", _url + "setup.exe",
            Convert.ToHexString(SHA256.HashData("installer"u8)), DateTime.UtcNow, "Fixes"), _rsa.ExportPkcs8PrivateKeyPem())));
        var update = await service.CheckSiteAsync("beta", null);
        Assert.Equal(("9.0.0", "beta"), (update.LatestVersion, update.Channel));
        var downloads = Path.Combine(_folder, "downloads");
        Assert.Equal("installer", File.ReadAllText(await service.DownloadAsync(update, downloads)));

        // Changing the served file after the check makes its hash differ from the manifest's, so
        // the download is refused and nothing is left in the folder.
        Serve("setup.exe", "tampered");
        File.Delete(Path.Combine(downloads, "setup.exe"));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(update, downloads));
        Assert.Empty(Directory.GetFiles(downloads));
    }
}
