/*
 * Loads one purchase invoice's lines without change tracking, then builds reorder lines in memory,
 * restoring each line's unit and conversion factor from the unit snapshot stored on that line.
 */
namespace SELVOBEX.POS.Persistence.Services;

using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Purchases;

/// <summary>
/// <para>سطر إعادة شراء من فاتورة مورّد: الوحدة ومعامل التحويل تُستعاد من
/// لقطة وحدة السطر نفسه، والكمية والسعر والخصم من السطر كما هي.</para>
/// </summary>
public sealed record PurchaseReorderLine(
    Guid LineId,
    Guid ProductId,
    Guid? UnitId,
    decimal? BaseFactor,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount);

public static class PurchaseReorder
{
    public static async Task<IReadOnlyList<PurchaseReorderLine>> LinesAsync(
        PosDbContext db, Guid invoiceId, CancellationToken ct = default)
    {
        // Only the columns needed are fetched; an invoice id with no lines yields an empty list.
        var raw = await db.PurchaseInvoiceLines.AsNoTracking()
            .Where(x => x.PurchaseInvoiceId == invoiceId)
            .Select(x => new
            {
                x.Id, x.ProductId, x.UnitSnapshotJson,
                x.Quantity, x.UnitPrice, x.DiscountAmount,
            })
            .ToListAsync(ct);
        return raw.Select(x =>
        {
            // When no snapshot is returned, UnitId and BaseFactor stay null while quantity, price
            // and discount are still copied.
            var s = ProductUnitService.ReadSnapshot(x.UnitSnapshotJson, x.ProductId);
            return new PurchaseReorderLine(
                x.Id, x.ProductId, s?.UnitId, s?.BaseFactor,
                x.Quantity, x.UnitPrice, x.DiscountAmount);
        }).ToArray();
    }
}
