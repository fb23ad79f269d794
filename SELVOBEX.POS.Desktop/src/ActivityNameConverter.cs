/*
 * Turns a bound activity value into its English display name through BusinessActivity.Name;
 * converting back leaves the source unchanged.
 */
using System.Globalization;
using System.Windows.Data;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Desktop;

internal sealed class ActivityNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => BusinessActivity.Name(value as string, UiLanguage.English);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
