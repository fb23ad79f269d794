/*
 * Keeps amounts and quantities on one line in narrow receipt columns: when the text is wider than
 * the cell at the requested size, the size shrinks to fit, down to 60 % of it.
 */
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal static class ReceiptNumericFit
{
    internal static double Size(string text, double size, double available, FontFamily family, FontWeight weight)
    {
        if (string.IsNullOrEmpty(text) || available <= 0 || text.Contains('\n')) return size;
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1.0);
        var width = formatted.WidthIncludingTrailingWhitespace;
        return width <= available ? size : Math.Max(size * .6, size * available / width);
    }
}
