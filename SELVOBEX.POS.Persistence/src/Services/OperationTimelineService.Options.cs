/*
 * Builds the filter lists for the operations timeline report and its money account list; each
 * method awaits RequireAsync before running read-only queries.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class OperationTimelineService : IOperationTimeline, IOperationTimelineMoney
{
    public async Task<OperationTimelineOptions> OptionsAsync(CancellationToken ct = default)
    {
        await RequireAsync(ct);

        // Global query filters are bypassed, so every user row is listed.
        var employees = await _db.Users.IgnoreQueryFilters()
            .AsNoTracking()
            .OrderBy(x => x.DisplayName)
            .Select(x => new ReportEmployee(x.Id, x.DisplayName))
            .ToListAsync(ct);

        // Distinct applies to the whole projected triple, so a terminal recorded under two names
        // or branches appears twice.
        var terminals = await _db.OperationOrigins
            .AsNoTracking()
            .Select(x => new OperationTimelineTerminal(x.TerminalId, x.TerminalName, x.BranchName))
            .Distinct()
            .ToListAsync(ct);

        // Terminals are sorted in memory, by branch then name, after the distinct query.
        return new OperationTimelineOptions(
            employees,
            terminals.OrderBy(x => x.Branch).ThenBy(x => x.Name).ToArray());
    }

    public async Task<IReadOnlyList<OperationTimelineMoneyAccount>> MoneyAccountsAsync(
        CancellationToken ct = default)
    {
        await RequireAsync(ct);

        // With global filters bypassed, deleted accounts are excluded explicitly, and only cash,
        // bank and credit card types are kept.
        return await _db.FinancialAccounts.IgnoreQueryFilters()
            .AsNoTracking()
            .Where(x => !x.IsDeleted && (
                x.Type == AccountType.Cash ||
                x.Type == AccountType.Bank ||
                x.Type == AccountType.Card))
            .OrderBy(x => x.Number)
            .Select(x => new OperationTimelineMoneyAccount(
                x.Id,
                x.Number,
                x.Name,
                x.Type))
            .ToListAsync(ct);
    }
}
