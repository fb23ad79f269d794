/*
 * Signs update manifests with RSA-PSS over SHA-256 and checks them by rebuilding the signed
 * payload from a manifest's fields. Signing and checking serialize with the same Options, so the
 * signed bytes depend on those settings and on the payload's property order. Changing either makes
 * manifests that are already signed fail verification.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SELVOBEX.POS.Licensing.Models;

namespace SELVOBEX.POS.Licensing.Security;

public static class UpdateManifestCodec
{
    /// <summary>
    /// Web defaults give camelCase names. The same options also shape the stored manifest text from
    /// Serialize.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static UpdateManifest Sign(UpdateManifestPayload payload, string privateKeyPem)
    {
        // Verify checks the upper-case hash that Sign returns, so that is what is signed.
        payload = payload with { Sha256 = payload.Sha256.ToUpperInvariant() };
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, Options);
        using var rsa = RSA.Create(); rsa.ImportFromPem(privateKeyPem);
        var signature = rsa.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new(payload.Version, payload.InstallerUrl, payload.Sha256.ToUpperInvariant(), payload.PublishedAtUtc, payload.ReleaseNotes, Convert.ToBase64String(signature));
    }

    public static bool Verify(UpdateManifest manifest, string publicKeyPem)
    {
        try
        {
            // The signature is not part of the rebuilt payload, and a null hash stays null instead
            // of throwing.
            var payload = new UpdateManifestPayload(manifest.Version, manifest.InstallerUrl, manifest.Sha256?.ToUpperInvariant(), manifest.PublishedAtUtc, manifest.ReleaseNotes);
            var json = JsonSerializer.SerializeToUtf8Bytes(payload, Options);
            using var rsa = RSA.Create(); rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(json, Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (CryptographicException) { return false; }
        catch (FormatException) { return false; }
        // An unsigned manifest (no signature) or a key that is no PEM is refused too.
        catch (ArgumentException) { return false; }
    }

    public static string Serialize(UpdateManifest manifest) => JsonSerializer.Serialize(manifest, Options);
    /// <summary>
    /// Returns null when the JSON is the literal null.
    /// </summary>
    public static UpdateManifest? Deserialize(string json) => JsonSerializer.Deserialize<UpdateManifest>(json, Options);
}
