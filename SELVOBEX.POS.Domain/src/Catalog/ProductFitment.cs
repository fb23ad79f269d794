/*
 * A vehicle a product fits, given by make, model and an optional year range where either bound may
 * be empty.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class ProductFitment : AuditableEntity
{
    public Guid ProductId { get; set; }
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int? YearFrom { get; set; }
    public int? YearTo { get; set; }
    public string? Note { get; set; }
}
