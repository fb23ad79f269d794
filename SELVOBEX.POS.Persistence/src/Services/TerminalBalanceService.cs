/*
 * Builds the list of accounts that one caller sees on a terminal. With no terminal in the source,
 * every account is returned. Otherwise, the terminal's cash account is read from its registration,
 * and the actor's binding is fetched when an actor is given. The accounts are then filtered by the bound
 * cash, card and bank ids, or, without a binding, by the device's cash drawer plus all bank and
 * wallet accounts.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Per-user, per-device balance. An employee with bound accounts sees only those; otherwise the
/// terminal's cash drawer and the bank and wallet accounts.
/// </summary>
public sealed class TerminalBalanceService : ITerminalBalanceService
{
    private readonly PosDbContext db;

    public TerminalBalanceService(PosDbContext db) => this.db = db;

    public async Task<TerminalBalanceSnapshot> ReadAsync(
        OperationSourceFilter source, Guid actor, CancellationToken ct = default)
    {
        if (source.TerminalId is null)
            return new TerminalBalanceSnapshot(await AccountsAsync(ct));

        var remote = await db.CashierTerminals.AsNoTracking().SingleOrDefaultAsync(x => x.Id == source.TerminalId, ct)
            ?? throw new InvalidOperationException("الجهاز غير مسجل / Unknown terminal");

        EmployeeAccountBinding? binding = null;
        // A default Guid actor skips the binding lookup, so the terminal-wide set applies.
        if (actor != default)
            binding = await db.EmployeeAccountBindings.AsNoTracking().FirstOrDefaultAsync(x => x.UserId == actor, ct);

        var all = await AccountsAsync(ct);
        return new TerminalBalanceSnapshot(all.Where(x => binding is null
            ? x.Id == remote.CashAccountId || x.Type is AccountType.Bank or AccountType.Wallet
            : x.Id == binding.CashAccountId || x.Id == binding.CardAccountId || x.Id == binding.BankAccountId).ToList());
    }

    /// <summary>Every active, undeleted account with its balance, in number order.</summary>
    private async Task<List<AccountItem>> AccountsAsync(CancellationToken ct) =>
        await db.FinancialAccounts.AsNoTracking().Where(x => x.IsActive && !x.IsDeleted).OrderBy(x => x.Number)
            .Select(x => new AccountItem(x.Id, x.Number, x.Name, x.Type, x.Balance, x.ShowOnDashboard, x.IsActive))
            .ToListAsync(ct);
}
