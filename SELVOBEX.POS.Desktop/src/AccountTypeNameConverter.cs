/*
 * Turns an AccountType value into its Arabic or English display label through UiLanguage.T, for
 * one-way WPF bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Desktop;

public sealed class AccountTypeNameConverter : IValueConverter
{
    /// <summary>
    /// Each case passes the Arabic label first and the English one second. Any unlisted enum member
    /// falls back to the same Other label, as does any value that is not an AccountType, null
    /// included.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is AccountType type
            ? type switch
            {
                AccountType.Cash => UiLanguage.T("نقدي", "Cash"),
                AccountType.Bank => UiLanguage.T("تحويل/بنك", "Transfer / Bank"),
                AccountType.Card => UiLanguage.T("شبكة وبطاقات", "Card"),
                AccountType.Customer => UiLanguage.T("ذمم عملاء", "Receivables"),
                AccountType.Supplier => UiLanguage.T("ذمم موردين", "Payables"),
                AccountType.Expense => UiLanguage.T("مصروفات", "Expenses"),
                _ => UiLanguage.T("أخرى", "Other")
            }
            : UiLanguage.T("أخرى", "Other");

    /// <summary>
    /// Returning Binding.DoNothing leaves the bound source unchanged, so edits never flow back
    /// through this converter.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
