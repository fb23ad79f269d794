/*
 * Builds a read-only closing snapshot for one cash shift by running no-tracking queries against
 * the shared PosDbContext, each filtered to that shift's id, except accounts, which use its
 * branch. ReadAsync loads the shift first because its status and time window shape later sections.
 * Sales, returns and movement rows are pulled as lists and summed in memory. Till vouchers are
 * joined to their shift movements, and their reversals are looked up by the collected voucher ids.
 * CanSeeReconciliationAsync answers a separate permission question, while ReadAsync just copies
 * the showBalances flag it is given into the snapshot.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Reads one shift's closing report from what it recorded — see
/// <see cref="IShiftClosingReportService"/> for each section's source.
/// <para>Every query is pinned to exactly one shift by its id.</para></summary>
public sealed class ShiftClosingReportService(PosDbContext db) : IShiftClosingReportService
{
    /// <summary>
    /// Injected once and shared by every query below; nothing here writes through it.
    /// </summary>
    private readonly PosDbContext _db = db;

    // The balances each account settled to are legible only to holders of the
    // closing-balances permission.
    public Task<bool> CanSeeReconciliationAsync(Guid actor, CancellationToken ct = default) =>
        PermissionQueries.HasPermissionAsync(_db, actor, "shifts.closingBalances", ct);

    /// <summary>
    /// Throws ArgumentException when no shift has the given id, before any other section is read.
    /// </summary>
    public async Task<ShiftClosingSnapshot> ReadAsync(
        Guid shiftId, bool showBalances, Guid actor, CancellationToken ct = default)
    {
        // AsNoTracking: the report only reads the shift's own fields.
        var shift = await _db.CashShifts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == shiftId, ct)
            ?? throw new ArgumentException("لا توجد وردية بهذا المعرّف.", nameof(shiftId));
        // An open shift has no close time, so the current UTC time caps the voucher window; a
        // shift opened at 08:00 and still open at 14:00 takes vouchers from 08:00 through 14:00.
        var closed = shift.ClosedAtUtc ?? DateTime.UtcNow;

        // The same id was matched just above, so FirstAsync expects a row; readiness notes become
        // null when the shift has no assessment.
        var summary = await _db.CashShifts.AsNoTracking()
            .Where(x => x.Id == shiftId)
            .Select(x => new ShiftSummary(
                x.Status,
                x.OpenedAtUtc,
                x.ClosedAtUtc,
                x.ReadinessAssessment != null ? x.ReadinessAssessment.Notes : null,
                x.CloseNote))
            .FirstAsync(ct);

        // The cash base that opened this shift. Absent on a shift predating the
        // capture — the report then renders no "افتتاح الصندوق" section, never a
        // fabricated zero.
        var opening = await _db.ShiftOpeningCounts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ShiftId == shiftId, ct);

        // Only the totals are projected and are summed when the snapshot is built, so a shift with
        // no sales or returns reports 0.
        var sales = await _db.Sales.AsNoTracking()
            .Where(x => x.ShiftId == shiftId)
            .Select(x => new { x.GrandTotal, x.DiscountTotal })
            .ToListAsync(ct);

        // What this shift sold per employee.
        var salesByEmployee = await ShiftSalesBreakdown.ComputeAsync(_db, shiftId, ct);

        var returns = await _db.ProductReturns.AsNoTracking()
            .Where(x => x.ShiftId == shiftId)
            .Select(x => new { x.GrandTotal, x.PaidTotal, x.DueTotal, x.DiscountTotal })
            .ToListAsync(ct);

        // Only movements on the till-parent account contribute their signed net impact, and the
        // rest contribute 0; a +1 movement of 50 and a -1 movement of 20 give 30.
        var movementNet = await _db.CashShiftMovements.AsNoTracking()
            .Where(x => x.ShiftId == shiftId)
            .Select(x => x.CashAccount.LedgerRole == AccountLedgerRole.TillParent
                ? x.DirectionSign * x.NetImpact
                : 0m)
            .ToListAsync(ct);

        // Deposits into / drawings out of THIS shift's till, keyed by the shift's
        // own window. Only completed TillToTreasury movements are this shift's
        // deposits or drawings.
        var vouchers = await (from v in _db.Vouchers.AsNoTracking()
                              join m in _db.CashShiftMovements.AsNoTracking()
                                   on v.Id equals m.CashMovementId
                              where m.ShiftId == shiftId
                                    && m.MovementKind == CashShiftMovementKind.TillToTreasury
                                    && m.DirectionSign != 0
                                    && v.OccurredAtUtc >= shift.OpenedAtUtc
                                    && v.OccurredAtUtc <= closed
                              orderby v.OccurredAtUtc descending
                              select new
                              {
                                  // Kept only to match reversals below and dropped from the
                                  // rendered voucher.
                                  v.Id,
                                  Number = v.VoucherNo,
                                  Type = v.VoucherType,
                                  Amount = v.AmountTotal,
                                  Party = v.PartyName,
                                  v.Description,
                                  Account = v.AccountName,
                              })
            .ToListAsync(ct);

        // Keeps the newest-first order from the query and joins description and account name with
        // a bullet.
        var tillVouchers = vouchers
            .Select(x => new ShiftClosingVoucher(x.Number, x.Type, x.Amount,
                x.Party, x.Description + " • " + x.Account))
            .ToList();

        var voucherIds = vouchers.Select(x => x.Id).ToArray();
        // Searched only by the ids gathered above, so a reversal appears only if its voucher fell
        // inside this shift's window; an empty id array yields none.
        var reversals = await _db.VoucherReversals.AsNoTracking()
            .Where(r => voucherIds.Contains(r.VoucherId))
            .ToListAsync(ct);

        var reversalEntries = new List<ShiftClosingReversal>();
        foreach (var reversal in reversals)
        {
            // Every reversal's voucher id came from vouchers, so First finds a match; the entry
            // reuses that voucher's number with a REV- prefix and its full amount.
            var voucher = vouchers.First(x => x.Id == reversal.VoucherId);
            reversalEntries.Add(new ShiftClosingReversal(
                "REV-" + voucher.Number,
                reversal.ReversalType,
                voucher.Amount));
        }

        // Scoped by branch, not shift, so every account of that branch is listed.
        var accounts = await _db.FinancialAccounts.AsNoTracking()
            .Where(x => x.BranchId == shift.BranchId)
            .Select(x => new ShiftClosingAccount(x.Id, x.Name, x.CurrencyCode, x.LedgerRole))
            .ToListAsync(ct);

        // MovementNet is null while the shift is open; otherwise opening rows of 100 and 50 plus
        // movements summing to 30 give 180, and a missing opening count starts from 0.
        return new ShiftClosingSnapshot(
            showBalances,
            summary,
            opening is null ? null : new ShiftOpeningCash(opening.CountedAccountRows),
            Estimated: shift.Status == CashShiftStatus.Open,
            OrphanReconciled: shift.Status == CashShiftStatus.OrphanReconciled,
            VoucherNo: null,
            SalesGrandTotal: sales.Sum(x => x.GrandTotal),
            SalesDiscountTotal: sales.Sum(x => x.DiscountTotal),
            ReturnsGrandTotal: returns.Sum(x => x.GrandTotal),
            ReturnsPaidTotal: returns.Sum(x => x.PaidTotal),
            ReturnsDueTotal: returns.Sum(x => x.DueTotal),
            ReturnsDiscountTotal: returns.Sum(x => x.DiscountTotal),
            MovementNet: shift.Status == CashShiftStatus.Open
                ? null
                : (opening is null ? 0m : opening.CountedAccountRows.Sum(x => x.Amount))
                    + movementNet.Sum(),
            SalesByEmployee: salesByEmployee,
            TillVouchers: tillVouchers,
            Reversals: reversalEntries,
            Accounts: accounts);
    }
}
