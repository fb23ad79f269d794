/*
 * Catalog item operations run against one shared PosDbContext: each public method checks
 * permissions first, then reads or writes products, unit options, warehouse balances, cost events
 * and inventory movements. Writes that need item numbers or barcodes load CatalogNumbering inside
 * the open transaction. They draw or reserve codes and persist the counters before
 * SaveChangesAsync, so a rollback discards the numbers and the rows together. On failure every
 * write path rolls back with CancellationToken.None and clears the change tracker, because
 * leftover tracked entities on the shared context would be saved by the next call. Review tokens
 * issued by GetStockCostAsync are later checked when SaveAsync revalues stock cost.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using Warehouse = SELVOBEX.POS.Domain.Inventory.Warehouse;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Catalog item management . Saving a new item opens stock with an auditable
/// movement ; editing leaves stock to the purchasing/sales ledgers so history cannot be
/// bypassed. Numbering consumes the saved counters without reusing deleted numbers.</summary>
public sealed class ProductService(PosDbContext db, ICurrentUser? currentUser = null) : IProductService
{
    /// <summary>Catalog writes: holders of products.manage pass every check; anyone else must
    /// hold the named <paramref name="permission"/>.</summary>
    private async Task RequireCatalogWriteAsync(Guid actor, string permission, CancellationToken ct)
    {
        // A products.manage holder skips the second query entirely; every other actor is handed to
        // RequirePermissionAsync with the specific permission, such as products.create or
        // products.edit.
        if (!await PermissionQueries.HasPermissionAsync(db, actor, "products.manage", ct))
            await PermissionQueries.RequirePermissionAsync(db, actor, permission, ct);
    }

    /// <summary>Barcode generation needs product edit standing plus the separate generate
    /// permission, in both preview and commit.</summary>
    private async Task BarcodePermission(Guid actor, CancellationToken ct)
    {
        await RequireCatalogWriteAsync(actor, "products.edit", ct);
        // products.barcodeGenerate is required directly, not through RequireCatalogWriteAsync, so
        // even a products.manage holder needs it for single, preview and bulk generation.
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.barcodeGenerate", ct);
    }
    /// <summary>An existing item receives a barcode only once. The caller supplies its unit
    /// selection (or the item's stored base unit when omitted) so the action applies to the
    /// scanning page's selected unit. Scale items remain exempt because scale codes are their
    /// only label source.</summary>
    public async Task<string> GenerateMissingBarcodeAsync(Guid productId, Guid? unitId, Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Permission checks run before the transaction opens, so a refused user never starts one.
        await BarcodePermission(userId, cancellationToken);
        // Allocation, existing-row checks, product/unit write and counter persistence are one
        // unit. A conflict rolls back the number and the transaction-local reservation.
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, cancellationToken);
        try
        {
            // Only active, non-deleted items qualify, and the product is loaded tracked because
            // the new barcode may be written onto it.
            var product = await db.Products.SingleOrDefaultAsync(x => x.Id == productId && !x.IsDeleted && x.IsActive,
                cancellationToken) ?? throw new InvalidOperationException("الصنف غير موجود أو غير فعال / Product missing or inactive");
            if (product.IsScaleProduct)
                throw new InvalidOperationException("الصنف الميزاني يحتاج كود الميزان؛ لا يولد له باركود مخزني / Scale items require their scale code");

            // A null unitId, or one equal to the base unit, targets the product row itself; any
            // other unit must be an active option of this product, otherwise the call fails before
            // numbering. Example: base unit U1 and unitId U2 with an inactive option throws;
            // unitId null uses product.Barcode.
            var selected = unitId ?? product.UnitId;
            var option = selected == product.UnitId ? null : await db.ProductUnitOptions.SingleOrDefaultAsync(
                x => x.ProductId == productId && x.UnitId == selected && x.IsActive, cancellationToken)
                ?? throw new InvalidOperationException("وحدة الصنف غير فعالة / Product unit inactive");
            // The Units row is checked separately, so an active option that points at a
            // deactivated unit is still refused.
            if (!await db.Units.AnyAsync(x => x.Id == selected && x.IsActive, cancellationToken))
                throw new InvalidOperationException("الوحدة غير فعالة / Unit inactive");
            // existing is the barcode of whichever row was selected: the product's own for the
            // base unit, the option's otherwise.
            var existing = option is null ? product.Barcode : option.Barcode;
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // No counter exists until after this load/idempotency check: losing a save
                // race can never feed an extra number into current or later documents.
                await tx.CommitAsync(cancellationToken);
                // Returning the stored code makes a repeated call idempotent: the second call
                // yields the same barcode and draws nothing.
                return existing;
            }

            // The numbering counters are loaded only on the path that actually needs a new code,
            // inside the open transaction.
            var numbering = await CatalogNumbering.LoadAsync(db, cancellationToken);
            var barcode = numbering.NextBarcode();
            // Only the selected row receives the code; the base product and each unit option keep
            // separate barcodes.
            if (option is null)
                product.Barcode = barcode;
            else
            {
                option.Barcode = barcode;
                option.UpdatedById = userId;
            }
            // The product's UpdatedById is stamped even when only a unit option changed, so the
            // item records the last editor.
            product.UpdatedById = userId;
            // The counter state is persisted first, then the tracked product or option change is
            // saved, and the commit makes both visible at once; a failure in either step reaches
            // the catch block.
            await numbering.PersistAsync(userId, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return barcode;
        }
        catch
        {
            // CancellationToken.None lets the rollback finish even when the failure came from the
            // caller's token being cancelled. Clearing the change tracker then drops the modified
            // product or option, so a later SaveChangesAsync on the same context cannot write
            // them.
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>The preview lists every non-scale item without a barcode, with the number a
    /// commit would allocate. More than 10 000 such items are refused, matching the commit
    /// limit. Items without a barcode that are scale items are only counted, never proposed.</summary>
    public async Task<BarcodeBulkPreview> PreviewMissingBarcodesAsync(Guid userId,
        CancellationToken cancellationToken = default)
    {
        // The preview opens no transaction and never persists the numbering, so the proposed
        // barcodes are not reserved and the commit has to recheck them.
        await BarcodePermission(userId, cancellationToken);
        var numbering = await CatalogNumbering.LoadAsync(db, cancellationToken);
        // Soft-deleted items are excluded, and a barcode made only of spaces counts as missing,
        // just like a null one. Rows are ordered by ProductNumber as text, so proposals come out
        // in item-number order.
        var missing = await db.Products.AsNoTracking().Where(x => !x.IsDeleted
            && (x.Barcode == null || x.Barcode.Trim() == ""))
            .OrderBy(x => x.ProductNumber).ToListAsync(cancellationToken);
        // Only non-scale items count toward the cap, since scale items are never proposed.
        // Example: 9 990 ordinary and 50 scale items pass.
        if (missing.Count(x => !x.IsScaleProduct) > 10000)
            throw new ArgumentException("الحد10000صنف لكل دفعة / Maximum 10000 items per batch");
        // NextBarcode is called once per row in order, so the proposals are consecutive draws from
        // the loaded counters.
        var proposals = missing.Where(x => !x.IsScaleProduct).Select(x => new BarcodeProposal(
            x.Id, x.ProductNumber, x.NameAr, numbering.NextBarcode())).ToArray();
        // Scale items that lack a barcode are returned only as a count for the screen.
        return new BarcodeBulkPreview(proposals, missing.Count(x => x.IsScaleProduct));
    }

    /// <summary>Commit revalidates at execution time: a row that gained a barcode meanwhile
    /// is skipped rather than overwritten, a barcode already in use is reported for its row,
    /// and the product save plus counter persist run in one serializable transaction, so a
    /// conflict rolls back every number.</summary>
    public async Task<BarcodeBulkResult> GenerateMissingBarcodesAsync(
        IReadOnlyList<BarcodeProposal> proposals, Guid userId, CancellationToken cancellationToken = default)
    {
        // A batch is accepted only with 1 to 10 000 rows and no repeated ProductId or Barcode.
        // Example: two rows proposing the same barcode reject the whole batch before any
        // transaction opens.
        await BarcodePermission(userId, cancellationToken);
        if (proposals.Count is < 1 or > 10000
            || proposals.Select(x => x.ProductId).Distinct().Count() != proposals.Count
            || proposals.Select(x => x.Barcode).Distinct().Count() != proposals.Count)
            throw new ArgumentException("دفعة باركود غير صحيحة / Invalid barcode batch");

        // Serializable isolation is opened directly here, so concurrent writers touching the same
        // products or counters conflict rather than interleave. The counters are reloaded inside
        // it instead of trusting the preview's state.
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            var numbering = await CatalogNumbering.LoadAsync(db, cancellationToken);
            var generated = 0;
            var skipped = 0;
            List<string> errors = [];
            foreach (var row in proposals)
            {
                // Each row re-reads its product by id. A missing or deleted item, a scale item, or
                // one that gained a barcode since the preview is counted as skipped and keeps its
                // current code.
                var product = await db.Products.SingleOrDefaultAsync(
                    x => x.Id == row.ProductId && !x.IsDeleted, cancellationToken);
                if (product is null || product.IsScaleProduct || !string.IsNullOrWhiteSpace(product.Barcode))
                { skipped++; continue; }
                // Reserving the proposed barcode validates it against the counters. An
                // ArgumentException from that reservation is recorded as the number, a colon and
                // the message, and only that row is left unchanged; any other exception aborts the
                // whole batch.
                try { numbering.ReserveBarcode(row.Barcode, null); }
                catch (ArgumentException ex) { errors.Add(row.Number + ": " + ex.Message); continue; }
                product.Barcode = row.Barcode;
                product.UpdatedById = userId;
                generated++;
            }
            // Per-row errors do not stop the commit: generated rows and the counters are saved
            // together. Example: 100 rows with 3 already coded and 2 rejected give 95 generated, 3
            // skipped and 2 errors.
            await numbering.PersistAsync(userId, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return new BarcodeBulkResult(generated, skipped, errors);
        }
        catch
        {
            // Same recovery as the single-item path: roll back without a token, then clear the
            // tracked products so none of this batch's barcodes reach a later save.
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>Marks an item as a favorite for quick selection at the POS. Only managers may
    /// use it because this changes the shared catalog presentation for every cashier.</summary>
    public async Task SetFavoriteAsync(Guid productId, bool favorite, Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Requires products.manage itself; unlike RequireCatalogWriteAsync, create or edit rights
        // alone do not qualify here.
        await PermissionQueries.RequirePermissionAsync(db, userId, "products.manage", cancellationToken);
        var product = await db.Products.SingleOrDefaultAsync(
            x => x.Id == productId && !x.IsDeleted, cancellationToken)
            ?? throw new InvalidOperationException("الصنف غير موجود / Item not found");
        // An unchanged flag returns without saving, so UpdatedById is not touched for a no-op.
        if (product.IsFavorite == favorite) return;
        product.IsFavorite = favorite;
        product.UpdatedById = userId;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Whether any active, non-deleted product is flagged as a favorite. The Sales
    /// screen uses this to decide whether the favorites filter is meaningful at all.</summary>
    public Task<bool> AnyFavoriteAsync(CancellationToken cancellationToken = default)
        => db.Products.AsNoTracking().AnyAsync(
            x => x.IsFavorite && x.IsActive && !x.IsDeleted, cancellationToken);

    /// <summary>Paginated catalog search. Case-insensitive match against Arabic / English
    /// name, Sku, Barcode, product number, extra barcodes and active unit barcodes ; an empty
    /// query lists every item. A unit barcode that matches the query marks that unit, so
    /// scanning a case barcode sells cases rather than its base piece.</summary>
    public async Task<IReadOnlyList<ProductListItem>> SearchAsync(
        string query,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default,
        Guid? categoryId = null,
        Guid? productId = null,
        string? usage = null,
        bool? scaleProducts = null,
        Guid? warehouseId = null,
        string? sortBy = null,
        bool descending = false,
        bool favoritesOnly = false)
    {
        // Search needs an injected current user with an id; without one it throws before any query
        // runs.
        var actor = currentUser?.UserId ?? throw new UnauthorizedAccessException();
        var products = db.Products.AsNoTracking();
        // The warehouse is resolved from the actor's scope and the optional warehouseId. That
        // location drives scale filtering, displayed stock and barcode resolution below.
        var location = await EmployeeWarehouseScope.ResolveAsync(db, actor, warehouseId, cancellationToken);
        // Scale mode applies only when usage is "Sale" or "Purchase" and scaleProducts is true;
        // any other combination searches the whole catalog.
        var scale = usage is "Sale" or "Purchase" && scaleProducts == true;
        if (scale)
        {
            // Scale mode narrows results to the items sold by weight.
            products = products.Where(x => x.IsScaleProduct);
        }
        // Filters compose: category, single product and favorites all narrow the same query before
        // text matching.
        if (categoryId.HasValue) products = products.Where(x => x.CategoryId == categoryId.Value);
        if (productId.HasValue) products = products.Where(x => x.Id == productId.Value);
        if (favoritesOnly) products = products.Where(x => x.IsFavorite);
        // The query is trimmed and uppercased once and every searchable field is uppercased in
        // SQL, so matching does not depend on the server's collation.
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Example: the query " ab12 " becomes "AB12" and matches any item whose names, Sku,
            // barcode, product number, extra barcodes or active unit barcodes contain it, so the
            // barcode resolver below sees the item a scanned extra or unit barcode names.
            var search = query.Trim().ToUpperInvariant();
            products = products.Where(x => (x.NameAr.ToUpper() ?? "").Contains(search)
                || (x.NameEn.ToUpper() ?? "").Contains(search)
                || (x.Sku.ToUpper() ?? "").Contains(search)
                || (x.Barcode.ToUpper() ?? "").Contains(search)
                || x.ProductNumber.ToUpper().Contains(search)
                || db.ProductBarcodes.Any(b => b.ProductId == x.Id && b.Barcode.ToUpper().Contains(search))
                || db.ProductUnitOptions.Any(u => u.ProductId == x.Id && u.IsActive && (u.Barcode.ToUpper() ?? "").Contains(search)));
        }
        // Code sorts by ProductNumber and Name sorts by NameAr; any other sortBy value, including
        // null, sorts by creation time. The descending flag applies to all three.
        products = sortBy switch
        {
            "Code" => ParentSort(x => x.ProductNumber),
            "Name" => ParentSort(x => x.NameAr),
            _ => descending ? products.OrderByDescending(x => x.CreatedAtUtc) : products.OrderBy(x => x.CreatedAtUtc)
        };
        // page is one-based, as every caller counts it: page 2 with pageSize 25 skips 25 rows and
        // returns rows 26 to 50 of the sorted list.
        var result = await products.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize)
            .Select(x => new ProductListItem(x.Id, x.ProductNumber, x.NameAr, x.Barcode ?? "",
                x.Category != null ? x.Category.NameAr : "", x.Unit != null ? x.Unit.NameAr : "", x.SalePrice,
                x.CurrentQuantity, x.ReorderLevel, x.IsTaxable, x.TaxRate, x.IsActive, x.NameEn,
                x.Category != null ? x.Category.NameEn : null, x.ImagePath, 0m, null, false, 0m, x.CategoryId, null,
                x.TaxCategory, x.TaxReasonCode, x.TaxReasonText, x.Unit != null ? x.Unit.StandardCode : null,
                x.IsScaleProduct) { BaseUnitId = x.UnitId, DefaultSaleUnitId = x.DefaultSaleUnitId,
                IsFavorite = x.IsFavorite, TracksSerialNumbers = x.TracksSerialNumbers }).ToListAsync(cancellationToken);
        // The remaining lookups are limited to this page's ids, so each extra query covers at most
        // pageSize products.
        var ids = result.Select(x => x.Id).ToArray();
        var baseIds = result.Select(x => x.BaseUnitId!.Value).ToArray();
        var baseUnits = await db.Units.AsNoTracking().Where(x => baseIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // The selected warehouse changes only the displayed quantity; unit definitions and
        // prices come from the global rows.
        var choices = await (from option in db.ProductUnitOptions.AsNoTracking()
                             join unit in db.Units.AsNoTracking() on option.UnitId equals unit.Id
                             where ids.Contains(option.ProductId)
                             select new
                             {
                                 option.ProductId,
                                 View = new ProductUnitView(unit.Id, unit.NameAr, unit.NameEn,
                                     option.BaseFactor, option.Barcode, option.SalePrice,
                                     unit.IsActive && option.IsActive, unit.StandardCode)
                             }).ToListAsync(cancellationToken);
        // Balances are read from the resolved warehouse only.
        var stock = await db.WarehouseBalances.AsNoTracking().Where(x => x.WarehouseId == location
            && ids.Contains(x.ProductId))
            .ToDictionaryAsync(x => x.ProductId, x => x.Quantity, cancellationToken);
        // The product's aggregate CurrentQuantity is replaced by that warehouse's balance; an item
        // with no balance row there shows 0.
        result = [.. result.Select(x => x with { CurrentQuantity = stock.GetValueOrDefault(x.Id) })];
        // A scan resolved for the selected warehouse identifies the unit when the query matches
        // no unit barcode directly.
        var scanned = query is not { Length: > 0 } textQuery ? default
            : await PosBarcodeResolver.ResolveAsync(db, location, textQuery, cancellationToken);
        var categoryIds = result.ToDictionary(x => x.Id, x => x.CategoryId);
        // now is captured once, so every offer is judged against the same instant.
        var now = DateTime.UtcNow;
        // An offer qualifies when it is active and inside its window, with a null start or end
        // counting as open. It must also target one of the page's products or one of their
        // categories.
        var offers = await db.Promotions.AsNoTracking().Where(x => x.IsActive
            && x.StartsUtc <= now && x.EndsUtc >= now
            && (x.ProductId != null && ids.Contains(x.ProductId.Value)
                || x.CategoryId != null && result.Select(r => r.CategoryId).Contains(x.CategoryId.Value)))
            .ToListAsync(cancellationToken);
        result = [.. result.Select(x =>
        {
            var unit = baseUnits[x.BaseUnitId!.Value];
            // The base unit always comes first, with factor 1 and the product's own barcode and
            // sale price, followed by the global unit options.
            var view = new[] { new ProductUnitView(unit.Id, unit.NameAr, unit.NameEn, 1m,
                    x.Barcode, x.SalePrice, unit.IsActive, unit.StandardCode) }
                .Concat(choices.Where(c => c.ProductId == x.Id).Select(c => c.View)).ToArray();
            // Only an active unit whose barcode equals the trimmed query, ignoring case, marks the
            // unit. SingleOrDefault throws if two active units of one item carry that same
            // barcode.
            var matched = string.IsNullOrWhiteSpace(query) ? null : view.Where(
                u => u.IsActive && u.Barcode is not null
                    && string.Equals(u.Barcode, query.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(u => (Guid?)u.UnitId).SingleOrDefault();
            // For a resolver hit on this item, the resolver's unit is used when it is an active
            // choice, otherwise the base unit. Example: the resolver returns an inactive case
            // unit, so MatchedUnitId becomes the base unit.
            if (matched is null && scanned?.ProductId == x.Id)
                matched = scanned?.UnitId is { } extraUnit
                    && view.Any(u => u.UnitId == extraUnit && u.IsActive)
                        ? extraUnit
                        : unit.Id;
            // At most one offer serves a line; the strongest benefit wins, ties broken by id.
            var offer = offers.Where(o => o.ProductId == x.Id
                    || o.CategoryId == categoryIds[x.Id])
                .OrderByDescending(o => o.UnitDiscount(x.SalePrice)).ThenBy(o => o.Id)
                .FirstOrDefault();
            // The winning offer's discount is recomputed at the item's sale price. With no offer,
            // the discount and value are 0 and OfferPercent is false.
            return x with { UnitChoices = view, MatchedUnitId = matched,
                OfferUnitDiscount = offer?.UnitDiscount(x.SalePrice) ?? 0,
                OfferName = offer?.NameAr, OfferNameEn = offer?.NameEn,
                OfferPercent = offer?.Percent ?? false, OfferValue = offer?.Value ?? 0 };
        })];
        return result;

        // The local function reads the filtered products at the moment the switch calls it, so the
        // Code and Name sorts apply on top of every filter.
        IOrderedQueryable<Product> ParentSort<T>(System.Linq.Expressions.Expression<Func<Product, T>> key)
            => descending ? products.OrderByDescending(key) : products.OrderBy(key);
    }

    /// <summary>Suggests the next numeric product number: one past the highest number ever
    /// used, never below the configured start.</summary>
    public async Task<string> GetNextProductNumberAsync(CancellationToken cancellationToken = default)
    {
        // Products.NumberStart is optional: a missing, unparsable, zero or negative value falls
        // back to 1.
        var startText = await db.AppSettings.Where(x => x.Key == "Products.NumberStart")
            .Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
        long start = long.TryParse(startText, out var parsed) && parsed > 0 ? parsed : 1;

        // Include soft-deleted rows (otherwise a historical number can be reused) and advance
        // past every parsable number so a skipped custom gap cannot collide with the preview.
        var usedNumbers = await db.Products.IgnoreQueryFilters().Select(x => x.ProductNumber)
            .ToListAsync(cancellationToken);
        // Non-numeric numbers count as 0, and DefaultIfEmpty keeps Max from failing on an empty
        // catalog. Example: stored numbers 5, 12 and "A-7" with start 1000 give 1000; with numbers
        // up to 1500 the result is 1501.
        var highest = usedNumbers.Select(x => long.TryParse(x, out var n) ? n : 0).DefaultIfEmpty(0).Max();
        return Math.Max(highest + 1, start).ToString(CultureInfo.InvariantCulture);
    }

    public async Task<ProductInput?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The edit permission is checked only when a current user is injected; without one, no
        // permission query runs and the stored purchase price is returned as is.
        if (currentUser is not null)
            await RequireCatalogWriteAsync(currentUser.UserId ?? throw new UnauthorizedAccessException(),
                "products.edit", cancellationToken);
        // Soft-deleted items return null.
        var input = await db.Products.AsNoTracking().Where(x => x.Id == id && !x.IsDeleted).Select(x => new ProductInput(
            x.Id, x.ProductNumber, x.NameAr, x.NameEn, x.Sku, x.Barcode, x.CategoryId, x.UnitId,
            x.PurchasePrice, x.SalePrice, x.ReorderLevel, x.CurrentQuantity, x.IsTaxable, x.IsActive,
            x.ImagePath, x.TaxCategory, x.TaxRate, x.TaxReasonCode, x.TaxReasonText,
            x.IsScaleProduct) { TracksSerialNumbers = x.TracksSerialNumbers }).SingleOrDefaultAsync(cancellationToken);
        if (input is null) return null;
        // The purchase price is a financial field: a signed-in user without manage or
        // purchase-price rights sees zero, and saving keeps the stored price for them.
        var actor = currentUser?.UserId;
        // This zeroing pairs with SaveAsync, which keeps the stored purchase price for the same
        // users, so a displayed zero is never saved back.
        if (actor is not null
            && !await PermissionQueries.HasPermissionAsync(db, actor.Value, "products.manage", cancellationToken)
            && !await PermissionQueries.HasPermissionAsync(db, actor.Value, "products.purchasePrice.view", cancellationToken))
            input = input with { PurchasePrice = 0m };

        // Additional units and the default sale unit are only attached when configured.
        var all = await db.ProductUnitOptions.AsNoTracking().Where(x => x.ProductId == id)
            .OrderBy(x => x.UnitId)
            .Select(x => new ProductUnitOptionInput(x.UnitId, x.BaseFactor, x.Barcode,
                x.SalePrice, x.IsActive)).ToListAsync(cancellationToken);
        // The default sale unit is read in a second query. When options exist but no default is
        // stored, the base unit is reported as the default.
        var def = await db.Products.AsNoTracking().Where(x => x.Id == id).Select(x => x.DefaultSaleUnitId)
            .SingleAsync(cancellationToken);
        if (all.Count > 0 || def is not null)
            input = input with { UnitConfiguration = new ProductUnitConfigurationInput(
                all, def ?? input.UnitId) };
        return input;
    }

    /// <summary>Stock, the most recent perpetual cost and the movement lineage that produced
    /// it. A confirmation token snapshots those values; saving refuses if another terminal
    /// moved stock or cost while the approver was reviewing the adjustment.</summary>
    public async Task<ProductStockCostInfo?> GetStockCostAsync(Guid id, Guid userId, CancellationToken ct = default)
    {
        // Requires products.manage plus at least one of purchases.manage, reports.profit or
        // products.adjustStockCost.
        await PermissionQueries.RequirePermissionAsync(db, userId, "products.manage", ct);
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "purchases.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(db, userId, "reports.profit", ct)
            && !await PermissionQueries.HasPermissionAsync(db, userId, "products.adjustStockCost", ct))
            throw new UnauthorizedAccessException("قراءة تكلفة المخزون تحتاج صلاحية الشراء أو الربح أو تسوية التكلفة / No stock cost permission");
        // A prior service method may own a provider transaction on this shared scoped context.
        // Read the whole snapshot inside it ; opening another relational transaction would fail.
        await using var transaction = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct) : null;
        // Quantity and cost are read as plain values inside the snapshot transaction, so they
        // match the events read below.
        var product = await db.Products.AsNoTracking().Where(x => x.Id == id && !x.IsDeleted)
            .Select(x => new { x.CurrentQuantity, x.Cost }).SingleOrDefaultAsync(ct);
        if (product is null) return null;
        var events = db.InventoryCostEvents.AsNoTracking().Where(x => x.ProductId == id);
        // lastReview is the highest sequence of an event marked ReviewsOpening, or 0 when there is
        // none. The nullable cast lets MaxAsync return null instead of throwing on no rows.
        var lastReview = await events.Where(x => x.ReviewsOpening)
            .MaxAsync(x => (long?)x.Sequence, ct) ?? 0;
        // The flag is true when a provisional opening or an OpeningStock event came after that
        // review. Example: a review at 7 and an opening at 9 give true; an opening at 5 alone
        // gives false.
        var lastOpeningAfter = await events.Where(x => x.Sequence > lastReview
            && (x.ProvisionalOpening || x.Kind == InventoryCostEventKind.Opening))
            .AnyAsync(ct);
        var anyCostEvent = await events.AnyAsync(ct);
        // Stock that never produced a cost event has no reviewed opening cost.
        if (!anyCostEvent && product.CurrentQuantity != 0m) lastOpeningAfter = true;
        // Only the newest 30 events are returned, newest first, and the first one supplies the
        // sequence used in the token.
        var recent = await events.OrderByDescending(x => x.Sequence).Take(30).ToListAsync(ct);
        var result = new ProductStockCostInfo(product.CurrentQuantity, product.Cost, lastOpeningAfter,
            recent.Select(x => new ProductCostHistoryItem(x.Sequence, x.PostedAtUtc, x.Kind.ToString(),
                x.QuantityBefore, x.QuantityAfter, x.CostBefore, x.CostAfter, x.ValueBefore, x.ValueAfter,
                x.RealizedCostVariance, x.ReferenceType, x.ReferenceId, x.Reason)).ToArray());
        // The token combines product id, quantity, cost and the latest event sequence, or 0 when
        // there are no events. SaveAsync passes it back to ValidateReviewAsync before a
        // revaluation.
        result = result with { ReviewToken = InventoryCostLedger.ReviewToken(id, product.CurrentQuantity, product.Cost,
            recent.FirstOrDefault()?.Sequence ?? 0) };
        // Only a transaction opened here is committed; an outer transaction stays with its owner.
        if (transaction is not null) await transaction.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Peeks at the next number for the category without persisting the numbering, so the value is
    /// only a suggestion.
    /// </summary>
    public async Task<string> GetNextCategoryNumberAsync(Guid categoryId, CancellationToken cancellationToken = default)
        => (await CatalogNumbering.LoadAsync(db, cancellationToken)).PeekProduct(categoryId, null);

    public async Task<string> GenerateBarcodeAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // The UI explicitly asks for a code during add/edit; the product save path does not
        // invent hidden numbers and thereby skip this discoverable capability/setting.
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "products.create", cancellationToken)
            && !await PermissionQueries.HasPermissionAsync(db, userId, "products.edit", cancellationToken))
            await PermissionQueries.RequirePermissionAsync(db, userId, "products.manage", cancellationToken);
        // Either products.create or products.edit satisfies the first check, with products.manage
        // as the fallback; barcodeGenerate is then always required.
        await PermissionQueries.RequirePermissionAsync(db, userId, "products.barcodeGenerate", cancellationToken);
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, cancellationToken);
        try
        {
            var numbering = await CatalogNumbering.LoadAsync(db, cancellationToken);
            var barcode = numbering.NextBarcode();
            // The advanced counter is committed on its own, before any product carries the
            // returned code.
            await numbering.PersistAsync(userId, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return barcode;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    public async Task<Guid> SaveAsync(ProductInput input, Guid userId, CancellationToken cancellationToken = default)
    {
        // products.manage covers both; otherwise the create or edit permission is required.
        await RequireCatalogWriteAsync(userId, input.Id is null
            ? "products.create" : "products.edit", cancellationToken);
        // Only the Arabic name is required; the English name and Sku may be blank.
        if (string.IsNullOrWhiteSpace(input.NameAr)) throw new ArgumentException("اسم الصنف مطلوب.");
        // Opening quantity is validated only for new items, since edits never set stock here.
        if (input.PurchasePrice < 0 || input.SalePrice < 0 || input.ReorderLevel < 0
            || input.Id is null && input.OpeningQuantity < 0) throw new ArgumentException("القيم المالية والكميات لا يمكن أن تكون سالبة.");

        // One transaction covers the counter, product, initial-stock movement and unit
        // settings, so a failure can never leave a number allocated without its row.
        await using var transaction = await AtomicWrite.BeginAtomicAsync(db, cancellationToken);
        try
        {
        // Counters are loaded once for the whole save and shared by the product-number and barcode
        // steps below.
        var numbering = await CatalogNumbering.LoadAsync(db, cancellationToken);
        Product product;
        if (input.Id is { } existingId)
        {
            // Item edits are a store policy. Invalid/missing values fail closed because a bad
            // flag must never open the catalog.
            if (!bool.TryParse(await db.AppSettings.Where(x => x.Key == "Inventory.AllowProductEditing")
                .Select(x => x.Value).SingleOrDefaultAsync(cancellationToken), out var allowEdit) || !allowEdit)
                throw new InvalidOperationException("تعديل الأصناف غير مفعل من الإعدادات.");
            // The existing row is loaded tracked, so the assignments below update it in place;
            // SingleAsync throws when the id does not exist.
            product = await db.Products.SingleAsync(x => x.Id == existingId, cancellationToken);
            // Without manage or purchase-price view rights, the entered price is replaced by the
            // stored one with tax inclusion turned off, matching the zero shown by GetAsync.
            if (!await PermissionQueries.HasPermissionAsync(db, userId, "products.manage", cancellationToken)
                && !await PermissionQueries.HasPermissionAsync(db, userId, "products.purchasePrice.view", cancellationToken))
                input = input with { PurchasePrice = product.PurchasePrice, PurchasePriceIncludesTax = false };
            // The base unit cannot change once the item has stock, movements or additional
            // units, because existing quantities are expressed in it.
            if (product.UnitId != input.UnitId && (product.CurrentQuantity != 0m
                || await db.InventoryMovements.AsNoTracking().AnyAsync(x => x.ProductId == existingId, cancellationToken)))
                throw new InvalidOperationException("لا تغير الوحدة الأساسية لصنف له رصيد أو حركة سابقة؛ استخدم وحداته الإضافية أو صنفًا جديدًا / Base units cannot change after stock activity");
            // Even with no stock or movements, existing unit options block a base-unit change.
            if (product.UnitId != input.UnitId && await db.ProductUnitOptions.AnyAsync(x => x.ProductId == existingId,
                cancellationToken)) throw new InvalidOperationException("لا يمكن تغيير الوحدة الأساسية لصنف له وحدات إضافية / Cannot change the base unit of a multi-unit item");
            product.UpdatedById = userId;
        }
        else
        {
            // A blank number is drawn from the category counters, with GetNextProductNumberAsync's
            // global suggestion passed along. A typed number is trimmed and reserved, so a
            // duplicate fails the save.
            var productNumber = string.IsNullOrWhiteSpace(input.ProductNumber)
                ? numbering.NextProduct(input.CategoryId, await GetNextProductNumberAsync(cancellationToken))
                : input.ProductNumber.Trim();
            // Only a user/client-chosen number can duplicate; generated numbers are already
            // unique inside this same transaction.
            if (!string.IsNullOrWhiteSpace(input.ProductNumber)) numbering.ReserveProduct(input.CategoryId, productNumber);
            product = new Product { ProductNumber = productNumber, CreatedById = userId };
            // A new item starts with its opening quantity as its aggregate stock.
            product.CurrentQuantity = input.OpeningQuantity;
            // The opening warehouse is resolved through the user's scope and must be active, so an
            // item is never created against an inactive warehouse.
            product.OpeningWarehouseId = await EmployeeWarehouseScope.ResolveAsync(db, userId, input.OpeningWarehouseId, cancellationToken);
            if (!await db.Warehouses.AnyAsync(x => x.Id == product.OpeningWarehouseId && x.IsActive, cancellationToken))
                throw new InvalidOperationException("مستودع الافتتاح غير فعال / Opening warehouse inactive");
            db.Products.Add(product);
            // Only opening stock creates a ledger entry: BalanceBefore 0, ReferenceId the
            // product itself marks it as the creation movement.
            if (input.OpeningQuantity > 0)
                db.InventoryMovements.Add(new InventoryMovement
                {
                    PostingWarehouseId = product.OpeningWarehouseId,
                    ProductId = product.Id, Type = InventoryMovementType.OpeningBalance,
                    QuantityChange = input.OpeningQuantity, BalanceBefore = 0,
                    BalanceAfter = input.OpeningQuantity, ReferenceType = "Product",
                    ReferenceId = product.Id, CreatedById = userId
                });
        }

        // Tax fields change only when a category is supplied; a null TaxCategory leaves the stored
        // scheme untouched.
        if (input.TaxCategory is not null)
        {
            // Category "S" uses the given preset rate, or 15 when none is given; every other
            // category gets 0. Example: S without a preset gives 15, Z with preset 5 gives 0.
            var presetTaxRate = input.TaxCategory == "S"
                ? input.PresetTaxRate ?? 15m : 0m;
            var tax = TaxPolicy.Resolve(input.TaxCategory, presetTaxRate, input.TaxReasonCode,
                input.TaxReasonText, true);
            // A tax-scheme change applies to the item from now on.
            product.TaxCategory = tax.Category;
            product.TaxRate = tax.Rate;
            product.TaxReasonCode = tax.ReasonCode;
            product.TaxReasonText = tax.ReasonText;
        }

        // Runs only when a value is supplied and differs from the stored flag, so resending the
        // same value needs no serial permission.
        if (input.TracksSerialNumbers is { } tracked && tracked != product.TracksSerialNumbers)
        {
            // Switching device tracking needs its own permission.
            await PermissionQueries.RequirePermissionAsync(
                db, userId, "products.serial.manage", cancellationToken);
            // Tracking can only be enabled when serial tracking is enabled for the activity.
            if (tracked && !(await new SerialInventoryService(db).GetOptionsAsync(cancellationToken)).Enabled)
                throw new InvalidOperationException("فعّل ميزة التسلسلي للنشاط أولًا / Enable serial tracking for this activity first");
            // Example: stock of 2.5 or -1 blocks enabling tracking, while 3 passes; scale items
            // are refused outright.
            if (tracked && (input.IsScaleProduct || product.CurrentQuantity < 0
                || product.CurrentQuantity != decimal.Truncate(product.CurrentQuantity)))
                throw new ArgumentException("تتبع الأجهزة يتطلب كمية صحيحة غير سالبة وصنفًا غير ميزاني / Device tracking requires whole non-negative stock");
            // Turning tracking off would hide already-recorded device identities, so it is only
            // allowed while the item has no serial records.
            if (!tracked && await db.ProductSerials.AnyAsync(x => x.ProductId == product.Id, cancellationToken))
                throw new InvalidOperationException("للصنف سجل أجهزة؛ يبقى التتبع لحفظ المرتجعات والتاريخ / Device history requires retaining tracking");
            product.TracksSerialNumbers = tracked;
        }

        // This check follows the tracking switch, so enabling tracking and changing the base unit
        // in one edit is also refused.
        if (input.Id is not null && product.TracksSerialNumbers && product.UnitId != input.UnitId)
            throw new InvalidOperationException("لا تغير الوحدة الأساسية لصنف متتبع / Tracked item base unit cannot change");
        product.NameAr = input.NameAr.Trim();
        product.NameEn = input.NameEn?.Trim();
        // A blank Sku is stored as null rather than as an empty string.
        product.Sku = string.IsNullOrWhiteSpace(input.Sku) ? null : input.Sku.Trim();
        if (!string.IsNullOrWhiteSpace(input.Barcode))
        {
            // A manual code must honor the same uniqueness as generated ones.
            product.Barcode = input.Barcode.Trim();
            // The item's own id is passed to the reservation, and uniqueness is checked before
            // anything is saved.
            numbering.ReserveBarcode(product.Barcode, input.Id);
        }
        else if (input.Id is null && input.GenerateBarcode)
        {
            // Scale codes come only from the scale. Do not consume a normal counter for them.
            if (input.IsScaleProduct)
                throw new ArgumentException("الصنف الميزاني يحتاج كوده من الميزان / Scale products require their scale code");
            // A generated barcode is only produced when the caller explicitly opts in.
            await PermissionQueries.RequirePermissionAsync(
                db, userId, "products.barcodeGenerate", cancellationToken);
            // Generation is limited to new items. On an edit, a blank barcode reaches the final
            // branch and the stored barcode is cleared.
            product.Barcode = numbering.NextBarcode();
        }
        else product.Barcode = null;
        // Purchases.InputVatRecoveryPercent defaults to 100 when it is missing or unparsable.
        var recoveryText = await db.AppSettings.Where(x => x.Key == "Purchases.InputVatRecoveryPercent")
            .Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
        var recovery = decimal.TryParse(recoveryText, out var parsedRecovery) ? parsedRecovery : 100m;
        // Taxes count as enabled unless Tax.Enabled parses as false; a missing or malformed value
        // keeps them on.
        var taxesEnabled = !bool.TryParse(await db.AppSettings.Where(x => x.Key == "Tax.Enabled")
            .Select(x => x.Value).SingleOrDefaultAsync(cancellationToken), out var typedTaxes) || typedTaxes;
        // Categories Z, E and O are never taxed. Example: taxes on, IsTaxable true and category E
        // give a rate of 0.
        var taxable = taxesEnabled && input.IsTaxable && product.TaxCategory is not ("Z" or "E" or "O");
        // A taxable item without a stored rate uses 15.
        var taxRate = taxable ? product.TaxRate ?? 15m : 0m;
        // The stored purchase price and the inventory cost are both derived from the entered
        // price, its tax inclusion and the input VAT recovery share.
        var saved = PurchasePricing.Catalog(
            input.PurchasePrice, taxRate, input.PurchasePriceIncludesTax == true, recovery);
        // This is evaluated before the assignments below, so it sees the old price and unit; a new
        // item always counts as changed. Any change detaches the cost from its source purchase
        // line.
        var priceChanged = input.Id is null || product.PurchasePrice != saved.BasePrice
            || product.UnitId != input.UnitId;
        if (priceChanged) product.CostSourcePurchaseLineId = null;

        product.CategoryId = input.CategoryId;
        product.UnitId = input.UnitId;
        product.PurchasePrice = saved.BasePrice;
        // Cost follows one of three branches: a new item takes the derived inventory cost, an edit
        // with AdjustCurrentStockCost revalues through the ledger, and otherwise a changed price
        // on zero stock sets a reference cost. In all other edits Cost is left alone.
        if (input.Id is null)
            product.Cost = saved.EstimatedCost;
        else if (input.AdjustCurrentStockCost)
        {
            // The one deliberate revaluation door: its own permission, a freshness token, an
            // auditable event and operator evidence. Blank cost fails.
            await PermissionQueries.RequirePermissionAsync(db, userId, "products.adjustStockCost", cancellationToken);
            // The token issued by GetStockCostAsync is validated against the current product
            // before the new cost value is even read.
            await new InventoryCostLedger(db).ValidateReviewAsync(
                product, input.StockCostReviewToken, cancellationToken);
            if (input.StockCostAdjustmentValue is not { } unitCost)
                throw new ArgumentException("أدخل تكلفة المخزون المعتمدة للتسوية / Enter the approved inventory unit cost");
            // A null reason is passed as an empty string. openingAutomatic is true on this path
            // and false on the zero-stock reference path.
            await new InventoryCostLedger(db).RevalueAsync(product, unitCost,
                input.StockCostAdjustmentReason ?? "", userId, explicitReview: true, ct: cancellationToken);
        }
        else if (priceChanged && product.CurrentQuantity == 0)
            // With no stock, the new price becomes the reference cost through a traceable cost
            // event rather than silently.
            await new InventoryCostLedger(db).RevalueAsync(product, saved.EstimatedCost,
                "تهيئة السعر المرجعي لرصيد صفري / Empty stock reference price", userId,
                explicitReview: false, ct: cancellationToken);
        product.SalePrice = input.SalePrice;
        product.ReorderLevel = input.ReorderLevel;
        product.IsTaxable = input.IsTaxable;
        product.IsActive = input.IsActive;
        // Scale items must carry a valid scale code.
        product.IsScaleProduct = input.IsScaleProduct;
        // The scale-code rule runs after the barcode and number are final, so it checks exactly
        // what will be saved.
        if (product.IsScaleProduct)
            numbering.RequireScaleCode(product.Id, product.ProductNumber, product.Barcode);
        product.ImagePath = input.ImagePath;
        // Counters are persisted before the product save, and both stay inside the open
        // transaction.
        await numbering.PersistAsync(userId, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        // Unit options are applied after the first save, so the product row already exists, and
        // are then saved again; the single commit covers both saves.
        if (input.UnitConfiguration is { } units)
        {
            await new ProductUnitService(db).ApplyAsync(product, units.AdditionalUnits,
                units.DefaultSaleUnitId, userId, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
        return product.Id;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();   // drop the half-made tracked Product — no phantom row later
            throw;
        }
    }

    /// <summary>Manual stock correction from the desktop screen. The web path checks its own
    /// permission instead.</summary>
    public async Task AdjustStockAsync(StockAdjustmentInput input, Guid userId,
        CancellationToken cancellationToken = default)
    {
        // The desktop path uses the catalog-write check; the web path skips it and requires
        // web.stockAdjust instead.
        await RequireCatalogWriteAsync(userId, "products.adjustStock", cancellationToken);
        await AdjustStockCoreAsync(input, userId, null, cancellationToken);
    }

    public Task AdjustStockFromWebAsync(StockAdjustmentInput input, Guid userId,
        CancellationToken cancellationToken = default)
        => AdjustStockCoreAsync(input, userId, "web.stockAdjust", cancellationToken);

    private async Task AdjustStockCoreAsync(StockAdjustmentInput input, Guid userId,
        string? permission, CancellationToken cancellationToken)
    {
        // permission is null on the desktop path, whose check already ran in AdjustStockAsync.
        if (permission is not null)
            await PermissionQueries.RequirePermissionAsync(db, userId, permission, cancellationToken);
        // Adjustments are refused unless Inventory.AllowAdjustments parses as true.
        if (!bool.TryParse(await db.AppSettings.Where(x => x.Key == "Inventory.AllowAdjustments")
            .Select(x => x.Value).SingleOrDefaultAsync(cancellationToken), out var allowed) || !allowed)
            throw new InvalidOperationException("تسوية المخزون غير مفعلة من الإعدادات.");
        var negativeText = await db.AppSettings.Where(x => x.Key == "Inventory.AllowNegativeStock")
            .Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
        // Negative stock is allowed only when the setting parses as true, and the flag is also
        // copied onto the movement.
        var allowNegative = bool.TryParse(negativeText, out var negative) && negative;
        // NewQuantity is the target for the chosen warehouse, not for the whole item.
        if (!allowNegative && input.NewQuantity < 0)
            throw new InvalidOperationException("الرصيد السالب غير مسموح من الإعدادات.");
        // A reason is mandatory and is stored trimmed on the movement.
        if (string.IsNullOrWhiteSpace(input.Notes))
            throw new ArgumentException("اكتب سبب التسوية.");

        // One transaction with Serializable isolation: the balance read and the write cannot
        // interleave with another adjustment/sale.
        await using var transaction = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
        var product = await db.Products.SingleAsync(x => x.Id == input.ProductId && !x.IsDeleted,
            cancellationToken);
        // before is the item's aggregate quantity across all warehouses.
        var before = product.CurrentQuantity;
        // An omitted warehouse falls back through the user's scope, and the resolved warehouse
        // must be active.
        var location = await EmployeeWarehouseScope.ResolveAsync(db, userId, input.WarehouseId, cancellationToken);
        if (!await db.Warehouses.AnyAsync(x => x.Id == location && x.IsActive, cancellationToken))
            throw new InvalidOperationException("المستودع غير فعال / Warehouse inactive");
        // A warehouse without a balance row counts as holding 0.
        var locationBefore = await db.WarehouseBalances.AsNoTracking()
            .Where(x => x.ProductId == product.Id && x.WarehouseId == location)
            .Select(x => (decimal?)x.Quantity).SingleOrDefaultAsync(cancellationToken) ?? 0m;
        // Example: the warehouse holds 8, the aggregate is 20 and NewQuantity is 5. The change is
        // -3, the aggregate becomes 17, and the movement is AdjustmentOut with BalanceBefore 20
        // and BalanceAfter 17.
        var change = input.NewQuantity - locationBefore;
        // A target equal to the current warehouse balance is rejected rather than posting an empty
        // movement.
        if (change == 0) throw new InvalidOperationException("الكمية الجديدة مساوية للكمية الحالية.");
        // Keep aggregate stock on the product row for compatibility; the adjusted warehouse
        // bucket is settled by this movement at save. Omitted picker inherits the employee's
        // assigned warehouse, while explicitly selected activation/inactive state is enforced.
        product.CurrentQuantity = before + change;
        product.UpdatedById = userId;
        // BalanceBefore and BalanceAfter record the aggregate item balance, while
        // PostingWarehouseId names the warehouse that was adjusted.
        db.InventoryMovements.Add(new InventoryMovement
        {
            PostingWarehouseId = location,
            AllowNegativeWarehouseStock = allowNegative,
            ProductId = product.Id,
            Type = change > 0 ? InventoryMovementType.PositiveAdjustment : InventoryMovementType.NegativeAdjustment,
            QuantityChange = change, BalanceBefore = before, BalanceAfter = product.CurrentQuantity,
            ReferenceType = "StockAdjustment", Notes = input.Notes.Trim(),
            CreatedById = userId
        });
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();   // drop tracked changes after rollback
            throw;
        }
    }

    /// <summary>Quick entry : one screen fills dozens of products . Deliberately lean —
    /// name, category, unit, first price, opening stock — with codes auto-numbered per the
    /// catalog numbering (a given code is validated-and-kept) so cashiers never type numbers .
    /// The same auditable product/stock rules as the full screen ; saving is all-or-nothing .</summary>
    public async Task<IReadOnlyList<QuickProductResult>> AddQuickBatchAsync(
        QuickProductBatch input, Guid userId, CancellationToken cancellationToken = default)
    {
        // Quick entry needs only create rights or manage; barcode-generation rights are checked
        // later, and only when AutoBarcode is set.
        await RequireCatalogWriteAsync(userId, "products.create", cancellationToken);
        // A null or empty list, or more than 500 rows, is rejected before any row check.
        if (input.Rows is null || input.Rows.Count is < 1 or > 500)
            throw new ArgumentException("أدخل من 1 إلى 500 صنف / Enter 1–500 items");
        var rows = input.Rows.ToArray();
        for (var i = 0; i < rows.Length; i++)
        {
            var x = rows[i];
            // Rows are validated in order, and the first bad row stops the batch; row numbers in
            // messages are one-based.
            if (string.IsNullOrWhiteSpace(x.Name) || x.Name.Trim().Length > 250)
                throw new ArgumentException($"اسم الصنف في السطر {i + 1} مطلوب وبحد أقصى 250 حرفًا / Invalid item name in row {i + 1}");
            if (x.PurchasePrice < 0 || x.SalePrice < 0 || x.Quantity < 0
                || x.PurchasePrice > 999_999_999m || x.SalePrice > 999_999_999m || x.Quantity > 999_999_999m)
                throw new ArgumentException($"قيم السطر {i + 1} يجب أن تكون بين صفر و999999999 / Invalid values in row {i + 1}");
            // Example: a price of 1.23456 rounds to 1.2346 and is rejected, while 1.2345 passes.
            if (decimal.Round(x.PurchasePrice, 4) != x.PurchasePrice || decimal.Round(x.SalePrice, 4) != x.SalePrice
                || decimal.Round(x.Quantity, 4) != x.Quantity)
                throw new ArgumentException($"السطر {i + 1}: الحد الأقصى 4 خانات عشرية / Maximum 4 decimal places");
        }
        // Names are compared trimmed and case-insensitively, so "Tea" and " tea " count as
        // duplicates; only names within the batch are compared here.
        if (rows.Select(x => x.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new ArgumentException("يوجد اسم صنف مكرر في الدفعة / Duplicate name in batch");
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, cancellationToken);
        try
        {
            // The shared category and unit must both be active and not deleted.
            if (!await db.Categories.AnyAsync(
                    x => x.Id == input.CategoryId && x.IsActive && !x.IsDeleted, cancellationToken)
                || !await db.Units.AnyAsync(
                    x => x.Id == input.UnitId && x.IsActive && !x.IsDeleted, cancellationToken))
                throw new ArgumentException("اختر قسمًا ووحدة فعالين / Choose an active category and unit");
            if (input.AutoBarcode)
                await PermissionQueries.RequirePermissionAsync(
                    db, userId, "products.barcodeGenerate", cancellationToken);
            var numbering = await CatalogNumbering.LoadAsync(db, cancellationToken);
            // The opening warehouse is resolved through the employee scope, as in SaveAsync.
            var location = await EmployeeWarehouseScope.ResolveAsync(db, userId, input.OpeningWarehouseId, cancellationToken);
            if (!await db.Warehouses.AnyAsync(x => x.Id == location && x.IsActive, cancellationToken))
                throw new ArgumentException("مستودع الافتتاح غير فعال / Opening warehouse inactive");
            var result = new List<QuickProductResult>();
            foreach (var row in rows)
            {
                // Blank numbers are drawn from the category counters starting from
                // input.FirstNumber. Typed numbers are trimmed and reserved, so a duplicate stops
                // the whole batch.
                var number = string.IsNullOrWhiteSpace(row.ProductNumber)
                    ? numbering.NextProduct(input.CategoryId, input.FirstNumber) : row.ProductNumber.Trim();
                if (!string.IsNullOrWhiteSpace(row.ProductNumber)) numbering.ReserveProduct(input.CategoryId, number);
                string? barcode = null;
                if (!string.IsNullOrWhiteSpace(row.Barcode))
                {
                    // Custom or reused barcodes are rejected, never silently allowed to collide
                    // with POS lookup.
                    barcode = row.Barcode.Trim();
                    // Barcode reservation failures propagate, so one colliding code rolls back
                    // every row.
                    numbering.ReserveBarcode(barcode, null);
                }
                else if (input.AutoBarcode) barcode = numbering.NextBarcode();
                // Cost and purchase price both take the entered price as is, with no tax-inclusion
                // or VAT-recovery derivation.
                var product = new Product
                {
                    ProductNumber = number, Barcode = barcode, NameAr = row.Name.Trim(),
                    CategoryId = input.CategoryId, UnitId = input.UnitId,
                    PurchasePrice = row.PurchasePrice, Cost = row.PurchasePrice,
                    SalePrice = row.SalePrice, CurrentQuantity = row.Quantity,
                    IsTaxable = input.IsTaxable, CreatedById = userId,
                    OpeningWarehouseId = location
                };
                db.Add(product);
                // Zero-quantity rows get no movement; other rows post InitialStock to the chosen
                // warehouse, like SaveAsync's opening stock.
                if (row.Quantity > 0)
                    db.Add(new InventoryMovement
                    {
                        ProductId = product.Id, Type = InventoryMovementType.OpeningBalance,
                        QuantityChange = row.Quantity, BalanceBefore = 0, BalanceAfter = row.Quantity,
                        ReferenceType = "Product", ReferenceId = product.Id,
                        CreatedById = userId, Notes = "إضافة سريعة / Quick entry",
                        PostingWarehouseId = location
                    });
                // A row without a barcode reports an empty string.
                result.Add(new QuickProductResult(product.Id, number, barcode ?? "", product.NameAr));
            }
            // Counters and all rows are saved and committed together, so any failure rolls back
            // the entire batch.
            await numbering.PersistAsync(userId, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return result;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Whether the whole catalogue, inactive items included but not deleted ones, already holds
    /// the typed term as an item number, SKU, barcode (the item's, a unit's or an extra one) or
    /// exact name, ignoring case. Screens ask this before offering to create a missing item.
    /// </summary>
    public async Task<bool> HasCatalogMatchAsync(string query, CancellationToken cancellationToken = default)
    {
        var term = query?.Trim() ?? "";
        if (term.Length == 0) return false;
        var upper = term.ToUpperInvariant();
        return await db.Products.AsNoTracking().AnyAsync(x => x.ProductNumber.ToUpper() == upper
                || (x.Sku != null && x.Sku.ToUpper() == upper) || (x.Barcode != null && x.Barcode.ToUpper() == upper)
                || x.NameAr.ToUpper() == upper || (x.NameEn != null && x.NameEn.ToUpper() == upper), cancellationToken)
            || await db.ProductUnitOptions.AsNoTracking().AnyAsync(x => x.Barcode != null && x.Barcode.ToUpper() == upper, cancellationToken)
            || await db.ProductBarcodes.AsNoTracking().AnyAsync(x => x.Barcode.ToUpper() == upper, cancellationToken);
    }
}
