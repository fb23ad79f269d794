/*
 * Keeps expiry dates for stock, recorded per purchase invoice or by hand, and warns about dates
 * that are near. Writes first check purchase or item management rights, and every date is cut to
 * its civil day before storing or comparing. An open batch is one whose ClosedAtUtc is null:
 * saving a purchase again closes the open batches of the items it lists, and CloseAsync closes a
 * single batch. AlertsAsync loads open batches and estimates how much of each is still on hand by
 * handing the item's current quantity to the newest batches first.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Perpetual item expiry tracker.</summary>
public sealed partial class StockExpiryService(PosDbContext db, ICurrentUser user) : IStockExpiryService
{
    private async Task RequireWriteAsync(Guid actor, CancellationToken ct)
    {
        // Either right is enough: the products check runs only when the purchases check fails.
        if (!await PermissionQueries.HasPermissionAsync(db, actor, "purchases.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(db, actor, "products.manage", ct))
            throw new UnauthorizedAccessException(
                "تسجيل الصلاحية يتطلب إدارة المشتريات أو الأصناف. / Recording expiry needs purchase or item management.");
    }

    /// <summary>
    /// Reads need a signed-in user holding purchase or item viewing rights in the session; the
    /// check is synchronous because the session already carries the permissions.
    /// </summary>
    private void RequireView()
    {
        if (user.UserId is null) throw new UnauthorizedAccessException("يلزم تسجيل الدخول / Sign-in required");
        if (!user.HasPermission("purchases.view") && !user.HasPermission("products.view")
            && !user.HasPermission("purchases.manage") && !user.HasPermission("products.manage"))
            throw new UnauthorizedAccessException(
                "عرض الصلاحية يتطلب عرض المشتريات أو الأصناف. / Viewing expiry needs purchase or item view rights.");
    }

    /// <summary>Sqlite DateTime does not order mixed offsets; keep the civil day only.</summary>
    private static DateTime Day(DateTime value) => DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified);

    /// <summary>Purchase lines with their open recorded dates.</summary>
    public async Task<IReadOnlyList<PurchaseExpiryLine>> PurchaseLinesAsync(
        Guid purchaseInvoiceId, CancellationToken ct = default)
    {
        RequireView();
        var lines = await db.PurchaseInvoiceLines.AsNoTracking()
            .Where(x => x.PurchaseInvoiceId == purchaseInvoiceId)
            .Select(x => new { x.ProductId, x.ProductName, x.Product.NameEn, Unit = x.Product.Unit.NameAr,
                x.Quantity, x.UnitSnapshotJson })
            .ToListAsync(ct);

        var dates = await db.StockExpiryBatches.AsNoTracking()
            .Where(x => x.PurchaseInvoiceId == purchaseInvoiceId && x.ClosedAtUtc == null)
            .ToListAsync(ct);
        // Items are grouped by ProductId, so each item appears once even when the invoice repeats
        // it, and the result's keys are unique. Only one open date per item is reported.
        return lines.GroupBy(x => x.ProductId).Select(g => new PurchaseExpiryLine(g.Key,
            g.First().ProductName, g.First().NameEn, g.First().Unit,
            // Lines of the same item are summed in base units.
            g.Sum(x => ProductUnitService.ReadSnapshot(x.UnitSnapshotJson, x.ProductId)?.ToBaseQuantity(x.Quantity) ?? x.Quantity),
            dates.FirstOrDefault(d => d.ProductId == g.Key)?.ExpiryDate)).ToList();
    }

    /// <summary>Closes the open dates of the listed items on a purchase invoice and records the new ones.</summary>
    public async Task SavePurchaseAsync(Guid purchaseInvoiceId,
        IReadOnlyList<StockExpiryInput> lines, Guid actor, CancellationToken ct = default)
    {
        await RequireWriteAsync(actor, ct);
        // The reported quantities are in base units, so the checks below compare against base
        // units. An invoice with no lines yields an empty result and is reported as not found.
        var bought = (await PurchaseLinesAsync(purchaseInvoiceId, ct)).ToDictionary(x => x.ProductId);
        if (bought.Count == 0) throw new ArgumentException("فاتورة المشتريات غير موجودة. / Purchase invoice not found.");
        foreach (var line in lines)
        {
            if (!bought.TryGetValue(line.ProductId, out var source)) throw new ArgumentException(
                "الصنف ليس في هذه الفاتورة. / The item is not on this invoice.");
            // Zero and negative quantities are rejected, and a quantity equal to the invoice
            // quantity is accepted.
            if (line.Quantity <= 0m || line.Quantity > source.Quantity) throw new ArgumentException(
                "كمية الصلاحية بين صفر وكمية الفاتورة. / The dated quantity must be within the invoice quantity.");
        }
        var previous = await db.StockExpiryBatches
            .Where(x => x.PurchaseInvoiceId == purchaseInvoiceId && x.ClosedAtUtc == null)
            .ToListAsync(ct);
        // Only items named in the input are replaced; open dates of other items on the invoice
        // stay open.
        foreach (var batch in previous.Where(b => lines.Any(l => l.ProductId == b.ProductId)))
        {
            batch.ClosedAtUtc = DateTime.UtcNow;
            batch.ClosedById = actor;
            // The note is cut to 200 characters after the suffix is added, so a long note can lose
            // its suffix.
            batch.Note = trim((batch.Note is null ? "" : batch.Note + " — ") + "استُبدل بتاريخ جديد / replaced");
        }
        foreach (var line in lines)
            db.StockExpiryBatches.Add(new StockExpiryBatch
            {
                ProductId = line.ProductId, ExpiryDate = Day(line.ExpiryDate), Quantity = line.Quantity,
                PurchaseInvoiceId = purchaseInvoiceId, Note = trim(line.Note), CreatedById = actor
            });
        // The closings and the new batches are saved by one SaveChangesAsync call.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Records a date with no invoice behind it, so PurchaseInvoiceId stays null, and returns the
    /// new batch's Id, which is read after saving.
    /// </summary>
    public async Task<Guid> AddAsync(StockExpiryInput input, Guid actor, CancellationToken ct = default)
    {
        await RequireWriteAsync(actor, ct);
        if (input.Quantity <= 0m) throw new ArgumentException(
            "الكمية أكبر من صفر. / The quantity must be above zero.");
        // Deleted items are treated as missing.
        if (!await db.Products.AnyAsync(x => x.Id == input.ProductId && !x.IsDeleted, ct))
            throw new ArgumentException("الصنف غير موجود. / Item not found.");
        var batch = new StockExpiryBatch
        {
            ProductId = input.ProductId, ExpiryDate = Day(input.ExpiryDate),
            Quantity = input.Quantity, Note = trim(input.Note), CreatedById = actor
        };
        db.StockExpiryBatches.Add(batch);
        await db.SaveChangesAsync(ct);
        return batch.Id;
    }

    public async Task<IReadOnlyList<StockExpiryAlert>> AlertsAsync(int withinDays, CancellationToken ct = default)
    {
        RequireView();
        var today = Day(BusinessPeriod.Local(DateTime.UtcNow));
        // A negative day count becomes 0, so only dates up to today are returned. The limit is
        // inclusive, and dates already past also fall under it.
        var limit = today.AddDays(Math.Clamp(withinDays, 0, 3650));
        var due = await db.StockExpiryBatches.AsNoTracking()
            .Where(x => x.ClosedAtUtc == null && x.ExpiryDate <= limit)
            .Select(x => x.ProductId).Distinct().ToListAsync(ct);
        if (due.Count == 0) return [];
        // Every open batch of a due item is loaded, not only the due ones, because later batches
        // take their share of stock before older ones.
        var batches = await db.StockExpiryBatches.AsNoTracking()
            .Where(x => x.ClosedAtUtc == null && due.Contains(x.ProductId)).ToListAsync(ct);
        var products = await db.Products.AsNoTracking().Where(x => due.Contains(x.Id))
            .Select(x => new { x.Id, x.ProductNumber, x.NameAr, x.NameEn, Unit = x.Unit.NameAr,
                x.CurrentQuantity })
            .ToDictionaryAsync(x => x.Id, ct);
        var invoices = batches.Where(x => x.PurchaseInvoiceId != null)
            .Select(x => x.PurchaseInvoiceId!.Value).Distinct().ToList();
        var sources = await db.PurchaseInvoices.AsNoTracking().Where(x => invoices.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => new { x.InvoiceNumber, x.InvoiceDateUtc }, ct);
        var alerts = new List<StockExpiryAlert>();
        foreach (var group in batches.GroupBy(x => x.ProductId))
        {
            // Older datings are spent first; the remainder belongs to later expiry dates.
            if (!products.TryGetValue(group.Key, out var p)) continue;
            // Negative stock counts as zero, so every batch then shows nothing on hand. Example:
            // stock 30, newest batch 20 expiring in 90 days, older batch 25 expiring in 5, window
            // 30. The newest takes 20 and is skipped as out of range, and the older one is
            // reported with 10 of 25 on hand.
            var remaining = Math.Max(0m, p.CurrentQuantity);
            // Invoice batches sort by their invoice date and hand-added batches by creation time,
            // newest first. Ties fall back to creation time.
            foreach (var batch in group.OrderByDescending(b =>
                    b.PurchaseInvoiceId is { } invoiceId && sources.TryGetValue(invoiceId, out var source)
                        ? source.InvoiceDateUtc : b.CreatedAtUtc)
                    .ThenByDescending(b => b.CreatedAtUtc))
            {
                var onHand = Math.Min(batch.Quantity, remaining);
                remaining -= onHand;
                // The skip comes after the subtraction, so out-of-range batches still take their
                // share of stock.
                if (batch.ExpiryDate > limit) continue; // beyond the alert range
                alerts.Add(new StockExpiryAlert(batch.Id, p.Id, p.ProductNumber, p.NameAr, p.NameEn, p.Unit,
                    batch.ExpiryDate, (batch.ExpiryDate - today).Days, batch.Quantity, onHand,
                    batch.PurchaseInvoiceId is { } invoiceId && sources.TryGetValue(invoiceId, out var source)
                        ? source.InvoiceNumber : null, batch.Note));
            }
        }
        // Soonest expiry first, then by product number.
        return [.. alerts.OrderBy(x => x.ExpiryDate).ThenBy(x => x.ProductNumber)];
    }

    public async Task CloseAsync(Guid batchId, Guid actor, CancellationToken ct = default)
    {
        await RequireWriteAsync(actor, ct);
        var batch = await db.StockExpiryBatches.SingleOrDefaultAsync(x => x.Id == batchId, ct)
                    ?? throw new ArgumentException("الدفعة غير موجودة. / Batch not found.");
        // Closing twice changes nothing and keeps the first closer and time.
        if (batch.ClosedAtUtc != null) return;
        batch.ClosedAtUtc = DateTime.UtcNow;
        batch.ClosedById = actor;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Blank text becomes null, and other text is trimmed and kept to at most 200 characters.
    /// </summary>
    private static string? trim(string? text) => string.IsNullOrWhiteSpace(text) ? null
        : text.Trim()[..Math.Min(200, text.Trim().Length)];
}
