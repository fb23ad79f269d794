/*
 * Immutable records carry an invoice line open to exchange and the outcome of exchanging it.
 */
namespace SELVOBEX.POS.Application.Catalog;

/// <summary>
/// Model gives the full variant grid, so another variant can be found with its Cell lookup.
/// </summary>
public sealed record ExchangeLine(Guid LineId, Guid ProductId, string Name,
    decimal Exchangeable, decimal UnitPrice, ProductModelMatrix Model);

public sealed record ProductExchangeResult(Guid CreditNoteId, string CreditNoteNumber,
    decimal Refund, Guid NewProductId, string NewProductNumber, string NewProductName,
    decimal NewSalePrice);
