/*
 * Small immutable records that carry installment tenders, provider choices, refund sources and
 * refund confirmations.
 */
namespace SELVOBEX.POS.Application.Sales;

public sealed record InstallmentTender(Guid ProviderId,string Reference,decimal Amount);

public sealed record InstallmentProviderChoice(Guid Id,string Name);
public sealed record InstallmentRefundSource(string Provider,string SaleReference);

public sealed record InstallmentRefundConfirmation(string Reference,decimal Amount);
