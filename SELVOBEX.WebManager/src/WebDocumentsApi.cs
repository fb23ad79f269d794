/*
 * Serves two read-only GET endpoints over returns, purchase returns and vouchers. /api/documents
 * lists documents of one kind within a date window and merges them into Row records.
 * /api/documents/lines returns the Line records of a single document. Both endpoints first check
 * the kind against the user's permissions in Allowed. Range turns the query dates into a UTC
 * window, and ReturnTax derives a purchase return's tax from the JSON stored on a document
 * revision.
 */
using System.Text.Json;
using SELVOBEX.POS.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Domain.Purchases;

namespace SELVOBEX.WebManager;

/// <summary>
/// واجهة المستندات — قراءة فقط تماماً.
///
/// لم نُضف أي منطق تجاري: المصدر هو ما يحفظه الخادم أصلاً (مرتجعات المبيعات/المشتريات
/// وسندات التحصيل والصرف). القراءة وحدها مقبولة دون مزامنة أجهزة، والتعديل محجوب.
/// </summary>
internal static partial class WebDocumentsApi
{
    /// <summary>
    /// Caps each database query and the merged result. A purchase-return list can read up to 500
    /// rows from each of two sources before the final cut.
    /// </summary>
    private const int Limit = 500;
    /// <summary>الفواتير الآن واحدة للمبيعات والمشتريات فلا يكفي حق واحد.</summary>
    internal static bool CanViewInvoices(ICurrentUser user)
        => user.HasPermission("sales.history.view") || user.HasPermission("purchases.view");
    /// <summary>السندات مالية بحتة.</summary>
    internal static bool CanViewVouchers(ICurrentUser user) => user.HasPermission("reports.view");

