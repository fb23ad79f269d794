/*
 * Immutable records for the timeline report: a filter goes in, a page of rows comes out, and an
 * options record lists the employees and terminals offered as filter choices.
 */
using System.Runtime.CompilerServices;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>
/// Unset criteria default to null; paging starts at page 1 with 200 rows, and NewestFirst defaults
/// to false.
/// </summary>
public sealed record OperationTimelineFilter(
    DateTime From,
    DateTime To,
    Guid? EmployeeId = null,
    Guid? TerminalId = null,
    string? Kind = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 200,
    bool NewestFirst = false);

/// <summary>
/// Only ExecutedUtc is a required time; the document time, number and amount may be null.
/// </summary>
public sealed record OperationTimelineRow(
    Guid Id,
    string Kind,
    DateTime ExecutedUtc,
    DateTime? DocumentUtc,
    string? Number,
    decimal? Amount,
    string? Employee,
    string? Terminal,
    string? Branch,
    string? Description,
    string? Status);

public sealed record OperationTimelinePage(
    IReadOnlyList<OperationTimelineRow> Rows,
    int Total,
    int Page,
    int PageSize);

public sealed record OperationTimelineOptions(
    IReadOnlyList<ReportEmployee> Employees,
    IReadOnlyList<OperationTimelineTerminal> Terminals);

public sealed record OperationTimelineTerminal(
    Guid Id,
    string Name,
    string? Branch);
