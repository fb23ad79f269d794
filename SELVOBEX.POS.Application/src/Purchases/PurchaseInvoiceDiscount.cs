/*
 * Spreads one invoice-level purchase discount over the lines in proportion to their values,
 * rounded to halalas. Rounding leftovers go to the largest line so the parts add up to the
 * discount exactly: lines of 100 and 300 with a discount of 40 receive 10 and 30.
 */
namespace SELVOBEX.POS.Application.Purchases;

public static class PurchaseInvoiceDiscount
{
    /// <summary>Returns one discount per line value, in the same order; a zero discount clears all.</summary>
    public static decimal[] Allocate(IReadOnlyList<decimal> lineValues, decimal discount)
    {
        var result = new decimal[lineValues.Count];
        if (discount == 0 || result.Length == 0) return result;
        if (lineValues.Any(x => x < 0)) throw new ArgumentException("قيمة سطر سالبة / A line value is negative");
        var total = lineValues.Sum();
        if (discount < 0 || discount > total)
            throw new ArgumentException("الخصم يجب أن يكون بين صفر وإجمالي الفاتورة / The discount must be between zero and the invoice total");
        for (var i = 0; i < result.Length; i++)
            result[i] = Math.Round(discount * lineValues[i] / total, 2, MidpointRounding.AwayFromZero);
        // The remainder is at most a few halalas; the largest line absorbs it.
        var largest = 0;
        for (var i = 1; i < result.Length; i++) if (lineValues[i] > lineValues[largest]) largest = i;
        result[largest] += discount - result.Sum();
        return result;
    }
}
