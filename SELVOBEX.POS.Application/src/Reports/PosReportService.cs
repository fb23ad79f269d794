/*
 * Derives the headline profit figures from a report's rows, sorting the rows into categories by
 * substring matches on their Type text, so every surface that shows these figures uses one
 * calculation.
 */
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>The Business report's headline profit figures:
/// net profit = gross profit + inventory cost effect − expenses − card fees. Gross
/// profit (and with it net profit) is null when any sales row in the set has no
/// profit available.</summary>
public readonly record struct BusinessProfitFigures(
    decimal? GrossProfit,
    decimal Expenses,
    decimal InventoryCostEffect,
    decimal? NetProfit,
    decimal CardFees = 0m);

/// <summary>How the Business report's headline profit figures reconcile, computed in
/// one place so every surface that shows them agrees: net = gross + inventory cost
/// effect − expenses − card fees. Card fees reduce profit, not revenue.</summary>
public static class BusinessReportProfit
{
    public static BusinessProfitFigures Calculate(ReportResult result)
    {
        // The match is an ordinal, case-sensitive substring test, so any type name that contains
        // "Sales" counts as a sales row.
        var sales = result.Rows.Where(x => x.Type.Contains("Sales", StringComparison.Ordinal)).ToArray();

        // All returns true on an empty set, so a report with no sales rows gives a gross profit of
        // 0, not null.
        decimal? gross = sales.All(x => x.ProfitAvailable) ? sales.Sum(x => x.GrossProfit) : null;
        var expenses = result.Rows
            .Where(x => x.Type.Contains("Expenses", StringComparison.Ordinal))
            .Sum(x => x.Amount);
        var cardFees = result.Rows
            .Where(x => x.Type.Contains("Card fees", StringComparison.Ordinal))
            .Sum(x => x.Amount);
        // This sums the GrossProfit column, not Amount, and the value can be negative.
        var inventoryAdjustment = result.Rows
            .Where(x => x.Type.Contains("Inventory cost adjustment", StringComparison.Ordinal))
            .Sum(x => x.GrossProfit);
        // The net figure is null whenever gross is null. For example, gross 1000, inventory −50,
        // expenses 200 and card fees 30 give a net of 720.
        return new BusinessProfitFigures(
            gross,
            expenses,
            inventoryAdjustment,
            gross is { } grossValue ? grossValue + inventoryAdjustment - expenses - cardFees : null,
            cardFees);
    }
}
