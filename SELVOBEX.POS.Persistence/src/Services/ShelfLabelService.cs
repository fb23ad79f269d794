/*
 * Builds the shelf price label lists as read-only projections. Each public method checks the
 * caller's permission first, then gathers product ids and passes them to LabelsAsync. LabelsAsync
 * turns each id into one label row, priced at the product's retail pack when there is one.
 * ChangedSinceAsync then matches these rows against the price-change ledger to recover each old
 * price.
 */
namespace SELVOBEX.POS.Persistence.Services;

using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;

/// <summary>Powers the shelf-price-label desk — read-only, a projection per request.</summary>
public sealed class ShelfLabelService(PosDbContext db, ICurrentUser user) : IShelfLabelService
{
    /// <summary>
    /// The items whose price moved since <paramref name="fromUtc"/>, read back out of the
    /// price-change ledger, each with the price it had before the first move.
    /// </summary>
    public async Task<IReadOnlyList<ShelfLabelItem>> ChangedSinceAsync(DateTime fromUtc,
        CancellationToken ct = default)
    {
        // The check runs before any query, so a caller without permission never touches the
        // database.
        Require();

        // Ascending order matters: the grouping below relies on it, so First is the earliest
        // change and Last is the latest in each group.
        var moved = await db.ProductPriceChanges.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= fromUtc)
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync(ct);

        // First old-price per (product, unit) across the window, and when the last move landed.
        var first = moved.GroupBy(x => (x.ProductId, x.UnitId))
            .ToDictionary(g => g.Key,
                g => (Old: g.First().OldPrice, At: g.Last().CreatedAtUtc));

        // With no changes in the window, this returns early and no label query runs.
        if (first.Count == 0) return [];

        // A product appears once per changed unit in the keys, so Distinct keeps each id to one
        // lookup.
        var items = await LabelsAsync([.. first.Keys.Select(x => x.ProductId).Distinct()], ct);

