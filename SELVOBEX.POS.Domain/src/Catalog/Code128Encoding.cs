/*
 * Turns a label value into Code 128 symbol values in the order start, data, checksum, stop. It
 * also gives the symbol's width in modules.
 */
using System.Linq;

namespace SELVOBEX.POS.Domain.Catalog;

public static class Code128Encoding
{
    public static IReadOnlyList<int> Encode(string value)
    {
        BarcodeLabelLayout.ValidateBarcode(value);
        // Code C (start 105) packs digit pairs and is chosen only for all-digit values of at least
        // four characters. Anything else uses Code B (start 104), where each value is the
        // character code minus 32.
        var numeric = value.Length >= 4 && value.All(char.IsAsciiDigit);
        var values = new List<int> { numeric ? 105 : 104 };
        if (numeric)
        {
            var pairs = value.Length / 2;
            for (var i = 0; i < pairs; i++)
            {
                values.Add((value[i * 2] - '0') * 10 + value[i * 2 + 1] - '0');
            }

            // For an odd number of digits, 100 switches to Code B for the last digit. For example,
            // "12345" gives 105, 12, 34, 100, 21.
            if (value.Length % 2 != 0)
            {
                values.Add(100);
                values.Add(value[^1] - 32);
            }
        }
        else
        {
            foreach (var character in value)
            {
                values.Add(character - 32);
            }
        }

        // The start value has weight 1 and each later value is weighted by its position. The sum
        // is taken mod 103.
        var checksum = values[0];
        for (var i = 1; i < values.Count; i++)
        {
            checksum += values[i] * i;
        }

        values.Add(checksum % 103);
        values.Add(106);
        return values;
    }

    public static int Modules(string value)
    {
        // Each symbol except the stop takes 11 modules, the stop takes 13, and 20 more are added.
        return 11 * (Encode(value).Count - 1) + 13 + 20;
    }
}
