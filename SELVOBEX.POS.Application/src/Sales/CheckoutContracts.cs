using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Sales;

// One row of the per-sale salesperson picker offered at checkout. Id is the
// user account, Name its display name. Plain data.
public sealed record SalesEmployeeOption(Guid Id, string Name);

// A just-completed sale's totals.
public sealed record CompletedSale(
    Guid Id,
    string InvoiceNumber,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal DueTotal);

// One printed receipt line. ProductNameEn is the English display name alongside
// the local one; CategoryId + ModifiersJson carry the line's category and
// modifiers; TaxRate + LineNote carry the line's tax rate and note. UnitCode +
// UnitSnapshot carry the unit-of-measure detail the line was sold in.
public sealed record ReceiptLine(
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Tax,
    decimal Total,
    string? ProductNameEn = null,
    Guid? CategoryId = null,
    string? ModifiersJson = null,
    decimal TaxRate = 0m,
    string? LineNote = null,
    // Tax category code for this line (GST | CONDITIONAL | EXEMPT | EXPORT | ZERO).
    // Null on lines invoiced before the code was recorded.
    string? TaxCategory = null,
    string? TaxReasonCode = null,
    string? TaxReasonText = null,
    string? UnitCode = null)
{
    // The catalog snapshot that priced this line's unit of measure, captured at
    // sale time. Null when the line sold in its base unit. Left out of the JSON
    // when null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductUnitSnapshot? UnitSnapshot { get; init; }

    // Serial numbers recorded against this line, in sale order. Null when none were
    // recorded; left out of the JSON then.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }

    // true when this product is tracked by serial number. Left out of the JSON when false.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool TracksSerialNumbers { get; init; }
}
