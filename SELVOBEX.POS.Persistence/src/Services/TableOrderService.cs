/*
 * Stores each table's open order as one row whose lines are kept as JSON, and on every save
 * returns a kitchen ticket holding only the quantity differences from what was last sent.
 * SaveAsync creates or updates the open row, compares the new lines with SentJson through Delta,
 * then copies the new lines into SentJson so the next save starts from them. MoveAsync,
 * MarkPaidAsync and CancelAsync each find the table's single open row, then rename it or close it.
 * Every changing call checks the "sales.create" permission first, and ViewAsync adds the waiter's
 * display name to each returned view.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>The service waiters lean on. The point is the kitchen delta: a
/// waiter with a dish already sent adds a dessert, and the kitchen gets exactly
/// that dessert ⸺ not the whole table again; a plate removed is reported as a
/// negative quantity.</summary>
public sealed class TableOrderService(PosDbContext db) : ITableOrderService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A stored JSON null comes back as an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<TableOrderLine> Lines(string json) =>
        JsonSerializer.Deserialize<List<TableOrderLine>>(json, Json) ?? [];

    private async Task<TableOrderView> ViewAsync(TableOrder x, CancellationToken ct)
    {
        // A table order defines no company, so the waiter is read with the
        // query filters off. Only the waiter's DISPLAY NAME is read.
        var waiterId = x.CreatedById;
        // A row without CreatedById and a user id that matches no row both end up as "—" in the
        // view.
        var waiter = waiterId is { } id ? await db.Users.IgnoreQueryFilters().AsNoTracking().Where(u => u.Id == id)
            .Select(u => u.DisplayName).SingleOrDefaultAsync(ct) : null;
        return new TableOrderView(x.Id, x.Table, x.Guests, Lines(x.LinesJson), x.Total, x.Notes,
            x.CreatedAtUtc, x.UpdatedAtUtc, waiter ?? "—", x.RequestId);
    }

    public async Task<IReadOnlyList<TableOrderView>> OpenAsync(CancellationToken ct = default)
    {
        var rows = await db.TableOrders.AsNoTracking()
            .Where(x => x.Status == TableOrderStatus.Open).OrderBy(x => x.Table).ToListAsync(ct);
        var result = new List<TableOrderView>();
        // Rows are awaited one at a time because a single DbContext runs one query at a time, so
        // each open order costs one extra user lookup.
        foreach (var x in rows) result.Add(await ViewAsync(x, ct));
        return result;
    }

    public async Task<TableOrderView?> GetAsync(string table, CancellationToken ct = default)
    {
        var row = await db.TableOrders.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Table == table && x.Status == TableOrderStatus.Open, ct);
        return row is null ? null : await ViewAsync(row, ct);
    }

    public async Task<(TableOrderView Order, KitchenTicket Ticket)> SaveAsync(
        string table, int guests, IReadOnlyList<TableOrderLine> lines, decimal total,
        string? notes, Guid actor, CancellationToken ct = default)
    {
        // The permission check runs before any input validation or database read.
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);
        var name = Name(table);
        if (lines.Count == 0) throw new ArgumentException("الطلب فارغ؛ أضف صنفًا أو ألغِ الطاولة. / The order is empty; add an item or cancel the table.");
        if (lines.Any(x => x.Quantity <= 0m)) throw new ArgumentException("الكميات أكبر من صفر. / Quantities must be above zero.");

        // CreatedById is set only when the row is first created; later saves only overwrite
        // UpdatedById.
        var row = await db.TableOrders.SingleOrDefaultAsync(x => x.Table == name && x.Status == TableOrderStatus.Open, ct);
        if (row is null)
        {
            row = new TableOrder { Table = name, CreatedById = actor };
            db.TableOrders.Add(row);
        }
        else
        {
            row.UpdatedById = actor;
        }

        // Out-of-range guest counts are clamped rather than rejected: -3 becomes 0 and 1200
        // becomes 999.
        row.Guests = Math.Clamp(guests, 0, 999);
        row.LinesJson = JsonSerializer.Serialize(lines, Json);
        // decimal.Round rounds midpoints to even by default, so 2.345 is stored as 2.34.
        row.Total = decimal.Round(total, 2);
        // Notes are trimmed and cut to 500 characters, and blank or whitespace-only notes are
        // stored as null.
        row.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()[..Math.Min(500, notes.Trim().Length)];

        // What the kitchen has NOT yet made: each dish's sent quantity taken
        // off what is now on the table (an earlier addition included).
        var changes = Delta(Lines(row.SentJson), lines);
        // This must follow Delta; if SentJson were overwritten first, every ticket would come out
        // empty. Both columns are written by the same SaveChangesAsync call.
        row.SentJson = row.LinesJson;
        await db.SaveChangesAsync(ct);
        return (await ViewAsync(row, ct), new KitchenTicket(name, changes));
    }

    internal static IReadOnlyList<TableOrderLine> Delta(IReadOnlyList<TableOrderLine> sent, IReadOnlyList<TableOrderLine> now)
    {
        var changes = new List<TableOrderLine>();
        // Current lines come before sent ones in the Concat, so First() takes a dish's fields from
        // its current line, and only a dish that is gone takes its fields from the old sent line.
        foreach (var dish in now.Concat(sent).GroupBy(x => x.KitchenKey))
        {
            var before = sent.Where(x => x.KitchenKey == dish.Key).Sum(x => x.Quantity);
            var after = now.Where(x => x.KitchenKey == dish.Key).Sum(x => x.Quantity);
            // Unchanged dishes are left out. For example, with two burgers sent and now one burger
            // and one cake, the ticket holds burger -1 and cake +1.
            if (after != before) changes.Add(dish.First() with { Quantity = after - before });
        }
        return changes;
    }

    public async Task MoveAsync(string from, string to, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);
        var target = Name(to);
        var order = await db.TableOrders.SingleOrDefaultAsync(x => x.Table == from && x.Status == TableOrderStatus.Open, ct)
            ?? throw new ArgumentException("لا يوجد طلب مفتوح على هذه الطاولة. / The table has no open order.");
        // The order being moved is still open, so moving it to its own name finds itself here and
        // throws.
        if (await db.TableOrders.AnyAsync(x => x.Table == target && x.Status == TableOrderStatus.Open, ct))
            throw new InvalidOperationException("الطاولة الجديدة مشغولة. / The new table is taken.");
        order.Table = target;
        order.UpdatedById = actor;
        await db.SaveChangesAsync(ct);
    }

    public async Task MarkPaidAsync(string table, Guid salesInvoiceId, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);
        var order = await db.TableOrders.SingleOrDefaultAsync(x => x.Table == table && x.Status == TableOrderStatus.Open, ct);
        // If the table has no open order, the call returns before the invoice is looked up.
        if (order is null) return; // Cashier path with no waiter opening behind it.
        // The invoice id is checked before the status changes, so an unknown id leaves the order
        // open.
        if (!await db.SalesInvoices.AnyAsync(x => x.Id == salesInvoiceId, ct))
            throw new ArgumentException("الفاتورة غير موجودة. / Invoice not found.");
        order.Status = TableOrderStatus.Paid;
        order.SalesInvoiceId = salesInvoiceId;
        order.ClosedAtUtc = DateTime.UtcNow;
        order.UpdatedById = actor;
        await db.SaveChangesAsync(ct);
    }

    public async Task CancelAsync(string table, string? reason, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("اذكر سبب إلغاء الطاولة. / Give the reason for cancelling the table.");
        var order = await db.TableOrders.SingleOrDefaultAsync(x => x.Table == table && x.Status == TableOrderStatus.Open, ct)
            ?? throw new ArgumentException("لا يوجد طلب مفتوح على هذه الطاولة. / The table has no open order.");
        order.Status = TableOrderStatus.Cancelled;
        // The reason is trimmed and cut to 300 characters; the blank check above guarantees it is
        // not empty.
        order.CloseReason = reason.Trim()[..Math.Min(300, reason.Trim().Length)];
        order.ClosedAtUtc = DateTime.UtcNow;
        order.UpdatedById = actor;
        await db.SaveChangesAsync(ct);
    }

    private static string Name(string table)
    {
        var t = (table ?? "").Trim();
        // A null name becomes empty and fails this check; " T1 " is accepted and becomes "T1".
        if (t.Length is < 1 or > 40) throw new ArgumentException("اسم الطاولة من 1 إلى 40 حرفًا. / A table name is 1 to 40 characters.");
        return t;
    }
}
