/*
 * Serves purchase invoices to the barcode screen: a searchable list of summaries and, for one
 * chosen invoice, a map of product id to quantity. Every public call first passes the permission
 * gate, which checks the permission both in the current user's claims and in the database.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Purchases;

namespace SELVOBEX.POS.Persistence.Services;
/// <summary>فواتير المشتريات كمصدر أصناف للباركود بصلاحية مستقلّة.
/// الكميات تُجمع لكل صنف بالوحدة الأساسية عبر PurchaseReorder.</summary>
public sealed class BarcodePurchaseSource(PosDbContext db, ICurrentUser user) : IBarcodePurchaseSource
{
    private async Task RequireAsync(CancellationToken ct)
    {
        // A missing user id fails before either lookup runs, and all three conditions must hold.
        if (!(user.UserId.HasValue
            && user.HasPermission("products.barcode.importPurchase")
            && await PermissionQueries.HasPermissionAsync(db, user.UserId.Value, "products.barcode.importPurchase", ct)))
            throw new UnauthorizedAccessException("ليست لديك صلاحية استيراد أصناف المشتريات للباركود. / Purchase barcode import permission required.");
    }

    public async Task<IReadOnlyList<DocumentSummary>> SearchAsync(string? search, CancellationToken ct = default)
    {
        await RequireAsync(ct);
        // Soft-deleted invoices and receipt reversals never appear in search results.
        var q = db.PurchaseInvoices
            .Where(x => !x.IsDeleted && x.InvoiceKind != PurchaseInvoiceKind.ReceiptReversal);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed text is matched as a substring of the document number, vendor invoice number
            // or notes, and a blank search applies no filter.
            var needle = search.Trim();
            q = q.Where(x => (x.DocumentNumber != null && x.DocumentNumber.Contains(needle))
                || (x.VendorInvoiceNumber != null && x.VendorInvoiceNumber.Contains(needle))
                || (x.Notes != null && x.Notes.Contains(needle)));
        }
        // Only the user's claims decide whether amounts are shown; otherwise the net payable is
        // replaced by asterisks.
        var money = user.HasPermission(PermissionKeys.MoneyView);
        // Results come newest invoice date first, then newest creation, capped at 200; the last
        // field is true when any live payment or applied student transfer exists.
        return await q.OrderByDescending(x => x.InvoiceDate).ThenByDescending(x => x.CreatedAt)
            .Select(x => new DocumentSummary(x.Id, x.DocumentNumber, x.InvoiceDate,
                money ? x.NetPayable.ToString() : "******", null,
                x.Status.ToString(),
                x.Supplier != null ? x.Supplier.Name : null,
                null,
                x.PaymentOperations.Any(o => !o.IsDeleted) || x.AppliedStudentTransferOperations.Any())).Take(200).ToListAsync(ct);
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> LinesAsync(Guid invoiceId, CancellationToken ct = default)
    {
        await RequireAsync(ct);
        // An unknown id throws rather than returning an empty map.
        var exists = await db.PurchaseInvoices.AsNoTracking().AnyAsync(x => x.Id == invoiceId, ct);
        if (!exists) throw new ArgumentException("فاتورة الشراء غير موجودة. / Purchase invoice not found.");
        var lines = await PurchaseReorder.LinesAsync(db, invoiceId, ct);
        // A null BaseFactor counts as 1, so two lines of 3 with factors 12 and null give 36 + 3 =
        // 39.
        return lines.GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, x => x.Sum(l => l.Quantity * (l.BaseFactor ?? 1m)));
    }
}
