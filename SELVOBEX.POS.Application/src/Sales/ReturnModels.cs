/*
 * Defines a return: quantities requested per sold line, the sold lines offered for return, and the
 * credit note's result amounts.
 */
using System.Text.Json.Serialization;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Sales;

public sealed record ReturnLineInput(Guid LineId, decimal Quantity)
{
    /// <summary>
    /// Serial numbers are left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }
}

public sealed record ReturnableLine(Guid Id, string Name, decimal OriginalQuantity,
    decimal ReturnedQuantity, decimal UnitPrice, decimal OriginalDiscount = 0)
{
    /// <summary>
    /// Each of these null lists and snapshots is left out of the JSON output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? LookupBarcodes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductUnitSnapshot? UnitSnapshot { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? AvailableSerialNumbers { get; init; }
    /// <summary>
    /// Left out of the JSON when false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool TracksSerialNumbers { get; init; }
}

/// <summary>
/// Holds the credit note's id and number with its total, refund and due-reduction amounts.
/// </summary>
public sealed record CreditNoteResult(Guid Id, string Number, decimal Total,
    decimal Refund, decimal DueReduction);
