/*
 * Renders a SalesAnalyticsResult as plain text: title, filter dates, totals, an optional cost and
 * profit block, a previous-period line, the leading rows, a truncation note and warnings. All
 * amounts go through N, so a missing value prints a placeholder label in place of a number.
 */
using System.Globalization;
using System.Text;

namespace SELVOBEX.POS.Application.Reports;

public static class SalesAnalyticsText
{
    public static string Format(SalesAnalyticsResult result, string title, bool includeProfit, int rowLimit = 10)
    {
        var s = result.Totals;
        var sb = new StringBuilder(title + "\n");
        sb.AppendLine(result.Filter.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " — " + result.Filter.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        sb.AppendLine($"""
            الفواتير: {s.InvoiceCount} • الكمية الصافية: {s.Quantity:0.####}
            المبيعات قبل الخصم: {N(s.SalesBeforeDiscount)}
            صافي الخصومات: {N(s.Discounts)}
            المرتجعات شاملة الضريبة: {N(s.Returns)}
            صافي المبيعات دون الضريبة: {N(s.NetSales)}
            الضريبة: {N(s.Tax)}
            الإجمالي: {N(s.Total)} ر.س
            """);
        if (includeProfit)
            sb.AppendLine($"""
                تكلفة البضاعة: {N(s.Cost)}
                مجمل الربح قبل المصروفات: {N(s.GrossProfit)}
                هامش الربح: {N(s.Margin)}%
                """);
        var p = result.Previous;
        if (p is not null) sb.AppendLine("الفترة السابقة — صافي المبيعات: " + N(p.NetSales) + (includeProfit ? " • الربح: " + N(p.GrossProfit) : ""));
        // Clamps rowLimit to 1–30, so 0 becomes 1 and 50 becomes 30.
        var limit = Math.Clamp(rowLimit, 1, 30);
        foreach (var x in result.Rows.Take(limit))
        {
            // The product number is appended only when ProductId is set, and the employee only
            // when it is not the dash placeholder and differs from the row name.
            sb.AppendLine(x.Name
                + (x.ProductId is null ? "" : " [" + x.ProductNumber + "]")
                + (x.Employee != "—" && x.Employee != x.Name ? " • " + x.Employee : "")
                + $" | كمية {x.Metrics.Quantity:0.####} | صافي {N(x.Metrics.NetSales)}"
                + (includeProfit ? " | ربح " + N(x.Metrics.GrossProfit) : ""));
        }
        // Printed only when the clamped limit actually cut off some rows.
        if (result.Rows.Count > limit) sb.AppendLine("عرض مختصر؛ التفاصيل الكاملة في تقاريرSMCO.");
        // Only the text before the first " / " is printed, so "A / B" shows as "A".
        foreach (var w in result.Warnings) sb.AppendLine(w.Split(" / ")[0]);
        return sb.ToString();
    }

    /// <summary>
    /// Uses invariant N2 formatting, so 1234.5 becomes "1,234.50", and null yields the unavailable
    /// label.
    /// </summary>
    internal static string N(decimal? value) => value?.ToString("N2", CultureInfo.InvariantCulture) ?? "غير متاح";
}
