/*
 * Converts a bound boolean into a product-type label in the current UI language: true gives the
 * scale label, anything else the stock label; ConvertBack is unsupported.
 */
using System.Globalization;
using System.Windows.Data;

namespace SELVOBEX.POS.Desktop;

internal sealed class ProductTypeNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool weighted && weighted
            ? UiLanguage.T("ميزاني", "Scale")
            : UiLanguage.T("مخزني", "Stock");

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
