namespace SELVOBEX.POS.Application.Shifts;

/// <summary>Raw movement evidence for one channel line, before any variance decision.</summary>
public sealed record ClosingEvent(DateTime Utc, string Reference, string Description, decimal? Amount, decimal? Balance, string Kind, Guid DocumentId);

/// <summary>Closing balance for one counted channel; Expected is absent when no dependable start exists.</summary>
public sealed record ClosingLine(Guid Id, string Name, string Channel, decimal? Expected, decimal? Actual);
