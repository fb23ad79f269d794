/*
 * Defines the contract for a cashier's shift. A shift is opened once per user, refreshed while
 * open, and then closed. Closing takes either cash, card and transfer totals plus optional
 * per-account amounts, or counted dictionaries keyed by account and provider ids. A shift closed
 * without counting can be reconciled afterwards. The channel statement and closing evidence calls
 * take the same shift, actor, line and channel keys, so a caller on one line reuses them. History
 * labels have a default body that returns an empty dictionary, so an implementation that does not
 * override it reports no labels.
 */
namespace SELVOBEX.POS.Application.Shifts;

public interface IShiftService
{
    /// <summary>
    /// A const in an interface is static and is read as IShiftService.StatementCapability;
    /// implementations neither declare nor change it.
    /// </summary>
    public const string StatementCapability = "shift-channel-statement-v1";
    /// <summary>
    /// Const values are copied into calling assemblies when they are built, so changing either
    /// string has no effect on those callers until they are rebuilt.
    /// </summary>
    public const string ClosingCapability = "shift-closing-channels-v1";

    /// <summary>One channel's movements in one pass: whole when the cash cashier closes, else the cashier's handovers plus deliveries to currency-matching cash.</summary>
    Task<IReadOnlyList<ClosingEvent>> GetChannelStatementAsync(
        Guid shiftId, Guid actor, Guid lineId, string channel, CancellationToken ct = default);

    /// <summary>Movement rows in the given shifts that matter to their providers; the engine decides cash and counted-provider relevance.</summary>
    Task<IReadOnlyList<ClosingEvidence>> GetClosingEvidenceAsync(
        Guid shiftId, Guid actor, Guid lineId, string channel, CancellationToken ct = default);

    /// <summary>Closed shifts among those given whose providers hold money not in the shift's own movements, counted.</summary>
    Task<Guid[]> GetProviderVarianceShiftsAsync(Guid actor, Guid[] shiftIds, CancellationToken ct = default);

    /// <summary>
    /// Each ClosingLine pairs Expected with Actual for one counted channel. Because Expected may be
    /// null, a variance can only be taken when it is present, and a null must not be read as a zero
    /// balance.
    /// </summary>
    Task<IReadOnlyList<ClosingLine>> GetClosingLinesAsync(
        Guid shiftId, Guid actor, bool requestFull, CancellationToken ct = default);

    /// <summary>Closes at the supplied counted amounts; the server returns the refreshed shift.</summary>
    Task<ShiftSummary> CloseCountedAsync(Guid shiftId,
        IReadOnlyDictionary<Guid, decimal> accounts,
        IReadOnlyDictionary<Guid, decimal> providers, string notes,
        CancellationToken ct = default);

    /// <summary>
    /// Per-employee sales breakdown for a shift. Used by the close-shift
    /// screen's employee-totals card.
    /// </summary>
    Task<IReadOnlyList<ShiftEmployeeSales>> GetEmployeeSalesAsync(Guid shiftId, CancellationToken cancellationToken = default);

    /// <summary>Current balance of every active account, expected == actual.</summary>
    Task<IReadOnlyList<ShiftAccountBalance>> GetAccountBalancesAsync(Guid shiftId, CancellationToken cancellationToken = default);

    /// <summary>Active shift for the user, or null when none is open.</summary>
    Task<ShiftSummary?> GetCurrentAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>Opens a shift. Throws if one is already open for the user.</summary>
    Task<ShiftSummary> OpenAsync(Guid userId, Guid accountId, decimal openingCash, string? notes, CancellationToken cancellationToken = default);

    /// <summary>Refreshes sales totals on an open shift (useful before close).</summary>
    Task<ShiftSummary> RefreshAsync(Guid shiftId, CancellationToken cancellationToken = default);

    /// <summary>Closes the shift. ActualCash drives the cash-drawer reconciliation row.</summary>
    Task<ShiftSummary> CloseAsync(Guid shiftId, decimal actualCash, decimal actualCard, decimal actualTransfer, string? notes, CancellationToken cancellationToken = default,
        IReadOnlyDictionary<Guid, decimal>? actualAccounts = null);

    /// <summary>
    /// Fills in the actual card/transfer totals on a shift that was closed
    /// without being counted, confirming the expected balance.
    /// </summary>
    Task<ShiftSummary> ReconcileAsync(Guid shiftId, Guid userId, string? notes, CancellationToken cancellationToken = default);

    /// <summary>Closed shifts, most recent first.</summary>
    Task<IReadOnlyList<ShiftSummary>> GetRecentAsync(int count = 50, CancellationToken cancellationToken = default);

    /// <summary>Productive history labels by shift; an empty array means reconciled without a product.</summary>
    Task<IReadOnlyDictionary<Guid, string[]>> GetHistoryLabelsAsync(Guid userId, int count = 50, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyDictionary<Guid, string[]>>(new Dictionary<Guid, string[]>());
}

/// <summary>
/// Increases and Discounts default to 0, so a positional construction with ten arguments leaves
/// both at zero. Every amount is stored as supplied: the record does not derive NetSales from Sales
/// and Returns, so with Sales 100 and Returns 20 it holds whatever NetSales the producer passes.
/// </summary>
public sealed record ShiftEmployeeSales(
    Guid EmployeeId,
    string Name,
    int InvoiceCount,
    decimal Sales,
    decimal Returns,
    decimal NetSales,
    decimal Cash,
    decimal Card,
    decimal Transfer,
    decimal Credit,
    decimal Increases = 0,
    decimal Discounts = 0);

/// <summary>One account's balance summary, used by the close screen.</summary>
public sealed record ShiftAccountBalance(Guid Id, string Name, SELVOBEX.POS.Domain.Finance.AccountType Type, decimal Expected, decimal Actual = 0);
