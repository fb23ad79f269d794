/*
 * Grants a supervisor's sign-off for a sales discount as a short-lived database record.
 * GrantDiscountAsync checks the caller and the amounts, and throttles wrong passwords per
 * supervisor name in process memory. It then verifies the supervisor, their permission and their
 * own percentage cap, closes the requester's earlier open discount approvals, and saves the new
 * approval. OpenDiscountAsync later returns the newest approval that is still open for that
 * requester.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// موافقة المشرف كرمز مؤقت لهذه العملية فقط: يتحقق من هوية مشرف آخر
/// يملك صلاحية الخصم، ثم يسجّل موافقة صالحة لمدة قصيرة.
/// </summary>
public sealed class SupervisorApprovalService(
    PosDbContext db,
    IPasswordHasher passwords,
    ICurrentUser current) : ISupervisorApprovalService
{
    /// <summary>
    /// Approvals expire five minutes after they are granted; OpenDiscountAsync ignores them from
    /// then on.
    /// </summary>
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// المحاولات الفاشلة لكل اسم مشرف، محفوظة في ذاكرة هذه العملية؛
    /// خمس محاولات خلال عشر دقائق توقف الاسم مؤقتاً.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<DateTime>> Failures =
        new(StringComparer.OrdinalIgnoreCase);

    public async Task<SupervisorApprovalGrant> GrantDiscountAsync(
        SupervisorDiscountRequest request, Guid requestedBy, CancellationToken ct = default)
    {
        // Only the signed-in user may request an approval for themselves, and never through a
        // remote operation source.
        if (current.UserId != requestedBy || db.OperationSource is { Remote: true })
            throw new UnauthorizedAccessException(
                "موافقة المشرف تُطلب من الجهاز الرئيسي بالمستخدم الحالي. / Supervisor approval is requested on the primary device by the signed-in user.");
        // The discount must be positive, no more than the gross, and in whole cents: 2.005 is
        // rejected because rounding it to two places changes its value.
        if (request.Gross <= 0 || request.Discount <= 0 || request.Discount > request.Gross
            || decimal.Round(request.Discount, 2) != request.Discount)
            throw new ArgumentException("مبلغ الخصم المطلوب غير صحيح. / The requested discount is not valid.");

        // Names are trimmed here and compared without regard to case in the failure map, so names
        // differing only in case or surrounding spaces share one failure list.
        var name = (request.SupervisorUserName ?? "").Trim();
        if (name.Length == 0 || string.IsNullOrEmpty(request.SupervisorPassword))
            throw new ArgumentException("أدخل اسم المشرف وكلمة مروره. / Enter the supervisor's name and password.");
        var now = DateTime.UtcNow;
        // قائمة المحاولات لكل اسم تُقرأ وتُحكم وتُصفَّر تحت قفلها.
        var gate = Failures.GetOrAdd(name, _ => []);
        lock (gate)
        {
            // Failures older than ten minutes are pruned on each call, so five failures lock the
            // name until the oldest one ages out. This check runs before the lookup, so a locked
            // name is refused even with the right password.
            gate.RemoveAll(x => now - x > TimeSpan.FromMinutes(10));
            if (gate.Count >= 5)
                throw new UnauthorizedAccessException(
                    "محاولات كثيرة غير صحيحة لهذا المشرف؛ أعد المحاولة بعد عشر دقائق. / Too many wrong attempts for this supervisor; try again in ten minutes.");
        }

        var supervisor = await db.Users.AsNoTracking()
            .Where(x => x.UserName == name && x.IsActive && !x.IsDeleted)
            .Select(x => new { x.Id, x.DisplayName, x.PasswordHash, x.PasswordSalt, x.MaxDiscountPercent })
            .SingleOrDefaultAsync(ct);
        // An unknown, inactive or deleted name counts as a failure exactly like a wrong password
        // and gets the same message.
        if (supervisor is null || !passwords.Verify(request.SupervisorPassword!, supervisor.PasswordHash, supervisor.PasswordSalt))
        {
            lock (gate)
            {
                gate.Add(now);
            }
            throw new UnauthorizedAccessException("اسم المشرف أو كلمة المرور غير صحيحة. / The supervisor's name or password is wrong.");
        }
        // A verified password clears the name's failures even if the self-approval, permission or
        // cap checks below then refuse the request.
        lock (gate)
        {
            gate.Clear();
        }
        if (supervisor.Id == requestedBy)
            throw new UnauthorizedAccessException("الموافقة تكون من مشرف آخر غير طالبها. / The approval must come from another supervisor.");
        // The cap that follows floors gross times percent to whole cents: a gross of 123.45 at 10%
        // gives floor(1234.5)/100 = 12.34, so a discount of 12.35 is refused. A null cap means no
        // limit.
        if (!await PermissionQueries.HasPermissionAsync(db, supervisor.Id, "sales.discount", ct))
            throw new UnauthorizedAccessException($"المستخدم «{supervisor.DisplayName}» لا يملك صلاحية الخصم. / «{supervisor.DisplayName}» has no discount permission.");
        // السقف النسبي للمشرف نفسه: الخصم لا يتجاوز نسبة سقفه من الإجمالي
        // مقرّبةً إلى الأدنى.
        if (supervisor.MaxDiscountPercent is { } sc && request.Discount > Math.Floor(request.Gross * sc) / 100)
            throw new UnauthorizedAccessException(
                $"الخصم يتجاوز سقف المشرف نفسه {sc:0.##}٪ (المسموح {Math.Floor(request.Gross * sc) / 100:N2}). / The discount exceeds the supervisor's own {sc:0.##}% limit ({Math.Floor(request.Gross * sc) / 100:N2}).");

        // تُنهى موافقات الخصم السابقة غير المستعملة لهذا الطالب، فتبقى
        // الموافقة الجديدة وحدها صالحة.
        foreach (var stale in await db.SupervisorApprovals
            .Where(x => x.RequestedById == requestedBy && x.Kind == "SalesDiscount"
                && x.UsedAtUtc == null && x.ExpiresAtUtc > now).ToListAsync(ct))
            stale.ExpiresAtUtc = now;
        // Limit stores the approved amount. A blank reason becomes null; otherwise it is trimmed
        // and cut to 300 characters.
        var approval = new SupervisorApproval
        {
            Kind = "SalesDiscount", RequestedById = requestedBy,
            ApprovedById = supervisor.Id, Limit = request.Discount,
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim()[..Math.Min(300, request.Reason.Trim().Length)],
            ExpiresAtUtc = now + Lifetime, CreatedById = requestedBy,
        };
        db.SupervisorApprovals.Add(approval);
        // One save writes both the earlier approvals, which were loaded as tracked and closed, and
        // the new approval.
        await db.SaveChangesAsync(ct);
        return new(approval.Id, supervisor.DisplayName, approval.Limit, approval.ExpiresAtUtc);
    }

    /// <summary>أحدث موافقة خصم سارية لم تُستعمل بعد لهذا الطالب.</summary>
    internal static Task<SupervisorApproval?> OpenDiscountAsync(PosDbContext db, Guid requester, CancellationToken ct)
    {
        // Expiry is compared strictly, so approvals closed by setting ExpiresAtUtc to the current
        // time no longer match here.
        var now = DateTime.UtcNow;
        return db.SupervisorApprovals
            .Where(x => x.RequestedById == requester && x.Kind == "SalesDiscount"
                && x.UsedAtUtc == null && x.ExpiresAtUtc > now)
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);
    }
}
