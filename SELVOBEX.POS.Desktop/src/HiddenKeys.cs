/*
 * Which receipt sections a design may hide. A tax invoice must keep what the tax authority
 * requires on it (title, number, date, seller and VAT number, the tax and grand totals and the QR
 * code), so those keys cannot be hidden on fiscal receipts; everything else can.
 */
namespace SELVOBEX.POS.Desktop;

internal static class HiddenKeys
{
    private static readonly HashSet<string> Fiscal = new(StringComparer.OrdinalIgnoreCase)
    {
        "TITLE", "NUMBER", "DATE", "COMPANY", "SELLER_NAME", "VAT_HEADER", "VAT_NUMBER", "VAT",
        "TAX", "TOTAL_LABEL", "TOTAL_VALUE", "GRAND", "QR"
    };

    internal static bool Hideable(string key, bool fiscal) => !fiscal || !Fiscal.Contains(key);
}
