/*
 * Reads finance data for choice lists and reconciliation: active bank and cash accounts sorted by
 * name, bank statements newest first with their account's name, and the settlement allocations
 * whose voucher is not voided. The public methods await a permission check before querying, and
 * every query is a no-tracking read.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService : IFinancialControlService
{
    public async Task<IReadOnlyList<BankAccountChoice>> GetBankAccountsAsync(CancellationToken ct = default)
    {
        await Require("finance.bank.view", ct);
        return await db.FinancialAccounts
            .AsNoTracking()
            .Where(x => x.IsActive && (x.Type == FinancialAccountType.Bank || x.Type == FinancialAccountType.Cash))
            .OrderBy(x => x.Name)
            .Select(x => new BankAccountChoice(x.Id, x.Name))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<StatementView>> GetStatementsAsync(CancellationToken ct = default)
    {
        await Require("finance.bank.view", ct);
        // Loads every reconciliation event once, so each statement view is built from the same
        // in-memory list rather than one query per statement.
        var events = await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct);
        var statements = await db.BankStatements
            .AsNoTracking()
            .Join(db.FinancialAccounts.AsNoTracking(), statement => statement.AccountId, account => account.Id, (statement, account) => new { statement, account })
            .OrderByDescending(x => x.statement.EndUtc)
            .Select(x => new { Statement = x.statement, Name = x.account.Name })
            .ToListAsync(ct);
        return statements.Select(x => ToStatementView(x.Statement, x.Name, events)).ToArray();
    }

    private async Task<IReadOnlyList<SettlementAllocation>> GetSettlementAllocationsAsync(bool purchase, CancellationToken ct)
    {
        // The voucher join drops allocations with no matching voucher as well as voided ones, and
        // the purchase flag picks the purchase or sale side.
        return await (from allocation in db.SettlementAllocations.AsNoTracking()
                      join voucher in db.Vouchers.AsNoTracking() on allocation.VoucherId equals voucher.Id
                      where allocation.Purchase == purchase && !voucher.IsVoided
                      select allocation)
            .ToListAsync(ct);
    }
}
