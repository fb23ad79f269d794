/*
 * Checks one activation code against one trusted public key. The code must read
 * BPOS2.payload.signature; the signature must verify with RSA-PSS over SHA-256 on the exact payload
 * bytes before the payload is read at all. Only then is the licence document parsed and judged:
 * device, start and expiry, in that order. Every result after the signature check carries the
 * document, so callers can look at its device or issue time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SELVOBEX.POS.Licensing.Models;

namespace SELVOBEX.POS.Licensing.Security;

public static partial class ActivationCodeCodec
{
    private const string Prefix = "BPOS2";
    /// <summary>
    /// Longer input is refused before any decoding.
    /// </summary>
    private const int MaxCodeLength = 16 * 1024;

    public static LicenseValidationResult Validate(
        string activationCode,
        string publicKeyPem,
        string currentDeviceId,
        DateTime utcNow)
    {
        var parts = (activationCode ?? "").Trim().Split('.');
        if (activationCode is null || activationCode.Length > MaxCodeLength || parts.Length != 3 ||
            parts[0] != Prefix || parts[1].Length == 0 || parts[2].Length == 0)
            return Malformed();
        byte[] payload, signature;
        try
        {
            payload = Base64Url.Decode(parts[1]);
            signature = Base64Url.Decode(parts[2]);
        }
        catch (FormatException) { return Malformed(); }

        // A key that cannot be read counts as a key that does not sign this code, so the
        // multi-key overload moves on to the next one.
        bool trusted;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            trusted = rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            trusted = false;
        }
        if (!trusted) return new(LicenseStatus.InvalidSignature, "توقيع الترخيص غير صحيح.", null);

        LicenseDocument? document;
        try { document = JsonSerializer.Deserialize<LicenseDocument>(payload, JsonOptions); }
        catch (JsonException) { return Malformed(); }
        // A signed document still has to be complete and within the stated limits.
        if (document is null || string.IsNullOrWhiteSpace(document.LicenseId) ||
            string.IsNullOrWhiteSpace(document.DeviceId) || document.Features is null ||
            document.CompanyLimit is < 1 or > 50 || document.TerminalLimit is < 0)
            return Malformed();

        if (!DeviceFingerprint.IsMatch(document.DeviceId, currentDeviceId))
            return new(LicenseStatus.WrongDevice, "كود التفعيل يخص جهازًا آخر. / This activation code belongs to another device.", document);
        if (document.StartsAtUtc is { } starts && utcNow < starts)
            return new(LicenseStatus.NotStarted, "الاشتراك لم يبدأ بعد. / The subscription has not started yet.", document);
        // A lifetime licence never expires, whatever expiry it carries; a term with no expiry
        // date runs on as the issuer signed it.
        if (!document.IsLifetime && document.ExpiresAtUtc is { } expires && utcNow >= expires)
            return new(LicenseStatus.Expired, "انتهى الاشتراك. / The subscription has expired.", document);
        return new(LicenseStatus.Valid, "الترخيص صالح. / License is valid.", document);
    }

    private static LicenseValidationResult Malformed() =>
        new(LicenseStatus.Malformed, "كود التفعيل غير مكتمل أو تالف. / The activation code is incomplete or damaged.", null);
}
