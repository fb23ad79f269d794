/*
 * Immutable positional records with value equality that carry legacy opening-balance previews,
 * card-fee settings and totals, and owner-draw input; none holds logic or validation.
 */
namespace SELVOBEX.POS.Application.Finance;

public sealed record LegacyOpeningItem(string Kind, Guid TargetId, string Name, decimal Opening, decimal CurrentBalance);

public sealed record LegacyOpeningPreview(string Stamp, IReadOnlyList<LegacyOpeningItem> Rows, bool Matched, string Message);

public sealed record CardFeeOptions(bool Enabled, decimal RatePercent);

public sealed record CardFeeSummary(decimal Gross, decimal Fees, decimal ExpectedNet);

public sealed record CardFeeDetail(DateTime Date, string Number, string Account, string Employee, decimal Amount, decimal Rate, decimal Fee, decimal Net);

/// <summary>
/// Notes is the only member declared nullable, so a draw may leave it out.
/// </summary>
public sealed record OwnerDrawInput(Guid AccountId, decimal Amount, DateTime LocalDate, string? Notes);
