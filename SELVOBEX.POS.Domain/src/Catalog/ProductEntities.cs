/*
 * Catalog entities for storage: product models with sizes and colors held as pipe-delimited
 * strings, variants tying a model to a concrete product by size and color, modifiers with group,
 * choice and price settings, warranty templates and per-product warranty options, price change
 * records, serials with their events, and per-product unit options. The entities are plain
 * settable properties that refer to each other by Guid, apart from ProductModifier, which also
 * carries a Product navigation. Split and Join on ProductModel are the read and write pair for the
 * Sizes and Colors strings.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class ProductModel : AuditableEntity
{
    public string NameEn { get; set; } = null!;
    public Guid CategoryId { get; set; }
    public Guid UnitId { get; set; }
    /// <summary>
    /// A null input gives an empty list, and entries are trimmed with blanks dropped, so "S| M||L "
    /// reads back as S, M and L.
    /// </summary>
    public static IReadOnlyList<string> Split(string? values) =>
        (values ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Trims each value, drops blank ones and removes duplicates ignoring case, keeping the first
    /// spelling: Red, " red", "", Blue gives "Red|Blue".
    /// </summary>
    public static string Join(IEnumerable<string> values) =>
        string.Join("|", values.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));

    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Sizes and Colors hold Join output and are read back through Split.
    /// </summary>
    public string Sizes { get; set; } = string.Empty;
    public string Colors { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}

public sealed class ProductModelVariant : AuditableEntity
{
    public Guid ModelId { get; set; }
    public Guid ProductId { get; set; }
    public string Size { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}
public sealed class ProductModifier : SoftDeletableEntity
{
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string GroupNameAr { get; set; } = "";
    public string GroupNameEn { get; set; } = "";
    public bool SingleChoice { get; set; }
    public bool Required { get; set; }
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}


public sealed class WarrantyTemplate : AuditableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string Kind { get; set; } = "SHOP"; public string? Provider { get; set; }
    public int Months { get; set; }
    public WarrantyStart Start { get; set; } public string? ClaimMethod { get; set; }
    public string? Terms { get; set; } public bool ShowOnInvoice { get; set; } = true;
    public bool IsActive { get; set; } = true;
}

public sealed class ProductWarrantyOption : AuditableEntity
{
    public Guid ProductId { get; set; }
    public Guid TemplateId { get; set; } public bool IsDefault { get; set; }
}

public sealed class ProductPriceChange : AuditableEntity
{
    public Guid ProductId { get; set; }
    public Guid? UnitId { get; set; }
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
}

public sealed class ProductSerial : AuditableEntity
{
    public Guid ProductId { get; set; } public Guid WarehouseId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string NormalizedNumber { get; set; } = string.Empty;
    public ProductSerialState State { get; set; }
    public Guid? PurchaseLineId { get; set; } public Guid? SaleLineId { get; set; } public decimal AcquisitionCost { get; set; }
}

public sealed class ProductSerialEvent : AuditableEntity
{
    public Guid SerialId { get; set; } public Guid ProductId { get; set; } public Guid WarehouseId { get; set; }
    public string Kind { get; set; } = ""; public Guid ReferenceId { get; set; } public Guid? ReferenceLineId { get; set; } public decimal AcquisitionCost { get; set; }
}

/// <summary>
/// Unlike ProductUnitDefinition, this entity checks nothing: a zero or negative BaseFactor or a
/// barcode with spaces is stored exactly as assigned.
/// </summary>
public sealed class ProductUnitOption : AuditableEntity
{
    public Guid ProductId { get; set; }
    public Guid UnitId { get; set; }
    public decimal BaseFactor { get; set; }
    public string? Barcode { get; set; }
    public decimal SalePrice { get; set; }
    public bool IsActive { get; set; } = true;
}
