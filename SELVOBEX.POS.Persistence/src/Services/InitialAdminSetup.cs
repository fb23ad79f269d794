/*
 * Finishes the first-run administrator account. CompleteAsync validates the input, rechecks the
 * setup flag inside a serializable transaction and requires one sole user still marked to change
 * password. It then saves the new login and hashed password and turns the flag off.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Identity;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Completes the one-time administrator account selected by setup.</summary>
public sealed class InitialAdminSetup(PosDbContext db, IPasswordHasher hasher)
{
    /// <summary>
    /// True only when the row exists with exactly "true"; a missing row means no setup.
    /// </summary>
    public Task<bool> RequiredAsync(CancellationToken ct = default)
        => db.AppSettings.AnyAsync(x => x.Key == "Setup.InitialAdminRequired" && x.Value == "true", ct);

    public async Task CompleteAsync(string name, string userName, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 150
            || string.IsNullOrWhiteSpace(userName) || userName.Trim().Length > 64
            || string.IsNullOrWhiteSpace(password) || password.Length > 256)
            throw new ArgumentException("أكمل اسم المدير واسم الدخول وكلمة المرور. يمكنك استخدام أرقام فقط مثل 4 خانات. / Complete the administrator name, username and password.");
        // The flag is read again inside the transaction, so the check and the writes are one
        // serializable unit; a throw before commit leaves nothing committed.
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (!await RequiredAsync(ct)) throw new InvalidOperationException("تم إعداد المدير سابقًا؛ استخدم تسجيل الدخول. / Initial setup already completed.");
        // Query filters are ignored, so users they would hide still count toward the single-user
        // rule.
        var users = await db.Users.IgnoreQueryFilters().ToListAsync(ct);
        if (users.Count != 1 || !users[0].MustChangePassword)
            throw new InvalidOperationException("توجد حسابات سابقة؛ لا يمكن إعادة تهيئتها من شاشة البداية.");
        var admin = users[0];
        var (hash, salt) = hasher.Hash(password);
        admin.UserName = userName.Trim(); admin.DisplayName = name.Trim(); admin.PasswordHash = hash; admin.PasswordSalt = salt; admin.MustChangePassword = false;
        var setting = await db.AppSettings.SingleAsync(x => x.Key == "Setup.InitialAdminRequired", ct);
        setting.Value = "false";
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }
}
