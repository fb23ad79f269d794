/*
 * Defines an immutable record for one product's catalogue, price, tax, offer and unit data;
 * optional details default to null, zero or false, so callers need pass only the positional
 * fields.
 */
using System;
using System.Collections.Generic;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>
/// As a record, entries with equal values compare equal, and changed copies come from
/// with-expressions rather than mutation.
/// </summary>
public sealed record ProductListItem(
    Guid Id,
    string ProductNumber,
    string NameAr,
    string Barcode,
    string Category,
    string Unit,
    decimal SalePrice,
    decimal CurrentQuantity,
    decimal ReorderLevel,
    bool IsTaxable,
    decimal? TaxRate,
    bool IsActive,
    string? NameEn = null,
    string? CategoryEn = null,
    string? ImagePath = null,
    decimal OfferUnitDiscount = 0m,
    string? OfferName = null,
    bool OfferPercent = false,
    decimal OfferValue = 0m,
    Guid? CategoryId = null,
    string? OfferNameEn = null,
    string? TaxCategory = null,
    string? TaxReasonCode = null,
    string? TaxReasonText = null,
    string? UnitCode = null,
    bool IsScaleProduct = false
)
{
    public Guid? BaseUnitId { get; init; }

    public Guid? DefaultSaleUnitId { get; init; }

    /// <summary>
    /// Starts as an empty array, so readers can iterate it without a null check unless an
    /// initializer sets null.
    /// </summary>
    public IReadOnlyList<ProductUnitView> UnitChoices { get; init; } = Array.Empty<ProductUnitView>();

    public Guid? MatchedUnitId { get; init; }

    public bool IsFavorite { get; init; }

    public bool TracksSerialNumbers { get; init; }
}
