/*
 * Builds one product's movement report by replaying stock backwards from today's on-hand quantity.
 * It merges ledger movements and stock transfer lines dated on or after the start into one list.
 * It subtracts their sum from the current on-hand to get the opening balance. It then keeps only
 * the entries before the end date, totals them, resolves invoice or transfer numbers and location
 * names, and turns each entry into a row with separate in and out quantities.
 */
using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Implements <see cref="IProductMovementService"/> atop the inventory movement ledger — read-only
/// replay back from the on-hand. Entirely selection-driven: nothing is read until
/// <see cref="RunAsync"/> is called. All money/quantity math is <c>decimal</c>.
/// </summary>
public sealed class ProductMovementService : IProductMovementService
{
    private readonly PosDbContext db;

    public ProductMovementService(PosDbContext db) => this.db = db;

    public async Task<ProductMovementReport> RunAsync(
        ProductMovementFilter filter, Guid actor, CancellationToken ct = default)
    {
        // With no location chosen, this becomes the main location, but the queries below test
        // warehouse, not selected, so they still take every location.
        var selected = filter.WarehouseId ?? Warehouse.MainId;
        // Only Local times are converted; Utc and Unspecified values are used as given.
        var fromUtc = filter.From.Kind == DateTimeKind.Local ? filter.From.ToUniversalTime() : filter.From;
        var to = filter.To.Kind == DateTimeKind.Local ? filter.To.ToUniversalTime() : filter.To;
        // The audit read is recorded before any data is queried, with the product id as its
        // detail.
        await AuditBridge.RecordReadAsync(db, actor, AuditEvents.ProductMovementOpened,
            filter.ProductId.ToString(), ct);

        var warehouse = filter.WarehouseId;

        // 1) The movements that touched this (product, location).
        var query = await db.InventoryMovements.AsNoTracking()
            .Where(m => m.ProductId == filter.ProductId && m.QuantityChange != 0m && m.MovementDateUtc >= fromUtc
                && (warehouse == null
                    || db.WarehouseMovements.Any(l => l.InventoryMovementId == m.Id && l.WarehouseId == selected)
                    || (selected == Warehouse.MainId
                        && !db.WarehouseMovements.Any(l => l.InventoryMovementId == m.Id))))
            .Select(m => new { m.Id, m.MovementDateUtc, m.Type, m.ReferenceType, m.ReferenceId,
                m.QuantityChange, m.Notes })
            .ToListAsync(ct);

        // Each movement's location: the warehouse its per-warehouse posting went to.
        var locations = await db.WarehouseMovements.AsNoTracking()
            .Where(l => l.InventoryMovementId != null
                && db.InventoryMovements.Any(m => m.Id == l.InventoryMovementId && m.ProductId == filter.ProductId))
            .Select(l => new { l.InventoryMovementId, l.WarehouseId })
            .ToListAsync(ct);
        // A movement with no warehouse posting is treated as the main location, both here and in
        // the query's filter.
        var locationMap = locations.GroupBy(x => x.InventoryMovementId!.Value).ToDictionary(g => g.Key, g => g.First().WarehouseId);

        var entries = query.Select(x => new Entry(x.Id, x.MovementDateUtc, x.Type.ToString(),
            x.ReferenceType, x.ReferenceId, locationMap.GetValueOrDefault(x.Id, Warehouse.MainId),
            x.QuantityChange, x.Notes ?? "")).ToList();

        // 2) Transfer lines move the stock between locations.
        var transfers = await (from t in db.WarehouseMovements.AsNoTracking()
                               join l in db.WarehouseTransferLines.AsNoTracking() on t.TransferLineId equals l.Id
                               join h in db.WarehouseTransfers.AsNoTracking() on l.TransferId equals h.Id
                               where t.ProductId == filter.ProductId && t.CreatedAtUtc >= fromUtc
                                   && (warehouse == null || t.WarehouseId == selected)
                               select new { t.Id, t.CreatedAtUtc, TransferId = h.Id, t.WarehouseId, t.QuantityChange, h.Reason })
            .ToListAsync(ct);
        // Transfer lines become the same Entry shape as ledger movements, with Reference fixed to
        // "WarehouseTransfer" so the number lookup below can find them.
        entries.AddRange(transfers.Select(x => new Entry(x.Id, x.CreatedAtUtc, "Transfer", "WarehouseTransfer",
            x.TransferId, x.WarehouseId, x.QuantityChange, x.Reason)));

        // 3) Snapshot — the on-hand today, resting on the replay above.
        var product = await db.Products.IgnoreQueryFilters().AsNoTracking().Include(x => x.Unit)
            .SingleAsync(x => x.Id == filter.ProductId, ct);
        var onHand = warehouse is null
            ? product.CurrentQuantity
            : (await db.WarehouseBalances.AsNoTracking()
                .SingleOrDefaultAsync(s => s.ProductId == filter.ProductId && s.WarehouseId == warehouse, ct))?.Quantity ?? 0m;

        // Every entry since the start is subtracted, including those after the end date. For
        // example, with 10 on hand and entries of +6 and -2, the opening balance is 10 - 4 = 6.
        var opening = onHand - entries.Sum(x => x.Quantity);

        // 4) The period's movements, oldest first.
        var period = entries.Where(x => x.Date < to).OrderBy(x => x.Date).ThenBy(x => x.Id).ToArray();

        // Entries dated at or after the end are left out of the period but still counted in the
        // opening. Ties on date are ordered by Id so the order stays the same between runs.
        var totalIn = period.Where(x => x.Quantity > 0m).Sum(x => x.Quantity);
        // Outgoing quantities are negated so that the total is positive: -2 and -3 give 5.
        var totalOut = -period.Where(x => x.Quantity < 0m).Sum(x => x.Quantity);

        var references = period.Where(x => x.ReferenceId.HasValue).Select(x => x.ReferenceId!.Value)
            .Distinct().ToArray();
        var invoices = await db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => references.Contains(i.Id))
            .Select(i => new { i.Id, i.InvoiceNumber })
            .ToListAsync(ct);
        var purchases = await db.PurchaseInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => references.Contains(i.Id))
            .Select(i => new { i.Id, i.InvoiceNumber })
            .ToListAsync(ct);
        var transferNumbers = await db.WarehouseTransfers.AsNoTracking()
            .Where(t => references.Contains(t.Id))
            .Select(t => new { t.Id, t.Number })
            .ToListAsync(ct);
        // The key pairs a reference type with its id, so an invoice and a transfer sharing a Guid
        // do not collide. A ledger entry gets a number only when its ReferenceType names a sales or
        // purchase invoice.
        var numbers = new Dictionary<(string, Guid), string>();
        foreach (var x in invoices) numbers[("SalesInvoice", x.Id)] = x.InvoiceNumber;
        foreach (var x in purchases) numbers[("PurchaseInvoice", x.Id)] = x.InvoiceNumber;
        foreach (var x in transferNumbers) numbers[("WarehouseTransfer", x.Id)] = x.Number;

        var warehouses = await db.Warehouses.AsNoTracking().ToDictionaryAsync(x => x.Id, ct);

        // Each signed quantity is split into two non-negative columns: -3 gives 0 in and 3 out,
        // and +4 gives 4 in and 0 out.
        var page = Math.Max(1, filter.Page);
        var size = Math.Clamp(filter.PageSize, 1, 1000);
        var rows = period.Skip((page - 1) * size).Take(size).Select(x => new ProductMovementRow(
            x.Id, x.Date, x.Kind,
            x.ReferenceId is { } rid
                ? numbers.GetValueOrDefault((x.Reference, rid), "—")
                : "—",
            warehouses.GetValueOrDefault(x.Warehouse)?.NameAr ?? "—",
            warehouses.GetValueOrDefault(x.Warehouse)?.NameEn,
            Math.Max(0m, x.Quantity),
            Math.Max(0m, -x.Quantity),
            x.Notes)).ToList();

        // The report heads the rows with the item's number, names and unit, the opening balance,
        // the period's totals and the on-hand figure; rows are paged, TotalRows counts them all.
        return new ProductMovementReport(product.ProductNumber, product.NameAr, product.NameEn ?? "",
            product.Unit?.NameAr ?? "", product.Unit?.NameEn ?? "", opening, totalIn, totalOut, onHand,
            period.Length, rows);
    }

    /// <summary>
    /// Reference holds the reference type, and Warehouse holds the resolved location.
    /// </summary>
    private sealed record Entry(Guid Id, DateTime Date, string Kind, string Reference, Guid? ReferenceId,
        Guid Warehouse, decimal Quantity, string Notes);
}
