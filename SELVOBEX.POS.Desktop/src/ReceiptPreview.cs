/*
 * Sample receipt data for previews outside the designer: the settings print page and the
 * printer cards render a sale built from the saved print options, never a real invoice. The font
 * lists feed the designer's font boxes, where the default entry stands for the receipt font.
 */
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal static class ReceiptPreview
{
    /// <summary>The label of the receipt's own font; choosing it stores an empty family.</summary>
    internal static string DefaultFont => UiLanguage.T("الخط الافتراضي", "Default font");

    /// <summary>The default entry first, then the installed font families by name.</summary>
    internal static IEnumerable<string> AvailableFonts
        => new[] { DefaultFont }.Concat(Fonts.SystemFontFamilies.Select(x => x.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));

    /// <summary>
    /// A sample sale carrying the seller data of the options; settings are read only when no
    /// options are passed.
    /// </summary>
    internal static async Task<SaleReceipt> FromSettingsAsync(IApplicationSettingsService settings, ReceiptPrintOptions? options = null)
    {
        options ??= await ReceiptPrintOptions.LoadAsync(settings, false);
        return ReceiptSamples.Create(options, "SALE").Receipt;
    }
}
