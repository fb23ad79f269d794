/*
 * Turns a query of cash shifts into summaries of the newest ones. The database orders the shifts
 * by opening time, limits how many come back and projects each row. The loaded list then gets its
 * shift numbers shortened for display.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    /// <summary>
    /// The count is clamped to 1–200, so 0 or a negative value still returns one shift, and 500
    /// returns 200.
    /// </summary>
    private static async Task<IReadOnlyList<ShiftSummary>> QueryRecentAsync(
        IQueryable<CashShift> source, int count, CancellationToken ct)
    {
        // Ordering, limit and projection run as one database query. The open flag is computed
        // there from the Status comparison.
        var rows = await source
            .OrderByDescending(x => x.OpenedAtUtc)
            .Take(Math.Clamp(count, 1, 200))
            .Select(x => new ShiftSummary(
                x.Id,
                x.Number,
                x.OpenedAtUtc,
                x.ClosedAtUtc,
                x.Status == CashShiftStatus.Open,
                x.OpeningCash,
                x.CashSales,
                x.CardSales,
                x.TransferSales,
                x.Receipts,
                x.Payments,
                x.Expenses,
                x.CashPurchases,
                x.ExpectedCash,
                x.ActualCash,
                x.Difference,
                x.ExpectedCard,
                x.ActualCard,
                x.CardDifference,
                x.ExpectedTransfer,
                x.ActualTransfer,
                x.TransferDifference,
                x.IsReconciled,
                x.ReconciledAtUtc,
                x.Notes))
            .ToListAsync(ct);

        // Shortening runs on the loaded rows, so ShiftNumberDisplay.Short never has to be
        // translated into SQL. The with expression copies each summary, changing only Number.
        return rows
            .Select(x => x with { Number = ShiftNumberDisplay.Short(x.Number) })
            .ToArray();
    }
}
