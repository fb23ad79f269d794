/*
 * Defines the records that carry report filters, rows and results, and narrows a shift report to
 * one reconciliation view. FilterReconciliation changes only shift reports with selection 1 or 2.
 * Any other kind or selection returns the same result unchanged.
 */
using System.Text.Json.Serialization;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Application.Reports;

public sealed record ReportFilter(ReportKind Kind, DateTime From, DateTime To, string? Search, Guid? EmployeeId, OperationSourceFilter? Source = null)
{
    /// <summary>
    /// Left out of the JSON when null, so a filter with no fiscal state is written without this
    /// key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FiscalState { get; init; }
}
public sealed record ReportEmployee(Guid Id, string Name);
public sealed record ReportRow(DateTime Date, string Number, string Type, string Party, string Employee, string Description, decimal? Quantity, decimal Amount, string Status, decimal Net = 0, decimal Tax = 0, decimal GrossProfit = 0, Guid? EmployeeId = null, bool ProfitAvailable = true)
{
    public Guid? DocumentId { get; init; }
    public string? DocumentKind { get; init; }
    public string? FiscalState { get; init; }
    public string? FiscalDocumentNumber { get; init; }
}
public sealed record ReportResult(IReadOnlyList<ReportRow> Rows, decimal Total, string? Notice = null);

public static class ReportResultPresentation
{
    public static ReportResult FilterReconciliation(ReportResult result, ReportKind kind, int selection)
    {
        if (kind != ReportKind.Shifts || selection is not (1 or 2)) return result;
        // Selection 1 keeps rows whose status starts with the full-match prefix, and 2 keeps rows
        // that NeedsAttention accepts. Comparison is ordinal, so the status text must match
        // exactly.
        var rows = result.Rows.Where(selection == 1 ? IsFullyMatched : NeedsAttention).ToArray();
        // Total is summed again from the kept rows' Amount, so rows of 100 and 40 give 140. Notice
        // carries over unchanged.
        return result with { Rows = rows, Total = rows.Sum(x => x.Amount) };
    }

    internal static bool IsFullyMatched(ReportRow row) => row.Status.StartsWith("مطابقة تامة", StringComparison.Ordinal);

    /// <summary>
    /// Accepts either of two prefixes or either of two substrings anywhere in the status.
    /// </summary>
    internal static bool NeedsAttention(ReportRow row) => row.Status.StartsWith("غير مطابقة", StringComparison.Ordinal) || row.Status.StartsWith("معتمدة بعد التسوية", StringComparison.Ordinal) || row.Status.Contains("فروقات", StringComparison.Ordinal) || row.Status.Contains("يلزم", StringComparison.Ordinal);
}
