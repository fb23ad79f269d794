/*
 * For a set of product ids, loads each product's base unit and all of its candidate barcodes, so
 * the invoice builder and its explanation read identical data. BaseUnitsAsync builds the
 * dictionary that ReadUnit uses to fill gaps in a line's saved unit snapshot. LoadAsync pulls
 * barcodes from the product, its units and its extra barcodes in three queries.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// مصدر الباركود وهوية الصنف للفاتورة الضريبية المبسطة — برمزية مشتركة بين صانعها
/// (<see cref="InvoiceService"/>) وشرحها (<see cref="IssuanceExplainService"/>) لأن الفرق
/// بينهما صفر يقيناً: الشرح يجب أن يرى <i>ما رآه</i> الصانع، وإن غيّر أحدهما قاعدته وحده
/// تُعرض نتائج نظام معروض يقيناً على المحاسب — أي كمن لا ينفذ ما يقول ولا يقول ما ينفذ.
/// </summary>
/// <remarks>
/// الباركودات المرشحة تشمل باركود الصنف ورقمه الداخلي وباركودات وحداته وباركوداته الإضافية.
/// </remarks>
internal static class InvoiceBarcodeLookup
{
    /// <summary>الوحدة الأصلية لكل منتج مطلوب — كما يراها <see cref="ProductUnitService"/>.</summary>
    internal static async Task<Dictionary<Guid, ProductUnitSnapshot>> BaseUnitsAsync(
        PosDbContext db,
        IEnumerable<Guid> productIds,
        CancellationToken ct = default)
    {
        var ids = productIds.Distinct().ToArray();
        // This is an inner join on UnitId, so a product whose unit row is missing gets no entry in
        // the result.
        var products = await db.Products
            .Where(p => ids.Contains(p.Id))
            .Join(
                db.Units,
                p => p.UnitId,
                u => u.Id,
                (p, u) => new { p.Id, p.ProductNumber, p.UnitId, u.NameAr, u.StandardCode })
            .ToListAsync(ct);

        // The base unit's factor is fixed at 1, and the product number becomes its ProductCode.
        return products.ToDictionary(
            x => x.Id,
            x => new ProductUnitSnapshot(x.Id, x.UnitId, x.NameAr, x.StandardCode, 1m) { ProductCode = x.ProductNumber });
    }

    /// <summary>
    /// يفك لقطة الوحدة للسطر، مع رفد <b>الرمز</b> من بطاقة الصنف الحالية حين تفتقده اللقطة.
    /// </summary>
    /// <remarks>
    /// اللقطة المحفوظة وقت البيع هي المرجع؛ وحين تخلو من الرمز يُؤخذ رمز الوحدة الأصلية
    /// الحالية، وحين لا توجد لقطة تُعاد الوحدة الأصلية نفسها.
    /// </remarks>
    internal static ProductUnitSnapshot ReadUnit(
        string? json,
        Guid productId,
        IReadOnlyDictionary<Guid, ProductUnitSnapshot> baseUnits)
    {
        ProductUnitSnapshot? snapshot = ProductUnitService.ReadSnapshot(json, productId);
        ProductUnitSnapshot? baseUnit = baseUnits.GetValueOrDefault(productId);
        if (snapshot is not null)
        {
            // Only a blank ProductCode is filled in. For example, a snapshot with an empty code
            // and a base unit with code P1 yields a copy with ProductCode P1, and all other fields
            // stay as sold.
            return string.IsNullOrWhiteSpace(snapshot.ProductCode) && baseUnit is not null
                ? snapshot with { ProductCode = baseUnit.ProductCode }
                : snapshot;
        }
        // With no snapshot, this returns the current base unit, or null when baseUnits has no
        // entry for the product.
        return baseUnit;
    }

    /// <summary>
    /// الباركودات المرشحة لكل منتج: باركود الصنف + رقمه الداخلي + باركودات وحداته
    /// + باركوداته الإضافية، بلا الفارغ ولا المكرر (بلا اعتبار لحالة الأحرف).
    /// </summary>
    internal static async Task<Dictionary<Guid, IReadOnlyList<string>>> LoadAsync(
        PosDbContext db,
        IEnumerable<Guid> productIds,
        CancellationToken ct = default)
    {
        var ids = productIds.Distinct().ToArray();
        var products = await db.Products
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Barcode, p.ProductNumber })
            .ToListAsync(ct);

        // Inactive unit barcodes are excluded, but the product query itself does not filter on
        // deletion.
        var units = await db.ProductUnitOptions
            .Where(pu => pu.IsActive && pu.Barcode != null && ids.Contains(pu.ProductId))
            .Select(pu => new { pu.ProductId, pu.Barcode })
            .ToListAsync(ct);

        var extras = await db.ProductBarcodes
            .Where(pb => ids.Contains(pb.ProductId))
            .Select(pb => new { pb.ProductId, pb.Barcode })
            .ToListAsync(ct);

        // Candidates come in a fixed order: product barcode, product number, unit barcodes, then
        // extra barcodes. Blanks are dropped, and Distinct keeps the first spelling, so with "AB1"
        // as the barcode and "ab1" as an extra, only "AB1" remains.
        return products.ToDictionary(
            x => x.Id,
            x => (IReadOnlyList<string>)new[] { x.Barcode, x.ProductNumber }
                .Concat(units.Where(u => u.ProductId == x.Id).Select(u => u.Barcode))
                .Concat(extras.Where(e => e.ProductId == x.Id).Select(e => e.Barcode))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
    }
}
