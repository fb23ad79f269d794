/*
 * Persistence contract used by AuthenticationService: lookup by login name, permission codes per
 * user id, password hash and salt storage, and recording of successes and failures. Only
 * RecordFailedLoginAsync has a default body, so implementers must supply every other member.
 */
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Application.Abstractions;

public interface IUserStore
{
    Task<IReadOnlyList<string>> GetLoginNamesAsync(
        CancellationToken cancellationToken = default);
    Task<User?> FindForAuthenticationAsync(string userName, CancellationToken cancellationToken = default);
    Task<IReadOnlySet<string>> GetPermissionCodesAsync(Guid userId, CancellationToken cancellationToken = default);
    Task SetPasswordAsync(Guid userId, string hash, string salt, CancellationToken cancellationToken = default);
    Task RecordSuccessfulLoginAsync(Guid userId,CancellationToken cancellationToken = default);

    // تسجيل محاولة دخول فاشلة، سواء وُجد الحساب أم لا؛ التنفيذ الافتراضي لا يفعل شيئاً
    Task RecordFailedLoginAsync(string userName, Guid? userId,CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
