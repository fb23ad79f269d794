/*
 * Rejects money values that have more than two decimal places.
 */
namespace SELVOBEX.POS.Domain.Common;

public static class CurrencyAmount
{
    public static void RequirePrecision(decimal value, string parameterName)
    {
        // 10.50m passes; 10.505m rounds to 10.51m, which is unequal, so it throws. 10.500m equals
        // 10.50m in decimal comparison, so it passes.
        if (decimal.Round(value, 2, MidpointRounding.AwayFromZero) != value)
            throw new ArgumentException("المبلغ النقدي يقبل منزلتين عشريتين فقط؛ لا تقبل كسور الهللة / Currency amounts must use at most two decimal places", parameterName);
    }
}
