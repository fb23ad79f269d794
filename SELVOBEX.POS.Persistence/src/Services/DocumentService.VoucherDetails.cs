/*
 * Builds read-only details for one id, which may name a voucher or a reversal of one. A reversal
 * resolves only when its voucher is readable. It then loads the original through a recursive call
 * and returns it relabelled with the reversal's number, date, reason and negated amount. A plain
 * voucher must be readable, the user signed in, and one permission held both in the session and in
 * the database.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class DocumentService : IDocumentService
{
    /// <summary>
    /// تفاصيل سند قبض / دفع / مصروف لعرض «تفاصيل» / Voucher details (read-only).
    /// </summary>
    public async Task<VoucherDetails> GetVoucherAsync(Guid id)
    {
        // The readable set filters the reversal lookup, so a reversal of an unreadable voucher
        // falls through and is reported as unavailable.
        var readable = await ReadableVouchersAsync();
        var reversal = await db.VoucherReversals.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && readable.Any(v => v.Id == x.VoucherId));
        if (reversal is not null)
        {
            // The recursive call runs the full permission checks on the original, and it recurses
            // no further because that id is not a reversal.
            var original = await GetVoucherAsync(reversal.VoucherId);
            // A closing correction for this reversal replaces the account name; IgnoreQueryFilters
            // still finds accounts hidden by filters.
            var counterAccountName = await db.VoucherClosingCorrections.AsNoTracking()
                .Where(c => c.ReversalId == id)
                .Join(db.FinancialAccounts.IgnoreQueryFilters(), c => c.EffectiveAccountId, a => a.Id,
                    (c, a) => a.Name)
                .SingleOrDefaultAsync();
            // For example, a receipt of 500 becomes "عكس قبض" for -500, and its Reference is the
            // original's number.
            return original with
            {
                Id = reversal.Id,
                Number = reversal.Number,
                Date = BusinessPeriod.Local(reversal.CreatedAtUtc),
                Type = $"عكس {original.Type}",
                Account = counterAccountName ?? original.Account,
                Amount = -original.Amount,
                Description = reversal.Reason,
                Reference = original.Number,
                IsVoided = false
            };
        }

        var v = await readable
            .Include(x => x.Account).Include(x => x.CounterAccount)
            .Include(x => x.Customer).Include(x => x.Supplier)
            .AsNoTracking().SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new UnauthorizedAccessException("السند غير متاح أو لا توجد صلاحية لعرضه / Voucher is unavailable or you cannot view it");

        var userId = user.UserId ?? throw new UnauthorizedAccessException("سجل الدخول لعرض السند / Sign in to view the voucher");
        var feature = v.Type switch
        {
            VoucherType.Receipt => "vouchers.receipt.create",
            VoucherType.Payment => "vouchers.payment.create",
            _ => "vouchers.expense.create"
        };
        // A voucher whose counter account number is "3103" can also be viewed with
        // finance.ownerDraw.create.
        var allowed = (user.HasPermission("vouchers.create")
                && await PermissionQueries.HasPermissionAsync(db, userId, "vouchers.create"))
            || (user.HasPermission(feature) && await PermissionQueries.HasPermissionAsync(db, userId, feature))
            || (v.CounterAccount?.Number == "3103"
                && user.HasPermission("finance.ownerDraw.create")
                && await PermissionQueries.HasPermissionAsync(db, userId, "finance.ownerDraw.create"));
        if (!allowed)
            throw new UnauthorizedAccessException("ليست لديك صلاحية عرض هذا النوع من السندات / No permission to view this voucher type");

        // Any type other than receipt or payment is labelled as an expense; the last flag is also
        // true once any reversal exists.
        return new VoucherDetails(
            v.Id, v.Number, BusinessPeriod.Local(v.VoucherDateUtc),
            v.Type == VoucherType.Receipt ? "قبض" : v.Type == VoucherType.Payment ? "دفع" : "مصروف",
            v.Customer?.Name ?? v.Supplier?.Name ?? v.PartyName ?? "—", v.Account.Name,
            v.CounterAccount?.Name ?? "—", v.Amount, v.Description, v.ExternalReference,
            v.IsVoided || await db.VoucherReversals.AnyAsync(x => x.VoucherId == v.Id));
    }
}
