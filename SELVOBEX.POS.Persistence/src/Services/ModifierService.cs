/*
 * Reads and replaces the add-on options stored for one product. GetAsync projects the product's
 * undeleted rows, optionally only active ones, into untracked ModifierOption values in sort order.
 * SaveAsync treats the given list as the product's full new set of options. It checks permission
 * and input first, then inside one transaction updates matched rows, adds rows for options with an
 * empty id, and soft-deletes rows that are absent from the list.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Domain.Common;

/// <summary>Add-on options of a product: listing and permission-checked saving.</summary>
public sealed class ModifierService : IModifierService
{
    private readonly PosDbContext db;

    public ModifierService(PosDbContext db)
    {
        this.db = db;
    }

    public async Task<IReadOnlyList<ModifierOption>> GetAsync(Guid productId, bool activeOnly = true, CancellationToken ct = default) =>
        await db.ProductModifiers.AsNoTracking()
            .Where(x => x.ProductId == productId && !x.IsDeleted && (!activeOnly || x.IsActive))
            .OrderBy(x => x.SortOrder)
            .Select(x => new ModifierOption(
                x.Id,
                x.NameAr,
                x.NameEn,
                x.GroupNameAr,
                x.GroupNameEn,
                x.SingleChoice,
                x.Required,
                x.Price,
                x.IsActive,
                x.SortOrder))
            .ToListAsync(ct);

    public async Task SaveAsync(Guid productId, IReadOnlyList<ModifierOption> options, Guid userId, CancellationToken ct = default)
    {
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "products.manage", ct))
            throw new UnauthorizedAccessException("ليست لديك صلاحية إدارة الأصناف.");

        if (options.Any(x => string.IsNullOrWhiteSpace(x.NameAr) || x.Price < 0))
            throw new ArgumentException("اسم الإضافة مطلوب وسعرها لا يمكن أن يكون سالبًا.");

        // Only non-empty ids must be unique; any number of new options may carry Guid.Empty. For
        // example, ids A, A and empty give 1 distinct against 2 counted, so the call throws.
        if (options.Where(x => x.Id != Guid.Empty).Select(x => x.Id).Distinct().Count()
            != options.Count(x => x.Id != Guid.Empty))
            throw new ArgumentException("معرّف إضافة مكرر.");

        // All active options of one group must agree on single choice and required.
        foreach (var group in options.Where(x => x.IsActive).GroupBy(x => x.GroupNameAr.Trim()))
            if (group.Select(x => new { x.SingleChoice, x.Required }).Distinct().Count() != 1)
                throw new ArgumentException("خيارات المجموعة يجب أن تتفق على الاختيار الواحد والإلزام.");

        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        // This check runs inside the transaction, so the product's existence and the modifier
        // reads that follow come from the same atomic unit.
        if (!await db.Products.AnyAsync(x => x.Id == productId && !x.IsDeleted, ct))
            throw new ArgumentException("الصنف غير موجود.");

        var existing = await db.ProductModifiers
            .Where(x => x.ProductId == productId && !x.IsDeleted)
            .ToListAsync(ct);

        // A non-empty id must name an undeleted row of this product, so a caller cannot edit
        // another product's options.
        if (options.Any(x => x.Id != Guid.Empty && existing.All(e => e.Id != x.Id)))
            throw new ArgumentException("إضافة لا تتبع هذا الصنف.");

        // Rows missing from the list are soft-deleted, so an empty list marks every option of the
        // product deleted.
        foreach (var remove in existing.Where(x => options.All(o => o.Id != x.Id)))
        {
            remove.IsDeleted = true;
            remove.UpdatedById = userId;
        }

        foreach (var option in options)
        {
            // A non-empty id always matches here after the check above; tracked rows need no Add
            // because change tracking picks up the edits.
            var row = existing.FirstOrDefault(x => x.Id == option.Id)
                ?? new ProductModifier { ProductId = productId, CreatedById = userId };

            if (option.Id == Guid.Empty)
                db.ProductModifiers.Add(row);

            row.NameAr = option.NameAr.Trim();
            row.NameEn = option.NameEn.Trim();
            row.Price = option.Price;
            row.GroupNameAr = option.GroupNameAr.Trim();
            row.GroupNameEn = option.GroupNameEn.Trim();
            row.SingleChoice = option.SingleChoice;
            row.Required = option.Required;
            row.IsActive = option.IsActive;
            row.SortOrder = option.SortOrder;
            row.UpdatedById = userId;
        }

        // If SaveChangesAsync throws, CommitAsync is never reached.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
}
