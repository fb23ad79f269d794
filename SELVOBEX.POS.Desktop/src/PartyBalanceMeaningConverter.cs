/*
 * Turns a bound decimal party balance into English text explaining what it means for a customer or
 * a supplier; any value that isn't a decimal shows as empty text, and edits are never written
 * back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal sealed class PartyBalanceMeaningConverter : IValueConverter
{
    /// <summary>
    /// Called on every Convert, so a delegate can follow a supplier flag that changes after the
    /// converter is built.
    /// </summary>
    private readonly Func<bool> _supplier;

    internal PartyBalanceMeaningConverter(bool supplier) : this(() => supplier)
    {
    }

    internal PartyBalanceMeaningConverter(Func<bool> supplier)
    {
        _supplier = supplier;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not decimal balance)
        {
            return "";
        }

        return BalanceExplanation.PartyMeaning(balance, _supplier(), UiLanguage.English);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
