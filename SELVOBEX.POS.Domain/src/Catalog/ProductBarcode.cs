/*
 * An extra barcode for a product, optionally tied to a unit and a note.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class ProductBarcode : AuditableEntity
{
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public Guid? UnitId { get; set; }
    public string? Note { get; set; }
}
