/*
 * Spreads a discount over lines in proportion to each line's capacity, working in whole cents.
 * Each line first gets the floor of its share. The leftover cents then go one at a time to the
 * lines with the largest remainders, ties going to the lower index, and no line ever gets more
 * than its capacity.
 */
namespace SELVOBEX.POS.Domain.Sales;

public static class InvoiceDiscountAllocation
{
    public static decimal[] Allocate(IReadOnlyList<decimal> capacities, decimal amount)
    {
        if (amount < 0 || decimal.Round(amount, 2) != amount || capacities.Any(c => c < 0 || decimal.Round(c, 2) != c)) throw new ArgumentException("الخصم والقيم مبالغ موجبة بمنزلتين عشريتين كحد أقصى / Amounts must be nonnegative with at most two decimals");
        var caps = capacities.Select(c => (long)(c * 100m)).ToArray();
        var total = caps.Sum(); var wanted = (long)(amount * 100m);
        if (wanted > total) throw new ArgumentException("الخصم يتجاوز قيمة الفاتورة / Discount exceeds the invoice value");
        // Returning early when nothing is wanted also avoids dividing by a zero total. A zero
        // total can only reach this point with a zero amount, because a larger amount has already
        // thrown.
        var allocated = new long[caps.Length]; if (wanted == 0) return new decimal[caps.Length];
        // For capacities 1.00 and 2.00 and amount 0.10, the floors are 3 and 6 cents, with
        // remainders 100 and 200. The spare cent goes to the second line, giving 0.03 and 0.07.
        var remainders = new long[caps.Length]; for (var i=0;i<caps.Length;i++){ allocated[i]=(long)Math.Floor((decimal)wanted*caps[i]/total); remainders[i]=(long)((decimal)wanted*caps[i]%total);} 
        var left=wanted-allocated.Sum();var order=Enumerable.Range(0,caps.Length).OrderByDescending(i=>remainders[i]).ThenBy(i=>i).ToArray();
        while(left>0) foreach(var i in order){ if(left==0)break; if(allocated[i]<caps[i]){allocated[i]++;left--;}}
        return allocated.Select(s=>s/100m).ToArray();
    }
}
