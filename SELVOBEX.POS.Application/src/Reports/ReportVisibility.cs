/*
 * Zeroes gross profit on every row and marks it unavailable. Total, Notice and other fields stay
 * the same.
 */
namespace SELVOBEX.POS.Application.Reports;

public static class ReportVisibility
{
    public static ReportResult WithoutProfit(ReportResult result) => result with { Rows = result.Rows.Select(x => x with { GrossProfit = 0, ProfitAvailable = false }).ToList() };
}
