/*
 * Gathers what completing a sale needs: an optional customer, lines, payments, notes and options.
 * Unset options are left out of the JSON, so a default sale writes no export, quick-payment, quote
 * or order fields. RedeemPoints, InvoiceType and RequestId have no ignore rule, so they are always
 * written, including 0 and ConsumidorFinal.
 */
using System.Text.Json.Serialization;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// Positional options need the property: target so that JsonIgnore applies to the generated
/// property. For Guid? and string? the default is null, so WhenWritingDefault skips only null and
/// an empty DiningLabel is still written.
/// </summary>
public sealed record CompleteSaleInput(
    Guid? CustomerId,
    IReadOnlyList<SaleLineInput> Lines,
    IReadOnlyList<SalePaymentInput> Payments,
    string? Notes,
    // The points the cashier redeemed on this sale.
    int RedeemPoints = 0,
    TaxInvoiceType InvoiceType = TaxInvoiceType.Simplified,
    Guid? RequestId = null,
    // The supply date of the sale, when given.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    DateTime? SupplyDate = null,
    // Whether the sale is an export. Defaults false.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool IsExport = false,
    // Whether the sale was sent as a quick payment.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool QuickPayment = false,
    // The quotation this sale completes, if any.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    Guid? QuoteId = null,
    // How the order is carried out.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string? OrderType = null,
    // The free-text destination of the order, such as a table name. Empty = none.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string? DiningLabel = null)
{
    // The employee credited with the sale.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid? SalesEmployeeId { get; init; }

    // An internal memo attached to the sale.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InternalMemo { get; init; }

    // The same flag as IsExport, under the name the sales screen reads.
    [JsonIgnore]
    public bool Export => IsExport;
}
