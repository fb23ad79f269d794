/*
 * Builds the read-only grid, bound text columns, captioned input fields and the amount parser used
 * by the installment plan dialog. A dialog creates a grid with Create, adds columns with Column,
 * lays out its inputs with Field, and turns typed amounts into decimals with Money.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SELVOBEX.POS.Desktop;

/// <summary>Shared language-aware grid and editor controls for the installment plan dialog.</summary>
internal static class InstallmentGrid
{
    /// <summary>
    /// Rows are shown for display and whole-row selection only: users cannot edit cells or append
    /// rows.
    /// </summary>
    internal static DataGrid Create() => new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        IsReadOnly = true,
        SelectionUnit = DataGridSelectionUnit.FullRow,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        Margin = new Thickness(0, 8, 0, 8)
    };

    /// <summary>
    /// The path binds against each row object, and the optional format becomes the binding's
    /// StringFormat.
    /// </summary>
    internal static void Column(DataGrid grid, string title, string path, DataGridLength width, string? format = null)
        => grid.Columns.Add(new DataGridTextColumn
        {
            Header = title,
            Binding = new Binding(path) { StringFormat = format },
            Width = width
        });

    /// <summary>
    /// Puts the caption, in the language UiLanguage.T picks, above the control inside a panel of
    /// fixed width.
    /// </summary>
    internal static StackPanel Field(string ar, string en, FrameworkElement control, double width) => new()
    {
        Width = width,
        Margin = new Thickness(0, 6, 8, 6),
        Children = { new TextBlock { Text = UiLanguage.T(ar, en) }, control }
    };

    internal static decimal Money(string raw)
    {
        const System.Globalization.NumberStyles Style = System.Globalization.NumberStyles.AllowLeadingWhite
            | System.Globalization.NumberStyles.AllowTrailingWhite
            | System.Globalization.NumberStyles.AllowLeadingSign
            | System.Globalization.NumberStyles.AllowDecimalPoint;
        // Current culture is tried first without thousands separators, then invariant culture with
        // them; for example, "1,234.5" fails the first parse and becomes 1234.5. Empty or
        // unparseable text throws ArgumentException.
        return decimal.TryParse(raw, Style, System.Globalization.CultureInfo.CurrentCulture, out var value)
               || decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value)
            ? value
            : throw new ArgumentException("تحقق من الأرقام المدخلة / Check the entered numbers");
    }
}
