/*
 * Adds a search box above an invoice's line grid that finds a line by product code, barcode,
 * serial or name and selects it for a return. Enter runs the search only when ready() allows it
 * and pending grid edits commit. Exact identifiers are tried before a partial name match. The same
 * commit-and-validate check is passed to ScannerFocusBehavior, so scanner input is held back while
 * an edit is invalid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SELVOBEX.POS.Desktop;

internal static class InvoiceLineSearch
{
    /// <summary>
    /// Row is the grid item to select; Unit, Serials and Barcodes may be null and are then skipped
    /// during matching.
    /// </summary>
    internal sealed record Line(object Row, string Name, SELVOBEX.POS.Domain.Catalog.ProductUnitSnapshot Unit,
        IReadOnlyList<string>? Serials = null, IReadOnlyList<string>? Barcodes = null);

    internal static TextBox Install(System.Windows.Window owner, Panel host, DataGrid grid,
        Func<IReadOnlyList<Line>> rows, Func<bool> ready, Func<bool>? validEdits = null)
    {
        var panel = new StackPanel { Margin = new System.Windows.Thickness(0, 2, 0, 6) };
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("باركود أو رقم أو اسم صنف داخل الفاتورة المحددة", "Barcode, code or item name within the selected invoice"), FontSize = 12 });
        var search = new TextBox { Height = 34, MinHeight = 0, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, ToolTip = UiLanguage.T("امسح الصنف ثم حدد كمية إرجاعه؛ المسح وحده لا يحفظ مرتجعًا", "Scan the item, then enter its return quantity; scanning never posts a return") };
        // Install once per owner window: RegisterName rejects a second registration of the same
        // name in that scope.
        if (NameScope.GetNameScope(owner) is null)
            NameScope.SetNameScope(owner, new NameScope());
        owner.RegisterName("InvoiceLineSearchBox", search);
        panel.Children.Add(search);
        var status = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12 };
        panel.Children.Add(status);
        host.Children.Add(panel);
        search.KeyDown += (_, e) =>
        {
            // Enter is marked handled even when the search is refused, so the keystroke never
            // reaches the dialog.
            if (e.Key is not Key.Enter and not Key.Return) return;
            e.Handled = true;
            if (!ready()) return;
            var term = Normalize(search.Text);
            if (term.Length == 0) return;
            // Edits are committed before the selection moves, so a half-typed return quantity is
            // kept or flagged rather than lost.
            if (!Commit(grid) || validEdits?.Invoke() == false)
            {
                status.Text = UiLanguage.T("صحح الخانة الحالية أولًا", "Correct the current cell first");
                return;
            }
            var original = rows();
            var current = original.Where(x => Equal(x.Unit?.ProductCode, term) || x.Barcodes?.Any(s => Equal(s, term)) == true || x.Serials?.Any(s => Equal(s, term)) == true).ToList();
            // Name matching is a case-insensitive substring test, used only when no code, barcode
            // or serial matched exactly.
            var matches = current.Count > 0 ? current : original.Where(x => Normalize(x.Name).Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
            {
                status.Text = UiLanguage.T("لا يوجد صنف مطابق داخل الفاتورة المحددة", "No matching item within the selected invoice");
                search.SelectAll();
                return;
            }
            // Only the first match is selected; with several matches the user must choose the
            // line.
            grid.SelectedItem = matches[0].Row;
            grid.ScrollIntoView(matches[0].Row);
            status.Text = matches.Count == 1
                ? UiLanguage.T("تم تحديد السطر: ", "Line found: ") + matches[0].Name
                : UiLanguage.T("يوجد أكثر من سطر مطابق؛ راجع الوحدة والسعر واختر السطر المطلوب", "More than one line matches; check the unit and price and choose the required line");
            // The box is cleared only after a hit; a miss selects the text so the next scan
            // replaces it.
            search.Clear();
        };
        ScannerFocusBehavior.Attach(owner, search, ready, () => Commit(grid) && (validEdits?.Invoke() ?? true), grid);
        return search;
    }

    /// <summary>
    /// The row commit runs only if the cell commit succeeded.
    /// </summary>
    private static bool Commit(DataGrid grid) => grid.CommitEdit(DataGridEditingUnit.Cell, true) && grid.CommitEdit(DataGridEditingUnit.Row, true);

    private static bool Equal(string? value, string term)
        => !string.IsNullOrWhiteSpace(value) && string.Equals(Normalize(value), term, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims, then maps Arabic-Indic and Extended Arabic-Indic digits to ASCII, so "١٢٣" compares
    /// equal to "123".
    /// </summary>
    private static string Normalize(string? value)
        => new((value ?? "").Trim().Select(c => c is >= '٠' and <= '٩' ? (char)('0' + c - '٠') : c is >= '۰' and <= '۹' ? (char)('0' + c - '۰') : c).ToArray());
}
