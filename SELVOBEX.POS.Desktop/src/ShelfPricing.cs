/*
 * Reads three tax settings once into an immutable record, whose fields then decide, per product,
 * whether VAT is added to the stored price and which caption appears under it. Money formats the
 * result for display.
 */
using System.Globalization;

using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

/// <summary>The rule for shelf-price labels. What is shown depends on two settings:
///   • Tax.Enabled. When VAT is off, every product shows its stored price whatever its Taxable flag says.
///   • Tax.PricesIncludeTax. When it is off, VAT is added on top of the stored price of a taxable product.</summary>
internal sealed record ShelfPricing(bool TaxEnabled, bool PricesIncludeTax, decimal DefaultRate)
{
    /// <summary>Reads Tax.Enabled through <see cref="TaxInclusivePricing.TaxEnabled"/>, Tax.PricesIncludeTax as a
    /// bool and Tax.DefaultRate as an invariant decimal. A rate that is missing or unreadable falls back to 15.</summary>
    internal static async Task<ShelfPricing> LoadAsync(IApplicationSettingsService settings)
    {
        // The settings are read one after another, each with its own awaited call; the raw text is
        // handed to TaxInclusivePricing.TaxEnabled unchanged.
        string? taxEnabledSetting = await settings.GetAsync("Tax.Enabled");
        bool enabled = TaxInclusivePricing.TaxEnabled(taxEnabledSetting);

        string? inclusive = await settings.GetAsync("Tax.PricesIncludeTax");
        // Missing or non-boolean text yields false, so prices count as before tax and Price adds
        // VAT to taxable products unless the setting reads true.
        bool includes = bool.TryParse(inclusive, out var flag) && flag;

        string? rate = await settings.GetAsync("Tax.DefaultRate");
        // Parsing with the invariant culture means "15.5" reads as 15.5 on any machine locale.
        // With the fallback of 15, a stored 10.00 with no product rate becomes 11.50 in Price.
        decimal tax = decimal.TryParse(rate, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 15m;

        return new ShelfPricing(enabled, includes, tax);
    }

    /// <summary>The price shown. Only a taxable product, with VAT enabled and prices not
    /// including it, carries VAT; otherwise the stored price is shown as it is.</summary>
    internal decimal Price(decimal stored, bool taxable, decimal? rate) =>
        TaxEnabled && !PricesIncludeTax && taxable
            ? decimal.Round(stored * (1m + (rate ?? DefaultRate) / 100m), 2, MidpointRounding.AwayFromZero)
            : stored;

    /// <summary>The caption under the price: whether the shown figure includes VAT.</summary>
    internal string Note(bool taxable) => TaxEnabled && taxable
        ? UiLanguage.T("شامل الضريبة", "VAT included")
        : UiLanguage.T("غير خاضع للضريبة", "No VAT");

    /// <summary><c>0.00 ⃁</c> — the amount with two decimals and the currency sign.</summary>
    internal static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture) + " ⃁";
}
