/*
 * Contracts for the sign-in service and the optional session hook it drives: BeginAsync is awaited
 * after a sign-in or a password change, and End is called synchronously from SignOut.
 */
namespace SELVOBEX.POS.Application.Authentication;

public interface IAuthenticationService
{
    Task<AuthenticationResult> SignInAsync(string userName, string password, CancellationToken cancellationToken = default);
    // تغيير كلمة مرور الموظف نفسه: تُطلب كلمة المرور الحالية، ثم تُعاد صلاحياته من المخزن.
    Task ChangeOwnPasswordAsync(string userName, string oldPassword, string newPassword
        , CancellationToken cancellationToken = default);
    void SignOut();
}

// جلسات تشغيل الكاشير: تبدأ عند الدخول وتنتهي عند الخروج
public interface IAuthenticationSessions
{
    Task BeginAsync(Guid user, CancellationToken ct = default);

    void End(Guid user);
}
