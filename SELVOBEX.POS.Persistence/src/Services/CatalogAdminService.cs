/*
 * Lists, creates and edits product categories and measurement units through one injected context,
 * and sets category images through a separate method. Reads skip rows flagged IsDeleted and
 * project both kinds, without tracking, into the shared CatalogItem shape. Each save either
 * creates a tracked entity stamped with CreatedById or loads an existing one and stamps
 * UpdatedById, then commits immediately with SaveChangesAsync.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class CatalogAdminService : ICatalogAdminService
{
    private readonly PosDbContext db;

    public CatalogAdminService(PosDbContext db) => this.db = db;

    /// <summary>
    /// Ordering by SortOrder first and then by Arabic name keeps the list stable when several
    /// categories share a sort value, and both unit-only slots are left null.
    /// </summary>
    public async Task<IReadOnlyList<CatalogItem>> GetCategoriesAsync(
        CancellationToken cancellationToken = default) =>
        await db.Categories.AsNoTracking().Where(x => !x.IsDeleted)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.NameAr)
            .Select(x => new CatalogItem(x.Id, x.NameAr, x.NameEn,
                x.SortOrder, x.IsActive, x.ImagePath, null, null, x.Usage))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Units reuse the category shape: Symbol goes in the slot categories use for their English
    /// name, sort is fixed at 0, the image is null, StandardCode and NameEn fill the two trailing
    /// slots, and usage is always BOTH.
    /// </summary>
    public async Task<IReadOnlyList<CatalogItem>> GetUnitsAsync(
        CancellationToken cancellationToken = default) =>
        await db.Units.AsNoTracking().Where(x => !x.IsDeleted)
            .OrderBy(x => x.NameAr)
            .Select(x => new CatalogItem(x.Id, x.NameAr, x.Symbol, 0,
                x.IsActive, null, x.StandardCode, x.NameEn, "BOTH"))
            .ToListAsync(cancellationToken);

    public async Task<Guid> SaveCategoryAsync(Guid? id, string nameAr,
        string? nameEn, int sortOrder, bool isActive, Guid userId,
        CancellationToken cancellationToken = default,
        string? usage = "BOTH")
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new ArgumentException("اسم التصنيف مطلوب.");
        // An unknown id makes SingleAsync throw, so an update never silently turns into an insert.
        var entity = id is null
            ? new Category { CreatedById = userId }
            : await db.Categories.SingleAsync(x => x.Id == id.Value,
                cancellationToken);
        if (id is null) db.Categories.Add(entity);
        else entity.UpdatedById = userId;
        entity.NameAr = nameAr.Trim();
        // A blank English name is stored as null and clears any previous value.
        entity.NameEn = string.IsNullOrWhiteSpace(nameEn) ? null : nameEn.Trim();
        entity.SortOrder = sortOrder;
        entity.IsActive = isActive;
        // Image handled ONLY through SetCategoryImageAsync; usage IS an
        // authoritative input here and falls back to BOTH for any other value.
        entity.Usage = usage is "SALE" or "PURCHASE" ? usage : "BOTH";
        // By this point usage is exactly SALE, PURCHASE or BOTH; the match is case-sensitive, so
        // "SALE" is kept while "sale", null or "RETAIL" all become BOTH.
        await db.SaveChangesAsync(cancellationToken);
        return entity.Id;
    }

    /// Sets OR clears the presentational image file — the one sanctioned writer
    /// of the ImagePath attachment (kept out of the ordinary save so a form
    /// never clobbers it).
    public async Task SetCategoryImageAsync(Guid id, string? imagePath,
        Guid userId, CancellationToken cancellationToken = default)
    {
        // A missing id or a soft-deleted category makes SingleAsync throw; passing a null
        // imagePath clears the stored image.
        Category entity = await db.Categories
            .SingleAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);
        entity.ImagePath = imagePath;
        entity.UpdatedById = userId;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<Guid> SaveUnitAsync(Guid? id, string nameAr,
        string? symbol, bool isActive, Guid userId,
        CancellationToken cancellationToken = default,
        string? standardCode = null, string? nameEn = null)
    {
        // Name and symbol are both trimmed below, so this check rejects whitespace-only values
        // instead of storing empty strings.
        if (string.IsNullOrWhiteSpace(nameAr) || string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("اسم الوحدة ورمزها مطلوبان.");
        var entity = id is null
            ? new Unit { CreatedById = userId }
            : await db.Units.SingleAsync(x => x.Id == id.Value,
                cancellationToken);
        if (id is null) db.Units.Add(entity);
        else entity.UpdatedById = userId;
        // A null standardCode leaves the stored code unchanged, while an empty or whitespace one
        // clears it. For example, " kgm " is trimmed and uppercased to KGM and accepted, whereas
        // "KILO" has four characters and throws.
        if (standardCode is not null)
        {
            string code = standardCode.Trim().ToUpperInvariant();
            // UN/ECE Rec 20/21 abbreviations are exactly two or three
            // alphanumeric characters; any other shape is invalid.
            if (code.Length > 0 && !Regex.IsMatch(code, "^[A-Z0-9]{2,3}$"))
                throw new ArgumentException(
                    "Invalid UN/ECE unit code / رمز الوحدة الدولي غير صحيح");
            entity.StandardCode = code.Length == 0 ? null : code;
        }
        // Unlike category saves, a null nameEn here keeps the current English name, and only a
        // blank string clears it.
        if (nameEn is not null)
            entity.NameEn = string.IsNullOrWhiteSpace(nameEn) ? null : nameEn.Trim();
        entity.NameAr = nameAr.Trim();
        entity.Symbol = symbol.Trim();
        entity.IsActive = isActive;
        await db.SaveChangesAsync(cancellationToken);
        return entity.Id;
    }
}
