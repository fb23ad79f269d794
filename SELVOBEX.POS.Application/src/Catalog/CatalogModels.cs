/*
 * Immutable records that carry catalog entries, vehicle fitment criteria and results, and a
 * product's extra selling units; they hold no logic and compare by value.
 */
namespace SELVOBEX.POS.Application.Catalog;

public sealed record CatalogItem(
    Guid Id,
    string NameAr,
    string Secondary,
    int SortOrder,
    bool IsActive,
    string? ImagePath = null,
    string? StandardCode = null,
    string? NameEn = null,
    string Usage = "BOTH");

/// <summary>
/// Only Make is required; the other criteria may be null.
/// </summary>
public sealed record FitmentInput(
    string Make,
    string? Model,
    int? YearFrom,
    int? YearTo,
    string? Note);

public sealed record FitmentMatch(
    Guid ProductId,
    string ProductNumber,
    string? Name,
    string? NameEn,
    string? Barcode,
    decimal SalePrice,
    decimal Stock,
    string Vehicle,
    string? Note);

/// <summary>
/// IsActive defaults to true when omitted.
/// </summary>
public sealed record ProductUnitOptionInput(
    Guid UnitId,
    decimal BaseFactor,
    string? Barcode,
    decimal SalePrice,
    bool IsActive = true);

public sealed record ProductUnitConfigurationInput(
    IReadOnlyList<ProductUnitOptionInput> AdditionalUnits,
    Guid DefaultSaleUnitId);
