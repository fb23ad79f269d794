/*
 * Resolves a scanned code to an item and, when the code belongs to one of its units, that unit.
 * Codes are looked up, ignoring case, in the item's extra barcodes, then in its unit barcodes,
 * then in the item's own barcode (which stands for the base unit). Barcodes are shared by every
 * warehouse, so the scanning warehouse only breaks a tie between items: the one with stock there
 * wins, then the lowest item number.
 */
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

internal static class PosBarcodeResolver
{
    internal sealed record Hit(Guid ProductId, Guid? UnitId);

    internal static async Task<Hit?> ResolveAsync(PosDbContext db, Guid location, string code, CancellationToken ct = default)
    {
        var text = code?.Trim() ?? "";
        if (text.Length == 0) return null;
        var upper = text.ToUpperInvariant();
        var hits = await db.ProductBarcodes.AsNoTracking()
            .Where(x => x.Barcode.ToUpper() == upper)
            .Select(x => new Hit(x.ProductId, x.UnitId)).ToListAsync(ct);
        if (hits.Count == 0)
            hits = await db.ProductUnitOptions.AsNoTracking()
                .Where(x => x.IsActive && x.Barcode != null && x.Barcode.ToUpper() == upper)
                .Select(x => new Hit(x.ProductId, (Guid?)x.UnitId)).ToListAsync(ct);
        if (hits.Count == 0)
            hits = await db.Products.AsNoTracking()
                .Where(x => x.IsActive && x.Barcode != null && x.Barcode.ToUpper() == upper)
                .Select(x => new Hit(x.Id, null)).ToListAsync(ct);
        if (hits.Count <= 1) return hits.FirstOrDefault();
        var ids = hits.Select(x => x.ProductId).Distinct().ToList();
        var stocked = await db.WarehouseBalances.AsNoTracking()
            .Where(x => x.WarehouseId == location && ids.Contains(x.ProductId) && x.Quantity > 0)
            .Select(x => x.ProductId).ToListAsync(ct);
        var numbers = await db.Products.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.ProductNumber, ct);
        return hits.OrderByDescending(x => stocked.Contains(x.ProductId))
            .ThenBy(x => numbers.GetValueOrDefault(x.ProductId, ""), StringComparer.Ordinal).First();
    }
}
