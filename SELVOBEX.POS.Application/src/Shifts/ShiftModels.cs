/*
 * Immutable data carriers with no logic of their own: one sums up a shift's totals and the other
 * describes one document that backs its closing.
 */
namespace SELVOBEX.POS.Application.Shifts;

/// <summary>
/// Holds expected, actual and difference amounts for each of cash, card and transfer; both closing
/// and reconciliation times are nullable.
/// </summary>
public sealed record ShiftSummary(
    Guid Id, string Number, DateTime OpenedAtUtc, DateTime? ClosedAtUtc, bool IsOpen,
    decimal OpeningCash, decimal CashSales, decimal CardSales, decimal TransferSales, decimal Receipts,
    decimal Payments, decimal Expenses, decimal CashPurchases, decimal ExpectedCash, decimal ActualCash, decimal Difference,
    decimal ExpectedCard, decimal ActualCard, decimal CardDifference, decimal ExpectedTransfer, decimal ActualTransfer,
    decimal TransferDifference, bool IsReconciled, DateTime? ReconciledAtUtc, string Notes);

/// <summary>
/// Ties one closing entry to a document through DocumentId.
/// </summary>
public sealed record ClosingEvidence(string Reference, string Description, decimal Amount, string Kind, Guid DocumentId);
