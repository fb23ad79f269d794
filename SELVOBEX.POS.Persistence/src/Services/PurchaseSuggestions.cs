/*
 * Builds a shop-wide reorder list for purchasing staff after checking that the caller holds
 * purchases.manage and is not tied to a warehouse. It nets the last 30 days of sale and return
 * movements into demand per product. It sums base-unit quantities on approved purchase requests as
 * stock already coming. For each active product it then compares a lead-time target against stock
 * on hand plus incoming, and returns only positive shortfalls, largest first.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Predictive, read-only demand view for purchasing.
/// Suggested quantity is <b>advisory</b>: it never blocks anything. Nothing here
/// writes, so the suggestions can be wrong without corrupting any figure the
/// business runs on.
/// </summary>
public static class PurchaseSuggestions
{
    /// <summary>
    /// Shop-wide reorder suggestions, looking back one month at stock movements
    /// and reading how many units are already on order.
    /// </summary>
    public static async Task<List<PurchaseSuggestion>> ReadAsync(
        PosDbContext db, Guid actor, int leadDays, DateTime now,
        CancellationToken ct = default)
    {
        // Company-level, not warehouse-scoped: this advises what to BUY, and
        // purchases land in one shared stock pool — a user confined to one
        // warehouse sees only that warehouse's demand and would under-order.
        await PermissionQueries.RequirePermissionAsync(db, actor, "purchases.manage", ct);
        if (await db.Users.AnyAsync(u => u.Id == actor && u.WarehouseId != null, ct))
            throw new UnauthorizedAccessException(
                "اقتراحات المنشأة تتطلب مستخدمًا يشرف على جميع المستودعات / Company suggestions require access to all warehouses");
        // Lead time must be 1 to 365 days, and the checks run before any query.
        if (leadDays is < 1 or > 365) throw new ArgumentOutOfRangeException(nameof(leadDays));

        // The window includes both ends. Sales lower quantity and returns add it back, so the
        // negated net sum is demand, clamped at zero when returns outweigh sales.
        var from = now.AddDays(-30);
        // Base quantity that actually left the shelf over the period.
        var demand = (await db.InventoryMovements.AsNoTracking()
                .Where(m => m.MovementDateUtc >= from && m.MovementDateUtc <= now
                         && (m.Type == InventoryMovementType.Sale || m.Type == InventoryMovementType.SalesReturn))
                .Select(m => new { m.ProductId, m.QuantityChange })
                .ToListAsync(ct))
            // Summed in memory: SQLite cannot aggregate decimals.
            .GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => Math.Max(0m, -g.Sum(m => m.QuantityChange)));

        // Units already ordered but not yet received, keyed to BASE units so
        // the subtraction holds even with a non-1 purchase factor.
        var incomingLines = (await db.PurchaseRequests.AsNoTracking()
                .Where(r => r.Status == DraftStatus.Open)
                .Select(r => r.LinesJson).ToListAsync(ct))
            .SelectMany(json => JsonSerializer.Deserialize<List<DraftLine>>(json) ?? throw new InvalidDataException("Invalid purchase request"));
        // The factor is 1 when a line has no unit snapshot, so 5 boxes with factor 12 count as 60
        // units. A request whose JSON deserializes to null stops the whole read.
        var incoming = incomingLines
            .GroupBy(l => l.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(l => l.Quantity * (l.UnitSnapshot?.BaseFactor ?? 1m)));

        var products = await db.Products.AsNoTracking()
            .Where(p => p.IsActive && !p.IsDeleted)
            .Select(p => new { p.Id, p.NameAr, p.CurrentQuantity, p.ReorderLevel })
            .ToListAsync(ct);

        return products
            .Select(p =>
            {
                // A product with no movements or incoming orders gets zero here.
                var recent = demand.GetValueOrDefault(p.Id);
                var inflight = incoming.GetValueOrDefault(p.Id);
                // Cover one lead time's demand plus the reorder buffer.
                var need = Math.Max(p.ReorderLevel, Math.Ceiling(recent * leadDays / 30m));
                // With 60 units of demand and a 10-day lead time, the target is the larger of 20
                // and the reorder level. With level 25, 8 on hand and 5 incoming, the suggestion
                // is 12. Results of zero or below are dropped.
                var suggest = need - p.CurrentQuantity - inflight;
                return new PurchaseSuggestion(p.Id, p.NameAr, recent, p.CurrentQuantity, inflight,
                    p.ReorderLevel, suggest);
            })
            .Where(s => s.Quantity > 0)
            .OrderByDescending(s => s.Quantity)
            .ThenBy(s => s.Name)
            .ToList();
    }
}
