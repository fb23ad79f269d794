/*
 * Constants that cashier clients and connectors exchange to agree on installment support:
 * capability names, a header name with its version value, and the names of the sales and refunds
 * services.
 */
namespace SELVOBEX.POS.Application.Sales;

/// <summary>Route-level cashier capability/version contract for installment operations.</summary>
public static class InstallmentCashierContract
{
    public const string Capability = "installments-v1";

    /// <summary>A separate fail-closed contract for release-gated three-party deferred sales.
    /// Ordinary provider checkout and three-party read/adjustment services stay separately
    /// negotiable so an older connector never degrades to a silent 404.</summary>
    public const string OptionalSaleReferenceCapability = "installments-optional-sale-reference";

    /// <summary>
    /// Header and Version form a name and value pair, so both sides must use the same strings.
    /// </summary>
    public const string Header = "X-SELVOBEX-Installments";
    public const string Version = "1";
    public const string SalesService = "installmentSales";
    public const string RefundsService = "installmentRefunds";
}
