/*
 * Totals the payment amounts allocated to one sales or purchase invoice, counting only allocations
 * whose voucher is not voided.
 */
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

internal static class SettlementAllocationPolicy
{
    internal static async Task<decimal> AllocatedAsync(
        PosDbContext db,
        bool purchase,
        Guid invoiceId,
        CancellationToken ct = default)
    {
        // The inner join drops allocations with no matching voucher, and the Purchase flag selects
        // the invoice kind.
        var amounts = await db.SettlementAllocations.AsNoTracking()
            .Join(db.Vouchers.AsNoTracking(),
                allocation => allocation.VoucherId,
                voucher => voucher.Id,
                (allocation, voucher) => new { allocation, voucher })
            .Where(x => x.allocation.Purchase == purchase
                        && x.allocation.InvoiceId == invoiceId
                        && !x.voucher.IsVoided)
            .Select(x => x.allocation.Amount)
            .ToListAsync(ct);
        // The amounts are summed in memory, and no matching rows gives zero.
        return amounts.Sum();
    }
}
