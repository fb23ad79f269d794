/*
 * One-way WPF converters turn finance data into display text, choosing the Arabic or English
 * string through UiLanguage; every ConvertBack returns Binding.DoNothing, so the bound source is
 * never written back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SELVOBEX.POS.Desktop;

internal sealed class OpeningKindConverter : IValueConverter
{
    /// <summary>
    /// Only these three exact strings are translated; any other value, including null or a
    /// non-string, is returned unchanged.
    /// </summary>
    public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
        (value as string) switch { "Account" => UiLanguage.T("حساب", "Account"), "Customer" => UiLanguage.T("عميل", "Customer"), "Supplier" => UiLanguage.T("مورد", "Supplier"), _ => value };
    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}

internal sealed class VoucherStateConverter : IValueConverter
{
    /// <summary>
    /// Order matters: a correction row shows "Reversal document" even if Reversed is also set, a
    /// bare true shows "Reversed", and anything else shows "Active".
    /// </summary>
    public object Convert(object value, Type type, object parameter, CultureInfo culture) => value switch
    {
        SELVOBEX.POS.Application.Finance.VoucherRegisterRow { IsCorrection: true } => UiLanguage.T("مستند عكس", "Reversal document"),
        true or SELVOBEX.POS.Application.Finance.VoucherRegisterRow { Reversed: true } => UiLanguage.T("معكوس", "Reversed"),
        _ => UiLanguage.T("فعال", "Active")
    };
    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}

internal sealed class FinanceBalanceMeaningConverter : IValueConverter
{
    /// <summary>
    /// Anything other than an AccountItem, including null, yields an empty string.
    /// </summary>
    public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
        value is SELVOBEX.POS.Application.Finance.AccountItem item
            ? SELVOBEX.POS.Application.Finance.BalanceExplanation.AccountMeaning(item.Type, item.Balance, UiLanguage.English)
            : "";
    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}
