using System;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>
/// One product lifted off the products table for the shelf-label printer. The
/// catalog read is the read model here, so no Domain crosses this
/// port.
/// </summary>
public sealed record ShelfLabelItem(
    Guid ProductId,
    Guid? UnitId,
    string ProductNumber,
    string Name,
    string? NameEn,
    string? UnitName,
    string? UnitNameEn,
    string? Barcode,
    decimal Price,
    bool IsTaxable,
    decimal? TaxRate,
    decimal? OldPrice = null,
    DateTime? ChangedAtUtc = null,
    string? Category = null);
