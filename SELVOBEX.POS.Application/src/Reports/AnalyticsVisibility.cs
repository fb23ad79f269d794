/*
 * Hides profit data from sales analytics by rebuilding the result with `with` expressions. The
 * totals, each row's metrics and the previous-period metrics all go through one shared stripping
 * step, and every other field is copied as it was.
 */
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>
/// Data-scoped visibility of sales analytics. For a role that may not see profit, cost,
/// gross profit and margin are returned <c>null</c> in the totals, in every row and in
/// the previous-period figures.
/// </summary>
public static class AnalyticsVisibility
{
    /// <summary>The cost basis withdrawn for a role that may not see profit.</summary>
    public static SalesAnalyticsResult WithoutProfit(SalesAnalyticsResult result) => result with
    {
        Totals = StripCost(result.Totals),
        Rows = result.Rows.Select(x => x with { Metrics = StripCost(x.Metrics) }).ToList(),
        Previous = result.Previous is { } p ? StripCost(p) : null
    };

    /// <summary>
    /// Only Cost, GrossProfit and Margin are set to null; revenue and the other metrics stay
    /// unchanged.
    /// </summary>
    internal static SalesMetrics StripCost(SalesMetrics x) =>
        x with { Cost = null, GrossProfit = null, Margin = null };
}
