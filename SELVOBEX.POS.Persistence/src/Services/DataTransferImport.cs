/*
 * Copies the selected source data into the live database in one transaction. Categories and units
 * are matched by name or created; products, customers and suppliers are created under new ids and
 * remembered in DataTransferMappings, so running the same source again skips what was already
 * brought (and anything whose number or barcode is already taken here). Stock arrives as opening
 * movements into the chosen warehouse with its cost, available serial numbers follow their
 * products, and party balances become opening postings against the control accounts. The batch row
 * records the source, its hash and the selection.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class DataTransferService
{
    private async Task<DataTransferResult> ImportCoreAsync(PosDbContext source, string sourceIdentity, string sha,
        DataTransferSelection selection, Guid actor, CancellationToken ct, Func<bool> unchanged)
    {
        // Refuses to start while the context tracks other unsaved changes, because the single
        // SaveChangesAsync below would commit them with the import, and the failure path clears
        // the tracker, which would drop them.
        if (_db.ChangeTracker.HasChanges()) throw new InvalidOperationException("احفظ أو ألغ التغييرات الأخرى أولًا / Save or discard pending changes first");
        // All writes up to the commit run in this transaction; any exception reaches the catch
        // below, which rolls it back, so a failed import leaves no batch, mapping or entity
        // behind.
        await using var tx = await AtomicWrite.BeginAtomicAsync(_db, ct);
        try
        {
            var batch = new DataTransferBatch { SourceIdentity = sourceIdentity, SourceSha256 = sha, SelectionJson = JsonSerializer.Serialize(selection), CreatedById = actor };
            _db.DataTransferBatches.Add(batch);
            // Mappings saved by earlier imports of the same source identity, keyed by (kind,
            // source id); a hit means the row was already brought and is skipped. This dictionary
            // is read once, so mappings added during this run are not in it.
            var mapped = await _db.DataTransferMappings.AsNoTracking().Where(m => m.SourceIdentity == sourceIdentity)
                .ToDictionaryAsync(m => (m.Kind, m.SourceId), m => m.TargetId, ct);
            // The mapping rows are saved with everything else, so a rolled-back import records no
            // mapping and can be run again.
            void Map(string kind, Guid sourceId, Guid targetId) => _db.DataTransferMappings.Add(new DataTransferMapping
                { SourceIdentity = sourceIdentity, Kind = kind, SourceId = sourceId, TargetId = targetId, CreatedById = actor });
            int products = 0, customers = 0, suppliers = 0, skipped = 0;
            // With no warehouse chosen, stock goes to Warehouse.MainId; the active-warehouse check
            // only runs when stock is selected.
            var warehouseId = selection.WarehouseId ?? Warehouse.MainId;
            if (selection.Stock && !await _db.Warehouses.AnyAsync(w => w.Id == warehouseId && w.IsActive, ct))
                throw new InvalidOperationException("اختر مستودعًا فعالًا للأرصدة / Select an active warehouse for the stock");

            if (selection.Products)
            {
                // IgnoreQueryFilters lets a product whose category or unit is soft-deleted in the
                // source still find it, so its name can be matched or recreated here.
                var categories = await source.Categories.AsNoTracking().IgnoreQueryFilters().ToDictionaryAsync(c => c.Id, ct);
                var units = await source.Units.AsNoTracking().IgnoreQueryFilters().ToDictionaryAsync(u => u.Id, ct);
                // Only Available serials are read; when serials are not selected the lookup is
                // empty, so serials[sp.Id] yields nothing. Serials are copied only inside the
                // stock branch, so a product moved without stock brings none.
                var serials = selection.AvailableSerials
                    ? (await source.ProductSerials.AsNoTracking().Where(s => s.State == ProductSerialState.Available).ToListAsync(ct)).ToLookup(s => s.ProductId)
                    : Enumerable.Empty<ProductSerial>().ToLookup(s => s.ProductId);
                var categoryIds = new Dictionary<Guid, Guid>(); var unitIds = new Dictionary<Guid, Guid>();
                foreach (var sp in await source.Products.Where(p => !p.IsDeleted).OrderBy(p => p.ProductNumber).ToListAsync(ct))
                {
                    // A product is skipped when it is already mapped, or when its number, or its
                    // non-null barcode, is taken by any local product, soft-deleted ones included;
                    // a null source barcode is matched by number only. Each skip adds one to
                    // skipped.
                    if (mapped.ContainsKey(("Product", sp.Id))
                        || await _db.Products.IgnoreQueryFilters().AnyAsync(p => p.ProductNumber == sp.ProductNumber || (sp.Barcode != null && p.Barcode == sp.Barcode), ct))
                    { skipped++; continue; }
                    // categoryIds caches one local id per source category, so CategoryAsync runs
                    // once per category; for example, ten products sharing a category trigger a
                    // single lookup. A category missing from the source map (null) falls back to
                    // the default name.
                    var category = categoryIds.TryGetValue(sp.CategoryId, out var c) ? c : categoryIds[sp.CategoryId] = await CategoryAsync(categories.GetValueOrDefault(sp.CategoryId), actor, ct);
                    var unit = unitIds.TryGetValue(sp.UnitId, out var u) ? u : unitIds[sp.UnitId] = await UnitAsync(units.GetValueOrDefault(sp.UnitId), actor, ct);
                    var product = Copy(source.Entry(sp).CurrentValues, new Product(), actor);
                    // Links into the source (default sale unit, cost purchase line, opening
                    // warehouse) would point at rows that do not exist here, so they are cleared;
                    // quantity and cost start at zero and only the stock branch sets a quantity.
                    product.CategoryId = category; product.UnitId = unit; product.Category = null; product.Unit = null;
                    product.DefaultSaleUnitId = null; product.CostSourcePurchaseLineId = null; product.OpeningWarehouseId = null;
                    product.CurrentQuantity = 0m; product.Cost = 0m;
                    _db.Products.Add(product); Map("Product", sp.Id, product.Id); products++;
                    if (selection.Stock && sp.CurrentQuantity > 0m)
                    {
                        // Stock arrives as an opening movement from 0 to the source quantity,
                        // referenced to the batch. The cost ledger receives the quantity at a
                        // total value of quantity times source cost, rounded by
                        // InventoryAverageCost.Round; for example, 4 units at 2.5 give 10.
                        product.CurrentQuantity = sp.CurrentQuantity; product.OpeningWarehouseId = warehouseId;
                        _db.InventoryMovements.Add(new InventoryMovement { PostingWarehouseId = warehouseId, ProductId = product.Id, Type = InventoryMovementType.OpeningBalance,
                            QuantityChange = sp.CurrentQuantity, BalanceBefore = 0m, BalanceAfter = sp.CurrentQuantity, ReferenceType = "DataTransfer", ReferenceId = batch.Id,
                            Notes = "رصيد منقول / Transferred opening balance", CreatedById = actor });
                        await new InventoryCostLedger(_db).ReceiveAsync(product, 0m, 0m, sp.CurrentQuantity, InventoryAverageCost.Round(sp.CurrentQuantity * sp.Cost),
                            InventoryCostEventKind.Opening, "DataTransfer", batch.Id, actor, ct, "رصيد منقول / Transferred opening balance");
                        foreach (var serial in serials[sp.Id])
                        {
                            // A serial whose normalized number already exists in the database is
                            // not copied and counts as skipped.
                            if (await _db.ProductSerials.AnyAsync(s => s.NormalizedNumber == serial.NormalizedNumber, ct)) { skipped++; continue; }
                            _db.ProductSerials.Add(new ProductSerial { ProductId = product.Id, WarehouseId = warehouseId, Number = serial.Number, NormalizedNumber = serial.NormalizedNumber,
                                State = ProductSerialState.Available, AcquisitionCost = serial.AcquisitionCost, CreatedById = actor });
                        }
                    }
                }
            }

            // One loop serves customers and suppliers; it shares skipped with the product pass. A
            // party is skipped when it is mapped or its number is taken by any local row,
            // soft-deleted ones included. Balances are zeroed on copy and set again only through
            // OpeningAsync.
            async Task<int> Parties<T>(IQueryable<T> from, DbSet<T> into, string kind) where T : BusinessPartner, new()
            {
                int count = 0;
                foreach (var sp in await from.Where(p => !p.IsDeleted).OrderBy(p => p.Number).ToListAsync(ct))
                {
                    if (mapped.ContainsKey((kind, sp.Id)) || await into.IgnoreQueryFilters().AnyAsync(p => p.Number == sp.Number, ct)) { skipped++; continue; }
                    var party = Copy(source.Entry(sp).CurrentValues, new T(), actor);
                    party.CurrentBalance = 0m; party.OpeningBalance = 0m;
                    into.Add(party); Map(kind, sp.Id, party.Id); count++;
                    if (selection.PartyBalances && sp.CurrentBalance != 0m) await OpeningAsync(kind, party, sp.CurrentBalance, actor, ct);
                }
                return count;
            }
            if (selection.Customers) customers = await Parties(source.Customers, _db.Customers, "Customer");
            if (selection.Suppliers) suppliers = await Parties(source.Suppliers, _db.Suppliers, "Supplier");

            // The staged file must still be the one that was previewed before anything is committed.
            if (!unchanged()) throw new InvalidDataException("تغيرت نسخة المصدر أثناء النقل / Source changed during the transfer");
            // Nothing reaches the database before this single save, so the mapping and duplicate
            // checks above see only earlier imports.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return new DataTransferResult(products, customers, suppliers, skipped, batch.Id.ToString("N"));
        }
        catch
        {
            // CancellationToken.None keeps the rollback running even after ct was cancelled;
            // clearing the tracker drops the entities added by this run, so the context can be
            // used again.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Copies the source row's values onto a new entity under a new id and this actor. The target
    /// is added first, so its own generated id is kept and shadow values are accepted.
    /// </summary>
    private T Copy<T>(PropertyValues values, T target, Guid actor) where T : class
    {
        var entry = _db.Add(target);
        var copy = values.Clone();
        // The copied Id is replaced by the target's own id, and the audit fields are reset to this
        // actor and now. A name is overwritten only when the source model has that property.
        foreach (var (name, value) in new (string, object?)[] { ("Id", entry.Property("Id").CurrentValue), ("CreatedById", actor), ("UpdatedById", null), ("CreatedAtUtc", DateTime.UtcNow), ("UpdatedAtUtc", null) })
            if (copy.Properties.Any(p => p.Name == name)) copy[name] = value;
        // By name: the staged source context has its own model, and SetValues(PropertyValues)
        // accepts values of the same model only.
        entry.CurrentValues.SetValues(copy.Properties.ToDictionary(p => p.Name, p => copy[p]));
        return target;
    }

    /// <summary>
    /// Finds a live category with the same Arabic name in the database, and then among categories
    /// added earlier in this run but not yet saved. Without the Local check, two source categories
    /// with the same name would create two local ones. A new category defaults to usage BOTH and
    /// sort order 0.
    /// </summary>
    private async Task<Guid> CategoryAsync(Category? category, Guid actor, CancellationToken ct)
    {
        var name = category?.NameAr ?? "منقول / Transferred";
        var existing = await _db.Categories.Where(c => c.NameAr == name && !c.IsDeleted).Select(c => (Guid?)c.Id).FirstOrDefaultAsync(ct)
            ?? _db.Categories.Local.Where(c => c.NameAr == name).Select(c => (Guid?)c.Id).FirstOrDefault();
        if (existing is { } id) return id;
        var created = new Category { NameAr = name, NameEn = category?.NameEn, Usage = category?.Usage ?? "BOTH", SortOrder = category?.SortOrder ?? 0, CreatedById = actor };
        _db.Categories.Add(created);
        return created.Id;
    }

    /// <summary>
    /// Works like CategoryAsync: a match by Arabic name in the database, then in unsaved local
    /// units. A missing source unit falls back to the default name, and a missing symbol falls back
    /// to the name.
    /// </summary>
    private async Task<Guid> UnitAsync(Unit? unit, Guid actor, CancellationToken ct)
    {
        var name = unit?.NameAr ?? "حبة";
        var existing = await _db.Units.Where(u => u.NameAr == name && !u.IsDeleted).Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct)
            ?? _db.Units.Local.Where(u => u.NameAr == name).Select(u => (Guid?)u.Id).FirstOrDefault();
        if (existing is { } id) return id;
        var created = new Unit { NameAr = name, NameEn = unit?.NameEn, Symbol = unit?.Symbol ?? name, StandardCode = unit?.StandardCode, CreatedById = actor };
        _db.Units.Add(created);
        return created.Id;
    }

    /// <summary>
    /// Posts a transferred party balance as its opening: the party balance, the control account
    /// 1201 (customers) or 2101 (suppliers, opposite sign) and the opening equity account 3104.
    /// </summary>
    private async Task OpeningAsync(string kind, BusinessPartner party, decimal amount, Guid actor, CancellationToken ct)
    {
        var customer = kind == "Customer";
        // SingleAsync throws unless exactly one active control account carries the number, and the
        // exception rolls back the whole import.
        var account = await _db.FinancialAccounts.SingleAsync(a => a.Number == (customer ? "1201" : "2101") && a.IsActive && !a.IsDeleted, ct);
        var capital = await FinanceAdministrationService.SystemAccount(_db, "3104", "حقوق ملكية — أرصدة افتتاحية / Opening balance equity", AccountType.Equity, actor, ct);
        var reason = "رصيد منقول / Transferred balance";
        var posting = new OpeningBalancePosting { Kind = kind, TargetId = party.Id, AccountId = account.Id, Amount = amount, Reason = reason, CreatedById = actor };
        _db.OpeningBalancePostings.Add(posting);
        party.CurrentBalance = amount;
        // A customer balance is posted as is to 1201 and a supplier balance with its sign flipped
        // to 2101; the equity entry takes the opposite amount, so the pair sums to zero. For
        // example, a supplier balance of 500 gives 2101 −500 and 3104 +500.
        var ledger = customer ? amount : -amount;
        foreach (var (target, entryAmount) in new[] { (account, ledger), (capital, -ledger) })
        {
            CashOverShort.Entry(_db, target, entryAmount, "OpeningBalancePosting", posting.Id, reason, actor);
            // The entry just added by CashOverShort.Entry is found in the local set by account and
            // posting id and retyped as an opening balance. Last throws if no such entry was
            // added.
            _db.AccountEntries.Local.Last(e => e.AccountId == target.Id && e.ReferenceId == posting.Id).Type = FinancialEntryType.OpeningBalance;
        }
    }
}
