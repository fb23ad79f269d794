/*
 * Declares two immutable records: SaleReceipt, holding everything printed for one sale with its
 * lines, payments and optional fiscal data, and SaleHistoryItem, a flatter row with totals and a
 * payment summary string.
 */
using System.Text.Json;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// Optional trailing parameters default to null, and DocumentKind to "Invoice", so callers that
/// omit them produce an ordinary invoice.
/// </summary>
public sealed record SaleReceipt(
    string InvoiceNumber,
    DateTime InvoiceDateUtc,
    string CustomerName,
    string CashierName,
    IReadOnlyList<ReceiptLine> Lines,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    IReadOnlyList<SalePaymentInput> Payments,
    string Notes,
    int? OrderNumber = null,
    FiscalReceipt? Fiscal = null,
    string DocumentKind = "Invoice",
    string? OriginalInvoiceNumber = null,
    string? OrderType = null,
    string? DiningLabel = null);

/// <summary>
/// DueTotal is stored as given, not derived from GrandTotal and PaidTotal; return fields default to
/// zero and false.
/// </summary>
public sealed record SaleHistoryItem(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDateUtc,
    string CustomerName,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal DueTotal,
    string PaymentSummary,
    bool IsReturn = false,
    Guid? SourceInvoiceId = null,
    string? SourceInvoiceNumber = null,
    decimal ReturnedTotal = 0,
    int ReturnCount = 0,
    bool IsDebit = false)
{
    /// <summary>
    /// These init-only properties sit outside the constructor, so they are set through an object
    /// initializer and stay null when omitted.
    /// </summary>
    public string? InternalMemo { get; init; }
    public Guid? EmployeeId { get; init; }
    public string? EmployeeName { get; init; }
    public string? FiscalState { get; init; }
    public string? FiscalDocumentNumber { get; init; }
}
