/*
 * Builds a read-only closing snapshot for one cash shift by running no-tracking queries against
 * the shared PosDbContext, each filtered to that shift's id or its time window. ReadAsync loads
 * the shift first because its status and time window shape later sections. Sales, returns and
 * purchases are pulled as lists and summed in memory. Till vouchers come from the shift's voucher
 * scope on its drawer account, and their reversals are looked up by the collected voucher ids.
 * CanSeeReconciliationAsync answers a separate permission question, while ReadAsync just copies
 * the showBalances flag it is given into the snapshot.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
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
        // An open shift has no close time, so the current UTC time caps the voucher and purchase
        // window; a shift opened at 08:00 and still open at 14:00 takes them from 08:00 to 14:00.
        var closed = shift.ClosedAtUtc ?? DateTime.UtcNow;

        // The summary comes from the shift service: live figures for an open shift, the stored
        // closing figures for a closed one.
        var shifts = new ShiftService(_db);
        var summary = await shifts.RefreshAsync(shiftId, ct);
        var employee = await _db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.Id == shift.UserId).Select(x => x.DisplayName).FirstOrDefaultAsync(ct) ?? "—";
        var company = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Company.Name").Select(x => x.Value).FirstOrDefaultAsync(ct) ?? "";

        // Only the totals are projected and are summed when the snapshot is built, so a shift with
        // no sales or returns reports 0.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(x => x.CashShiftId == shiftId && x.Status == SalesInvoiceStatus.Completed)
            .Select(x => new { x.Id, x.GrandTotal, x.DiscountTotal })
            .ToListAsync(ct);
        var returns = await _db.SalesCreditNotes.AsNoTracking()
            .Where(x => x.CashShiftId == shiftId)
            .Select(x => x.GrandTotal)
            .ToListAsync(ct);
        var increases = await _db.SalesDebitNotes.AsNoTracking()
            .Where(x => x.CashShiftId == shiftId)
            .Select(x => x.GrandTotal)
            .ToListAsync(ct);

        // What this shift sold per employee.
        var salesByEmployee = await shifts.GetEmployeeSalesAsync(shiftId, ct);

        // Deposits into / drawings out of THIS shift's drawer, keyed by the shift's own window,
        // newest first; a reversed voucher stays listed and says so.
        var scope = await ShiftVoucherScope.QueryAsync(_db, shift, closed, ct);
        var vouchers = await scope.AsNoTracking()
            .Where(v => v.AccountId == shift.AccountId)
            .OrderByDescending(v => v.VoucherDateUtc)
            .Select(v => new { v.Id, v.Number, v.Type, v.Amount, v.PartyName, v.Description })
            .ToListAsync(ct);
        var voucherIds = vouchers.Select(x => x.Id).ToArray();
        // Searched only by the ids gathered above, so a reversal appears only if its voucher fell
        // inside this shift's window; an empty id array yields none.
        var reversed = (await _db.VoucherReversals.AsNoTracking()
            .Where(r => voucherIds.Contains(r.VoucherId)).Select(r => r.VoucherId).ToListAsync(ct)).ToHashSet();
        var tillVouchers = vouchers
            .Select(x => new ShiftClosingVoucher(x.Number, x.Type, x.Amount, x.PartyName ?? "",
                reversed.Contains(x.Id) ? x.Description + " • معكوس / Reversed" : x.Description))
            .ToList();

        // Purchases the cashier recorded during the shift's window.
        var purchases = await _db.PurchaseInvoices.AsNoTracking()
            .Where(x => x.CreatedById == shift.UserId && x.CreatedAtUtc >= shift.OpenedAtUtc && x.CreatedAtUtc <= closed)
            .Select(x => new { x.GrandTotal, x.PaidTotal, x.DueTotal, x.DiscountTotal })
            .ToListAsync(ct);

        // Items sold on the shift's invoices, per item and selling employee.
        var saleIds = sales.Select(x => x.Id).ToArray();
        var items = (await _db.SalesInvoiceLines.AsNoTracking()
                .Where(x => saleIds.Contains(x.SalesInvoiceId))
                .Select(x => new { x.ProductId, x.ProductName, x.Quantity, Employee = x.SalesInvoice.SalesEmployeeName })
                .ToListAsync(ct))
            .GroupBy(x => new { x.ProductId, x.ProductName, Employee = x.Employee ?? employee })
            .Select(g => new ShiftClosingItem(g.Key.ProductId, g.Key.ProductName, g.Key.Employee, g.Sum(x => x.Quantity)))
            .OrderBy(x => x.Name).ToList();

        // The balances each account settled to are shown only when asked for: the counted figure
        // of a closed shift, the expected one of an open shift.
        var accounts = showBalances
            ? (await shifts.GetAccountBalancesAsync(shiftId, ct))
                .Select(a => new ShiftClosingAccount(a.Name, shift.Status == CashShiftStatus.Closed ? a.Actual : a.Expected)).ToList()
            : new List<ShiftClosingAccount>();

        return new ShiftClosingSnapshot(
            summary,
            employee,
            company,
            sales.Count,
            sales.Sum(x => x.GrandTotal),
            sales.Sum(x => x.DiscountTotal),
            returns.Count,
            returns.Sum(),
            increases.Sum(),
            tillVouchers,
            salesByEmployee,
            new ShiftClosingPurchaseTotals(purchases.Count, purchases.Sum(x => x.GrandTotal), purchases.Sum(x => x.PaidTotal),
                purchases.Sum(x => x.DueTotal), purchases.Sum(x => x.DiscountTotal)),
            items,
            accounts);
    }
}
