/*
 * Prices purchase lines with VAT, a discount and partly recoverable input tax. Calculate runs one
 * line through the tax-inclusive or tax-exclusive line calculator, then splits the tax into a
 * recoverable share and a share kept in inventory cost. PriceFromTotal works backwards from an
 * entered line total, trying candidate unit prices until Calculate reproduces that total exactly.
 * Catalog gives an unrounded base price and estimated unit cost for catalogue use. The three keys
 * name the settings for inclusive pricing and the recovery percent.
 */
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Domain.Catalog;

public static class PurchasePricing
{
    public const string ProductInclusiveKey = "Products.PurchasePriceIncludesTax";
    public const string PurchaseInclusiveKey = "Purchases.PricesIncludeTax";
    public const string RecoveryKey = "Purchases.InputVatRecoveryPercent";

    public static decimal PriceFromTotal(decimal quantity, decimal total,
        decimal discount, decimal rate, bool inclusive)
    {
        // The total must already be in whole cents and the rate must have at most two decimals,
        // because the search below compares totals for exact equality.
        if (quantity <= 0 || total < 0 || discount < 0 || rate is < 0 or > 100
            || Math.Round(rate, 2) != rate
            || Math.Round(total, 2, MidpointRounding.AwayFromZero) != total)
            throw new ArgumentException(
                "Enter a non-negative total with at most two decimal places and " +
                "a positive quantity.");
        discount = Math.Round(discount, 2, MidpointRounding.AwayFromZero);

        var subtotal = inclusive
            ? total
            // Keep the only rounded pre-tax value. A second percentage rounding
            // later in the reverse multiplication could change the final cost.
            : Math.Round(total / (1m + rate / 100m), 2, MidpointRounding.AwayFromZero);
        // Reverse equal-allocation rounding when one unit absorbed the cent.
        foreach (var adjustment in new[] { 0m, .01m, -.01m, .02m, -.02m })
        {
            var grossAfterDiscount = subtotal + adjustment;
            if (grossAfterDiscount < 0) continue;
            // Adds the discount back to the after-discount amount before dividing, so an amount of
            // 100 with a discount of 10 over quantity 4 gives 27.5 per unit.
            var unclampedPrice = (grossAfterDiscount + discount) / quantity;
            foreach (var candidatePrice in new[] {
                Math.Round(unclampedPrice, 4, MidpointRounding.AwayFromZero),
                // Calculate shows extended amounts to two decimals, so this
                // protects rounded-display totals that four decimals can
                // miss. The unrounded fallback covers non-terminating prices.
                Math.Round(unclampedPrice, 12, MidpointRounding.AwayFromZero),
                unclampedPrice })
            {
            // Skips prices whose rounded extended amount would be smaller than the discount.
            if (Math.Round(quantity * candidatePrice, 2, MidpointRounding.AwayFromZero)
                < discount) continue;
            // Recovery is passed as 100 only because this check reads Calculation alone, which is
            // computed before recovery is applied.
            var exact = Calculate(quantity, candidatePrice, discount, rate,
                inclusive, 100m).Calculation;
            if (exact.Total == total) return candidatePrice;
            }
        }
        throw new ArgumentException(
            "This total cannot be represented with the current VAT and discount rounding.");
    }

    public sealed record Result(decimal UnitPrice, InvoiceLineCalculation Calculation,
        decimal RecoverableTax, decimal InventoryCost);

    public static Result Calculate(decimal quantity, decimal enteredPrice, decimal enteredDiscount,
        decimal rate, bool inclusive, decimal recoveryPercent)
    {
        if (recoveryPercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(recoveryPercent));
        var (basePrice, calculation) = inclusive
            ? TaxInclusivePricing.CalculateLine(quantity, enteredPrice, enteredDiscount, rate)
            : (enteredPrice, InvoiceCalculator.CalculateLine(quantity, enteredPrice, enteredDiscount, rate));
        // For example, tax of 15.00 with 40 percent recovery gives 6.00 recoverable, so inventory
        // cost is the taxable amount plus 9.00.
        var recoverable = Math.Round(calculation.Tax * recoveryPercent / 100m, 2,
            MidpointRounding.AwayFromZero);
        return new(basePrice, calculation, recoverable,
            calculation.TaxableAmount + calculation.Tax - recoverable);
    }

    public static (decimal BasePrice, decimal EstimatedCost) Catalog(decimal enteredPrice,
        decimal rate, bool inclusive, decimal recoveryPercent)
    {
        if (enteredPrice < 0 || rate < 0 || recoveryPercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(enteredPrice));
        // For example, 115 inclusive at 15 percent gives a base of 100 and tax of 15, and with 40
        // percent recovery the cost is 100 + 15 × 0.6 = 109. None of these values are rounded.
        var basePrice = inclusive && rate > 0
            ? enteredPrice / (1m + rate / 100m)
            : enteredPrice;
        var tax = inclusive
            ? enteredPrice - basePrice
            : basePrice * rate / 100m;
        return (basePrice, basePrice + tax * (1m - recoveryPercent / 100m));
    }
}
