/*
 * Completes sales and reads them back: the employee choices for the cart, sale completion,
 * receipts by invoice id, sale history searches and the fiscal log.
 */
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>Employees shown on the cart and their default-sales-account lookup.</summary>
public interface ISalesService
{
    Task<IReadOnlyList<SalesEmployeeOption>> GetEmployeesAsync(Guid actorId,
        CancellationToken cancellationToken = default);

    Task<CompletedSale> CompleteAsync(
        CompleteSaleInput input, Guid userId, CancellationToken cancellationToken = default);
    Task<SaleReceipt> GetReceiptAsync(Guid invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The simple history search takes optional text and dates, and its result count defaults to
    /// 200 when the caller passes none.
    /// </summary>
    Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryAsync(
        string? query, DateTime? from, DateTime? to, int count = 200,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Employees for the history filter come from their own call, separate from the cart list,
    /// which takes the actor.
    /// </summary>
    Task<IReadOnlyList<SalesEmployeeOption>> GetHistoryEmployeesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The filtered search takes one filter object instead of separate parameters.
    /// </summary>
    Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryFilteredAsync(SaleHistoryFilter filter,
        CancellationToken cancellationToken = default);

    /// <summary>The fiscal transition log, filtered, newest first, one page at a
    /// time.</summary>
    Task<FiscalLogPage> GetFiscalLogAsync(FiscalLogFilter filter,
        CancellationToken cancellationToken = default);
}
