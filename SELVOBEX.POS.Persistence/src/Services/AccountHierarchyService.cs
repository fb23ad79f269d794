/*
 * Returns child-to-parent links of the finance account tree, limited to accounts the calling
 * employee may see. ReadParentsAsync checks the actor and permission, rechecks the permission
 * through the database, and loads accounts from the finance service. It then narrows them for
 * remote sessions and keeps links whose ends are both visible.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// قراءة روابط شجرة الحسابات للمستخدم الحالي
/// <para>Reads the account tree's parent links visible to the current user.</para>
/// </summary>
public sealed class AccountChart : IAccountChart
{
    private readonly PosDbContext _db;
    private readonly IFinanceService _finance;
    private readonly Application.Abstractions.ICurrentUser _user;

    public AccountChart(PosDbContext db, IFinanceService finance, Application.Abstractions.ICurrentUser user)
    {
        _db = db;
        _finance = finance;
        _user = user;
    }

    public async Task<IReadOnlyDictionary<Guid, Guid>> ReadParentsAsync(Guid actor, CancellationToken ct = default)
    {
        // التحقق من الصلاحية قبل القراءة / Gate before the read.
        if (_user.UserId != actor || !_user.HasPermission("accounts.manage"))
        {
            throw new UnauthorizedAccessException("صلاحية إدارة الحسابات مطلوبة / Accounts permission required");
        }

        // The first check uses only the current-user object; this call checks the same permission
        // code again against the database.
        await PermissionQueries.RequirePermissionAsync(_db, actor, "accounts.manage", ct);

        var accounts = await _finance.GetAccountsAsync(false, ct);

        // الجلسات البعيدة ترى حسابات الموظف المربوطة فقط / Remote sessions see only the employee's accounts.
        var remote = _db.OperationSource;
        if (remote is not null && remote.Remote)
        {
            // When bindings are enabled and the actor has one, only its cash, card and bank
            // accounts stay visible; otherwise every cash or card account plus the session's cash
            // account does.
            var binding = await EmployeeAccountAccess.EnabledAsync(_db, ct)
                ? await _db.EmployeeAccountBindings.AsNoTracking()
                    .SingleOrDefaultAsync(b => b.UserId == actor, ct)
                : null;
            accounts = accounts
                .Where(account => binding is null
                    ? account.Type is Domain.Finance.AccountType.Cash or Domain.Finance.AccountType.Card
                      || account.Id == remote.CashAccountId
                    : account.Id == binding.CashAccountId
                      || account.Id == binding.CardAccountId
                      || account.Id == binding.BankAccountId)
                .ToArray();
        }

        // A link is dropped if either end is hidden, so a child whose parent is hidden has no
        // entry; two visible links for one child make ToDictionaryAsync throw.
        var ids = accounts.Select(account => account.Id).ToHashSet();

        // روابط الأب بين الحسابات المرئية فقط / Parent links among visible accounts only.
        return await _db.FinancialAccountParents.AsNoTracking()
            .Where(link => ids.Contains(link.ChildId) && ids.Contains(link.ParentId))
            .ToDictionaryAsync(link => link.ChildId, link => link.ParentId, ct);
    }
}

/// <summary>
/// The sub-account and pending fields default to zero when omitted.
/// </summary>
public sealed record AccountGroupTotal(Guid Id, decimal Direct, decimal Total, IReadOnlyList<Guid> Children,
                                       int SubAccounts = 0, decimal Pending = 0m, int PendingAccounts = 0);
