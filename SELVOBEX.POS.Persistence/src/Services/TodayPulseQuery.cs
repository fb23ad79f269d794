/*
 * Computes today's dashboard figures straight from the document tables, within one business-day
 * window in UTC that Today derives from local midnight. DailyDocuments builds the three sales
 * queries once, and both the totals method and the sales breakdown reuse them, so they always
 * count the same documents. The breakdown methods project rows in SQL, then attach cashier names
 * in memory from a user dictionary and build FigureLine values. Returns of either kind are stored
 * as negative amounts, so each breakdown total nets them out. Qty is a separate helper that
 * converts a sold quantity into the product's base unit.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// The operational measures of the home dashboard, read from the server on every request — the document records
/// are the source of truth. Sales, returns and debit notes come from the sales documents dated today; purchases and
/// purchase returns from the purchase documents; expenses from the operating expense ledger. "Today" is the business
/// day starting at local midnight.
///
/// The sales count is the number of SALES INVOICES ONLY. A debit note adjusts an earlier invoice's value and is
/// listed in the breakdown as what it is; a sales credit note is listed as the return it represents, with a
/// negative amount. Each breakdown total is the sum of its own lines.
/// </summary>
public static partial class TodayPulseQuery
{
    // The three sales documents dated today, once — posted invoices by invoice date, debit and credit notes by the
    // moment they were written.
    internal static (IQueryable<SalesInvoice>, IQueryable<SalesDebitNote>, IQueryable<SalesCreditNote>) DailyDocuments(PosDbContext db)
    {
        // The window is half-open, so a document stamped exactly at the next local midnight falls
        // into the next day. Invoices must also be Posted, while debit and credit notes are
        // filtered by creation time only.
        var (start, end) = Today();
        return (
            db.SalesInvoices.AsNoTracking().Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= start && x.InvoiceDateUtc < end),
            db.SalesDebitNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end),
            db.SalesCreditNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end));
    }

    // One grouped statement: the net sales total (invoices and debit notes less returns), the returns total, and the
    // number of sales invoices.
    public static async Task<(decimal Total, decimal Returns, int SalesCount)> TodaySalesTotalsAsync(PosDbContext db, CancellationToken ct = default)
    {
        var (invoices, debits, credits) = DailyDocuments(db);

        // The three projections share one anonymous shape so that Concat can merge them into a
        // single grouped query. Credits are negated here so that summing all groups gives the net
        // figure directly.
        // SQLite cannot sum decimals, so the merged rows are read once and grouped in memory.
        var rows = (await invoices.Select(x => new { Kind = "SALE", Amount = x.GrandTotal })
            .Concat(debits.Select(x => new { Kind = "DEBIT", Amount = x.GrandTotal }))
            .Concat(credits.Select(x => new { Kind = "CREDIT", Amount = -x.GrandTotal }))
            .ToListAsync(ct))
            .GroupBy(x => x.Kind)
            .Select(g => new { Kind = g.Key, Amount = g.Sum(x => x.Amount), Count = g.Count() })
            .ToList();

        // Worked example: invoices of 100 and 50, one debit of 10 and one credit of 30 give the
        // groups SALE 150 with a count of 2, DEBIT 10 and CREDIT -30. The result is then Total
        // 130, Returns 30 and SalesCount 2. When there are no documents, rows is empty and every
        // figure is 0.
        return (
            rows.Sum(x => x.Amount),
            -rows.Where(x => x.Kind == "CREDIT").Sum(x => x.Amount),
            rows.Where(x => x.Kind == "SALE").Sum(x => x.Count));
    }

    public static async Task<FigureBreakdown> TodaySalesAsync(PosDbContext db, bool returnsOnly, CancellationToken ct = default)
    {
        var (invoices, debits, credits) = DailyDocuments(db);
        // All users are loaded once, and names are resolved in memory rather than through a join,
        // so a creator id with no matching user still yields a line.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        // A null id, or an id with no user, gives an empty name instead of failing.
        string UserName(Guid? id) => id is Guid key && users.TryGetValue(key, out var name) ? name : "";

        var lines = new List<FigureLine>();
        // When returnsOnly is set, invoices and debit notes are skipped and only credit notes are
        // read. The total is then zero or negative.
        if (!returnsOnly)
        {
            var sales = await invoices
                .Select(x => new
                {
                    x.Id,
                    x.InvoiceNumber,
                    x.InvoiceDateUtc,
                    x.GrandTotal,
                    Customer = x.Customer != null ? x.Customer.Name : null,
                    x.SalesEmployeeName,
                    x.CreatedById
                })
                .ToListAsync(ct);
            foreach (var s in sales)
                lines.Add(new FigureLine(BusinessPeriod.Local(s.InvoiceDateUtc), s.InvoiceNumber, "SALE", s.Customer ?? "",
                    s.SalesEmployeeName ?? UserName(s.CreatedById), s.GrandTotal, s.Id, null, null, null, null));

            // Debit notes carry the original invoice's number and id, so a line can point back to
            // the invoice it adjusts.
            var debitNotes = await debits
                .Select(x => new
                {
                    x.Id,
                    x.Number,
                    x.CreatedAtUtc,
                    x.GrandTotal,
                    x.SalesInvoiceId,
                    x.SalesInvoice.InvoiceNumber,
                    Customer = x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : null,
                    x.CreatedById
                })
                .ToListAsync(ct);
            foreach (var d in debitNotes)
                lines.Add(new FigureLine(BusinessPeriod.Local(d.CreatedAtUtc), d.Number, "DEBIT", d.Customer ?? "",
                    UserName(d.CreatedById), d.GrandTotal, d.Id, d.InvoiceNumber, d.SalesInvoiceId, null, null));
        }

        var creditNotes = await credits
            .Select(x => new
            {
                x.Id,
                x.Number,
                x.CreatedAtUtc,
                x.GrandTotal,
                x.SalesInvoiceId,
                x.SalesInvoice.InvoiceNumber,
                Customer = x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : null,
                x.CreatedById,
                x.Reason
            })
            .ToListAsync(ct);
        foreach (var c in creditNotes)
            lines.Add(new FigureLine(BusinessPeriod.Local(c.CreatedAtUtc), c.Number, "CREDIT", c.Customer ?? "",
                UserName(c.CreatedById), -c.GrandTotal, c.Id, c.InvoiceNumber, c.SalesInvoiceId, null, null));

        // Lines from all queries are merged and then sorted newest first by local time.
        var ordered = lines.OrderByDescending(x => x.Local).ToList();
        return new FigureBreakdown(ordered.Sum(x => x.Amount), ordered, null);
    }

    public static async Task<FigureBreakdown> TodayPurchasesAsync(PosDbContext db, CancellationToken ct = default)
    {
        var (start, end) = Today();
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        string UserName(Guid? id) => id is Guid key && users.TryGetValue(key, out var name) ? name : "";

        var lines = new List<FigureLine>();
        // Purchase invoices are selected by invoice date alone.
        var purchases = await db.PurchaseInvoices.AsNoTracking()
            .Where(x => x.InvoiceDateUtc >= start && x.InvoiceDateUtc < end)
            .Select(x => new
            {
                x.Id,
                x.InvoiceNumber,
                x.InvoiceDateUtc,
                x.GrandTotal,
                Supplier = x.Supplier.Name,
                x.CreatedById
            })
            .ToListAsync(ct);
        foreach (var p in purchases)
            lines.Add(new FigureLine(BusinessPeriod.Local(p.InvoiceDateUtc), p.InvoiceNumber, "PURCHASE", p.Supplier,
                UserName(p.CreatedById), p.GrandTotal, p.Id, null, null, null, null));

        // Each return is joined to its purchase invoice to get the supplier name and invoice
        // number.
        var returns = await (
                from r in db.PurchaseReturnRecords.AsNoTracking()
                join p in db.PurchaseInvoices.AsNoTracking() on r.PurchaseInvoiceId equals p.Id
                where r.CreatedAtUtc >= start && r.CreatedAtUtc < end
                select new
                {
                    r.Number,
                    r.CreatedAtUtc,
                    r.GrandTotal,
                    Supplier = p.Supplier.Name,
                    r.CreatedById,
                    p.InvoiceNumber,
                    PurchaseId = p.Id
                })
            .ToListAsync(ct);
        // A return line uses the kind PURCHASE and the purchase invoice's id as its key, and its
        // amount is negated. The purchases total is therefore purchases minus purchase returns.
        foreach (var r in returns)
            lines.Add(new FigureLine(BusinessPeriod.Local(r.CreatedAtUtc), r.Number, "PURCHASE", r.Supplier,
                UserName(r.CreatedById), -r.GrandTotal, r.PurchaseId, r.InvoiceNumber, null, null, "مرتجع مشتريات / Purchase return"));

        var ordered = lines.OrderByDescending(x => x.Local).ToList();
        return new FigureBreakdown(ordered.Sum(x => x.Amount), ordered, null);
    }

    public static async Task<FigureBreakdown> TodayExpensesAsync(PosDbContext db, CancellationToken ct = default)
    {
        var (start, end) = Today();
        // Expense lines have no party or cashier. The ledger entry's description goes into the
        // slot that other lines use for a linked document number.
        var lines = (await OperatingExpenseLedger.ReadAsync(db, start, end, null, null, ct))
            .Select(x => new FigureLine(BusinessPeriod.Local(x.DateUtc), x.Number, "EXPENSE", "", "", x.Amount, null,
                x.Description, null, null, "مصروف / Expense"))
            .OrderByDescending(x => x.Local)
            .ToList();
        return new FigureBreakdown(lines.Sum(x => x.Amount), lines, null);
    }

    // Today's business day, from local midnight to the next, as UTC instants.
    private static (DateTime start, DateTime end) Today()
    {
        // The current instant is taken to local time and truncated to its date, then that midnight
        // and the next are converted back to UTC. The query bounds therefore follow the local day,
        // not the UTC day.
        var day = BusinessPeriod.Local(DateTime.UtcNow).Date;
        return (BusinessPeriod.Utc(day), BusinessPeriod.Utc(day.AddDays(1)));
    }

    // A sold quantity in the product's base unit, read from the unit snapshot the line was sold with.
    internal static decimal Qty(Guid id, decimal quantity, string snapshot)
    {
        // When ReadSnapshot finds no unit for the snapshot and id, the quantity is returned
        // unchanged, as if it were already in the base unit.
        return ProductUnitService.ReadSnapshot(snapshot, id)?.ToBaseQuantity(quantity) ?? quantity;
    }
}
