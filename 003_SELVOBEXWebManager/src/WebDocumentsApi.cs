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
        // The listing and the lines endpoints are served by HandleAsync (.3) and Get (.4), which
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
