/*
 * Two immutable records carry statement data; the breakdown's total is stored as given, not
 * computed from its lines.
 */
namespace SELVOBEX.POS.Persistence.Services;

public sealed record FigureLine(
    DateTime Local, string Number, string DocumentKind, string Party, string User, decimal Amount,
    Guid? DocumentId, string? Note = null, Guid? SourceInvoiceId = null, decimal? BalanceAfter = null,
    string? KindText = null);

/// <summary>
/// Record equality compares Lines by reference, not by contents.
/// </summary>
public sealed record FigureBreakdown(decimal Total, IReadOnlyList<FigureLine> Lines,
    decimal? Opening = null);
