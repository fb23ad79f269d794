/*
 * Tests Code 128 symbol values and the two-decimal rule for currency amounts.
 */
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.Tests.Domain;

public class BarcodeTests
{
    [Fact]
    public void Code128_packs_digit_pairs_and_switches_to_code_b_for_an_odd_last_digit()
    {
        // Checksum 54 is 569 mod 103, where 569 is the start code 105 plus each value times its
        // position: 12·1 + 34·2 + 100·3 + 21·4.
        Assert.Equal(new[] { 105, 12, 34, 100, 21, 54, 106 }, Code128Encoding.Encode("12345"));
        Assert.Equal(new[] { 104, 'A' - 32, 'b' - 32, (104 + 33 + 66 * 2) % 103, 106 }, Code128Encoding.Encode("Ab"));
    }

    [Fact]
    public void Currency_amounts_refuse_more_than_two_decimals()
    {
        CurrencyAmount.RequirePrecision(10.500m, "amount");
        Assert.Throws<ArgumentException>(() => CurrencyAmount.RequirePrecision(10.505m, "amount"));
    }
}
