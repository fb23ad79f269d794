/*
 * Reads and writes warehouses through one shared PosDbContext, and every public method first
 * checks the caller's permissions through PermissionQueries. Read methods use no-tracking queries
 * that join to products with IgnoreQueryFilters, so soft-deleted products and warehouses still
 * resolve. SaveAsync and TransferAsync refuse to start while the context holds pending changes,
 * and they do their work inside a serializable transaction. On any failure they roll back and
 * clear the change tracker, so the next call finds an empty context. A transfer validates its
 * lines, checks source stock, records lines, advances matching open requests, moves balances and
 * has WarehouseStockLedger confirm net positions before it saves and commits.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// All methods share the injected context, so entities left tracked by one call would be written by
/// the next SaveChangesAsync; the write methods guard against this on entry and on failure.
/// </summary>
public sealed class WarehouseService(PosDbContext db) : IWarehouseLookupService
{
    /// <summary>
    /// Returns every transfer, newest first, in one projected query. The warehouse codes and the
    /// lines come from correlated subqueries. Single needs both warehouse rows to exist, deleted or
    /// not. No serial numbers are included here.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseTransferHistoryItem>> HistoryAsync(
        Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.view", ct);
        var transfers = await db.WarehouseTransfers
            .AsNoTracking()
            .OrderByDescending(t => t.IssuedAt)
            .Select(t => new WarehouseTransferHistoryItem(
                t.Id,
                t.TransferNumber,
                db.Warehouses.IgnoreQueryFilters()
                    .Where(w => w.Id == t.FromWarehouseId)
                    .Select(w => w.Code)
                    .Single(),
                db.Warehouses.IgnoreQueryFilters()
                    .Where(w => w.Id == t.ToWarehouseId)
                    .Select(w => w.Code)
                    .Single(),
                t.IssuedAt,
                (from l in db.WarehouseTransferLines.AsNoTracking()
                 join p in db.Products.IgnoreQueryFilters() on l.ProductId equals p.Id
                 where l.TransferId == t.Id
                 orderby l.Position
                 select new
                 {
                     // Each line carries the product's Arabic name, in Position order. The
                     // anonymous shape is converted to WarehouseTransferDetailItem after it is
                     // materialized.
                     p.ProductNumber,
                     Name = p.NameAr,
                     l.BaseQuantity,
                 })
                    .ToArray()
                    .Select(x => new WarehouseTransferDetailItem(
                        x.ProductNumber, x.Name, x.BaseQuantity))
                    .ToArray()))
            .ToListAsync(ct);
        return transfers;
    }

    /// <summary>
    /// An unknown transfer id gives an empty list, not an error. Serial numbers appear only when
    /// the actor holds products.serial.view and the line has stored JSON; otherwise they stay null.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseTransferDetailItem>> DetailsAsync(
        Guid id, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.view", ct);
        // This is a soft check: without the permission the serials are hidden, but the call still
        // succeeds.
        var mayViewSerials = await PermissionQueries.HasPermissionAsync(
            db, actor, "products.serial.view", ct);
        var lines = await (from l in db.WarehouseTransferLines.AsNoTracking()
                           join p in db.Products.IgnoreQueryFilters() on l.ProductId equals p.Id
                           where l.TransferId == id
                           orderby l.Position
                           select new
                           {
                               p.ProductNumber,
                               Name = p.NameAr,
                               l.BaseQuantity,
                               l.SerialNumbersJson,
                           }).ToListAsync(ct);
        return lines
            .Select(x => new WarehouseTransferDetailItem(
                x.ProductNumber,
                x.Name,
                x.BaseQuantity)
            {
                SerialNumbers = mayViewSerials && x.SerialNumbersJson is not null
                    ? SerialNumber.Read(x.SerialNumbersJson)
                    : null,
            })
            .ToArray();
    }

    public async Task<IReadOnlyList<WarehouseItem>> ListAsync(Guid userId,
        CancellationToken ct = default)
    {
        // Any one of the three permissions is enough. The checks run in order and stop at the
        // first one granted.
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "products.view", ct) &&
            !await PermissionQueries.HasPermissionAsync(db, userId, "sales.create", ct) &&
            !await PermissionQueries.HasPermissionAsync(db, userId, "purchases.manage", ct))
        {
            throw new UnauthorizedAccessException(
                "No warehouse selection access / ليست لديك صلاحية اختيار المستودع");
        }

        // If the user row is missing or has no WarehouseId, assigned is null and the filter passes
        // every warehouse. Inactive warehouses are returned with their IsActive flag rather than
        // filtered out.
        var assigned = await db.Users.Where(x => x.Id == userId)
            .Select(x => x.WarehouseId).SingleOrDefaultAsync(ct);
        return await db.Warehouses.AsNoTracking()
            .Where(x => assigned == null || x.Id == assigned)
            .OrderBy(x => x.Code)
            .Select(x => new WarehouseItem(
                x.Id,
                x.Code,
                x.NameAr,
                x.NameEn,
                x.IsActive))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Updates the warehouse when input.Id is set and creates one when it is null. The caller needs
    /// both products.manage and settings.manage.
    /// </summary>
    public async Task<Guid> SaveAsync(WarehouseInput input, Guid userId,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(
            db, userId, "products.manage", ct);
        await PermissionQueries.RequirePermissionAsync(
            db, userId, "settings.manage", ct);
        // Runs before the transaction opens, because pending edits made elsewhere would otherwise
        // be saved together with this warehouse.
        RequireCleanContext();

        // A null code or Arabic name becomes empty and fails the length check. Example: "  W1 " is
        // stored as "W1", while a 21-character code is rejected. The English name may be null.
        var code = input.Code?.Trim() ?? "";
        var nameAr = input.NameAr?.Trim() ?? "";
        var nameEn = input.NameEn?.Trim();
        if (code.Length is < 1 or > 20 || nameAr.Length is < 1 or > 150 ||
            nameEn?.Length > 150)
        {
            throw new ArgumentException(
                "رمز المستودع واسمه مطلوبان وبطول مناسب / Warehouse code and name are required within length limits");
        }

        // Serializable isolation keeps the duplicate-code and stock checks valid until commit.
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var item = input.Id is { } id
                ? await db.Warehouses
                      .SingleOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new InvalidOperationException(
                      "المستودع غير موجود / Warehouse not found")
                : new Warehouse { CreatedById = userId };
            // Reloading overwrites any values the context already cached for this row with the
            // current database values.
            if (input.Id is not null)
                await db.Entry(item).ReloadAsync(ct);

            // For an update, the row's own code is not counted as a duplicate.
            if (await db.Warehouses.AnyAsync(
                    x => x.Id != item.Id && x.Code == code, ct))
            {
                throw new InvalidOperationException(
                    "رمز المستودع مكرر / Warehouse code already exists");
            }

            // Only deactivation is checked. It is refused for Warehouse.MainId or for any balance
            // that is not zero, negative ones included.
            if (!input.IsActive &&
                (item.Id == Warehouse.MainId ||
                 await db.WarehouseBalances.AnyAsync(
                     x => x.WarehouseId == item.Id && x.Quantity != 0, ct)))
            {
                throw new InvalidOperationException(
                    "لا يمكن تعطيل المستودع الرئيسي أو مستودع برصيد / Cannot disable the main warehouse or one with stock");
            }

            item.Code = code;
            item.NameAr = nameAr;
            item.NameEn = nameEn;
            item.IsActive = input.IsActive;
            item.UpdatedById = userId;
            // Only new warehouses need adding; an existing one is already tracked by the query
            // above.
            if (input.Id is null) db.Warehouses.Add(item);
            // The audit entry is added to the same save, so it commits or rolls back together with
            // the warehouse change.
            Audit(userId, "Warehouse.Save", item.Id, new
            {
                item.Code,
                item.NameAr,
                item.NameEn,
                item.IsActive
            });
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return item.Id;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when ct is what cancelled the
            // work. Clearing the tracker drops the failed entities; otherwise RequireCleanContext
            // would reject every later write on this context.
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    public async Task<IReadOnlyList<WarehouseBalanceItem>> BalancesAsync(
        Guid warehouseId, Guid userId, CancellationToken ct = default)
    {
        // The employee scope check runs before the permission and existence checks.
        await EmployeeWarehouseScope.ResolveAsync(
            db, userId, warehouseId, ct);
        await PermissionQueries.RequirePermissionAsync(db, userId, "products.view", ct);
        if (!await db.Warehouses.AnyAsync(x => x.Id == warehouseId, ct))
        {
            throw new InvalidOperationException(
                "المستودع غير موجود / Warehouse not found");
        }

        // Deleted products are listed only while they still hold stock. Example: a deleted product
        // at 0 is omitted, while one at -2 is shown.
        return await (from balance in db.WarehouseBalances.AsNoTracking()
                      join product in db.Products.IgnoreQueryFilters().AsNoTracking()
                          on balance.ProductId equals product.Id
                      where balance.WarehouseId == warehouseId &&
                            (!product.IsDeleted || balance.Quantity != 0)
                      orderby product.ProductNumber
                      select new WarehouseBalanceItem(
                          balance.WarehouseId,
                          balance.ProductId,
                          product.ProductNumber,
                          product.NameAr,
                          balance.Quantity))
            .ToListAsync(ct);
    }

    public async Task<CompletedWarehouseTransfer> TransferAsync(
        WarehouseTransferInput input, Guid userId,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(
            db, userId, "products.manage", ct);
        RequireCleanContext();
        await EmployeeWarehouseScope.ResolveAsync(
            db, userId, input.FromWarehouseId, ct);
        // Only Items is accepted; any production products or work orders reject the whole request.
        if (input.ProductItems.Count != 0 || input.WorkOrderIds.Count != 0)
        {
            throw new ArgumentException(
                "تحويل المستودعات لا يقبل بنود إنتاج أو أوامر تصنيع / Warehouse transfers do not accept production products or work orders");
        }

        // A line is kept only if it is non-null, names a product, and has a positive quantity with
        // at most four decimals. Example: 1.25 passes, but 1.23456 rounds to 1.2346 and is
        // dropped.
        var lineInputs = input.Items
            .Where(x => x is not null && x.ProductId != Guid.Empty &&
                        x.Quantity > 0 && decimal.Round(x.Quantity, 4) == x.Quantity)
            .ToArray();
        // A dropped line makes the counts differ, so one bad line rejects everything. Two lines
        // for the same product are rejected, not merged.
        if (lineInputs.Length != input.Items.Count ||
            lineInputs.Select(x => x.ProductId).Distinct().Count() != lineInputs.Length)
            throw new ArgumentException(
                "أصناف النقل غير صالحة أو مكررة / Invalid or duplicate transfer items");
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // The header starts with the input's ProductId and Quantity and local time; both
            // fields are replaced by the first line's values before saving.
            var transfer = new WarehouseTransfer(
                input.FromWarehouseId, input.ToWarehouseId,
                input.ProductId, input.Quantity, DateTime.Now, userId);
            db.WarehouseTransfers.Add(transfer);
            var ids = lineInputs.Select(x => x.ProductId).ToArray();
            var products = await db.Products
                .IgnoreQueryFilters()
                .Where(x => ids.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, ct);
            // Every requested product must exist (deleted ones included), be Active and be
            // Stocked. Any failure raises the same "not found" error.
            if (products.Count != lineInputs.Length ||
                products.Values.Any(x =>
                    x.Status != ProductStatus.Active ||
                    x.Mode != ProductWorkflowMode.Stocked))
            {
                throw new InvalidOperationException(
                    "الصنف غير موجود / Product not found");
            }
            // Loads the requested products' balances in every warehouse, sorted source first, then
            // destination, then others, each by product id. The reloads then read source rows
            // before destination rows in that fixed order.
            var balances = await db.WarehouseBalances
                .Where(x => ids.Contains(x.ProductId))
                .OrderBy(x => x.WarehouseId == input.FromWarehouseId
                              ? 0 : x.WarehouseId == input.ToWarehouseId ? 1 : 2)
                .ThenBy(x => x.ProductId)
                .ToListAsync(ct);
            foreach (var lockBalance in balances.Where(
                         x => x.WarehouseId == input.FromWarehouseId))
                await db.Entry(lockBalance).ReloadAsync(ct);
            foreach (var lockBalance in balances.Where(
                         x => x.WarehouseId == input.ToWarehouseId))
                await db.Entry(lockBalance).ReloadAsync(ct);
            foreach (var requested in lineInputs)
            {
                var product = products[requested.ProductId];
                var source = balances.SingleOrDefault(x =>
                    x.ProductId == product.Id &&
                    x.WarehouseId == input.FromWarehouseId);
                // A missing source row or a shortfall rejects the whole transfer. Example: with 5
                // in stock, a request for 7 throws.
                if (source is null || source.Quantity < requested.Quantity)
                {
                    throw new InvalidOperationException(
                        "رصيد الصنف في المستودع المصدر غير كافٍ / Available source stock is insufficient");
                }
                // The requested quantity fills both quantity arguments, and the unit snapshot
                // copies the product's primary unit and VAT-inclusive sale price.
                db.WarehouseTransferLines.Add(new WarehouseTransferLine(
                    transfer, product.Id, requested.Quantity,
                    requested.Quantity, new ProductUnitSnapshot(
                        product.PrimaryUnitId, product.PrimaryUnitCode,
                        product.PrimaryUnitNameAr,
                        product.SalePriceIncludingVat), 0, 0, 0, 0));
            }
            var affectedProductIds = lineInputs.Select(x => x.ProductId).ToHashSet();
            // Reads the stored transfer lines for these products from the database; lines only
            // added to the context are not part of a database query result.
            var affectedLines = await db.WarehouseTransferLines
                .Where(x => affectedProductIds.Contains(x.ProductId)).ToArrayAsync(ct);
            // Loads open requests for the destination warehouse that still have an unfulfilled
            // line for a transferred product, with all their lines.
            var affectedOrders = await db.WarehouseTransferRequests
                .Include(x => x.Lines)
                .Where(x =>
                    x.RequestedWarehouseId == input.ToWarehouseId &&
                    x.Lines.Any(l => affectedProductIds.Contains(l.ProductId) &&
                                     l.FulfilledBaseQuantity <
                                     l.BaseQuantity))
                .ToArrayAsync(ct);
            foreach (var order in affectedOrders)
            foreach (var line in order.Lines
                         .Where(x => affectedProductIds.Contains(x.ProductId)))
            {
                var transferred = affectedLines
                    .Where(x => x.ProductId == line.ProductId)
                    .DefaultIfEmpty()
                    .Sum(x => x?.BaseQuantity ?? 0);
                var fulfilled = order.Lines
                    .Where(x => x.ProductId == line.ProductId)
                    .Sum(x => x.FulfilledBaseQuantity);
                // Example: a line of 10 has 4 fulfilled, and another line for the same product has
                // 3. Then fulfilled is 7 and the room is 10−4−3=3. With 5 transferred, the
                // increase is 3 and the line is marked at 7. The same transferred total is offered
                // to every matching line.
                var increase = Math.Min(transferred,
                    line.BaseQuantity - line.FulfilledBaseQuantity -
                    Math.Max(fulfilled - line.FulfilledBaseQuantity, 0));
                if (increase > 0)
                {
                    line.MarkTransferred(line.FulfilledBaseQuantity + increase);
                }
            }
            // The source row exists, because the stock check above required it. A missing
            // destination row is created, tracked for insert and added to the local list.
            foreach (var requested in lineInputs)
            {
                var source = balances.Single(x =>
                    x.ProductId == requested.ProductId &&
                    x.WarehouseId == input.FromWarehouseId);
                var destination = balances.SingleOrDefault(x =>
                    x.ProductId == requested.ProductId &&
                    x.WarehouseId == input.ToWarehouseId);
                if (destination is null)
                {
                    destination = new WarehouseBalance(
                        requested.ProductId, input.ToWarehouseId);
                    db.WarehouseBalances.Add(destination);
                    balances.Add(destination);
                }
                source.RemoveStock(requested.Quantity);
                destination.AddStock(requested.Quantity);
            }
            // Passes the ledger −quantity at the source and +quantity at the destination for each
            // product. Only the positive positions in its result go into the receipt.
            var snapshot = await WarehouseStockLedger
                .RequireAdequateNetAsync(db, ct,
                lineInputs.Select(x => new WarehouseStockPosition(
                    input.FromWarehouseId, x.ProductId, -x.Quantity)).Concat(
                lineInputs.Select(x => new WarehouseStockPosition(
                    input.ToWarehouseId, x.ProductId, x.Quantity))).ToArray());
            var positive = snapshot.Where(x => x.Quantity > 0).ToArray();
            transfer.ProductId = lineInputs[0].ProductId;
            transfer.Quantity = lineInputs[0].Quantity;
            // Saves before the receipt is built and before the commit; if the commit fails, the
            // catch block rolls back the saved rows.
            await db.SaveChangesAsync(ct);
            // Maps product ids to product numbers, re-serializes each line's serial numbers as
            // JSON (null stays null) and parses the stored receipt snapshot.
            var completed = new CompletedWarehouseTransfer(transfer.Id, positive,
                transfer.TransferNumber, transfer.IssuedAt, products.Values
                    .ToDictionary(x => x.Id, x => x.ProductNumber),
                transfer.Lines.Select(x => new WarehouseTransferReceiptLine(
                    x.ProductId, x.BaseQuantity,
                    x.SerialNumbers == null
                        ? null
                        : System.Text.Json.JsonSerializer
                            .Serialize(x.SerialNumbers))).ToArray(),
                WarehouseTransferReceiptSnapshot
                    .Read(transfer.ReceiptSnapshot));
            await tx.CommitAsync(ct);
            return completed;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    private void RequireCleanContext()
    {
        // Calls DetectChanges first so that edits to tracked entities that were never detected
        // also count as pending.
        db.ChangeTracker.DetectChanges();
        if (db.ChangeTracker.HasChanges())
        {
            throw new InvalidOperationException(
                "احفظ أو ألغِ التغييرات الحالية قبل إدارة المستودعات / Save or discard pending changes before warehouse operations");
        }
    }

    /// <summary>
    /// Only adds the entry. The caller's SaveChangesAsync writes it, with the id as a string and
    /// the given values serialized to JSON.
    /// </summary>
    private void Audit(Guid actor, string action, Guid id, object value) => db.AuditLogs.Add(new AuditLog
    {
        UserId = actor,
        CreatedById = actor,
        Action = action,
        EntityName = nameof(Warehouse),
        EntityId = id.ToString(),
        NewValuesJson = JsonSerializer.Serialize(value)
    });
}
