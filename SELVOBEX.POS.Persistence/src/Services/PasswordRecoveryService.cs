/*
 * Runs offline password recovery in two steps that share one AppSettings row per user.
 * RequestAsync finds an active user by the typed name, builds a request through
 * PasswordRecoveryCodec and stores it as JSON under a per-user key. ResetAsync reads that row back
 * and has the codec check the code against it, the device and the time. It then replaces the
 * password hash and salt and blanks the row so the request is redeemed only once. RequestAsync
 * must therefore run first, and a newer request overwrites an older unused one.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Security;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Offline password recovery.
/// </summary>
public sealed class PasswordRecoveryService
{
    /// <summary>
    /// PEM key used when the caller supplies none; ResetAsync recognises this exact value and
    /// verifies against PublicKey.Trusted instead of this key alone.
    /// </summary>
    private const string DefaultPublicKey =
        "-----BEGIN PUBLIC KEY-----\r\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx75vmufZdBCGI0oq8H8M\r\nvbsJVTT9aVCUvu3BtVCp5hUj9dLj5nTFC1966l3Biu+CxfzQ3sL6AeD+pm9IPGYi\r\nJk1vzYXy54WZ+dSmOw5oGZakOPUAP5c/4jDQD6x6lURpvQp7oXOJ0pj3THuQKRg3\r\nExHYxIYveu9cZgHt2oKhcSgcVc+rT7DqJ9OhjBrGPNg9DYIGrFxn1KRT1OoFVtEw\r\n5V+g2MyHavXKA0UG8Ntef0lR0wMvdTZ5bF7akX/mTATi/0SWNZW2mOzc8hglIL6S\r\nvMYLSdxoL1B1QOnj41rVPRpM0Q81hhKseh0fvkF99b8/jhHXky1TNJyzE80rzIqG\r\nfXRKJmsSbrdVKJlTGDijehUzmCkk2Bw+pimylPAOmgVJH7kc5pzM0/0zYk2KkSCk\r\nkNAVVR5i03ec9gRghgXL2pGq7AjKw1DIQRWMtw3VnSEqKBqphy3HKbT/WFKE3/hU\r\niF8lRShJjzSeCIZ5I+g8ixrU98lOjpqW+JxRcibrWBbJAgMBAAE=\r\n-----END PUBLIC KEY-----";

    private readonly PosDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly string _publicKey;

    public PasswordRecoveryService(PosDbContext db, IPasswordHasher hasher, string publicKey = DefaultPublicKey)
    {
        _db = db;
        _hasher = hasher;
        _publicKey = publicKey;
    }

    /// <summary>المستخدم يهيّئ طلب الاستعادة — لا تغيير في الكلمة.
    /// Resolves by the username the user typed.</summary>
    public async Task<PasswordRecoveryRequest> RequestAsync(string userName, string device, DateTime now, CancellationToken ct = default)
    {
        // Only active users match, compared with the trimmed name; SingleOrDefaultAsync throws if
        // more than one active user matches.
        var user = await _db.Users.AsNoTracking().SingleOrDefaultAsync(x => x.UserName == userName.Trim() && x.IsActive, ct)
            ?? throw new InvalidOperationException("أدخل اسم الدخول الصحيح أولًا. / Enter the correct username first.");

        var request = PasswordRecoveryCodec.NewRequest(user.Id, user.UserName, device, now);
        // The user id in "N" format (32 hex digits, no dashes) makes one slot per user, so
        // repeating the request updates the same row rather than adding another.
        var key = "Recovery.Pending." + user.Id.ToString("N");
        var pending = await _db.AppSettings.SingleOrDefaultAsync(x => x.Key == key, ct);
        if (pending is null)
        {
            pending = new AppSetting { Key = key };
            _db.AppSettings.Add(pending);
        }
        pending.Value = JsonSerializer.Serialize(request);
        await _db.SaveRecoveryChangesAsync(ct);
        return request;
    }

    /// <summary>يتحقّق من رمز الاستعادة ويعيد تعيين الكلمة — لمرة واحدة.</summary>
    public async Task ResetAsync(string code, Guid userId, string device, string newPassword,
        DateTime now, CancellationToken ct = default)
    {
        // Checked before any transaction opens: blank or whitespace-only passwords and anything
        // over 256 characters are refused.
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length > 256)
            throw new ArgumentException("أدخل كلمة مرور جديدة غير فارغة. / Enter a new password.");

        // Serializable isolation keeps two concurrent resets from both reading the same unused
        // request before either blanks it.
        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var pending = await _db.AppSettings.SingleOrDefaultAsync(x => x.Key == "Recovery.Pending." + userId.ToString("N"), ct);
            // An empty Value is what a successful reset leaves behind, so it is treated the same
            // as no request at all.
            if (pending is null || string.IsNullOrWhiteSpace(pending.Value))
                throw new InvalidOperationException("طلب الاستعادة مستعمل أو غير موجود. أنشئ طلبًا جديدًا.");
            var request = JsonSerializer.Deserialize<PasswordRecoveryRequest>(pending.Value) ?? throw new InvalidOperationException("Invalid request");

            // An injected non-default key is used on its own; the default key is replaced by the
            // PublicKey.Trusted set.
            var keys = _publicKey == DefaultPublicKey ? PublicKey.Trusted : [_publicKey];
            PasswordRecoveryCodec.Verify(code, request, device, keys, now);

            // Reset the account password
            var user = await _db.Users.SingleAsync(x => x.Id == userId && x.IsActive, ct);
            // A new hash and salt replace both stored values, and MustChangePassword is cleared on
            // the same user entity.
            var (hash, salt) = _hasher.Hash(newPassword);
            user.PasswordHash = hash;
            user.PasswordSalt = salt;
            user.MustChangePassword = false;

            // Mark the pending token as used (one-time use)
            pending.Value = "";

            await _db.SaveRecoveryChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            // Rolling back does not undo the in-memory edits to the tracked user and setting;
            // clearing the change tracker stops a later save on this context from writing them.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }
}
