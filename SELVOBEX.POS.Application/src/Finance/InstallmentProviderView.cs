namespace SELVOBEX.POS.Application.Finance;

/// <summary>A payment provider with its terms and accounts.</summary>
public sealed record InstallmentProviderView(
    System.Guid Id,
    string Name,
    bool Enabled,
    decimal FeeRate,
    decimal FixedFee,
    System.Guid ReceivableAccountId,
    System.Guid FeeAccountId);
