namespace SELVOBEX.POS.Application.Finance;

/// <summary>What a payment provider's terms are made of.</summary>
public sealed record InstallmentProviderInput(
    System.Guid? Id,
    string Name,
    bool Enabled,
    decimal FeeRate,
    decimal FixedFee);
