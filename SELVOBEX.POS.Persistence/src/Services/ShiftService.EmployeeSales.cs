/*
 * Builds a per-employee summary for one cash shift by loading its finalized invoices, credit notes
 * and debit notes, then totalling them in memory. Each document is credited to the invoice's sales
 * employee, else its creator, else Guid.Empty.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    public async Task<IReadOnlyList<ShiftEmployeeSales>> GetEmployeeSalesAsync(Guid shiftId, CancellationToken ct = default)
    {
        // SingleAsync throws when no shift has this id, so an unknown id fails instead of giving
        // an empty list.
        var shift = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == shiftId, ct);
        var sales = await db.SalesInvoices
.AsNoTracking()
.Include(x => x.Payments)
.Where(x => x.CashShiftId == shiftId && x.Status == SalesInvoiceStatus.Completed)
.ToListAsync(ct);
        // An open shift has no close time, so its window runs up to now.
        var end = shift.ClosedAtUtc ?? DateTime.UtcNow;
        // Credit notes booked on this shift count, as do unbooked ones whose invoice is also
        // unbooked and was created by the shift's user within the window.
        var returns = await db.SalesCreditNotes
.AsNoTracking()
.Include(x => x.SalesInvoice)
.Where(x => x.CashShiftId == shiftId || x.CashShiftId == null && x.SalesInvoice.CashShiftId == null && x.SalesInvoice.CreatedById == shift.UserId && x.SalesInvoice.CreatedAtUtc >= shift.OpenedAtUtc && x.SalesInvoice.CreatedAtUtc <= end)
.ToListAsync(ct);
        var increases = await db.SalesDebitNotes
.AsNoTracking()
.Include(x => x.SalesInvoice)
.Where(x => x.CashShiftId == shiftId)
.ToListAsync(ct);
        var ids = sales
.Select(x => x.SalesEmployeeId ?? x.CreatedById ?? Guid.Empty)
.Concat(returns.Select(x => x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById ?? Guid.Empty))
.Concat(increases.Select(x => x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById ?? Guid.Empty))
.Distinct()
.ToList();
        // Query filters are ignored so that names still resolve for users those filters hide.
        var users = await db.Users
.IgnoreQueryFilters()
.Where(x => ids.Contains(x.Id))
.ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        // Returns are priced with VAT added to the invoice sales total, so 100 at a VAT rate of 16
        // counts as 116.
        return ids.Select(id => CalculateEmployeeSales(id, sales, returns, increases, users)).OrderByDescending(x => x.NetSales).ToList();
    }
}
