/*
 * A unit of measure with Arabic and English names, a symbol, an optional standard code and the
 * products that use it.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class Unit : SoftDeletableEntity
{
    public string NameAr { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string? StandardCode { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<Product> Products { get; set; } = [];
}
