/*
 * Lists a partner's sale or purchase vouchers that can still take settlement: after the permission
 * check, vouchers are filtered in the database, allocations are subtracted in memory, and only
 * positive remainders are kept, earliest first.
 */
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Finance;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService : IFinancialControlService
{
    // The caller, VouchersAsync, has already passed the permission and controls checks.
    private async Task<IReadOnlyList<SettlementVoucher>> SettlementCandidates(bool purchase, Guid partnerId, CancellationToken ct)
    {
        var allocations = await EffectiveAllocations(purchase, ct);
        var query = db.Vouchers.AsNoTracking()
            .Where(x => !x.IsVoided && !db.VoucherReversals.Any(r => r.VoucherId == x.Id)
                && (purchase ? x.Type == VoucherType.Payment && x.SupplierId == partnerId
                : x.Type == VoucherType.Receipt && x.CustomerId == partnerId));
        return (await query.ToListAsync(ct)).Select(v =>
            {
                // Zero when no allocation names this voucher.
                var applied = allocations.Where(a => a.VoucherId == v.Id).Sum(a => a.Amount);
                // Rounded to cents, e.g. 100.00 received minus 40.005 applied gives 59.995, then
                // 60.00.
                var available = Math.Round(v.Amount - applied, 2, MidpointRounding.AwayFromZero);
                return new SettlementVoucher(v.Id, v.Number, partnerId, v.VoucherDateUtc, v.Amount, available);
            })
            .Where(x => x.Available > 0).OrderBy(x => x.DateUtc).ToArray();
    }
}
