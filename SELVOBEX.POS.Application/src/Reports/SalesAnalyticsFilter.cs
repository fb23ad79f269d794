/*
 * Holds a sales analytics report's date range with optional grouping, sorting and narrowing
 * criteria in one immutable record.
 */
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>
/// Only From and To are required; grouping defaults to Employee and sorting to HighestProfit.
/// </summary>
public sealed record SalesAnalyticsFilter(
    DateTime From,
    DateTime To,
    AnalyticsGroup Group = AnalyticsGroup.Employee,
    AnalyticsSort Sort = AnalyticsSort.HighestProfit,
    Guid? EmployeeId = null,
    Guid? ProductId = null,
    Guid? CategoryId = null,
    EmployeeAttribution Attribution = EmployeeAttribution.SalesEmployee,
    string? Search = null,
    Guid? ShiftId = null,
    bool ComparePrevious = false,
    OperationSourceFilter? Source = null);
