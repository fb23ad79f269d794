/*
 * Lists non-deleted promotions newest first, saves a promotion after a permission check and input
 * validation, and builds a shopper's loyalty balance from the "Loyalty." settings and the
 * customer's stored points. All methods share one PosDbContext, and SavePromotionAsync commits
 * with a single SaveChangesAsync at the end.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Promotions and loyalty — the two retail services that make repeat
/// customers.</summary>
public sealed class MarketingService : IMarketingService
{
    private readonly PosDbContext db;

    public MarketingService(PosDbContext db) => this.db = db;

    /// <summary>
    /// Inactive promotions are included; only soft-deleted rows are filtered out.
    /// </summary>
    public async Task<IReadOnlyList<PromotionItem>> GetPromotionsAsync(CancellationToken ct = default) =>
        await db.Promotions.AsNoTracking().Where(x => !x.IsDeleted)
            .OrderByDescending(x => x.StartsUtc)
            .Select(x => new PromotionItem(x.Id, x.NameAr, x.NameEn, x.ProductId, x.CategoryId,
                x.StartsUtc, x.EndsUtc, x.Percent, x.Value, x.IsActive))
            .ToListAsync(ct);

    public async Task SavePromotionAsync(PromotionInput input, Guid userId,
        CancellationToken ct = default)
    {
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "products.manage", ct))
            throw new UnauthorizedAccessException("No product management permission / ليست لديك صلاحية إدارة الأصناف");
        // Exactly one scope is allowed: HasValue equality rejects both set or neither set, so
        // product 5 with no category passes (true != false).
        if (string.IsNullOrWhiteSpace(input.NameAr) || input.StartsUtc >= input.EndsUtc
            || input.Value <= 0 || (input.Percent && input.Value > 100)
            || input.ProductId.HasValue == input.CategoryId.HasValue)
            throw new ArgumentException("حدد اسم العرض ومدته ومنتجًا أو قسمًا وقيمة صحيحة / Invalid promotion");
        if (input.ProductId is { } pid
            && !await db.Products.AnyAsync(x => x.Id == pid && !x.IsDeleted, ct))
            throw new ArgumentException("Invalid promotion scope");
        if (input.CategoryId is { } cid
            && !await db.Categories.AnyAsync(x => x.Id == cid && !x.IsDeleted, ct))
            throw new ArgumentException("Invalid promotion scope");

        Promotion p;
        // SingleAsync throws when the id is missing or soft-deleted, so edits never revive deleted
        // rows.
        if (input.Id is { } id)
            p = await db.Promotions.SingleAsync(x => x.Id == id && !x.IsDeleted, ct);
        else
        {
            // CreatedById is stamped only on insert; Add makes the later save an insert.
            p = new Promotion { CreatedById = userId };
            db.Promotions.Add(p);
        }
        p.NameAr = input.NameAr.Trim();
        p.NameEn = input.NameEn.Trim();
        p.ProductId = input.ProductId;
        p.CategoryId = input.CategoryId;
        p.StartsUtc = input.StartsUtc;
        p.EndsUtc = input.EndsUtc;
        p.Percent = input.Percent;
        p.Value = input.Value;
        p.IsActive = input.IsActive;
        // UpdatedById is set on both inserts and edits.
        p.UpdatedById = userId;
        await db.SaveChangesAsync(ct);
    }

    public async Task<LoyaltyBalance> GetLoyaltyAsync(Guid? customerId,
        CancellationToken ct = default)
    {
        var values = await db.AppSettings
            .Where(x => x.Key.StartsWith("Loyalty.")).ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Parses with invariant culture and keeps only positive values, so a missing key, "0" or
        // "abc" all fall back, e.g. to 0.1 for PointValue.
        decimal D(string key, decimal fallback) =>
            values.TryGetValue(key, out var raw)
            && decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0
            ? d : fallback;
        // A null customer gives 0 points; an unknown id makes SingleAsync throw.
        var points = customerId is { } id
            ? await db.Customers.Where(x => x.Id == id).Select(x => x.LoyaltyPoints).SingleAsync(ct) : 0;
        // Enabled needs the exact, case-sensitive string "true"; a missing key yields false.
        return new LoyaltyBalance(points,
            D("Loyalty.PointValue", 0.1m), D("Loyalty.SpendPerPoint", 10),
            values.GetValueOrDefault("Loyalty.Enabled") == "true");
    }
}