    internal static void Map(WebApplication app)
    {
#if WEB_DOCUMENTS_INLINE_V1
        // Earlier inline handlers of the two routes, written against sales-return, purchase-return and
        // invoice tables this model lacks (SalesReturns, PurchaseReturns, Invoices); HandleAsync (.List)
        // and Get (.Lines) serve the routes; kept for reference.
        app.MapGet("/api/documents", async (HttpContext context, ICurrentUser user, PosDbContext db) =>
        {
            // Allowed rejects an empty or unrecognised kind with 403 before any query runs.
            var kind = context.Request.Query["kind"].ToString();
            if (!Allowed(user, kind))
            {
                return Results.Json(new { ok = false, message = "الصلاحية غير مفعلة" }, statusCode: 403);
            }

            (DateTime from, DateTime toExclusive) = Range(context);
            // Each branch below appends rows, and only the branch whose name equals kind runs.
            var rows = new List<Row>();

            if (kind == "salesReturns")
            {
                var returns = await db.SalesReturns.AsNoTracking()
                    .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < toExclusive)
                    .OrderByDescending(x => x.CreatedAtUtc).Take(Limit)
                    .Select(x => new { x.Id, x.Number, x.CreatedAtUtc, Customer = x.CustomerName, Invoice = x.InvoiceNumber,
                        x.NetTotal, x.TaxTotal, x.GrandTotal, x.RefundTotal, x.DueReduction, x.Reason }).ToListAsync();
                // Paid carries RefundTotal and Due carries DueReduction, and a null customer gets
                // a fixed label.
                rows.AddRange(returns.Select(x => new Row("salesReturns", x.Id, x.Number, x.CreatedAtUtc, x.Customer ?? "نقدي", x.Invoice,
                    x.NetTotal, x.TaxTotal, x.GrandTotal, x.RefundTotal, x.DueReduction, "مرتجع", x.Reason)));
            }
            if (kind == "purchaseReturns")
            {
                // Loads every purchase invoice id into memory, and the Contains below turns them
                // into an IN list. Revisions of these invoices inside the window are listed as
                // purchase returns.
                var purchaseIds = await db.Invoices.AsNoTracking()
                    .Where(x => x.Type == InvoiceType.Purchase)
                    .Select(x => x.Id).ToListAsync();
                var revisions = await db.DocumentRevisions.AsNoTracking()
                    .Where(x => purchaseIds.Contains(x.DocumentId) && x.CreatedAtUtc >= from && x.CreatedAtUtc < toExclusive)
                    .OrderByDescending(x => x.CreatedAtUtc).Take(Limit).ToListAsync();
                rows.AddRange(revisions.Select(x =>
                {
                    // BeforeJson that is the JSON literal null yields a null before, and the party
                    // then becomes empty. Malformed JSON throws and fails the request.
                    var before = JsonSerializer.Deserialize<DocumentDetails>(x.BeforeJson);
                    var tax = ReturnTax(x, before);
                    // With no ReturnNumber, the invoice number plus "-R" is used, and net is
                    // TotalChange minus the tax derived from the line changes.
                    return new Row("purchaseReturns", x.Id, x.ReturnNumber ?? x.Number + "-R", x.CreatedAtUtc, before?.Header.Party ?? "", x.Number,
                        x.TotalChange - tax, tax, x.TotalChange, null, null, "مرتجع مشتريات", x.Reason);
                }));

                var records = await db.PurchaseReturns.AsNoTracking()
                    .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < toExclusive)
                    .OrderByDescending(x => x.CreatedAtUtc).Take(Limit)
                    .Select(x => new { Return = x, Party = x.SupplierName ?? "", Invoice = x.InvoiceNumber ?? "" }).ToListAsync();
                // Stored return amounts are negated, so a GrandTotal of 115 is listed as -115.
                rows.AddRange(records.Select(x => new Row("purchaseReturns", x.Return.Id, x.Return.Number, x.Return.CreatedAtUtc, x.Party, x.Invoice,
                    -x.Return.NetTotal, -x.Return.TaxTotal, -x.Return.GrandTotal, -x.Return.RefundTotal, -x.Return.DueReduction,
                    "مرتجع مشتريات", x.Return.Reason)));
            }
            if (kind == "vouchers")
            {
                var vouchers = await db.Vouchers.AsNoTracking()
                    .Where(x => x.VoucherDateUtc >= from && x.VoucherDateUtc < toExclusive)
                    .OrderByDescending(x => x.VoucherDateUtc).Take(Limit)
                    .Select(x => new
                    {
                        x.Id, x.Number, x.VoucherDateUtc, x.Type,
                        Customer = x.CustomerName, Supplier = x.SupplierName, x.PartyName,
                        Account = x.AccountName, Counter = x.CounterAccountName,
                        x.Amount, x.Description, x.IsVoided
                    }).ToListAsync();

                // Party falls back from customer to supplier to party name to a dash. Tax is 0, so
                // net equals total. Any type other than Receipt or Payment gets the third label.
                rows.AddRange(vouchers.Select(x => new Row("vouchers", x.Id, x.Number, x.VoucherDateUtc,
                    x.Customer ?? x.Supplier ?? x.PartyName ?? "—", x.Account + " ← " + x.Counter,
                    x.Amount, 0, x.Amount, null, null,
                    (x.IsVoided ? "ملغى · " : "") + (x.Type == VoucherType.Receipt ? "سند قبض" : x.Type == VoucherType.Payment ? "سند صرف" : "سند مصروف"),
                    x.Description)));
            }

            // Re-sorting is needed because purchase returns merge two separately ordered lists,
            // and the result keeps the 500 newest.
            return Results.Ok(rows.OrderByDescending(x => x.Date).Take(Limit));
        });

        app.MapGet("/api/documents/lines", async (HttpContext context, ICurrentUser user, PosDbContext db) =>
        {
            if (!Allowed(user, context.Request.Query["kind"].ToString()))
            {
                return Results.Json(new { ok = false, message = "الصلاحية غير مفعلة" }, statusCode: 403);
            }
            // A missing or malformed id returns an empty list with status 200, not an error.
            if (!Guid.TryParse(context.Request.Query["id"], out var id))
            {
                return Results.Ok(new { lines = Array.Empty<Line>() });
            }

            var kind = context.Request.Query["kind"].ToString();
            if (kind == "sales" || kind == "purchases")
            {
                var type = kind == "sales" ? InvoiceType.Sales : InvoiceType.Purchase;
                // Filtering on the type as well means an id belonging to the other invoice type
                // yields an empty list.
                var invoiceLines = await db.Invoices.AsNoTracking()
                    .Where(x => x.Id == id && x.Type == type)
                    .SelectMany(x => x.Lines)
                    .Select(x => new { x.NameSnapshot, x.Quantity, x.UnitSnapshot, x.UnitPrice, x.DiscountValue, x.TaxAmount, x.LineTotal })
                    .ToListAsync();
                return Results.Ok(new
                {
                    lines = invoiceLines.Select(x => new Line(
                        x.NameSnapshot, x.Quantity, x.UnitSnapshot, x.UnitPrice, x.DiscountValue, x.TaxAmount, x.LineTotal)),
                });
            }
            if (kind == "salesReturns")
            {
                // Sales-return lines are stored as JSON on the return. A missing return leaves
                // linesJson null and falls through to the 404 at the end.
                var linesJson = await db.SalesReturns.AsNoTracking().Where(x => x.Id == id).Select(x => x.LinesJson).FirstOrDefaultAsync();
                var receiptLines = linesJson is null ? null : JsonSerializer.Deserialize<List<POS.Application.Sales.ReceiptLine>>(linesJson);
                if (receiptLines is not null)
                {
                    return Results.Ok(new { lines = receiptLines.Select(x => new Line(x.Name, x.Quantity, x.Unit, x.UnitPrice, x.Discount, x.Tax, x.Total)) });
                }
            }
            if (kind == "purchaseReturns")
            {
                // The id may belong to a revision or to a stored return, because the list emits
                // both, so the revision table is tried first. Revision lines come from the before
                // snapshot.
                var revision = await db.DocumentRevisions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
                if (revision is not null)
                {
                    return Results.Ok(new { lines = ReadBefore(revision).Lines.Select(ToLine) });
                }
                var returnLines = await db.PurchaseReturns.AsNoTracking()
                    .Where(x => x.Id == id)
                    .SelectMany(x => x.Lines)
                    .Select(x => new { x.Name, x.Quantity, x.Unit, x.UnitPrice, x.TaxAmount, x.LineTotal })
                    .ToListAsync();
                // Stored return lines have no discount field, so 0 is passed.
                return Results.Ok(new { lines = returnLines.Select(x => new Line(x.Name, x.Quantity, x.Unit, x.UnitPrice, 0, x.TaxAmount, x.LineTotal)) });
            }

            // Reached when a sales return is not found, and for vouchers, which pass the check but
            // have no lines branch.
            return Results.NotFound(new { ok = false, message = "لا توجد سطور محفوظة لهذا المستند أو أن الصلاحية غير مفعلة" });
        });
