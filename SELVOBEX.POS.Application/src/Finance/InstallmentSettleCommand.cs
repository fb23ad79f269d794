/*
 * Immutable records describing instalment receivables, settlement postings with their fee figures,
 * fee invoices and per-receivable settlement amounts.
 */
namespace SELVOBEX.POS.Application.Finance;

public sealed record InstallmentSettledInvoice(
    Guid ReceivableId,
    string Invoice,
    bool IsReturn,
    decimal Applied);

/// <summary>
/// The last three values default to zero and null, so a settlement without fee VAT needs only six
/// arguments.
/// </summary>
public sealed record InstallmentSettlementView(
    Guid Id,
    string Reference,
    DateTime PostedAtUtc,
    decimal Gross,
    decimal Fee,
    decimal Net,
    decimal FeeVat = 0,
    decimal RecoverableFeeVat = 0,
    string? FeeInvoiceReference = null);

public sealed record InstallmentFeeInvoiceView(
    string Reference,
    DateTime PostedAtUtc,
    decimal FeeVat,
    decimal RecoverableVat,
    int SettlementCount);

public sealed record InstallmentRegister(
    IReadOnlyList<InstallmentOpenItem> Open,
    IReadOnlyList<InstallmentSettlementView> Settlements)
{
    /// <summary>
    /// Init-only and outside the constructor, so it starts empty unless set with an object
    /// initializer.
    /// </summary>
    public IReadOnlyList<InstallmentFeeInvoiceView> FeeInvoices { get; init; } = Array.Empty<InstallmentFeeInvoiceView>();
}

public sealed record InstallmentSettlementLine(
    Guid ReceivableId,
    decimal Gross);

public sealed record InstallmentFeeVat(
    decimal Amount,
    decimal Recoverable,
    string InvoiceReference,
    string? SupplierVatNumber);
