/*
 * A catalog category with an Arabic name, an optional English name, an image, a sort order, an
 * active flag and its products.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class Category : SoftDeletableEntity
{
    public string NameAr { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string Usage { get; set; } = "BOTH";
    public string? ImagePath { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<Product> Products { get; set; } = [];
}
