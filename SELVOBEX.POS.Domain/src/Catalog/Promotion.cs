/*
 * A soft-deletable promotion for a product or category over a time window. It gives a per-unit
 * discount that never exceeds the price.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

public sealed class Promotion : SoftDeletableEntity
{
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public Guid? ProductId { get; set; }
    public Guid? CategoryId { get; set; }
    public bool Percent { get; set; } = true;
    public decimal Value { get; set; }
    public DateTime StartsUtc { get; set; }
    public DateTime EndsUtc { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// For example, 15 percent on a price of 10 gives 1.50, while a fixed Value of 12 on a price of
    /// 10 is capped at 10.
    /// </summary>
    public decimal UnitDiscount(decimal price) => Math.Round(
        Math.Min(price, Percent ? price * Value / 100m : Value), 2, MidpointRounding.AwayFromZero);
}
