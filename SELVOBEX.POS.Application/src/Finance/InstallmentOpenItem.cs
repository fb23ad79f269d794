namespace SELVOBEX.POS.Application.Finance;

/// <summary>One sales invoice still awaiting payment from the provider.</summary>
public sealed record InstallmentOpenItem(
    System.Guid Id,
    string Invoice,
    string Reference,
    decimal Gross,
    decimal Outstanding,
    decimal EstimatedFee);
