using System.Text.Json.Serialization;

using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>One line, before it is a LineItemSnapshot. NameEn is filled by CreateDraftAsync from the
/// product. TaxRate is the % applied (0 when the branch is non-VAT); Tax = round(Total*TaxRate/100)
/// prorated like LineItemSnapshot. SerialNumbers = the 1..Quantity identity codes the cashier captured
/// (tracking product only), carried into LineItemSnapshot.SerialCodes at post.</summary>
public sealed record DraftLine(
    Guid ProductId, string Name, string NameEn, decimal Quantity, decimal UnitPrice, decimal Discount,
    decimal TaxRate, decimal Tax, decimal Total, string? LineNote = null, IReadOnlyList<Guid>? ModifierIds = null)
{
    /// <summary>Set by CreateDraftAsync when the line was stocked in Big — the frontend shows
    /// "Qty Big". Omitted when the line was stocked in Small.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductUnitSnapshot? UnitSnapshot { get; init; }

    /// <summary>Serial / IMEI numbers a tracking product's cashier captured (exactly
    /// <see cref="Quantity"/> codes). Carried into <see cref="LineItemSnapshot.SerialCodes"/> at
    /// post. Omitted when empty.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }
}
