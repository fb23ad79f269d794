/*
 * Lets one ledger-row binding yield either the Visibility of its view action, when the parameter
 * is "visibility", or the action caption, with both decisions delegated to LedgerDocumentView.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal sealed class LedgerActionConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-row value yields Collapsed even when a caption was requested.
        if (value is not LedgerRow row) return Visibility.Collapsed;
        return parameter as string == "visibility"
            ? LedgerDocumentView.Allowed(row) ? Visibility.Visible : Visibility.Collapsed
            : LedgerDocumentView.Caption(row);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
