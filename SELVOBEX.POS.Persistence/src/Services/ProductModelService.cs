/*
 * Builds, reads and exchanges within size-by-colour product models, where every grid cell is a
 * separate catalogue item linked to its model by a variant row. SaveAsync validates the input and
 * creates or extends the model inside one atomic write. It then creates an item and a variant row
 * for each missing cell and returns the grid from MatrixAsync. ListAsync, MatrixAsync,
 * ForProductAsync and ExchangeLinesAsync are read paths gated by RequireView, which checks the
 * injected current user rather than an actor id. ExchangeReturnAsync checks permissions, the
 * shared model and an open shift, then hands the return to the credit note service.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Catalogue model: a group of catalogue items, one per size and colour combination. The
/// catalogue row carries the real barcode, price and stock. Saving re-uses
/// <see cref="ProductService.SaveAsync"/>, so every per-item rule still applies to each cell.
/// </summary>
public sealed class ProductModelService(PosDbContext db, ICurrentUser user, ICreditNoteService credits) : IProductModelService
{
    /// <summary>
    /// The cell cap counts an empty axis as 1 and uses the cleaned input lists. For example, 20
    /// sizes and no colours give 20 cells, while 21 sizes by 20 colours give 420 and are rejected.
    /// </summary>
    public async Task<ProductModelMatrix> SaveAsync(ProductModelInput input, Guid actor,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);
        var name = (input.Name ?? "").Trim();
        if (name.Length is < 1 or > 160)
            throw new ArgumentException("اسم الموديل من 1 إلى 160 حرفًا. / A model name is 1 to 160 characters.");

        var sizes  = Clean(input.Sizes, 40);
        var colors = Clean(input.Colors, 60);
        if (sizes.Count == 0 && colors.Count == 0)
            throw new ArgumentException("أضف مقاسًا أو لونًا واحدًا على الأقل. / Add at least one size or colour.");
        if (Math.Max(1, sizes.Count) * Math.Max(1, colors.Count) > 400)
            throw new ArgumentException("الموديل يتسع لـ400 صنف كحد أعلى. / A model holds at most 400 items.");
        if (input.SalePrice < 0 || input.PurchasePrice < 0)
            throw new ArgumentException("الأسعار لا تكون سالبة. / Prices cannot be negative.");

        // The several SaveChangesAsync calls below run inside this atomic write and only become
        // final at CommitAsync near the end.
        await using var atomic = await AtomicWrite.BeginAtomicAsync(db, ct);

        ProductModel model;
        if (input.Id is { } id)
        {
            // On edit, only UpdatedById and the axes change. Name, NameEn, category and unit from
            // the input are not applied to an existing model, although the name is still validated
            // above.
            model = await db.ProductModels.SingleOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new ArgumentException("الموديل غير موجود. / Model not found.");
            model.UpdatedById = actor;
            // Sizes and colours are only ever extended: a value already on file stays in the list.
            sizes  = ProductModel.Split(model.Sizes).Concat(sizes ).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            colors = ProductModel.Split(model.Colors).Concat(colors).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        else
        {
            // The duplicate-name check runs only when creating, against the trimmed name.
            if (await db.ProductModels.AnyAsync(x => x.Name == name, ct))
                throw new ArgumentException("يوجد موديل بنفس الاسم. / A model already has this name.");
            model = new ProductModel
            {
                Name = name, NameEn = string.IsNullOrWhiteSpace(input.NameEn) ? null : input.NameEn.Trim(),
                CategoryId = input.CategoryId, UnitId = input.UnitId, CreatedById = actor,
            };
            db.ProductModels.Add(model);
        }
        model.Sizes  = ProductModel.Join(sizes);
        model.Colors = ProductModel.Join(colors);
        // The model row is saved here, before any variant row refers to it through ModelId.
        await db.SaveChangesAsync(ct);

        // The existing cells are read once, before the loop. Each pair is still visited only once,
        // because both axis lists are already distinct ignoring case.
        var existing = await db.ProductModelVariants.Where(x => x.ModelId == model.Id)
            .Select(x => new { x.Size, x.Color }).ToListAsync(ct);
        var products = new ProductService(db, user);
        // DefaultIfEmpty("") makes a missing axis loop once with an empty value. Sizes S and M
        // with no colours give the cells (S, "") and (M, "").
        foreach (var color in colors.DefaultIfEmpty(""))
            // The cells are added over the whole known axes, so a model that gains a colour
            // later still gets every missing cell rather than just the new ones.
            foreach (var size in sizes.DefaultIfEmpty(""))
            {
                if (existing.Any(x => string.Equals(x.Size, size, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Empty parts are dropped from the name, so model Shirt with colour Red and size M
                // becomes "Shirt — Red — M", and without colours it becomes "Shirt — M".
                var nameAr = string.Join(" — ", new[] { model.Name, color, size }.Where(x => x.Length > 0));
                var nameEn = model.NameEn is null ? null
                    : string.Join(" — ", new[] { model.NameEn, color, size }.Where(x => x.Length > 0));
                // Each new cell is a full catalogue item saved through ProductService with the
                // input prices. Cells that already exist keep their current prices, and the
                // returned id links the variant row.
                var productId = await products.SaveAsync(new ProductInput(
                    null, null, nameAr, nameEn, null, null, model.CategoryId, model.UnitId,
                    input.PurchasePrice, input.SalePrice, 0, 0, input.IsTaxable, true, null, null,
                    null, null, null, false, input.GenerateBarcodes), actor, ct);
                db.ProductModelVariants.Add(new ProductModelVariant
                {
                    ModelId = model.Id, ProductId = productId, Size = size, Color = color, CreatedById = actor,
                });
                await db.SaveChangesAsync(ct);
            }

        await atomic.CommitAsync(ct);
        // MatrixAsync calls RequireView, so the current user also needs one of the view
        // permissions for this save to return.
        return await MatrixAsync(model.Id, ct);
    }

    /// <summary>
    /// Matches the text against Name or NameEn and returns at most 300 models ordered by name.
    /// </summary>
    public async Task<IReadOnlyList<ProductModelSummary>> ListAsync(string? query,
        CancellationToken ct = default)
    {
        RequireView();
        var q = db.ProductModels.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(query))
        {
            var text = query.Trim();
            q = q.Where(x => x.Name.Contains(text) || x.NameEn != null && x.NameEn.Contains(text));
        }
        var rows = await q.OrderBy(x => x.Name).Take(300).ToListAsync(ct);
        var ids = rows.Select(x => x.Id).ToList();
        // This join keeps the Products query filters, unlike MatrixAsync. Items hidden by those
        // filters add nothing to the variant count or the stock total.
        var stock = await db.ProductModelVariants.AsNoTracking()
            .Join(db.Products.AsNoTracking(), v => v.ProductId, p => p.Id, (v, p) => new { v, p })
            .Where(x => ids.Contains(x.v.ModelId))
            .Select(x => new { x.v.ModelId, x.p.CurrentQuantity })
            .ToListAsync(ct);
        // The count and sum are done in memory over the loaded rows, so a model with no variants
        // shows 0 items and 0 stock.
        return rows.Select(x => new ProductModelSummary(x.Id, x.Name, x.NameEn,
            stock.Count(s => s.ModelId == x.Id), stock.Where(s => s.ModelId == x.Id).Sum(s => s.CurrentQuantity),
            x.IsActive)).ToList();
    }

    public async Task<ProductModelMatrix> MatrixAsync(Guid modelId, CancellationToken ct = default)
    {
        RequireView();
        var model = await db.ProductModels.AsNoTracking().SingleOrDefaultAsync(x => x.Id == modelId, ct)
            ?? throw new ArgumentException("الموديل غير موجود. / Model not found.");
        // Query filters are ignored here so that inactive or deleted items still fill their cells,
        // each flagged by the last field as IsActive and not IsDeleted.
        var cells = await db.ProductModelVariants.AsNoTracking()
            .Join(db.Products.AsNoTracking().IgnoreQueryFilters(), v => v.ProductId, p => p.Id,
                  (v, p) => new { v, p })
            .Where(x => x.v.ModelId == modelId)
            .Select(x => new ProductModelCell(x.p.Id, x.v.Size, x.v.Color, x.p.ProductNumber, x.p.NameAr,
                x.p.Barcode, x.p.SalePrice, x.p.CurrentQuantity, x.p.IsActive && !x.p.IsDeleted))
            .ToListAsync(ct);
        return new ProductModelMatrix(model.Id, model.Name, model.NameEn, model.CategoryId, model.UnitId,
            ProductModel.Split(model.Sizes), ProductModel.Split(model.Colors), cells);
    }

    public async Task<ProductModelMatrix?> ForProductAsync(Guid productId, CancellationToken ct = default)
    {
        // The cast to Guid? makes a product with no model yield null rather than an empty Guid.
        // SingleOrDefaultAsync throws if the product belongs to more than one model.
        var modelId = await db.ProductModelVariants.AsNoTracking().Where(x => x.ProductId == productId)
            .Select(x => (Guid?)x.ModelId).SingleOrDefaultAsync(ct);
        return modelId is { } id ? await MatrixAsync(id, ct) : null;
    }

    public async Task<IReadOnlyList<ExchangeLine>> ExchangeLinesAsync(Guid invoiceId,
        CancellationToken ct = default)
    {
        RequireView();
        // Only invoice lines whose item belongs to some model are offered for exchange.
        var lines = await db.SalesInvoiceLines.AsNoTracking()
            .Join(db.ProductModelVariants.AsNoTracking(), l => l.ProductId, v => v.ProductId,
                  (l, v) => new { l, v })
            .Where(x => x.l.SalesInvoiceId == invoiceId)
            .Select(x => new { x.l.Id, x.l.ProductId, x.l.ProductName, x.l.Quantity, x.l.UnitPrice, x.v.ModelId })
            .ToListAsync(ct);
        if (lines.Count == 0) return [];

        var ids = lines.Select(x => x.Id).ToList();
        // Sums the credited quantity per source line across all credit notes. Lines never credited
        // are absent and count as 0 below.
        var done = (await db.SalesCreditNoteLines.AsNoTracking()
            .Where(x => ids.Contains(x.SourceLineId))
            .Select(x => new { x.SourceLineId, x.Quantity })
            .ToListAsync(ct))
            // Summed in memory: SQLite cannot aggregate decimals.
            .GroupBy(x => x.SourceLineId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        var result = new List<ExchangeLine>();
        // Each model's grid is built once and shared by all of its lines on the invoice.
        foreach (var g in lines.GroupBy(x => x.ModelId))
        {
            var matrix = await MatrixAsync(g.Key, ct);
            foreach (var x in g)
            {
                // Sold 3 with 1 already credited leaves 2 to offer, while sold 2 with 2 credited
                // leaves 0 and the line is skipped.
                var left = x.Quantity - done.GetValueOrDefault(x.Id);
                if (left > 0) result.Add(new ExchangeLine(x.Id, x.ProductId, x.ProductName, left, x.UnitPrice, matrix));
            }
        }
        return result;
    }

    /// <summary>
    /// Performs no permission check and only reports whether any model exists.
    /// </summary>
    public Task<bool> AnyAsync(CancellationToken ct = default)
        => db.ProductModels.AsNoTracking().AnyAsync(ct);

    public async Task<ProductExchangeResult> ExchangeReturnAsync(Guid invoiceId, Guid lineId,
        decimal quantity, Guid newProductId, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.exchangeVariant", ct);

        // The line must belong to the given invoice, not just exist.
        var line = await db.SalesInvoiceLines.AsNoTracking()
                       .Where(x => x.Id == lineId && x.SalesInvoiceId == invoiceId)
                       .Select(x => new { x.ProductId })
                       .SingleOrDefaultAsync(ct)
                   ?? throw new ArgumentException("السطر ليس في هذه الفاتورة. / The line is not on this invoice.");
        if (line.ProductId == newProductId)
            throw new ArgumentException("اختر مقاسًا أو لونًا آخر. / Choose another size or colour.");

        // Exactly two variant rows sharing one ModelId are required. If either item is outside
        // every model, fewer rows come back and the exchange is refused.
        var siblings = await db.ProductModelVariants.AsNoTracking()
            .Where(x => x.ProductId == line.ProductId || x.ProductId == newProductId)
            .Select(x => new { x.ProductId, x.ModelId })
            .ToListAsync(ct);
        if (siblings.Count != 2 || siblings[0].ModelId != siblings[1].ModelId)
            throw new ArgumentException("الاستبدال بين مقاسات وألوان الموديل نفسه فقط. / An exchange is between sizes and colours of the same model only.");

        // Only the replacement must be on sale; the returned item may be inactive.
        var product = await db.Products.AsNoTracking()
            .Where(x => x.Id == newProductId && x.IsActive && !x.IsDeleted)
            .Select(x => new { x.ProductNumber, x.NameAr, x.SalePrice })
            .SingleOrDefaultAsync(ct)
            ?? throw new ArgumentException("الصنف الجديد موقوف. / The new item is not for sale.");

        // The account of the actor's open shift becomes the refund account for the credit note.
        var shiftId = await db.CashShifts.AsNoTracking()
            .Where(x => x.UserId == actor && x.Status == CashShiftStatus.Open)
            .Select(x => (Guid?)x.AccountId).FirstOrDefaultAsync(ct);
        if (shiftId is not { } shift)
            throw new InvalidOperationException("افتح المناوبة أولًا؛ الاستبدال يرد المبلغ إلى صندوقك. / Open your shift first; the exchange refunds into your drawer.");

        // The return and refund of the old item go through the credit note service. No sale of the
        // new item is made here; its number, name and price are only passed back with the note.
        var note = await credits.CreateWithRefundAccountAsync(invoiceId,
            [new ReturnLineInput(lineId, quantity)], $"استبدال بـ {product.NameAr} / Exchanged for {product.ProductNumber}", actor, shift, ct);

        return new ProductExchangeResult(note.Id, note.Number, note.Refund, newProductId,
            product.ProductNumber, product.NameAr, product.SalePrice);
    }

    private void RequireView()
    {
        // Holding any one of the three permissions is enough.
        if (!user.HasPermission("products.view") && !user.HasPermission("products.manage")
            && !user.HasPermission("sales.create"))
            throw new UnauthorizedAccessException("ليست لديك صلاحية عرض الأصناف. / You cannot view items.");
    }

    /// <summary>
    /// A null list or null entry becomes empty, and a pipe becomes a slash. Values are trimmed,
    /// then cut to max, then deduplicated ignoring case with the first kept, so " Red ", "red" and
    /// "" give just "Red".
    /// </summary>
    private static List<string> Clean(IReadOnlyList<string>? values, int max) =>
        (values ?? [])
            .Select(x => (x ?? "").Trim().Replace("|", "/"))
            .Where(x => x.Length > 0)
            .Select(x => x[..Math.Min(max, x.Length)])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
