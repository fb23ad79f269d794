/*
 * Divides a purchase's net amount by its base-unit quantity to get a unit cost rounded to four
 * decimals, so 10 over 3 gives 3.3333.
 */
namespace SELVOBEX.POS.Domain.Catalog;

public static class PurchaseUnitCost
{
    public static decimal FromNetAmount(decimal netAmount, decimal baseQuantity)
    {
        if (netAmount < 0 || baseQuantity <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(baseQuantity),
                "قيمة أو كمية تكلفة الشراء غير صحيحة / Invalid purchase-cost amount or quantity");
        return decimal.Round(netAmount / baseQuantity, 4, MidpointRounding.AwayFromZero);
    }
}
