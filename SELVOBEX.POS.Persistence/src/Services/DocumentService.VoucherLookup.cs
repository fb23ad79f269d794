/*
 * Resolves a voucher number to a voucher the signed-in user may read, then loads it through
 * GetVoucherAsync. ReadableVouchersAsync turns the user's role permissions into a filtered query,
 * which GetVoucherByNumberAsync searches first directly and then through reversal records.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class DocumentService : IDocumentService
{
    private async Task<IQueryable<Voucher>> ReadableVouchersAsync()
    {
        var actor = user.UserId ?? throw new UnauthorizedAccessException("Sign in to view vouchers");
        // An inactive or deleted user yields no codes and so reaches the no-permission exception
        // below.
        var current = await db.UserRoles
            .Where(r => r.UserId == actor && r.User.IsActive && !r.User.IsDeleted)
            .SelectMany(r => r.Role.RolePermissions)
            .Select(p => p.Permission.Code)
            .ToListAsync();

        bool Has(string code) => current.Contains(code);

        // The general create permission grants all three voucher types but never owner access.
        var all = Has("vouchers.create");
        var receipt = all || Has("vouchers.receipt.create");
        var payment = all || Has("vouchers.payment.create");
        var expense = all || Has("vouchers.expense.create");
        var owner = Has("finance.ownerDraw.create");

        if (!receipt && !payment && !expense && !owner)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية عرض السندات / No permission to view vouchers");
        }

        // Returned unexecuted so callers can compose it, including inside the reversal subquery.
        return db.Vouchers.Where(v =>
            receipt && v.Type == VoucherType.Receipt ||
            payment && v.Type == VoucherType.Payment ||
            expense && v.Type == VoucherType.Expense ||
            owner && v.CounterAccount != null && v.CounterAccount.Number == "3103");
    }

    public async Task<VoucherDetails?> GetVoucherByNumberAsync(string number)
    {
        var readable = await ReadableVouchersAsync();
        // SingleOrDefaultAsync throws if two readable vouchers share the number.
        var id = await readable.AsNoTracking().Where(x => x.Number == number).Select(x => (Guid?)x.Id).SingleOrDefaultAsync();
        if (id is null)
        {
            var allLinked = db.VoucherReversals.AsNoTracking();
            // A reversal matches only when its voucher is readable.
            id = await allLinked
                .Where(x => x.Number == number && readable.Any(v => v.Id == x.VoucherId))
                .Select(x => (Guid?)x.Id)
                .SingleOrDefaultAsync();
            if (id is null)
            {
                // Missing and unreadable numbers raise the same exception.
                throw new UnauthorizedAccessException("السند غير متاح أو لا توجد صلاحية لعرضه / Voucher is unavailable or you cannot view it");
            }
        }

        return await GetVoucherAsync(id.Value);
    }
}
