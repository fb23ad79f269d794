/*
 * Backs out a unit price from a line amount the user typed. It then multiplies that price back to
 * show which line total it really yields and how far that total is from the request.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

/// Derives the unit price from a requested line amount, kept at six decimals,
/// and the line total it reconstructs.
public sealed record LinePriceFromAmount(decimal UnitPrice, decimal ReconstructedAmount, decimal RoundingDifference)
{
    public static LinePriceFromAmount Calculate(decimal quantity, decimal requestedAmount)
    {
        if (quantity <= 0) throw new ArgumentException("الكمية يجب أن تكون أكبر من صفر / Quantity must be positive");
        if (requestedAmount < 0) throw new ArgumentException("المجموع لا يمكن أن يكون سالبًا / Amount cannot be negative");
        CurrencyAmount.RequirePrecision(requestedAmount, nameof(requestedAmount));
        // For quantity 3 and amount 10.00, the unit price is 3.333333. Multiplied back, that is
        // 9.999999, which rounds to 10.00, so the difference is 0.
        var unit = decimal.Round(requestedAmount / quantity, 6, MidpointRounding.AwayFromZero);
        var reconstructed = decimal.Round(quantity * unit, 2, MidpointRounding.AwayFromZero);
        return new(unit, reconstructed, reconstructed - requestedAmount);
    }
}
