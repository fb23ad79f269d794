/*
 * Reads categories and units that are active and not deleted and returns them as LookupItem lists
 * for pick lists. The queries are untracked because the results are only displayed.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// القوائم المرجعية من قاعدة البيانات نفسها بدل المصفوفات المضمّنة في الشاشات
/// (ما وُضع لموقع ووحدات افتراضية لمنطقة بعينها لعيّنات وهمية) — راجع ITEMS.md (30/م/ز).
/// </summary>
public sealed class LookupService : ILookupService
{
    private readonly PosDbContext db;

    public LookupService(PosDbContext db) => this.db = db;

    /// <summary>
    /// Sorted by SortOrder and then by Arabic name, so categories with equal SortOrder appear
    /// alphabetically. The fifth field is null and the sixth carries the category's Usage.
    /// </summary>
    public async Task<IReadOnlyList<LookupItem>> GetCategoriesAsync(CancellationToken cancellationToken = default)
        => await db.Categories.AsNoTracking()
            .Where(x => !x.IsDeleted && x.IsActive)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.NameAr)
            .Select(x => new LookupItem(x.Id, x.NameAr, x.NameEn, x.ImagePath, null, x.Usage))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Units carry their StandardCode in the fifth field and a fixed "BOTH" as usage.
    /// </summary>
    public async Task<IReadOnlyList<LookupItem>> GetUnitsAsync(CancellationToken cancellationToken = default)
        => await db.Units.AsNoTracking()
            .Where(x => !x.IsDeleted && x.IsActive)
            .OrderBy(x => x.NameAr)
            .Select(x => new LookupItem(x.Id, x.NameAr, x.NameEn, null, x.StandardCode, "BOTH"))
            .ToListAsync(cancellationToken);
}
