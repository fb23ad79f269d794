/*
 * Turns the shared sales analytics output into report rows for top products, sales by category,
 * sales by employee and payment methods. The three grouped reports all go through Project, which
 * runs the analytics with a group and sort and builds labelled bilingual rows. Payment methods
 * read the analytics payment totals instead. Both paths then narrow the rows by the free-text
 * search, total whatever remains, and join a fixed bilingual note ahead of the analytics warnings.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Product/category/employee/payment-method reports projected from the sales analytics service
/// (never a second money path).</summary>
internal sealed class ReportBreakdowns
{
    private readonly PosDbContext db;

    public ReportBreakdowns(PosDbContext db)
    {
        this.db = db;
    }

    internal Task<ReportResult> TopProductsAsync(ReportFilter filter, CancellationToken ct) =>
        Project(filter, AnalyticsGroup.Product, AnalyticsSort.HighestSales, ct);

    internal Task<ReportResult> ByCategoryAsync(ReportFilter filter, CancellationToken ct) =>
        Project(filter, AnalyticsGroup.Category, AnalyticsSort.HighestSales, ct);

    internal Task<ReportResult> ByEmployeeAsync(ReportFilter filter, CancellationToken ct) =>
        Project(filter, AnalyticsGroup.Employee, AnalyticsSort.HighestSales, ct);

    private async Task<ReportResult> Project(
        ReportFilter filter, AnalyticsGroup group, AnalyticsSort sort, CancellationToken ct)
    {
        SalesAnalyticsResult result = await new SalesAnalyticsService(db).RunAsync(new SalesAnalyticsFilter(
            filter.From, filter.To, group, sort, EmployeeId: filter.EmployeeId, Source: filter.Source), ct);

        // Loads every category, including those hidden by query filters, so a product row still
        // gets its category's NameAr. A product with no category, or an unknown one, shows a dash.
        Dictionary<Guid, string> categories =
            await db.Categories.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.NameAr, ct);
        // The Select lambda captures and increments rank, so product rows are numbered 1, 2, 3 in
        // the order the analytics returns them, which is by revenue.
        int rank = 0;
        string type = group switch
        {
            AnalyticsGroup.Product => "الأكثر مبيعًا / Top sellers",
            AnalyticsGroup.Category => "المبيعات حسب القسم / Sales by category",
            _ => "المبيعات حسب الموظف / Sales by employee",
        };
        // For products, the number column holds the rank and the detail column holds the category.
        // For categories and employees, the number column holds the name and the detail column
        // holds the average invoice. Employee rows count invoices; the other groups count
        // quantity. Only product rows link to their product as a document.
        List<ReportRow> rows = result.Rows.Select(x => new ReportRow(
            filter.To,
            group == AnalyticsGroup.Product ? $"{++rank}" : x.Name,
            type,
            x.Name,
            group == AnalyticsGroup.Employee ? x.Employee : "—",
            group == AnalyticsGroup.Product
                ? categories.GetValueOrDefault(x.CategoryId ?? Guid.Empty, "—")
                : $"متوسط الفاتورة / Average {x.Metrics.AverageInvoice:N2}",
            group == AnalyticsGroup.Employee ? x.Metrics.InvoiceCount : x.Metrics.Quantity,
            x.Metrics.Total,
            "",
            Net: x.Metrics.NetSales,
            Tax: x.Metrics.Tax,
            // No cost snapshot ⇒ no fabricated gross (full margin) — unknown profit, not 100 percent.
            GrossProfit: x.Metrics.GrossProfit is { } profit ? profit : 0,
            EmployeeId: x.EmployeeId,
            ProfitAvailable: x.Metrics.GrossProfit is not null) { DocumentId = group == AnalyticsGroup.Product ? x.ProductId : null, DocumentKind = group == AnalyticsGroup.Product && x.ProductId is not null ? "Product" : null }).ToList();
        // Search runs after ranking, so a filtered top-sellers list keeps its original ranks, for
        // example showing only ranks 2 and 5.
        rows = Search(rows, filter);
        // The total sums Net over the rows left after the search, not over every analytics row.
        return new ReportResult(rows, rows.Sum(x => x.Net), string.Join(
            "\n",
            result.Warnings.Prepend("بعد المرتجعات والتصحيحات بحسب تاريخها؛ تكلفة وقت البيع، والربح قبل المصروفات. / Returns and corrections by event date; sale-time cost, gross profit before expenses.")));
    }

    /// <summary>Payment methods from the sales analytics payments.</summary>
    internal async Task<ReportResult> PaymentMethodsAsync(ReportFilter filter, CancellationToken ct)
    {
        SalesAnalyticsResult result = await new SalesAnalyticsService(db).RunAsync(
            new SalesAnalyticsFilter(filter.From, filter.To, EmployeeId: filter.EmployeeId, Source: filter.Source), ct);
        // Cash, Card and Transfer are listed first in that order, and all other methods follow.
        // NetSales carries the collected amount and Tax carries the refunded amount, as the note
        // explains.
        List<ReportRow> rows = result.Payments
            .OrderBy(x => x.Method == "Cash" ? 0 : x.Method == "Card" ? 1 : x.Method == "Transfer" ? 2 : 3)
            .Select(x => new ReportRow(
                filter.To,
                ArabicMethod(x.Method),
                "طرق الدفع / Payment methods",
                ArabicMethod(x.Method),
                "—",
                $"المرتجع / Refunded {x.Refunded:N2}",
                null,
                x.Net,
                "",
                x.Collected,
                x.Refunded,
                0,
                null,
                true))
            .ToList();
        rows = Search(rows, filter);
        // The total sums Amount over the rows that survive the search.
        return new ReportResult(rows, rows.Sum(x => x.Amount), string.Join(
            "\n",
            result.Warnings.Prepend("المبلغ = المحصّل − المرتجع؛ الصافي هنا المحصّل والضريبة هنا المرتجع. / Amount = collected − refunded; net means collected and VAT means refunded here.")));
    }

    /// <summary>
    /// Matches the trimmed search text, ignoring case, against party, description and number joined
    /// with spaces. A blank search returns the same list unchanged.
    /// </summary>
    private static List<ReportRow> Search(List<ReportRow> rows, ReportFilter filter) =>
        string.IsNullOrWhiteSpace(filter.Search)
            ? rows
            : rows.Where(x => (x.Party + " " + x.Description + " " + x.Number)
                .Contains(filter.Search.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Any method not listed here, including an unexpected value, is labelled as Credit.
    /// </summary>
    internal static string ArabicMethod(string method) => method switch
    {
        "Cash" => "نقدي / Cash",
        "Card" => "شبكة / Card",
        "Transfer" => "تحويل / Transfer",
        "Installment" => "تقسيط / Installments",
        _ => "آجل / Credit",
    };
}
