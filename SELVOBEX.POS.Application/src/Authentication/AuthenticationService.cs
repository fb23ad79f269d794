/*
 * Signs cashiers in against the user store and password hasher, records failed and successful
 * attempts, and hands the user's permission codes to the current-user holder. When a password
 * change is required, the holder gets an empty permission set and no cashier session starts.
 * ChangeOwnPasswordAsync then stores the new hash, starts the session and reloads the full
 * permissions. SignOut ends the session for the current id and then clears the current user.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Application.Authentication;

public sealed class AuthenticationService : IAuthenticationService
{
    private readonly IUserStore _users;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ICurrentUser _currentUser;
    // سجل جلسات تشغيل الكاشير: تبدأ عند الدخول الناجح وتُغلق عند تسجيل الخروج
    private IAuthenticationSessions? _sessions;

    /// <summary>
    /// Sessions are optional; each use checks for null, so without them no session is begun or
    /// ended.
    /// </summary>
    public AuthenticationService(
        IUserStore users,
        IPasswordHasher passwordHasher,
        ICurrentUser currentUser,
        IAuthenticationSessions? sessions = null)
    {
        _users = users;
        _passwordHasher = passwordHasher;
        _currentUser = currentUser;
        _sessions = sessions;
    }

    public async Task<AuthenticationResult> SignInAsync(
        string userName,
        string password,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
        {
            return new AuthenticationResult(false, "أدخل اسم المستخدم وكلمة المرور.");
        }

        var user = await _users.FindForAuthenticationAsync(userName.Trim(), cancellationToken);
        // A missing user, an inactive account and a wrong password all give the same message;
        // because of short-circuiting, Verify runs only for an existing, active user.
        if (user is null || !user.IsActive || !_passwordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
        {
            // Records the trimmed name, so "  ali " becomes "ali"; the id is null when no account
            // matched.
            await _users.RecordFailedLoginAsync(userName.Trim(),user?.Id,cancellationToken);
            return new AuthenticationResult(false, "اسم المستخدم أو كلمة المرور غير صحيحة.");
        }

        var permissions = await _users.GetPermissionCodesAsync(user.Id, cancellationToken);

        // جلسة التشغيل تبدأ عند الدخول الناجح ما لم يكن تغيير كلمة المرور إجبارياً، ثم يُسجّل الدخول
        if (!user.MustChangePassword && _sessions is not null)
        {
            await _sessions.BeginAsync(user.Id, cancellationToken);
        }
        // Runs after BeginAsync, so if starting the session throws, neither the success record nor
        // the sign-in happens.
        await _users.RecordSuccessfulLoginAsync(user.Id,cancellationToken);
        _currentUser.SignIn(user.Id, user.DisplayName, user.MustChangePassword ? new HashSet<string>() : permissions);
        return new AuthenticationResult(true, null, MustChangePassword: user.MustChangePassword, DisplayName: user.DisplayName);
    }

    // تغيير كلمة المرور من الموظف نفسه (يتطلب كلمة المرور الحالية)
    public async Task ChangeOwnPasswordAsync(string userName,
        string oldPassword, string newPassword,
        CancellationToken cancellationToken = default)
    {
        var user = await _users.FindForAuthenticationAsync(userName, cancellationToken)
            ?? throw new UnauthorizedAccessException("Invalid current credentials / بيانات الدخول الحالية غير صحيحة");
        // Each failure here throws the same message: an inactive account, a different current
        // user, or a wrong old password.
        if (!user.IsActive || _currentUser.UserId != user.Id || !_passwordHasher.Verify(oldPassword, user.PasswordHash, user.PasswordSalt))
        {
            throw new UnauthorizedAccessException("Invalid current credentials / بيانات الدخول الحالية غير صحيحة");
        }
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword == oldPassword)
        {
            throw new ArgumentException("Choose a different, non-empty password / اختر كلمة مرور جديدة غير فارغة");
        }
        var (hash, salt) = _passwordHasher.Hash(newPassword);
        await _users.SetPasswordAsync(user.Id, hash, salt, cancellationToken);
        // جلسة التشغيل تبدأ هنا أيضاً بعد تغيير كلمة المرور
        if (_sessions is not null)
        {
            await _sessions.BeginAsync(user.Id,cancellationToken);
        }
        _currentUser.SignIn(user.Id, user.DisplayName,
            await _users.GetPermissionCodesAsync(user.Id, cancellationToken));
    }

    // إغلاق جلسة التشغيل هنا (لا في الواجهة) لضمان مرة واحدة عبر كل مسارات الإغلاق
    public void SignOut()
    {
        // With no current user id, no session is ended; only _currentUser.SignOut runs.
        if (_currentUser.UserId is { } user)
        {
            _sessions?.End(user);
        }
        _currentUser.SignOut();
    }
}
