/*
 * Turns fixed-width numeric scale labels into sale quantities and net unit prices, and converts
 * package returns into whole device counts. A profile gives the prefix and field widths. Decode
 * checks the profile and the scanned text, verifies the optional mod-10 digit, and slices code,
 * weight, price and total into a ScaleLabel. Resolve takes that label with the product's price and
 * tax rate. It derives quantity from weight, or else from total, and picks a unit price that
 * reproduces the total to the cent. SerialQuantity is separate and keeps no state.
 */
using System.Globalization;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Domain.Catalog;

/// <summary>A validated scale prefix and fixed-width field map. Fields follow <see cref="Prefix"/>.</summary>
public sealed record ScaleBarcodeProfile
{
	/// <summary>Quantities derived from labels are rounded to three decimals.</summary>
	public const int QuantityDecimals = 3;
	/// <summary>A "20" price label: five-digit code, five-digit total in cents and one check digit.</summary>
	public static ScaleBarcodeProfile PriceLabel20(bool amountsIncludeTax) => new()
	{
		Enabled = true, Prefix = "20", CodeDigits = 5, WeightDigits = 0, PriceDigits = 0, TotalDigits = 5,
		SuffixDigits = 1, TotalDivisor = 100m, CheckDigit = true, AmountsIncludeTax = amountsIncludeTax,
	};
	/// <summary>Whether barcode scanning may decode weighted labels.</summary>
	public bool Enabled { get; init; }
	/// <summary>Numeric prefix selecting this profile.</summary>
	public string Prefix { get; init; } = "20";
	/// <summary>Digits encoding a short product code.</summary>
	public int CodeDigits { get; init; } = 5;
	/// <summary>Digits encoding weight.</summary>
	public int WeightDigits { get; init; } = 5;
	/// <summary>Digits encoding unit price.</summary>
	public int PriceDigits { get; init; }
	/// <summary>Digits encoding total.</summary>
	public int TotalDigits { get; init; }
	/// <summary>One trailing check digit where supported.</summary>
	public int SuffixDigits { get; init; } = 1;
	/// <summary>Weight scale, normally 1000 for grams/kilograms.</summary>
	public decimal WeightDivisor { get; init; } = 1_000m;
	/// <summary>Price scale, normally 100 for cents.</summary>
	public decimal PriceDivisor { get; init; } = 100m;
	/// <summary>Total scale, normally 100 for cents.</summary>
	public decimal TotalDivisor { get; init; } = 100m;
	/// <summary>Multiplier between encoded weight units and POS quantity.</summary>
	public decimal QuantityFactor { get; init; } = 1m;
	/// <summary>True when encoded price/total are gross amounts and POS recalculates tax.</summary>
	public bool AmountsIncludeTax { get; init; } = true;
	/// <summary>Enables the mod-10 check digit validation.</summary>
	public bool CheckDigit { get; init; }
	/// <summary>Total barcode length.</summary>
	public int Length => Prefix.Length + CodeDigits + WeightDigits + PriceDigits + TotalDigits + SuffixDigits;
	/// <summary>Rejects an inconsistent profile configuration.</summary>
	public void Validate()
	{
		// At least one of weight or total must be encoded, because Resolve needs one of them for
		// quantity, so a price-only layout is rejected. A check digit needs exactly one suffix
		// digit because Decode compares only the last character.
		if (Prefix.Length is < 1 or > 8 || Prefix.Any(c => c is < '0' or > '9') || CodeDigits is < 1 or > 16 ||
			new[] { WeightDigits, PriceDigits, TotalDigits, SuffixDigits }.Any(x => x is < 0 or > 12) || Length > 64 ||
			WeightDigits + TotalDigits == 0 || WeightDivisor <= 0 || PriceDivisor <= 0 || TotalDivisor <= 0 ||
			QuantityFactor <= 0 || CheckDigit && SuffixDigits != 1)
			throw new ArgumentException("نموذج باركود الميزان غير صحيح؛ تحقق من الخانات والعوامل وخانة التحقق. / Invalid scale barcode profile: check field sizes, divisors and check digit.");
	}
	/// <summary>Validates and splits a scanned label into its fields.</summary>
	public ScaleLabel Decode(string barcode)
	{
		Validate();
		if (!Enabled || barcode.Length != Length || !barcode.StartsWith(Prefix, StringComparison.Ordinal) || barcode.Any(c => c is < '0' or > '9'))
			throw new ArgumentException("الباركود لا يطابق نموذج الميزان؛ تحقق من الطول والبادئة. / Barcode does not match the scale length or prefix.");
		if (CheckDigit)
		{
			// Weights 3,1 from the right excluding the check digit; the check digit brings the sum to a multiple of 10
			var sum = 0;
			// The loop starts at the character before the check digit and includes the prefix.
			// That character gets weight 3, the next gets 1, and so on alternately towards the
			// left.
			for (var i = barcode.Length - 2; i >= 0; i--)
				sum += (barcode[i] - '0') * ((barcode.Length - 2 - i) % 2 == 0 ? 3 : 1);
			// The outer modulo turns a sum already divisible by ten into 0 instead of 10. For
			// example, sum 57 expects 3 and sum 60 expects 0.
			var expected = (10 - sum % 10) % 10;
			if (expected != barcode[^1] - '0')
				throw new ArgumentException("رقم تحقق الباركود غير صحيح. / Invalid barcode check digit.");
		}
		var offset = Prefix.Length;
		// Read takes digits from the shared offset and advances it, so the calls below must stay
		// in field order: code, weight, price, total. A width of zero returns null and leaves the
		// offset unchanged. Suffix digits are never read.
		decimal? Read(int digits, decimal divisor)
		{
			if (digits == 0) return null;
			// NumberStyles.None allows digits only; for example "01250" with divisor 1000 gives
			// 1.25.
			var value = decimal.Parse(barcode.AsSpan(offset, digits), NumberStyles.None, CultureInfo.InvariantCulture) / divisor;
			offset += digits;
			return value;
		}
		var code = barcode.Substring(offset, CodeDigits);
		offset += CodeDigits;
		var weight = Read(WeightDigits, WeightDivisor);
		var price = Read(PriceDigits, PriceDivisor);
		var total = Read(TotalDigits, TotalDivisor);
		// Relational patterns never match null, so absent fields pass and only a present field
		// equal to zero fails.
		if (weight is <= 0 || price is <= 0 || total is <= 0)
			throw new ArgumentException("الوزن والسعر والإجمالي المضمّن يجب أن تكون أكبر من صفر. / Encoded weight, price and total must be positive.");
		return new ScaleLabel(code, weight, price, total);
	}
	/// <summary>Converts encoded money fields to net POS amounts and quantity.</summary>
	public (decimal Quantity, decimal UnitPrice) Resolve(ScaleLabel label, decimal productPrice, decimal taxRate)
	{
		var factor = AmountsIncludeTax ? 1m + taxRate / 100m : 1m;
		// This stays null when the label has no price field. At 15 percent with tax-inclusive
		// amounts, 11.50 becomes 10.00 before QuantityFactor divides it.
		var encodedUnitPrice = label.Price / factor / QuantityFactor;
		var unitPrice = encodedUnitPrice ?? productPrice;
		decimal quantity;
		if (label.Weight is { } weight)
		{
			// Quantity rounds to three decimals and never drops below 0.001, so the later
			// divisions by quantity cannot divide by zero.
			quantity = Quantity(weight * QuantityFactor);
		}
		else if (label.Total is { } totalForQuantity && unitPrice > 0)
		{
			// Example at zero tax: a total of 12.50 with a unit price of 2.50 gives quantity
			// 5.000.
			quantity = Quantity(Net(totalForQuantity, taxRate) / unitPrice);
		}
		else
		{
			// Validate ensures that weight or total exists, so this is reached only when there is
			// no weight and the unit price is not positive.
			throw new ArgumentException("يلزم سعر صالح لحساب الكمية من الإجمالي. / A valid unit price is required to derive quantity from total.");
		}
		if (label.Total is not { } amount) return (quantity, Price(unitPrice));
		// When weight, price and total are all encoded, weight times price rounded to cents must
		// be within one cent of the total. Weight 1.234 at 5.00 gives 6.17, so a total of 6.18
		// passes and 6.19 fails.
		if (label is { Weight: { } encodedWeight, Price: { } encodedPrice } && Math.Abs(Math.Round(encodedWeight * encodedPrice, 2, MidpointRounding.AwayFromZero) - amount) > 0.01m)
			throw new ArgumentException("قيم الوزن والسعر والإجمالي في الملصق غير متطابقة. / Label weight, price and total do not match.");
		// When the label counts as tax-inclusive, the encoded total is used unchanged as the
		// target. Otherwise it goes through Net first.
		var expectedNet = PriceIncludesTax(label, taxRate) ? amount : Net(amount, taxRate);
		// The unit price is recomputed from the target so that quantity times price rounds back to
		// it. For example, 1.00 over quantity 300 gives 0.0033 at four decimals, which yields only
		// 0.99. Six decimals give 0.003333, which yields 1.00.
		var totalUnitPrice = Math.Round(expectedNet / quantity, 4, MidpointRounding.AwayFromZero);
		// Use finer precision when the rounded unit price does not reproduce the net total.
		if (Money(quantity * totalUnitPrice) != expectedNet)
			totalUnitPrice = Math.Round(expectedNet / quantity, 6, MidpointRounding.AwayFromZero);
		if (Money(quantity * totalUnitPrice) != expectedNet)
			totalUnitPrice = Math.Round(expectedNet / quantity, 10, MidpointRounding.AwayFromZero);
		return (quantity, totalUnitPrice);
	}
	/// <summary>Whether a label's amounts are treated as tax-inclusive, ignoring the product's tax flag.</summary>
	public bool PriceIncludesTax(ScaleLabel label, decimal taxRate)
		=> PriceIncludesTax(label, taxRate, false);
	/// <summary>Whether an encoded label follows this profile's tax setting or a product's normal tax flag.</summary>
	public bool PriceIncludesTax(ScaleLabel label, decimal taxRate, bool productPricesIncludeTax)
	{
		if (taxRate <= 0) return false;
		// With a total, the profile setting decides. Without one, only a weighed label that takes
		// its price from the product follows the product flag.
		return label.Total is null
			? productPricesIncludeTax && label.Weight is not null && label.Price is null
			: AmountsIncludeTax;
	}
	static decimal Money(decimal value)
		=> Math.Round(value, 2, MidpointRounding.AwayFromZero);
	static decimal Quantity(decimal value)
		=> Math.Max(0.001m, Math.Round(value, QuantityDecimals, MidpointRounding.AwayFromZero));
	static decimal Price(decimal value)
		=> Math.Round(value, 4, MidpointRounding.AwayFromZero);
	/// <summary>
	/// Tax is removed only when amounts include tax and the rate is nonzero, and the result is
	/// never below 0.01.
	/// </summary>
	decimal Net(decimal amount, decimal taxRate)
		=> AmountsIncludeTax && taxRate != 0 ? Math.Max(0.01m, TaxInclusivePricing.NetOf(amount, taxRate)) : amount;
	/// <summary>Compares codes after trimming and removing leading zeros; the barcode is compared only when present.</summary>
	public static bool MatchesCode(string code, string productNumber, string? barcode)
		=> Normalize(code) == Normalize(productNumber) || !string.IsNullOrWhiteSpace(barcode) && Normalize(code) == Normalize(barcode);
	/// <summary>
	/// Trimming and dropping leading zeros makes "00123" match "123".
	/// </summary>
	static string Normalize(string code) => code.Trim().TrimStart('0');
}
/// <summary>Fields decoded from a validated scale barcode.</summary>
public sealed record ScaleLabel(string ProductCode, decimal? Weight, decimal? Price, decimal? Total);
/// <summary>Converts package units to devices without accepting a leftover that cannot issue a whole device.</summary>
public static class SerialQuantity
{
	static decimal Whole(decimal value, decimal factor)
	{
		var rounded = decimal.Round(value, 0, MidpointRounding.AwayFromZero);
		// A non-integer always fails when factor is 1 or less. With a larger factor, a gap up to
		// 1e-12 is accepted, so (1/3)*3, which is 0.999... in decimal, rounds to 1.
		if (value != rounded && (factor <= 1 || Math.Abs(value - rounded) > 0.000000000001m))
			throw new ArgumentException("كمية الأجهزة الأساسية يجب أن تكون عددًا صحيحًا / Device quantity must be a whole number");
		return rounded;
	}
	/// <summary>Computes remaining packages after returning an exact number of devices.</summary>
	public static (decimal RemainingPackages, decimal DeviceCount) Return(decimal issued, decimal returned, decimal requested, decimal factor)
	{
		if (issued <= 0 || returned < 0 || requested <= 0 || factor <= 0) throw new ArgumentException("Invalid device return quantity");
		var remainingDevices = Whole((issued - returned) * factor, factor);
		var deviceCount = Whole(requested * factor, factor);
		if (deviceCount < 1 || deviceCount > remainingDevices)
			throw new ArgumentException("كمية الأجهزة تتجاوز المتبقي / Device count exceeds remaining stock");
		// When the request covers every remaining device, the exact package remainder is returned,
		// so no division leftover appears. Example: issued 2, returned 0.5 and factor 12 leave 18
		// devices. Requested 0.25 gives (0.25, 3), and requested 1.5 gives (1.5, 18).
		return (deviceCount == remainingDevices ? issued - returned : deviceCount / factor, deviceCount);
	}
}
