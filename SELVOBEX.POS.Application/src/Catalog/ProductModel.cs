/*
 * Immutable records describe a product model as size and colour lists plus flat variant cells, and
 * Cell finds a variant by its size and colour pair.
 */
namespace SELVOBEX.POS.Application.Catalog;

public sealed record ProductModelCell(Guid ProductId, string Size, string Color,
    string ProductNumber, string Name, string? Barcode,
    decimal SalePrice, decimal Stock, bool IsActive);

public sealed record ProductModelMatrix(Guid Id, string Name, string? NameEn,
    Guid CategoryId, Guid UnitId,
    IReadOnlyList<string> Sizes, IReadOnlyList<string> Colors,
    IReadOnlyList<ProductModelCell> Cells)
{
    /// <summary>
    /// Scans Cells in order using exact, case-sensitive string equality; returns null when no cell
    /// matches and the first cell if a pair repeats.
    /// </summary>
    public ProductModelCell? Cell(string size, string color)
        => Cells.FirstOrDefault(x => x.Size == size && x.Color == color);
}
