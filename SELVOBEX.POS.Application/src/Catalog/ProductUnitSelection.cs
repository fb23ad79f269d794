/*
 * Resolves which unit a product line uses when sold or bought. Each entry point picks a unit id
 * through its own fallback order. The shared selector then returns the matching active choice
 * after checking its definition and its base factor.
 */
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Catalog;

public static class ProductUnitSelection
{
    /// <summary>
    /// For a sale the fallback runs from the requested unit to the matched unit, then the default
    /// sale unit, then the base unit.
    /// </summary>
    public static ProductUnitView ForSale(
        ProductListItem product,
        Guid? requestedUnitId = null) =>
        Select(product, requestedUnitId ?? product.MatchedUnitId ?? product.DefaultSaleUnitId ?? product.BaseUnitId);

    /// <summary>
    /// A purchase skips the default sale unit, so it uses the matched unit or else the base unit.
    /// </summary>
    public static ProductUnitView ForPurchase(
        ProductListItem product,
        Guid? requestedUnitId = null) =>
        Select(product, requestedUnitId ?? product.MatchedUnitId ?? product.BaseUnitId);

    private static ProductUnitView Select(ProductListItem product, Guid? id)
    {
        // A constructed input fixture may carry no options at all. A carried
        // default unit, by contrast, is an operational contract and must not
        // silently fall back to the aggregate's unit-of-one.
        if (product.UnitChoices.Count == 0)
        {
            if (product.DefaultSaleUnitId is not null || id is not null)
            {
                throw new InvalidOperationException(
                    "بيانات الوحدات غير مكتملة؛ حدّث قائمة الأصناف / Incomplete units; refresh the catalog");
            }
            return null!;
        }

        // An id with no active match throws, and so does a null id. Two active matches make
        // SingleOrDefault throw as well.
        var unit = product.UnitChoices.SingleOrDefault(x =>
            x.UnitId == id && x.IsActive)
            ?? throw new InvalidOperationException(
                "وحدة الصنف غير متاحة؛ راجع الإعدادات / Item unit unavailable; review its configuration");

        // The instance is discarded, so only its constructor's checks matter here.
        _ = new ProductUnitDefinition(
            unit.UnitId,
            unit.Name,
            unit.StandardCode,
            unit.BaseFactor,
            unit.Barcode,
            unit.SalePrice,
            true);

        // For example, a base unit with factor 12 throws.
        if (unit.UnitId == product.BaseUnitId && unit.BaseFactor != 1)
        {
            throw new InvalidOperationException(
                "معامل الوحدة الأساسية غير صحيح / Invalid base-unit factor");
        }
        return unit;
    }
}
