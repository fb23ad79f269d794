/*
 * Turns a purchase quantity into a label count: whole quantities up to 10,000 give that count, and
 * fractional or larger ones give null.
 */
namespace SELVOBEX.POS.Domain.Catalog;

public static class PurchaseLabelCopies
{
    public static int? FromQuantity(decimal quantity)
    {
        if (quantity <= 0)
            throw new ArgumentException(
                "كمية الشراء يجب أن تكون موجبة / Purchase quantity must be positive");
        return quantity == decimal.Truncate(quantity) && quantity <= 10_000
            ? (int?)quantity
            : null;
    }
}
