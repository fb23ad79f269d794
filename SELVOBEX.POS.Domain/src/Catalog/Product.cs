/*
 * A catalog item with its numbers, names, category and unit links, prices, cost, tax settings,
 * stock level and flags. Its price, cost and quantity are plain settable values, and nothing in
 * this file computes or checks them.
 */
using System.ComponentModel.DataAnnotations.Schema;

using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class Product : SoftDeletableEntity
{
    public string ProductNumber { get; set; } = string.Empty;
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public Guid CategoryId { get; set; }
    public Category? Category { get; set; }
    public Guid UnitId { get; set; }
    public Unit? Unit { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal? AlternateSalePrice { get; set; }
    public decimal Cost { get; set; }
    /// <summary>
    /// The purchase line that the current cost is recorded as coming from, if any.
    /// </summary>
    public Guid? CostSourcePurchaseLineId { get; set; }
    public decimal? TaxRate { get; set; }
    public string? TaxCategory { get; set; }
    public string? TaxReasonCode { get; set; }
    public string? TaxReasonText { get; set; }
    public bool IsTaxable { get; set; } = true;
    public decimal ReorderLevel { get; set; }
    public decimal CurrentQuantity { get; set; }
    public string? ImagePath { get; set; }
    public string? Notes { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsScaleProduct { get; set; }
    public bool TracksSerialNumbers { get; set; }
    public Guid? DefaultSaleUnitId { get; set; }

    /// <summary>
    /// NotMapped keeps this value out of the database mapping. It lives only on the object in
    /// memory.
    /// </summary>
    [NotMapped]
    public Guid? OpeningWarehouseId { get; set; }
}
