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
        // Soft-deleted invoices never appear in search results.
        var q = db.PurchaseInvoices.AsNoTracking()
            .Where(x => !x.IsDeleted);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed text is matched as a substring of the document number, vendor invoice number
            // or notes, and a blank search applies no filter.
            var needle = search.Trim();
            q = q.Where(x => x.InvoiceNumber.Contains(needle)
                || (x.SupplierInvoiceNumber != null && x.SupplierInvoiceNumber.Contains(needle))
                || (x.Notes != null && x.Notes.Contains(needle)));
        }
        // Only the user's claims decide whether amounts are shown; otherwise the total, paid and
        // due amounts are returned as zero.
        var money = user.HasPermission("products.purchasePrice.view");
        // Results come newest invoice date first, then newest creation, capped at 200.
        return await q.OrderByDescending(x => x.InvoiceDateUtc).ThenByDescending(x => x.CreatedAtUtc)
            .Select(x => new DocumentSummary(x.Id, true, x.InvoiceNumber, x.InvoiceDateUtc,
                x.Supplier != null ? x.Supplier.Name : "-",
                money ? x.GrandTotal : 0m,
                money ? x.PaidTotal : 0m,
                money ? x.DueTotal : 0m)).Take(200).ToListAsync(ct);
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
