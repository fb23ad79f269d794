/*
 * Declares the finance-control operations: receivable and payable aging, settlement vouchers
 * allocated against invoices, due dates, accounting-period closing and reopening, and
 * bank-statement import and reconciliation. A leading bool purchase parameter goes to the aging,
 * voucher, allocation, due-date and allocate calls, so one contract serves both sides. A statement
 * is imported first, then its opening entries are set and its lines are matched, and finally it is
 * finalized, reopened or cancelled; a match is undone by its own id. Every call that changes data
 * carries a reason string next to its ids.
 */
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Finance;

public interface IFinancialControlService
{
    Task<AgingReport> AgingAsync(bool purchase, CancellationToken ct = default);
    Task<IReadOnlyList<SettlementVoucher>> VouchersAsync(bool purchase, Guid partnerId, CancellationToken ct = default);
    Task<IReadOnlyList<AllocationView>> AllocationsAsync(bool purchase, Guid partnerId, CancellationToken ct = default);
    Task SetDueAsync(bool purchase, Guid invoiceId, DateTime? dueLocalDate, string reason, CancellationToken ct = default);
    Task AllocateAsync(bool purchase, Guid voucherId, Guid invoiceId, decimal amount, string reason, CancellationToken ct = default);
    Task ReverseAllocationAsync(Guid id, string reason, CancellationToken ct = default);
    Task<IReadOnlyList<PeriodView>> PeriodsAsync(CancellationToken ct = default);
    /// <summary>
    /// Closing takes a from date and a through date and returns a close id, which ReopenAsync takes
    /// later.
    /// </summary>
    Task<Guid> CloseAsync(DateTime fromLocalDate, DateTime throughLocalDate, string reason, CancellationToken ct = default);
    Task ReopenAsync(Guid closeId, string reason, CancellationToken ct = default);
    Task<IReadOnlyList<BankAccountChoice>> BankAccountsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<StatementView>> StatementsAsync(CancellationToken ct = default);
    /// <summary>
    /// The statement arrives as raw CSV bytes with the period it covers and its stated opening and
    /// closing balances. The returned id is the one StatementAsync, MatchAsync, SetOpeningAsync and
    /// the finalize, reopen and cancel calls take.
    /// </summary>
    Task<Guid> ImportStatementAsync(Guid accountId, DateTime fromLocalDate, DateTime throughLocalDate,
        decimal opening, decimal closing, byte[] csv, CancellationToken ct = default);
    Task<StatementDetails> StatementAsync(Guid id, DateTime entriesFromLocal, DateTime entriesThroughLocal,
        string? search, CancellationToken ct = default);
    /// <summary>
    /// One bank line can be matched to several ledger entries at once, passed as a list of entry
    /// ids.
    /// </summary>
    Task MatchAsync(Guid statementId, Guid lineId, IReadOnlyList<Guid> entries, string reason, CancellationToken ct = default);
    Task UnmatchAsync(Guid matchId, string reason, CancellationToken ct = default);
    Task SetOpeningAsync(Guid statementId, IReadOnlyList<Guid> outstandingEntries, string reason,
        CancellationToken ct = default);
    Task FinalizeStatementAsync(Guid id, string reason, CancellationToken ct = default);
    Task ReopenStatementAsync(Guid id, string reason, CancellationToken ct = default);
    Task CancelStatementAsync(Guid id, string reason, CancellationToken ct = default);
}
