/*
 * Signs and checks activation codes of the form BPOS2.payload.signature, with both parts in
 * Base64URL. Create serializes the license document with web JSON defaults and signs exactly those
 * bytes with RSA-PSS over SHA-256 using a private key, then joins the parts. Validate runs each
 * trusted public key through the single-key overload and stops at the first result that is not a
 * signature failure.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SELVOBEX.POS.Licensing.Models;

namespace SELVOBEX.POS.Licensing.Security;

/// <summary>
/// A customer-pastable activation code.  The payload is minified JSON, Base64URL encoded and covered by a
/// detached RSA-PSS/SHA-256 signature. Client verification contains only the public key.
///
/// Pasted codes should be treated as business secrets. The signed hardware fingerprint blocks ordinary
/// copying to another counted computer, but no client-only activator can stop a determined tamperer who
/// controls the same machine and could replace the executable or system clock.
/// </summary>
public static partial class ActivationCodeCodec
{
    /// <summary>
    /// Web defaults (camelCase names) decide the exact payload bytes that get signed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Create(LicenseDocument document, string privateKeyPem)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return "BPOS2." + Base64Url.Encode(payload) + "." + Base64Url.Encode(signature);
    }

    public static LicenseValidationResult Validate(
        string activationCode,
        IEnumerable<string> trustedKeys,
        string currentDeviceId,
        DateTime utcNow)
    {
        // Example: with keys [current, retired], a code signed by the retired key gets
        // InvalidSignature from the first and its real status from the second; an empty key list
        // yields the generic InvalidSignature result.
        LicenseValidationResult? last = null;
        foreach (var key in trustedKeys)
        {
            last = Validate(activationCode, key, currentDeviceId, utcNow);
            if (last.Status != LicenseStatus.InvalidSignature) return last;
        }
        return last ?? new(LicenseStatus.InvalidSignature, "توقيع الترخيص غير صحيح.", null);
    }
}
