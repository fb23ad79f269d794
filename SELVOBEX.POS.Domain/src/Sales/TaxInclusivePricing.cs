/*
 * Prices entered with VAT included. CalculateLine takes a tax-inclusive unit price and discount,
 * keeps the inclusive line total the customer sees (quantity x price - discount, in cents) and
 * splits it into the exclusive figures InvoiceCalculator would give, plus the net unit price.
 * NetOf removes VAT from one amount; TaxEnabled reads the Tax.Enabled setting (missing = on).
 */
namespace SELVOBEX.POS.Domain.Sales;

public static class TaxInclusivePricing
{
    public static (decimal NetUnitPrice, InvoiceLineCalculation Excl) CalculateLine(
        decimal quantity, decimal grossUnitPrice, decimal grossDiscount, decimal taxRate)
    {
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity), "الكمية يجب أن تكون أكبر من صفر.");
        if (grossUnitPrice < 0 || grossDiscount < 0 || taxRate < 0 || taxRate > 100 || decimal.Round(taxRate, 2) != taxRate) throw new ArgumentOutOfRangeException(nameof(grossUnitPrice), "القيم لا يمكن أن تكون سالبة.");
        var grossIncl = Money(quantity * grossUnitPrice);
        var discountIncl = Money(grossDiscount);
        if (discountIncl > grossIncl) throw new ArgumentException("الخصم لا يمكن أن يتجاوز قيمة السطر.", nameof(grossDiscount));
        // For example, 2 x 11.50 at 15% with no discount: total 23.00, taxable 20.00, tax 3.00,
        // net unit price 10.00. The tax is the remainder, so taxable + tax always equals the total.
        var total = grossIncl - discountIncl;
        var taxable = Money(NetOf(total, taxRate));
        var gross = Money(NetOf(grossIncl, taxRate));
        var netUnit = decimal.Round(NetOf(grossUnitPrice, taxRate), 6, MidpointRounding.AwayFromZero);
        return (netUnit, new InvoiceLineCalculation(gross, gross - taxable, taxable, total - taxable, total));
    }

    /// Amount without VAT, unrounded: 115 at 15 gives 100.
    public static decimal NetOf(decimal grossAmount, decimal taxRate)
        => taxRate == 0 ? grossAmount : grossAmount * 100m / (100m + taxRate);

    /// Tax.Enabled as stored: only a readable "false" turns VAT off.
    public static bool TaxEnabled(string? setting)
        => !bool.TryParse(setting, out var enabled) || enabled;

    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
