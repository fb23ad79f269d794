/*
 * Scales a receipt logo by the percentage chosen in the print settings (25 to 200, 100 = as
 * laid out). The limits of the image grow or shrink together and never pass the printable width.
 */
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

internal static class ReceiptLogoSizing
{
    internal static Image Apply(Image image, int percent, double maximumWidth)
    {
        var factor = Math.Clamp(percent, 25, 200) / 100d;
        static double Scale(double value, double factor) => double.IsNaN(value) || double.IsInfinity(value) ? value : value * factor;
        image.Width = Math.Min(Scale(image.Width, factor), maximumWidth);
        image.Height = Scale(image.Height, factor);
        image.MaxWidth = Math.Min(Scale(image.MaxWidth, factor), maximumWidth);
        image.MaxHeight = Scale(image.MaxHeight, factor);
        return image;
    }
}
