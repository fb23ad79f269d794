/*
 * Settles cash variances left by shifts: pending variances, settlement history overall or per
 * employee, the employee filter list, a review, and settling one shift.
 */
namespace SELVOBEX.POS.Application.Shifts;

public interface IShiftVarianceService
{
    Task<IReadOnlyList<ShiftVarianceRow>> GetPendingVariancesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The plain history defaults to 50 entries and the per-employee history to 200; the
    /// per-employee call also accepts a null employee id.
    /// </summary>
    Task<IReadOnlyList<ShiftVarianceSettlementDto>> GetHistoryAsync(int count = 50,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ShiftVarianceSettlementDto>> GetHistoryForEmployeeAsync(
        Guid? employeeId, int count = 200, CancellationToken cancellationToken = default);

    /// <summary>People with variances, for the employee filter (shift blame belongs to whoever ran
    /// the till, not to the settlement processor).</summary>
    Task<IReadOnlyList<ShiftVarianceEmployee>> GetEmployeesAsync(
        CancellationToken cancellationToken = default);

    Task<ShiftVarianceReview> GetReviewAsync(Guid? employeeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Settling names the shift, a channel string, a treatment string, the account to post against
    /// and an optional reason, and returns the settlement record.
    /// </summary>
    Task<ShiftVarianceSettlementDto> SettleAsync(
        Guid shiftId,
        string channel,
        string treatment,
        Guid accountId,
        string? reason,
        Guid userId,
        CancellationToken cancellationToken = default);
}
