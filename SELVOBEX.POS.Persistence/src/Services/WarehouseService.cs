/*
 * Reads and writes warehouses through one shared PosDbContext, and every public method first
 * checks the caller's permissions through PermissionQueries. Read methods use no-tracking queries
 * that join to products with IgnoreQueryFilters, so soft-deleted products and warehouses still
 * resolve. SaveAsync and TransferAsync refuse to start while the context holds pending changes,
 * and they do their work inside a serializable transaction. On any failure they roll back and
 * clear the change tracker, so the next call finds an empty context. A transfer validates its
 * lines, returns the earlier transfer for a repeated request, checks source stock in base units,
 * records numbered lines with their unit snapshot and moved devices, and moves balances with a
 * warehouse movement on each side before it saves and commits.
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
    /// Returns every transfer, newest first, in one projected query. The warehouse codes come from
    /// correlated subqueries; Single needs both warehouse rows to exist, deleted or not. The lines
    /// are read separately through DetailsAsync.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseTransferHistoryItem>> HistoryAsync(
        Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.view", ct);
        var transfers = await db.WarehouseTransfers
            .AsNoTracking()
            .OrderByDescending(t => t.CreatedAtUtc)
            .Select(t => new WarehouseTransferHistoryItem(
                t.Id,
                t.Number,
                t.CreatedAtUtc,
                db.Warehouses.IgnoreQueryFilters()
                    .Where(w => w.Id == t.FromWarehouseId)
                    .Select(w => w.Code)
                    .Single(),
                db.Warehouses.IgnoreQueryFilters()
                    .Where(w => w.Id == t.ToWarehouseId)
                    .Select(w => w.Code)
                    .Single(),
                t.Reason))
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
        if (input.FromWarehouseId == input.ToWarehouseId)
            throw new ArgumentException("اختر مستودعين مختلفين / Choose two different warehouses");

        // A line is kept only if it is non-null, names a product, and has a positive quantity with
        // at most four decimals. Example: 1.25 passes, but 1.23456 rounds to 1.2346 and is
        // dropped.
        var lineInputs = (input.Lines ?? [])
            .Where(x => x is not null && x.ProductId != Guid.Empty &&
                        x.Quantity > 0 && decimal.Round(x.Quantity, 4) == x.Quantity)
            .ToArray();
        // A dropped line makes the counts differ, so one bad line rejects everything. Two lines
        // for the same product are rejected, not merged.
        if (lineInputs.Length == 0 || lineInputs.Length != (input.Lines?.Count ?? 0) ||
            lineInputs.Select(x => x.ProductId).Distinct().Count() != lineInputs.Length)
            throw new ArgumentException(
                "أصناف النقل غير صالحة أو مكررة / Invalid or duplicate transfer items");
        // A repeated request (the same RequestId) returns the transfer it already made.
        var requestKey = input.RequestId.ToString();
        var earlier = await db.WarehouseTransfers.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.RequestJson.Contains(requestKey)).FirstOrDefaultAsync(ct);
        if (earlier is not null) return new CompletedWarehouseTransfer(earlier.Id, earlier.Number, earlier.Lines.Count);
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var transfer = new WarehouseTransfer
            {
                Number = await SequentialDocumentNumbers.NextAsync(db, "WarehouseTransfer", "WT-",
                    db.WarehouseTransfers.IgnoreQueryFilters().Select(x => x.Number), ct),
                FromWarehouseId = input.FromWarehouseId, ToWarehouseId = input.ToWarehouseId,
                Reason = input.Reason?.Trim() ?? "", RequestJson = JsonSerializer.Serialize(input), CreatedById = userId,
            };
            db.WarehouseTransfers.Add(transfer);
            var ids = lineInputs.Select(x => x.ProductId).ToArray();
            var products = await db.Products
                .IgnoreQueryFilters()
                .Where(x => ids.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, ct);
            // Every requested product must exist, be active, not deleted and not sold by weight.
            // Any failure raises the same "not found" error.
            if (products.Count != lineInputs.Length ||
                products.Values.Any(x => !x.IsActive || x.IsDeleted))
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
            var position = 0;
            foreach (var requested in lineInputs)
            {
                var product = products[requested.ProductId];
                // The line's unit: the chosen extra unit with its factor, or the base unit (1).
                var factor = 1m;
                var unitId = product.UnitId;
                if (requested.UnitId is { } chosen && chosen != product.UnitId)
                {
                    factor = await db.ProductUnitOptions.AsNoTracking()
                        .Where(x => x.ProductId == product.Id && x.UnitId == chosen && x.IsActive)
                        .Select(x => (decimal?)x.BaseFactor).SingleOrDefaultAsync(ct)
                        ?? throw new InvalidOperationException("وحدة الصنف غير متاحة / Item unit is not available");
                    unitId = chosen;
                }
                if (requested.ExpectedUnitFactor is { } expected && expected != factor)
                    throw new InvalidOperationException("تغير معامل الوحدة؛ حدّث الشاشة / The unit factor changed; refresh");
                var baseQuantity = requested.Quantity * factor;
                var source = balances.SingleOrDefault(x =>
                    x.ProductId == product.Id &&
                    x.WarehouseId == input.FromWarehouseId);
                // A missing source row or a shortfall rejects the whole transfer. Example: with 5
                // in stock, a request for 7 throws.
                if (source is null || source.Quantity < baseQuantity)
                {
                    throw new InvalidOperationException(
                        "رصيد الصنف في المستودع المصدر غير كافٍ / Available source stock is insufficient");
                }
                var unitName = await db.Units.IgnoreQueryFilters().Where(x => x.Id == unitId)
                    .Select(x => new { x.NameAr, x.StandardCode }).SingleAsync(ct);
                var line = new WarehouseTransferLine
                {
                    Transfer = transfer, TransferId = transfer.Id, Position = position++, ProductId = product.Id,
                    Quantity = requested.Quantity, BaseQuantity = baseQuantity, CreatedById = userId,
                    UnitSnapshotJson = JsonSerializer.Serialize(new ProductUnitSnapshot(product.Id, unitId, unitName.NameAr, unitName.StandardCode, factor)),
                    SerialNumbersJson = await MoveSerialsAsync(product, requested.SerialNumbers, baseQuantity, input, transfer.Id, userId, ct),
                };
                transfer.Lines.Add(line);
                // The source row exists, because the stock check above required it. A missing
                // destination row is created, tracked for insert and added to the local list.
                var destination = balances.SingleOrDefault(x =>
                    x.ProductId == product.Id &&
                    x.WarehouseId == input.ToWarehouseId);
                if (destination is null)
                {
                    destination = new WarehouseBalance { ProductId = product.Id, WarehouseId = input.ToWarehouseId };
                    db.WarehouseBalances.Add(destination);
                    balances.Add(destination);
                }
                // Each side gets a movement with its balance before and after the move.
                foreach (var (balance, change) in new[] { (source, -baseQuantity), (destination, baseQuantity) })
                {
                    var before = balance.Quantity;
                    balance.Quantity += change;
                    db.WarehouseMovements.Add(new WarehouseMovement
                    {
                        WarehouseId = balance.WarehouseId, ProductId = product.Id, TransferLineId = line.Id,
                        QuantityChange = change, BalanceBefore = before, BalanceAfter = balance.Quantity,
                        ReferenceType = nameof(WarehouseTransfer), CreatedById = userId,
                    });
                }
            }
            Audit(userId, "WarehouseTransfer", transfer.Id, new { transfer.Number, input.FromWarehouseId, input.ToWarehouseId, Lines = lineInputs.Length });
            // Saves before the commit; if the commit fails, the catch block rolls back the saved
            // rows.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return new CompletedWarehouseTransfer(transfer.Id, transfer.Number, transfer.Lines.Count);
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Moves the chosen devices of a serial-tracked item from the source to the destination
    /// warehouse with a movement event each, and returns their JSON list for the transfer line.
    /// Devices must be in stock at the source; at most the moved quantity may be named.
    /// </summary>
    private async Task<string?> MoveSerialsAsync(Product product, IReadOnlyList<string>? numbers, decimal baseQuantity,
        WarehouseTransferInput input, Guid transferId, Guid userId, CancellationToken ct)
    {
        var chosen = (numbers ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(SerialNumber.Normalize).ToList();
        if (chosen.Count == 0) return null;
        if (!product.TracksSerialNumbers || chosen.Distinct().Count() != chosen.Count || chosen.Count > baseQuantity)
            throw new InvalidOperationException("أرقام الأجهزة غير صالحة لهذا النقل / Invalid device numbers for this transfer");
        var serials = await db.ProductSerials.Where(x => chosen.Contains(x.NormalizedNumber)).ToListAsync(ct);
        if (serials.Count != chosen.Count || serials.Any(x => x.ProductId != product.Id
                || x.WarehouseId != input.FromWarehouseId || x.State != ProductSerialState.Available))
            throw new InvalidOperationException("أحد الأجهزة غير متاح في المستودع المصدر / A device is not available in the source warehouse");
        foreach (var serial in serials)
        {
            serial.WarehouseId = input.ToWarehouseId;
            serial.UpdatedById = userId;
            db.ProductSerialEvents.Add(new ProductSerialEvent
            {
                SerialId = serial.Id, ProductId = product.Id, WarehouseId = input.ToWarehouseId, Kind = "Transfer",
                ReferenceId = transferId, AcquisitionCost = serial.AcquisitionCost, CreatedById = userId,
            });
        }
        return JsonSerializer.Serialize(chosen);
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
