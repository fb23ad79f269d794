/*
 * Reads a shift's closing snapshot for an actor, with a flag for whether balances are shown.
 */
namespace SELVOBEX.POS.Application.Shifts;

/// <summary>The current shift's close evidence (the Z-report).</summary>
public interface IShiftClosingReportService
{
    Task<ShiftClosingSnapshot> ReadAsync(Guid shiftId, bool showBalances, Guid actor,
        CancellationToken ct = default);
}
