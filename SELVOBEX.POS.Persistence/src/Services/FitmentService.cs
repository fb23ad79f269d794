/*
 * Stores, validates and queries the vehicles each item fits. SaveAsync replaces an item's whole
 * list after checking permission, the item, the count and the years, and ListAsync reads that list
 * back for editing. MakesAsync and ModelsAsync feed the pickers, and SearchAsync finds active
 * items by vehicle and text. Only SaveAsync checks the actor and writes. A null year is treated as
 * open on that side.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// توافق الأصناف مع السيارات — السنة الفارغة معناها كل السنوات.
///
/// موظف المبيعات يدخل طراز السيارة فيظهر كل الأصناف الموافقة،
/// والصنف الواحد يصل إلى 300 سيارة.
/// </summary>
public sealed class FitmentService(PosDbContext db, ICurrentUser user) : IFitmentService
{
    /// <summary>
    /// Returns rows in the same shape SaveAsync takes, sorted by make, model and first year, so an
    /// editor can load, change and resend the whole list.
    /// </summary>
    public async Task<IReadOnlyList<FitmentInput>> ListAsync(Guid productId, CancellationToken ct = default)
        => (await db.ProductFitments
                .AsNoTracking()
                .Where(x => x.ProductId == productId)
                .OrderBy(x => x.Make)
                .ThenBy(x => x.Model)
                .ThenBy(x => x.YearFrom)
                .ToListAsync(ct))
            .Select(x => new FitmentInput(x.Make, x.Model, x.YearFrom, x.YearTo, x.Note))
            .ToList();

    /// <summary>
    /// يستبدل قائمة الصنف.
    /// </summary>
    public async Task SaveAsync(Guid productId, IReadOnlyList<FitmentInput> vehicles, Guid actor,
        CancellationToken ct = default)
    {
        // Runs first, so nothing else happens for an actor without products.manage.
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);

        // Soft-deleted items count as missing.
        if (!await db.Products.AnyAsync(x => x.Id == productId && !x.IsDeleted, ct))
            throw new ArgumentException("الصنف غير موجود. / Item not found.");

        // Counts entries as sent, before duplicates are dropped, so 301 entries fail even if many
        // would collapse.
        if (vehicles.Count > 300)
            throw new ArgumentException("الصنف يتسع لـ300 سيارة كحد أعلى. / An item holds at most 300 vehicles.");

        // Every entry is built and validated before anything is removed, so one bad entry throws
        // and leaves the stored list untouched.
        var rows = new List<ProductFitment>();
        foreach (var vehicle in vehicles)
        {
            // Cut returns null for blank text, so a make of only spaces throws, while "  Toyota  "
            // is stored as "Toyota".
            var make  = Cut(vehicle.Make, 60)  ?? throw new ArgumentException("الشركة المصنعة مطلوبة لكل سيارة. / Each vehicle needs its make.");
            var model = Cut(vehicle.Model, 80) ?? throw new ArgumentException("الطراز مطلوب لكل سيارة. / Each vehicle needs its model.");

            // السنة اختيارية، لكنها بين 1950 و2100.
            if (vehicle.YearFrom is { } from && from is < 1950 or > 2100
                || vehicle.YearTo is { } to && to is < 1950 or > 2100)
                throw new ArgumentException("السنة بين 1950 و2100. / Years are between 1950 and 2100.");

            // Checked only when both years are given; a row from 2010 to null fits 2010 onward.
            if (vehicle.YearFrom is { } start && vehicle.YearTo is { } end && start > end)
                throw new ArgumentException("سنة البداية بعد سنة النهاية. / The first year is after the last.");

            rows.Add(new ProductFitment
            {
                ProductId = productId,
                Make      = make,
                Model     = model,
                YearFrom  = vehicle.YearFrom,
                YearTo    = vehicle.YearTo,
                Note      = Cut(vehicle.Note, 120),
                CreatedById = actor,
            });
        }

        // An empty vehicles list therefore clears the item's fitments.
        db.ProductFitments.RemoveRange(
            await db.ProductFitments.Where(x => x.ProductId == productId).ToListAsync(ct));

        // Make and model are compared lowercased, years and note exactly; the first entry of each
        // duplicate set is kept with its spelling.
        db.ProductFitments.AddRange(rows.DistinctBy(x =>
            (x.Make.ToLowerInvariant(), x.Model.ToLowerInvariant(), x.YearFrom, x.YearTo, x.Note)));

        // Removal and insertion go out in one save.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The database drops exact repeats, then the in-memory pass merges case variants such as
    /// Toyota and TOYOTA into one entry.
    /// </summary>
    public async Task<IReadOnlyList<string>> MakesAsync(CancellationToken ct = default)
        => (await db.ProductFitments.AsNoTracking()
                .Select(x => x.Make).Distinct().ToListAsync(ct))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The make filter is plain equality run by the database; the models it finds are merged and
    /// sorted ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<string>> ModelsAsync(string make, CancellationToken ct = default)
        => (await db.ProductFitments.AsNoTracking()
                .Where(x => x.Make == make)
                .Select(x => x.Model)
                .Distinct()
                .ToListAsync(ct))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public async Task<bool> AnyAsync(CancellationToken ct = default)
        => await db.ProductFitments.AnyAsync(ct);

    /// <summary>
    /// يبحث عن الأصناف حسب السيارة: صنف يوافق موديلين يرجع مرة واحدة لا مرتين.
    /// المعلومات مأخوذة من نفس الصلة فيظهر كيف وصل الصنف
    /// (بالموديل فقط، أو بالموديل والسنة) جنبه في الشبكة.
    /// </summary>
    public async Task<IReadOnlyList<FitmentMatch>> SearchAsync(string? make, string? model, int? year,
        string? text, CancellationToken ct = default)
    {
        // A null filter is skipped, and a missing year bound is open, so a 2010–null row matches
        // 2015 but not 2005. Text matches names and item number by substring, and barcode only
        // exactly.
        var rows = await (from fitment in db.ProductFitments.AsNoTracking()
                          join product in db.Products.AsNoTracking() on fitment.ProductId equals product.Id
                          where !product.IsDeleted && product.IsActive
                                && (make  == null || fitment.Make  == make)
                                && (model == null || fitment.Model == model)
                                // الصف بدون سنة يوافق كل السنوات
                                && (year == null || (
                                    (fitment.YearFrom == null || fitment.YearFrom <= year) &&
                                    (fitment.YearTo   == null || fitment.YearTo   >= year)))
                                && (text == null
                                    || product.NameAr.Contains(text)
                                    || (product.NameEn != null && product.NameEn.Contains(text))
                                    || (product.Barcode != null && product.Barcode == text)
                                    || (product.ProductNumber != null && product.ProductNumber.Contains(text)))
                          select new { fitment, product })
            .ToListAsync(ct);

        // الصنف يرجع مرة واحدة مهما تعددت صفوفه.
        return rows
            .GroupBy(x => x.product.Id)
            .Select(g => g.First())
            .Select(x => new FitmentMatch(
                x.product.Id,
                x.product.ProductNumber,
                x.product.NameAr,
                x.product.NameEn,
                x.product.Barcode,
                x.product.SalePrice,
                x.product.CurrentQuantity,
                x.fitment.Make + " " + x.fitment.Model + Range(x.fitment.YearFrom, x.fitment.YearTo),
                x.fitment.Note))
            .ToList();
    }

    /// <summary>
    /// Both null gives nothing; otherwise a missing side shows an ellipsis, e.g. (2010, null) gives
    /// " 2010–…".
    /// </summary>
    private static string Range(int? from, int? to)
        => from is null && to is null ? "" : $" {from?.ToString() ?? "…"}–{to?.ToString() ?? "…"}";

    /// <summary>
    /// Returns the trimmed text cut to at most max characters.
    /// </summary>
    private static string? Cut(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(max, value.Trim().Length)];
}
