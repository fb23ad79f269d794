/*
 * Manages extra barcodes attached to a product, each optionally tied to one of its units.
 * ListAsync reads them oldest first and resolves unit names, using the product's base unit name
 * where no unit is stored. AddAsync checks permission, format, product, unit, uniqueness and the
 * scale range in that order before inserting. RemoveAsync checks permission and deletes by id. All
 * three methods work through the one injected context.
 */
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Additional barcodes per product and unit.
/// Add validates against every barcode space (safe-barcode scheme included) and
/// that the chosen unit is an active unit of the product; remove is irreversible.
/// Permission products.manage; each in one transaction.
/// جَزْر باركودات إضافية لكل صنف ووحدة. الإضافة تتحقّق من الفضاءات كافة ومن أن
/// الوحدة وحدة ناشطة للصنف، والحذف بلا رجعة. صلاحية products.manage.
/// </summary>
public sealed class ProductBarcodeService : IProductBarcodeService
{
    /// <summary>
    /// Assigned only in the constructor, so every method reads and saves through this one context.
    /// </summary>
    private PosDbContext db;

    /// <summary>Binds the service. ربط الخدمة</summary>
    public ProductBarcodeService(PosDbContext db) => this.db = db;

    /// <summary>Lists a product's additional barcodes with unit names. يسرد باركودات الصنف الإضافية</summary>
    public async Task<IReadOnlyList<ProductBarcodeView>> ListAsync(Guid productId, CancellationToken ct = default)
    {
        var barcodes = await db.ProductBarcodes.AsNoTracking().Where(x => x.ProductId == productId)
            .OrderBy(x => x.CreatedAtUtc).ToListAsync(ct);
        // Collects each distinct non-null unit id so that all unit names load in one query rather
        // than one query per barcode.
        var unitIds = barcodes.Where(x => x.UnitId != null).Select(x => x.UnitId!.Value).Distinct().ToList();
        var names = await db.Units.AsNoTracking().Where(x => unitIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.NameAr, ct);
        // Falls back to an empty string when the product is missing or its base unit name is null.
        // Rows with no unit show this name, because AddAsync stores the base unit as null.
        string baseName = await db.Products.AsNoTracking().Where(x => x.Id == productId).Select(x => x.Unit.NameAr).SingleOrDefaultAsync(ct) ?? "";
        return barcodes.Select(x => new ProductBarcodeView(
            x.Id, x.Barcode, x.UnitId,
            x.UnitId is Guid u ? names.GetValueOrDefault(u, "") : baseName,
            x.Note)).ToList();
    }

    /// <summary>Adds an additional barcode. Rules: 1-64 chars, no whitespace, globally
    /// unique across products' base barcodes, other additional barcodes, units and the
    /// scale-label space (safe-barcode checking when digits-only); the optional unit must
    /// be an active unit of the product. يضيف باركود إضافياً مع قواعد التفرّد والوحدة</summary>
    public async Task<Guid> AddAsync(ProductBarcodeInput input, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);
        string barcode = (input.Barcode ?? "").Trim();
        // Length is measured after trimming, so "   " becomes empty and fails. Inner whitespace,
        // as in "12 34", also fails.
        if (barcode.Length is < 1 or > 64 || barcode.Any(char.IsWhiteSpace))
            throw new ArgumentException("الباركود من 1 إلى 64 حرفًا دون مسافات. / A barcode is 1 to 64 characters without spaces.");

        var product = await db.Products.AsNoTracking().Where(x => x.Id == input.ProductId && !x.IsDeleted)
                          .Select(x => new { x.Id, x.UnitId, x.IsScaleProduct }).SingleOrDefaultAsync(ct)
                      ?? throw new ArgumentException("الصنف غير موجود. / Item not found.");
        if (product.IsScaleProduct)
            throw new ArgumentException("الصنف الميزاني يُقرأ بكود الميزان فقط. / A scale item is read by its scale code only.");

        // A unit equal to the product's base unit is stored as null. The base unit then needs no
        // active unit option, and ListAsync shows it under the base unit name.
        Guid? unit = input.UnitId is Guid u && u == product.UnitId ? null : input.UnitId;
        if (unit is Guid unitId && !await db.ProductUnitOptions.AnyAsync(
                x => x.ProductId == product.Id && x.UnitId == unitId && x.IsActive, ct))
            throw new ArgumentException("الوحدة ليست من وحدات الصنف الفعالة. / The unit is not one of the item's active units.");

        string lower = barcode.ToLower();
        // Both sides are lowercased, so "AB12" collides with "ab12". The product query bypasses
        // the context's global query filters, so products those filters hide still reserve their
        // barcodes.
        bool taken =
            await db.Products.IgnoreQueryFilters().AnyAsync(x => x.Barcode != null && x.Barcode.ToLower() == lower, ct) ||
            await db.ProductUnitOptions.AnyAsync(x => x.Barcode != null && x.Barcode.ToLower() == lower, ct) ||
            await db.ProductBarcodes.AnyAsync(x => x.Barcode.ToLower() == lower, ct);
        if (taken) throw new ArgumentException(
            "الباركود مستخدم لصنف أو وحدة أو باركود إضافي آخر. / The barcode is already used by an item, a unit or another extra barcode.");

        var numbering = await CatalogNumbering.LoadAsync(db, ct);
        // Only digit-only barcodes go through SafeBarcode, so a value with any letter skips this
        // check.
        if (barcode.All(char.IsDigit) && !numbering.SafeBarcode(barcode))
            throw new ArgumentException("الباركود يتعارض مع نطاق ملصقات الميزان. / The barcode conflicts with the scale-label range.");

        var entity = new ProductBarcode { ProductId = product.Id, UnitId = unit, Barcode = barcode };
        // The trimmed note is cut to 120 characters, so a 150-character note keeps its first 120.
        entity.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim()[..Math.Min(120, input.Note.Trim().Length)];
        entity.CreatedById = actor;
        db.ProductBarcodes.Add(entity);
        await db.SaveChangesAsync(ct);
        return entity.Id;
    }

    /// <summary>Removes an additional barcode (irreversible). يحذف باركوداً إضافياً بلا رجعة</summary>
    public async Task RemoveAsync(Guid id, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);
        // Loaded with tracking because Remove needs a tracked entity. No check ties the barcode to
        // a particular product.
        var barcode = await db.ProductBarcodes.SingleOrDefaultAsync(x => x.Id == id, ct)
                      ?? throw new ArgumentException("الباركود غير موجود. / Barcode not found.");
        db.ProductBarcodes.Remove(barcode);
        await db.SaveChangesAsync(ct);
    }
}