#endif

        // The listing and the lines endpoints are served by HandleAsync (.List) and Get (.Lines), which
        // read this data model (sales invoices, credit notes, purchase invoices and return records).
        app.MapGet("/api/documents", HandleAsync);
        app.MapGet("/api/documents/lines", Get);
    }

    /// <summary>
    /// Throws when the archive deserializes to null, so the lines request fails instead of
    /// returning partial data.
    /// </summary>
    private static DocumentDetails ReadBefore(DocumentRevision revision)
        => JsonSerializer.Deserialize<DocumentDetails>(revision.BeforeJson)
           ?? throw new InvalidOperationException("أرشيف المستند غير صالح / Invalid document archive");

    /// <summary>
    /// A null unit snapshot produces a null unit name.
    /// </summary>
    private static Line ToLine(DocumentLine x)
        => new(x.Name, x.Quantity, x.UnitSnapshot?.Name, x.Price, x.Discount, x.Tax, x.Total);
    /// <summary>
    /// Only the listed kinds are ever allowed. Any other string is denied.
    /// </summary>
    private static bool Allowed(ICurrentUser user, string kind) => kind switch
    {
        "sales" or "salesReturns" => user.HasPermission("sales.history.view"),
        "purchases" or "purchaseReturns" => user.HasPermission("purchases.view"),
        "vouchers" => user.HasPermission("reports.view"),
        _ => false,
    };

    private static (DateTime From, DateTime ToExclusive) Range(HttpContext context)
    {
        // Accepts only yyyy-MM-dd in the invariant culture, and a null, empty or malformed value
        // yields null.
        DateTime? Day(string? value) => DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var day) ? day : null;
        var today = POS.Application.Reports.BusinessPeriod.Local(DateTime.UtcNow).Date;
        // By default, to is today in the business period's local date and from is six days
        // earlier, giving seven days with both ends included.
        var to = Day(context.Request.Query["to"].ToString()) ?? today; var from = Day(context.Request.Query["from"].ToString()) ?? to.AddDays(-6);
        // Reversed bounds are swapped, not rejected.
        if (from > to) { (from, to) = (to, from); }
        // Wider ranges are clamped, so a from 400 days before to becomes to minus 366.
        if ((to - from).TotalDays > 366) { from = to.AddDays(-366); }
        // The end is the day after to, which makes to inclusive against the exclusive upper bound
        // used in the queries.
        return (POS.Application.Reports.BusinessPeriod.Utc(from), POS.Application.Reports.BusinessPeriod.Utc(to.AddDays(1)));
    }

    /// <summary>
    /// For each before line with a change, returned is the original quantity minus the new one. The
    /// discount is shared pro rata. Example: quantity 10, discount 5, new quantity 6 gives returned
    /// 4 and a share of round(5*4/10, 2) = 2. It adds the tax on that returned part and subtracts
    /// the tax on the full original line.
    /// </summary>
    private static decimal ReturnTax(DocumentRevision revision, DocumentDetails? before)
    {
        var after = JsonSerializer.Deserialize<List<DocumentChange>>(revision.AfterJson);
        if (before is null || after is null)
        {
            // A null snapshot on either side contributes no tax.
            return 0m;
        }
        decimal tax = 0m;
        foreach (DocumentLine line in before.Lines)
        {
            // SingleOrDefault throws if two changes name the same line, and lines with no change
            // are skipped.
            DocumentChange? c = after.SingleOrDefault(x => x.LineId == line.Id);
            if (c is null) continue;
            decimal returned = line.Quantity - c.Quantity;
            decimal share = line.Quantity == 0 ? 0 : Math.Round(line.Discount * returned / line.Quantity, 2);
            tax += (returned > 0 ? InvoiceCalculator.CalculateLine(returned, line.Price, share, line.TaxRate).Tax : 0)
                 - (line.Quantity > 0 ? InvoiceCalculator.CalculateLine(line.Quantity, line.Price, line.Discount, line.TaxRate).Tax : 0);
        }
        return tax;
    }

    /// <summary>
    /// Paid and Due are null for revision-based and voucher rows.
    /// </summary>
    private sealed record Row(string Kind, Guid Id, string Number, DateTime Date, string Party,
        string Reference, decimal Net, decimal Tax, decimal Total, decimal? Paid, decimal? Due, string Status, string Note);
    private sealed record Line(string Name, decimal Quantity, string Unit, decimal Price,
        decimal Discount, decimal Tax, decimal Total);
}
