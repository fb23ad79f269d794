namespace SELVOBEX.POS.Application.Finance;

/// <summary>One statement — its lines, bank entries and the completeness picture.</summary>
public sealed record StatementDetails(
    StatementView Header,
    System.Collections.Generic.IReadOnlyList<StatementLineView> Lines,
    System.Collections.Generic.IReadOnlyList<BankEntryView> Entries,
    decimal BookOpening,
    decimal BookClosing,
    decimal Difference,
    System.Collections.Generic.IReadOnlyList<System.Guid> OpeningEntryIds,
    System.Collections.Generic.IReadOnlyList<BankEntryView> Outstanding,
    decimal UnexplainedDifference);
