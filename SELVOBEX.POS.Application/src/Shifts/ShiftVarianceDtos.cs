/*
 * Immutable records carry a supervisor's review of closed shifts whose counted cash differed from
 * the expected amount. ShiftVarianceReview bundles pending rows, which keep expected, actual and
 * difference, with settled treatments, which keep only the difference plus account, optional
 * voucher, approver and reason. Core values are positional, while the employee, terminal and
 * branch labels are init-only, set through object initializers or with-expressions.
 */
namespace SELVOBEX.POS.Application.Shifts;

// section: variance-review-dtos — a branch supervisor's read on which closed shifts did not
// reconcile and which variances were already settled.

/// <summary>
/// One closed shift that did not reconcile — the (Expected, Actual) pair the close flow recorded,
/// annotated with who worked it and where.
/// </summary>
public sealed record ShiftVarianceRow(
    Guid ShiftId,
    string ShiftNumber,
    string Channel,
    decimal Expected,
    decimal Actual,
    decimal Difference,
    Guid AccountId,
    DateTime ClosedAtUtc)
{
    // The cashier who closed the shift. Nullable: a row the enrichment could not resolve
    // shows blank.
    public Guid? EmployeeId { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so a row with a null EmployeeId still renders
    /// blank without a null check.
    /// </summary>
    public string EmployeeName { get; init; } = "";

    /// <summary>
    /// Stays empty when no terminal label is set.
    /// </summary>
    public string TerminalName { get; init; } = "";

    public string BranchName { get; init; } = "";
}

/// <summary>
/// A variance that was already treated, projected for the Settled section of the review. Unlike
/// <see cref="ShiftVarianceRow"/> this carries no Expected/Actual snapshot, only the Difference
/// the treatment acted on.
/// </summary>
public sealed record ShiftVarianceSettlementDto(
    Guid Id,
    Guid ShiftId,
    string ShiftNumber,
    string Channel,
    decimal Difference,
    string Treatment,
    Guid AccountId,
    string AccountName,
    Guid? VoucherId,
    string? VoucherNumber,
    Guid ApprovedBy,
    string ApprovedByName,
    DateTime ApprovedAtUtc,
    string Reason)
{
    /// <summary>
    /// Settled rows carry the same nullable cashier id and blank-default labels as
    /// ShiftVarianceRow, so both sections show these columns alike.
    /// </summary>
    public Guid? EmployeeId { get; init; }

    public string EmployeeName { get; init; } = "";

    public string TerminalName { get; init; } = "";

    public string BranchName { get; init; } = "";
}

/// <summary>One employee — the narrow shape the variance review's name enrichment needs.</summary>
public sealed record ShiftVarianceEmployee(Guid Id, string Name);

/// <summary>
/// The two halves the UI renders as distinct sections, so an already-settled variance is never
/// mistaken for one still awaiting a decision.
/// </summary>
public sealed record ShiftVarianceReview(
    IReadOnlyList<ShiftVarianceRow> Pending,
    IReadOnlyList<ShiftVarianceSettlementDto> Settled);
