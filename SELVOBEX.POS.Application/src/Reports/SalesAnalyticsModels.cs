/*
 * Immutable records for a sales analytics report: keyed rows with metrics, per-method payment
 * amounts, and a result that groups the filter, totals, rows, payments and warnings.
 */

namespace SELVOBEX.POS.Application.Reports;

public sealed record SalesAnalyticsRow(
    string Key,
    string Name,
    Guid? ProductId,
    string ProductNumber,
    string? Barcode,
    Guid? CategoryId,
    Guid? EmployeeId,
    string Employee,
    DateTime? Period,
    SalesMetrics Metrics);

public sealed record AnalyticsPayment(string Method, decimal Collected, decimal Refunded, decimal Net);

/// <summary>
/// Previous defaults to null, and the text formatter then leaves out the previous-period line.
/// </summary>
public sealed record SalesAnalyticsResult(
    SalesAnalyticsFilter Filter,
    SalesMetrics Totals,
    IReadOnlyList<SalesAnalyticsRow> Rows,
    IReadOnlyList<AnalyticsPayment> Payments,
    IReadOnlyList<string> Warnings,
    SalesMetrics? Previous = null);
