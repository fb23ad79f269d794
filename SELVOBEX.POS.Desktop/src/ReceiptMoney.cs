/*
 * Formats an already formatted amount for a receipt: the Saudi riyal sign follows the number when
 * the print options show the currency, otherwise the number prints alone.
 */
namespace SELVOBEX.POS.Desktop;

internal static class ReceiptMoney
{
    internal const string Symbol = "\u20c1";

    internal static string Format(string amount, bool showCurrency) => showCurrency ? amount + " " + Symbol : amount;
}
