/*
 * Serves one listing request for a date window. It reads the document kind from the query string,
 * refuses callers that Allowed rejects, and then runs one branch per kind against PosDbContext.
 * Each branch filters by the window from Range and optionally narrows by the trimmed search text.
 * It then keeps the newest Limit documents and projects them into the shared Row shape, which is
 * returned as JSON. A preloaded map of user ids to display names supplies author names, and the
 * purchase branches also read the document-revision archive.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.WebManager;

internal static partial class WebDocumentsApi
{
    internal static async Task<IResult> HandleAsync(HttpContext context, ICurrentUser user, PosDbContext db)
    {
        var kind = context.Request.Query["kind"].ToString();
        // The access check runs before any database work, so an unrecognised kind reaches the
        // BadRequest branch only if Allowed accepts it.
        if (!Allowed(user, kind)) return Results.StatusCode(403);
        // Every branch compares from inclusively and to exclusively, so a document stamped exactly
        // at to falls outside this window.
        var (from, to) = Range(context);

        // `q` — free text over the number and the party; the 100-char cap
        // keeps an unbounded LIKE off the wire.
        var q = context.Request.Query["q"].ToString().Trim();
        if (q.Length > 100) q = q[..100];

        // The device's own user directory, soft-deleted accounts included,
        // so a row keeps its author's name.
        var users = await db.Users.IgnoreQueryFilters().ToDictionaryAsync(x => x.Id, x => x.DisplayName, context.RequestAborted);

        switch (kind)
        {
        case "sales":
            {
                var query = db.SalesInvoices.Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to);
                if (q.Length > 0)
                    query = query.Where(x => x.InvoiceNumber.Contains(q) || (x.Customer != null && x.Customer.Name.Contains(q)));
                // Sorting newest first before Take keeps the latest Limit invoices, and the
                // projection fetches only the columns the Row needs.
                var invoices = await query.OrderByDescending(x => x.InvoiceDateUtc).Take(Limit)
                    .Select(x => new { x.Id, x.InvoiceNumber, x.InvoiceDateUtc, Customer = x.Customer == null ? null : x.Customer.Name, x.Subtotal, x.DiscountTotal, x.TaxTotal, x.GrandTotal, x.PaidTotal, x.DueTotal, x.Status, x.SalesEmployeeName, x.CreatedById }).ToListAsync(context.RequestAborted);
                // The net column is Subtotal minus DiscountTotal, so 100 and 10 give 90. A missing
                // customer shows the fixed Arabic label. The author is null when CreatedById is
                // null or absent from the user map.
                return Results.Json(invoices.Select(x => new Row("sales", x.Id, x.InvoiceNumber, x.InvoiceDateUtc, x.Customer ?? "نقدي", x.SalesEmployeeName,
                    x.Subtotal - x.DiscountTotal, x.TaxTotal, x.GrandTotal, x.PaidTotal, x.DueTotal, x.Status.ToString(),
                    x.CreatedById is Guid salesAuthorId && users.TryGetValue(salesAuthorId, out var salesAuthor) ? salesAuthor : null)).ToList());
            }

        case "salesReturns":
            {
                // Returns are windowed and sorted by creation time, and the search also matches
                // the original invoice number and that invoice's customer.
                var query = db.SalesCreditNotes.Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to);
                if (q.Length > 0)
                    query = query.Where(x => x.Number.Contains(q) || x.SalesInvoice.InvoiceNumber.Contains(q) || (x.SalesInvoice.Customer != null && x.SalesInvoice.Customer.Name.Contains(q)));
                var notes = await query.OrderByDescending(x => x.CreatedAtUtc).Take(Limit)
                    .Select(x => new { x.Id, x.Number, x.CreatedAtUtc, Invoice = x.SalesInvoice.InvoiceNumber, Customer = x.SalesInvoice.Customer == null ? null : x.SalesInvoice.Customer.Name, x.NetTotal, x.TaxTotal, x.GrandTotal, x.RefundTotal, x.DueReduction, x.Reason }).ToListAsync(context.RequestAborted);
                // The invoice number fills the column that holds the salesperson for sales rows,
                // and the final field carries the return reason rather than an author.
                return Results.Json(notes.Select(x => new Row("salesReturns", x.Id, x.Number, x.CreatedAtUtc, x.Customer ?? "نقدي", x.Invoice, x.NetTotal, x.TaxTotal, x.GrandTotal, x.RefundTotal, x.DueReduction, "مرتجع",
                        x.Reason)).ToList());
            }

        case "purchases":
            {
                var query = db.PurchaseInvoices.Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to);
                if (q.Length > 0)
                    query = query.Where(x => x.InvoiceNumber.Contains(q) || (x.SupplierInvoiceNumber != null && x.SupplierInvoiceNumber.Contains(q))
                        || (x.Supplier != null && x.Supplier.Name.Contains(q)));
                var invoices = await query.OrderByDescending(x => x.InvoiceDateUtc).Take(Limit)
                    .Select(x => new { x.Id, x.InvoiceNumber, x.InvoiceDateUtc, Supplier = x.Supplier == null ? null : x.Supplier.Name, x.SupplierInvoiceNumber, x.Subtotal, x.DiscountTotal, x.TaxTotal, x.GrandTotal, x.PaidTotal, x.DueTotal, x.CreatedById }).ToListAsync(context.RequestAborted);
                // ids covers only the invoices already loaded, so revisions are read just for the
                // rows being returned.
                var ids = invoices.Select(x => x.Id).ToList();
                // The earliest revision's before-snapshot is the invoice as first issued.
                var revisions = await db.DocumentRevisions.AsNoTracking().Where(x => x.Purchase && ids.Contains(x.DocumentId))
                    .OrderBy(x => x.CreatedAtUtc).ThenBy(x => x.Id).ToListAsync(context.RequestAborted);
                var issued = revisions.GroupBy(x => x.DocumentId).ToDictionary(g => g.Key,
                    g => ReadBefore(g.First()));
                // Any invoice with at least one revision gets the amended status label, and the
                // net column is computed as for sales.
                return Results.Json(invoices.Select(x => new Row("purchases", x.Id, x.InvoiceNumber, x.InvoiceDateUtc, x.Supplier ?? "نقدي", x.SupplierInvoiceNumber,
                    x.Subtotal - x.DiscountTotal, x.TaxTotal, x.GrandTotal, x.PaidTotal, x.DueTotal, issued.ContainsKey(x.Id) ? "مشتريات · معدّلة" : "مشتريات",
                    x.CreatedById is Guid purchaseAuthorId && users.TryGetValue(purchaseAuthorId, out var purchaseAuthor) ? purchaseAuthor : null)).ToList());
            }

        // purchaseReturns merges the document-revision archive (returns made
        // from the desktop UI, which records a DocumentRevision) with the
        // native PurchaseReturnRecord rows.
        case "purchaseReturns":
            {
                // When q is empty the first disjunct is true, so one query serves both the
                // searched and the unsearched case.
                var returns = await db.DocumentRevisions.Where(x => x.Purchase && x.IsReturn
                    && x.CreatedAtUtc >= from && x.CreatedAtUtc < to
                    && (q.Length == 0 || x.Number.Contains(q) || (x.ReturnNumber != null && x.ReturnNumber.Contains(q))))
                    .OrderByDescending(x => x.CreatedAtUtc).Take(Limit).ToListAsync(context.RequestAborted);
                var rows = returns.Select(x =>
                {
                    var before = JsonSerializer.Deserialize<DocumentDetails>(x.BeforeJson);
                    var tax = ReturnTax(x, before);
                    // A revision without its own ReturnNumber is shown as the invoice number plus
                    // "-R". Net is TotalChange minus the tax from ReturnTax, so 115 and 15 give
                    // 100. Paid and due are left null.
                    return new Row("purchaseReturns", x.Id, x.ReturnNumber ?? x.Number + "-R", x.CreatedAtUtc, before?.Header.Party ?? "", x.Number,
                        x.TotalChange - tax, tax, x.TotalChange, null, null, "مرتجع مشتريات", x.Reason);
                }).ToList();

                // The inner join drops any return record whose purchase invoice id matches no
                // invoice.
                var records = await db.PurchaseReturnRecords.AsNoTracking()
                    .Join(db.PurchaseInvoices, r => r.PurchaseInvoiceId, p => p.Id, (r, p) => new { Return = r, Invoice = p.InvoiceNumber, Party = p.Supplier.Name })
                    .Where(x => x.Return.CreatedAtUtc >= from && x.Return.CreatedAtUtc < to
                        && (q.Length == 0 || x.Return.Number.Contains(q) || x.Invoice.Contains(q) || x.Return.Reason.Contains(q) || x.Party.Contains(q)))
                    .OrderByDescending(x => x.Return.CreatedAtUtc).Take(Limit).ToListAsync(context.RequestAborted);
                // Every stored total is negated for these rows, so a GrandTotal of 50 is listed as
                // -50.
                rows.AddRange(records.Select(x => new Row("purchaseReturns", x.Return.Id, x.Return.Number, x.Return.CreatedAtUtc, x.Party, x.Invoice,
                    -x.Return.NetTotal, -x.Return.TaxTotal, -x.Return.GrandTotal, -x.Return.RefundTotal, -x.Return.DueReduction, "مرتجع مشتريات", x.Return.Reason)));

                // Each source contributes up to Limit rows. The merged list is therefore re-sorted
                // by date and cut again to keep the newest Limit across both sources.
                return Results.Json(rows.OrderByDescending(x => x.Date).Take(Limit).ToList());
            }

        case "vouchers":
            {
                var query = db.Vouchers.Where(x => x.VoucherDateUtc >= from && x.VoucherDateUtc < to);
                if (q.Length > 0)
                    query = query.Where(x => x.Number.Contains(q) || x.Description != null && x.Description.Contains(q) || x.PartyName != null && x.PartyName.Contains(q)
                        || x.Customer != null && x.Customer.Name.Contains(q) || x.Supplier != null && x.Supplier.Name.Contains(q));
                var vouchers = await query.OrderByDescending(x => x.VoucherDateUtc).Take(Limit)
                    .Select(x => new { x.Id, x.Number, x.VoucherDateUtc, x.Type, Customer = x.Customer == null ? null : x.Customer.Name, Supplier = x.Supplier == null ? null : x.Supplier.Name, x.PartyName, Account = x.Account.Name, Counter = x.CounterAccount == null ? null : x.CounterAccount.Name, x.Amount, x.Description, x.IsVoided, x.CreatedById }).ToListAsync(context.RequestAborted);
                // The party falls back from customer to supplier to the free-text party name and
                // finally a dash. A missing counter account leaves the text after the arrow empty.
                return Results.Json(vouchers.Select(x => new Row("vouchers", x.Id, x.Number, x.VoucherDateUtc,
                    x.Customer ?? x.Supplier ?? x.PartyName ?? "—",
                    $"{x.Account} ← {x.Counter}", x.Amount, 0, x.Amount, default, default,
                    (x.IsVoided ? "ملغى · " : "") + (x.Type == VoucherType.Receipt ? "سند قبض" : (x.Type == VoucherType.Payment ? "سند صرف" : "سند مصروف")),
                    x.Description)).ToList());
            }

        // Any kind other than the five handled ones is answered with 400.
        default: return Results.BadRequest();
        }
    }
}
