/*
 * Creates, signs and checks password recovery requests that are tied to one user and one device. A
 * client device makes a request with NewRequest and passes it on as text from EncodeRequest. The
 * holder of the RSA private key turns that text into a signed grant with Issue. The device then
 * checks the returned code with Verify against the request it kept. Verify also accepts a second
 * token form, which is signed with an embedded EC key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Licensing.Security;

public sealed record PasswordRecoveryRequest(string RequestId, Guid UserId, string UserName, string DeviceId, DateTime ExpiresAtUtc);
public sealed record PasswordRecoveryGrant(PasswordRecoveryRequest Request, DateTime ExpiresAtUtc);

public static class PasswordRecoveryCodec
{
    private const string RequestPrefix = "SELVOBEX-RESET-REQUEST2.";
    private const string AndroidEcPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6EW6Q4WWQq+M44ys+2bMiy7NDGRryrtA4rArZxG0en7TrKPnHueMK7KIS/se1xy0QF50DsEWOBZiGG/qZVs8ew==";
    /// <summary>
    /// A missing device id, or one not starting with D1- or D2- in any case, is replaced by the
    /// current machine's id. The 24 random bytes give a 48-character hex RequestId, the exact
    /// length ReadRequest demands.
    /// </summary>
    public static PasswordRecoveryRequest NewRequest(Guid userId,string userName,string device,DateTime now)
    {
        if(string.IsNullOrWhiteSpace(device)||(!device.StartsWith("D1-",StringComparison.OrdinalIgnoreCase)&&!device.StartsWith("D2-",StringComparison.OrdinalIgnoreCase)))device=DeviceFingerprint.GetCurrentDeviceId();
        return new(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),userId,userName.Trim(),device,now.AddHours(1));
    }
    public static string EncodeRequest(PasswordRecoveryRequest request)=>RequestPrefix+Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(request));
    public static PasswordRecoveryRequest ReadRequest(string text,DateTime now)
    {
        var t=text.Trim();
        if(t.Length>4096||!t.StartsWith(RequestPrefix,StringComparison.Ordinal))throw new ArgumentException("طلب الاستعادة غير صحيح. الصق محتوى QR كاملًا.");
        var r=JsonSerializer.Deserialize<PasswordRecoveryRequest>(Base64Url.Decode(t[RequestPrefix.Length..]))??throw new ArgumentException("طلب غير صالح.");
        // Expiry must be in the future and at most 1 h 2 min ahead. A request made at 09:00
        // (expiring 10:00) passes on a machine whose clock reads 08:59, but is refused once that
        // clock reaches 10:00.
        if(r.UserId==Guid.Empty||string.IsNullOrWhiteSpace(r.UserName)||string.IsNullOrWhiteSpace(r.RequestId)||r.RequestId.Length!=48||!r.RequestId.All(Uri.IsHexDigit)||r.ExpiresAtUtc<=now||r.ExpiresAtUtc>now.AddHours(1).AddMinutes(2)||string.IsNullOrWhiteSpace(r.DeviceId)||(!r.DeviceId.StartsWith("D1-",StringComparison.OrdinalIgnoreCase)&&!r.DeviceId.StartsWith("D2-",StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("الطلب منتهي أو غير صالح. أنشئ طلبًا جديدًا من جهاز العميل.");
        return r;
    }
    public static string Issue(string requestText,string privateKey,DateTime now)
    {
        // ReadRequest runs its checks again here, so an expired or malformed request is never
        // signed.
        var request=ReadRequest(requestText.Trim(),now);
        // The grant lasts 15 minutes but never past the request. With a request expiring at 10:00
        // and issue at 09:50, the grant expires at 10:00, not 10:05.
        var expiry=now.AddMinutes(15); if(expiry>request.ExpiresAtUtc)expiry=request.ExpiresAtUtc;
        var payload=JsonSerializer.SerializeToUtf8Bytes(new PasswordRecoveryGrant(request,expiry));
        using var rsa=RSA.Create(); rsa.ImportFromPem(privateKey);
        var sig=rsa.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pss);
        return "SELVOBEX-RESET2."+Base64Url.Encode(payload)+"."+Base64Url.Encode(sig);
    }
    public static string ExtractToken(string raw)
    {
        if(string.IsNullOrWhiteSpace(raw))return string.Empty;
        // Finds a token inside surrounding pasted text. If nothing matches, the trimmed input is
        // returned and is rejected later unless it splits into a known form.
        var match=Regex.Match(raw,@"(?:SELVOBEX-RESET2|SELVOBEX-RS1)\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+");
        return match.Success?match.Value:raw.Trim();
    }
    public static void Verify(string code,PasswordRecoveryRequest expected,string device,string publicKey,DateTime now)=>Verify(code,expected,device,new[] { publicKey },now);

    public static void Verify(string code,PasswordRecoveryRequest expected,string device,IEnumerable<string> publicKeys,DateTime now)
    {
        try
        {
            var t=ExtractToken(code); if(t.Length>16*1024)throw new ArgumentException();
            var p=t.Split('.'); if(p.Length!=3)throw new ArgumentException();
            if(p[0]=="SELVOBEX-RESET2")
            {
                var payload=Base64Url.Decode(p[1]);
                var signature=Base64Url.Decode(p[2]);
                var trusted=false;
                // Keys are tried in turn. One that fails to import or to match is skipped, and the
                // first match ends the loop.
                foreach(var key in publicKeys)
                {
                    try
                    {
                        using var rsa=RSA.Create();
                        rsa.ImportFromPem(key);
                        if(rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss)){trusted=true;break;}
                    }catch{}
                }
                if(!trusted)throw new ArgumentException("توقيع كود الاستعادة غير صحيح.");
                // Record equality makes the signed request match the kept one in every field,
                // including RequestId and expiry. The device must equal the request's device,
                // ignoring case, and neither the grant nor the request may have expired.
                var grant=JsonSerializer.Deserialize<PasswordRecoveryGrant>(payload); if(grant is null||grant.Request!=expected||!string.Equals(device,expected.DeviceId,StringComparison.OrdinalIgnoreCase)||grant.ExpiresAtUtc<=now||grant.ExpiresAtUtc>expected.ExpiresAtUtc||expected.ExpiresAtUtc<=now)throw new ArgumentException("بيانات الاستعادة غير متطابقة أو منتهية.");
            }
            else if(p[0]=="SELVOBEX-RS1")
            {
                // This form is checked only for an ECDSA SHA-256 signature from the embedded key;
                // its data is not parsed here.
                var data=Base64Url.Decode(p[1]); var sig=Base64Url.Decode(p[2]);
                using var ecdsa=ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AndroidEcPublicKey),out _);
                if(!ecdsa.VerifyData(data,sig,HashAlgorithmName.SHA256))throw new ArgumentException("توقيع كود الاستعادة غير صحيح.");
            }
            else throw new ArgumentException();
        }
        catch(Exception ex) when(ex is ArgumentException or FormatException or JsonException or CryptographicException){throw new InvalidOperationException("رمز الاستعادة غير صحيح أو منتهي أو يخص طلبًا آخر. / Invalid, expired or mismatched recovery code.");}
    }
}