        // A label is kept only when its product and unit were changed and the current price
        // differs from the first old price. For example, a price going 10, then 12, then back to
        // 10 has old 10 and current 10, so it is dropped.
        return items
            .Where(x => first.TryGetValue((x.ProductId, x.UnitId), out var f) && f.Old != x.Price)
            .Select(x =>
            {
                // This lookup cannot miss, because the Where above already passed only rows with a
                // key.
                var f = first[(x.ProductId, x.UnitId)];
                return x with { OldPrice = f.Old, ChangedAtUtc = f.At };
            })
            .OrderByDescending(x => x.ChangedAtUtc)
            .ThenBy(x => x.ProductNumber)
            .ToList();
    }

    /// <summary>Every sellable product in a category — the usual starting point when relabelling a section.</summary>
    public async Task<IReadOnlyList<ShelfLabelItem>> CategoryAsync(Guid categoryId,
        CancellationToken ct = default)
    {
        // The same permission rule applies as for the other lists.
        Require();

        // Weighed goods are priced per measure, so a fixed shelf ticket misleads.
        var ids = await db.Products.AsNoTracking()
            .Where(x => x.CategoryId == categoryId && x.IsActive && !x.IsScaleProduct)
            .Select(x => x.Id).ToListAsync(ct);

        // An empty category gives an empty id list, and LabelsAsync then returns an empty list.
        return await LabelsAsync(ids, ct);
    }

    /// <summary>Any products, by id — for the desk's per-row picker.</summary>
    public async Task<IReadOnlyList<ShelfLabelItem>> ProductsAsync(
        IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
    {
        Require();
        // Ids are taken as given, without the active or weighed filter that CategoryAsync applies.
        // Duplicate ids collapse to one label.
        return await LabelsAsync([.. productIds.Distinct()], ct);
    }

    private void Require()
    {
        // Holding either permission is enough.
        if (!user.HasPermission("products.view")
            && !user.HasPermission("products.manage"))
            throw new UnauthorizedAccessException("ليست لديك صلاحية عرض الأصناف. / You cannot view items.");
    }

    /// <summary>
    /// Turns ids into label rows, choosing each item's retail PACK — the smallest
    /// extra unit that prices higher than one of the product. That is what a customer
    /// buys (a roll of kitchen foil, not a metre of it). Single-unit products keep
    /// their base unit.
    /// </summary>
    private async Task<List<ShelfLabelItem>> LabelsAsync(List<Guid> ids, CancellationToken ct)
    {
        // Sized for one row per id, since each product yields at most one label.
        var items = new List<ShelfLabelItem>(ids.Count);

        const string sql = """
            SELECT p."Id" AS ProductId,
                   p."Number" AS Number,
                   p."Name" AS Name,
                   p."NameEn" AS NameEn,
                   bu."Name" AS Unit,
                   bu."NameEn" AS UnitEn,
                   COALESCE(p."Barcode", '') AS Barcode,
                   p."SellingPrice" AS Price,
                   p."IsTaxable" AS Taxable,
                   tr."Rate" AS Rate,
                   c."Name" AS Category,
                   p."UnitId" AS BaseUnit
            FROM "Products" p
            JOIN "Units" bu ON bu."Id" = p."UnitId"
            LEFT JOIN "TaxRates" tr ON tr."Id" = p."TaxRateId"
            LEFT JOIN "Categories" c ON c."Id" = p."CategoryId"
            """;

        // Bounded: SQLite caps the number of values one query may carry.
        foreach (var chunk in ids.Distinct().Chunk(400))
        {
            // EF Core adds the id filter on top of the raw query. The aliases in the SQL must
            // match the property names of Row for the columns to map.
            var rows = await db.Database
                .SqlQueryRaw<Row>(sql)
                .Where(x => chunk.Contains(x.ProductId))
                .ToListAsync(ct);

            // These are all the product's extra units for this chunk, loaded in a single query.
            var units = await (from x in db.ProductUnitOptions.AsNoTracking()
                                where chunk.Contains(x.ProductId)
                                join u in db.Units.AsNoTracking() on x.UnitId equals u.Id
                                select new
                {
                    x.ProductId,
                    x.UnitId,
                    BaseFactor = x.BaseFactor,
                    x.Barcode,
                    SellingPrice = x.SalePrice,
                    Unit = u.NameAr,
                    UnitEn = u.NameEn,
                })
                .ToListAsync(ct);

            // Rows are sorted by number within each chunk of 400 only, not across the whole
            // result.
            foreach (var p in rows.OrderBy(x => x.Number))
            {
                // The base unit is excluded, and the rest are sorted by factor, smallest first.
                var packs = units
                    .Where(x => x.ProductId == p.ProductId && x.UnitId != p.BaseUnit)
                    .OrderBy(x => x.BaseFactor).ToArray();

                // The retail pack: the most specific larger unit whose price clears the product's own.
                var pack = packs.FirstOrDefault(x => x.SellingPrice > p.Price);

                // The base-unit label has a null UnitId and a factor of 1. ChangedSinceAsync
                // matches that null UnitId against the ledger.
                var item = new ShelfLabelItem(
                    ProductId: p.ProductId,
                    ProductNumber: p.Number,
                    Name: p.Name,
                    NameEn: p.NameEn,
                    UnitId: null,
                    UnitName: p.Unit,
                    UnitNameEn: p.UnitEn,
                    Barcode: p.Barcode,
                    Price: p.Price,
                    IsTaxable: p.Taxable,
                    TaxRate: p.Rate,
                    Category: p.Category);

                // Example: the product costs 2 per metre, with units of 5 m at 9 and 10 m at 18.
                // The 5 m unit is the first whose price is above 2, so the label shows 5 m at 9.
                if (pack is not null)
                {
                    items.Add(item with
                    {
                        UnitId = pack.UnitId,
                        UnitName = pack.Unit, UnitNameEn = pack.UnitEn,
                        Barcode = string.IsNullOrWhiteSpace(pack.Barcode) ? p.Barcode : pack.Barcode,
                        Price = pack.SellingPrice,
                    });
                }
                else
                {
                    items.Add(item);
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Rate is nullable because the tax rate comes from a LEFT JOIN.
    /// </summary>
    private sealed record Row(Guid ProductId, string Number, string Name, string NameEn,
        string Unit, string UnitEn, string Barcode, decimal Price, bool Taxable,
        decimal? Rate, string Category, Guid BaseUnit);
}
