/*
 * Extends the timeline to money documents: the list of accounts to choose from, and a page of
 * money rows for a filter.
 */
namespace SELVOBEX.POS.Application.Reports;

/// <summary>Every money document — sales, purchases, returns, staff finance, and the
/// three-system treasury, each over one account with cross-system continuity.</summary>
public interface IOperationTimelineMoney
{
    public const string Capability = "operations-timeline-money-v1";

    /// <summary>Every selectable account across main cash offices, staff boxes, and safes.</summary>
    Task<IReadOnlyList<OperationTimelineMoneyAccount>> MoneyAccountsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the same OperationTimelinePage type as the general timeline, so both reads give
    /// pages of the same shape.
    /// </summary>
    Task<OperationTimelinePage> ReadMoneyAsync(OperationTimelineMoneyFilter filter,
        CancellationToken ct = default);
}
