/*
 * Computes the money figures of a sale. CalculateLine turns quantity, unit price, discount and tax
 * rate into gross, discount, taxable, tax and total amounts, each rounded to two decimals.
 * CalculateInvoice then sums a list of those line results into invoice totals and rounds each sum
 * again.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

public sealed record InvoiceLineCalculation(decimal Gross, decimal Discount, decimal TaxableAmount, decimal Tax, decimal Total);
public sealed record InvoiceCalculation(decimal Subtotal, decimal DiscountTotal, decimal TaxTotal, decimal GrandTotal);

public static class InvoiceCalculator
{
    public static InvoiceLineCalculation CalculateLine(decimal quantity, decimal unitPrice, decimal discountAmount, decimal taxRate)
    {
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity), "الكمية يجب أن تكون أكبر من صفر.");
        // The tax rate must be a percentage from 0 to 100 with at most two decimals. Every failure
        // in this check is reported against unitPrice.
        if (unitPrice < 0 || discountAmount < 0 || taxRate < 0 || taxRate > 100 || decimal.Round(taxRate, 2) != taxRate) throw new ArgumentOutOfRangeException(nameof(unitPrice), "القيم لا يمكن أن تكون سالبة.");
        var gross = Money(quantity * unitPrice);
        if (discountAmount > gross) throw new ArgumentException("الخصم لا يمكن أن يتجاوز قيمة السطر.", nameof(discountAmount));
        var discount = Money(discountAmount);
        var taxable = gross - discount;
        // Tax is taken on the already rounded taxable amount. For example, taxable 10.05 at 5
        // gives 0.5025, which rounds to 0.50.
        var tax = Money(taxable * taxRate / 100m);
        return new(gross, discount, taxable, tax, Money(taxable + tax));
    }

    public static InvoiceCalculation CalculateInvoice(IEnumerable<InvoiceLineCalculation> lines)
    {
        var items = lines.ToList(); return new(Money(items.Sum(x => x.Gross)), Money(items.Sum(x => x.Discount)), Money(items.Sum(x => x.Tax)), Money(items.Sum(x => x.Total)));
    }

    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
