/*
 * A purchase invoice as the purchase screen submits it, and the saved totals handed back. Optional
 * extras (tax basis, input VAT recovery, memo and the purchase-request line links) are init-only;
 * a null recovery percent means the company setting applies.
 */
using System.Text.Json.Serialization;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Purchases;

public sealed record PurchaseInput(
    Guid SupplierId,
    string? SupplierInvoiceNumber,
    IReadOnlyList<PurchaseLineInput> Lines,
    decimal PaidAmount,
    Guid? PaymentAccountId,
    string? Notes,
    Guid? RequestId,
    PaymentMethod? PaymentMethod)
{
    public bool? PricesIncludeTax { get; init; }

    public decimal? VatRecoveryPercent { get; init; }

    public string? InternalMemo { get; init; }

    /// <summary>
    /// For an invoice made from a purchase request: the request line each input line receives, in
    /// input order, or null for a line added on the invoice.
    /// </summary>
    public IReadOnlyList<int?>? RequestLineIndexes { get; init; }
}

public sealed record CompletedPurchase(
    Guid InvoiceId,
    string InvoiceNumber,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal DueTotal)
{
    [JsonIgnore]
    public Guid Id => InvoiceId;
}
