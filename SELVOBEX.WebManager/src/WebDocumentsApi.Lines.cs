/*
 * Returns the lines of one document as a JSON list of Line values, chosen by the "kind" and "id"
 * query values. The permission check runs before the id is parsed, so an unauthorised caller gets
 * 403 even with a bad id. Each kind has its own source: sales credit notes prefer their stored
 * receipt and otherwise rebuild from credit note and invoice lines, purchase returns use a stored
 * record or a matching revision, and sales invoices read stored lines directly. Purchases leave
 * the switch and are served from the earliest revision or, when none exists, from the current
 * invoice.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
namespace SELVOBEX.WebManager;
internal static partial class WebDocumentsApi
{
    /// <summary>Original printed documents.</summary>
    public static async Task<IResult> Get(Microsoft.AspNetCore.Http.HttpContext context, SELVOBEX.POS.Application.Abstractions.ICurrentUser user, PosDbContext db)
    {
        var kind = context.Request.Query["kind"].ToString();
        // The "vouchers" kind is always refused with 403, whatever Allowed returns.
        if (kind == "vouchers" || !Allowed(user, kind)) return Microsoft.AspNetCore.Http.Results.StatusCode(403);
        // A missing or non-Guid id gives 400.
        if (!Guid.TryParse(context.Request.Query["id"], out var id)) return Microsoft.AspNetCore.Http.Results.BadRequest();
        switch (kind)
        {
            // Breaks out to the code after the switch, which serves purchase invoices.
            case "purchases":
                break;
            case "salesReturns":
                {
                    var cn = await db.SalesCreditNotes.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, context.RequestAborted);
                    if (cn is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                    // Print the stored receipt, the same one a reprint shows.
                    if (!string.IsNullOrWhiteSpace(cn.ReceiptJson))
                    {
                        var reprint = await new SELVOBEX.POS.Persistence.Services.CreditNoteService(db, null, null, null).GetReceiptAsync(id, context.RequestAborted);
                        // The unit shown is the snapshot's name when one exists, otherwise the
                        // stored unit code.
                        return Microsoft.AspNetCore.Http.Results.Json(reprint.Lines.Select(x => new Line(x.ProductName, x.Quantity, x.UnitSnapshot?.Name ?? x.UnitCode, x.UnitPrice, x.Discount, x.Tax, x.Total)).ToList());
                    }
                    // No stored receipt: rebuild the original from the credit
                    // note lines and the invoice lines they refer to.
                    var lines = await (
                        from l in db.SalesCreditNoteLines
                        join s in db.SalesInvoiceLines on l.SourceLineId equals s.Id
                        where l.CreditNoteId == id
                        // The discount is recovered as the rounded gross
                        // minus the stored net amount.
                        select new { s.ProductName, l.Quantity, s.UnitCode, s.UnitPrice, l.NetAmount, l.TaxAmount })
                        .ToListAsync(context.RequestAborted);
                    // Example: quantity 3 at 1.255 is 3.765, which rounds away from zero to 3.77;
                    // with a net amount of 3.50 the discount is 0.27. Math.Max turns a negative
                    // difference into 0, and the total is net plus tax.
                    return Microsoft.AspNetCore.Http.Results.Json(lines.Select(x =>
                        new Line(x.ProductName, x.Quantity, x.UnitCode, x.UnitPrice,
                            Math.Max(0m, Math.Round(x.Quantity * x.UnitPrice, 2, MidpointRounding.AwayFromZero) - x.NetAmount),
                            x.TaxAmount, x.NetAmount + x.TaxAmount)).ToList());
                }
            case "purchaseReturns":
                {
                    var record = await db.PurchaseReturnRecords.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, context.RequestAborted);
                    if (record is not null)
                    {
                        // Throws when the stored JSON deserializes to null.
                        var document = JsonSerializer.Deserialize<DocumentDetails>(record.ReceiptJson) ?? throw new InvalidOperationException("Invalid purchase return");
                        return Microsoft.AspNetCore.Http.Results.Json(document.Lines.Select(ToLine).ToList());
                    }
                    // With no stored record, the id must belong to a revision flagged both
                    // Purchase and IsReturn; otherwise the answer is 404.
                    var revision = await db.DocumentRevisions.SingleOrDefaultAsync(x => x.Id == id && x.Purchase && x.IsReturn, context.RequestAborted);
                    if (revision is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                    var returns = await new DocumentService(db,user,null).GetPurchaseReturnsAsync(revision.DocumentId);
                    // Single throws unless exactly one of the document's returns has this id.
                    return Microsoft.AspNetCore.Http.Results.Json(returns.Single(x => x.Id == id).Receipt.Lines.Select(ToLine).ToList());
                }
            case "sales":
                {
                    // An unknown invoice id gives an empty list rather than 404.
                    var lines = await db.SalesInvoiceLines.Where(x => x.SalesInvoiceId == id)
                        .Select(x => new { x.ProductName, x.Quantity, x.UnitCode, x.UnitPrice, x.DiscountAmount, x.TaxAmount, x.LineTotal })
                        .ToListAsync(context.RequestAborted);
                    return Microsoft.AspNetCore.Http.Results.Json(lines.Select(x => new Line(x.ProductName, x.Quantity, x.UnitCode, x.UnitPrice, x.DiscountAmount, x.TaxAmount, x.LineTotal)).ToList());
                }
            default: return Microsoft.AspNetCore.Http.Results.BadRequest();
        }
        var revisions = db.DocumentRevisions.AsNoTracking();
        // Takes the earliest revision of this purchase by creation time, with Id breaking ties, so
        // the lines come from ReadBefore on that first revision.
        var firstRevision = await revisions.Where(x => x.Purchase && x.DocumentId == id).OrderBy(x => x.CreatedAtUtc).ThenBy(x => x.Id).FirstOrDefaultAsync(context.RequestAborted);
        if (firstRevision is not null) return Microsoft.AspNetCore.Http.Results.Json(ReadBefore(firstRevision).Lines.Select(ToLine).ToList());
        // Answers 404 only when neither a revision nor the purchase invoice exists.
        if (!await db.PurchaseInvoices.AnyAsync(x => x.Id == id, context.RequestAborted)) return Microsoft.AspNetCore.Http.Results.NotFound();
        var purchase = await new DocumentService(db, user, null).GetAsync(true, id);
        return Microsoft.AspNetCore.Http.Results.Json(purchase.Lines.Select(ToLine).ToList());
    }
}
