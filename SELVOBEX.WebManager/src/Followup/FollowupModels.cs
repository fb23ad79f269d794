/*
 * Records for a report's period and optional filters, its rows with total and notice, and the
 * columns used to show them.
 */
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.WebManager.Followup;

public sealed record FollowupPeriod(string Id, string Label, DateTime From, DateTime To)
{
    public OperationSourceFilter? Source { get; init; }
    public Guid? EmployeeId { get; init; }
}

public sealed record FollowupReport(IReadOnlyList<ReportRow> Rows, decimal Total, string? Notice, IReadOnlyList<FollowupColumn>? Columns, string? TotalLabel = null);
/// <summary>
/// A column without a given format uses "text".
/// </summary>
public sealed record FollowupColumn(string Key, string Title, string Format = "text");
