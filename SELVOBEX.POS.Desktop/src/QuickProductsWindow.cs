/*
 * Builds a window for entering many products at once and saving them as one batch through the
 * product service. The user picks a category, unit, opening warehouse, tax flag and start number
 * that apply to every row, then types rows into a grid of plain string cells. Keyboard handling
 * moves the edit cursor across the price and quantity cells and down to new rows. On save, rows
 * with input are parsed into decimals and sent together. The returned numbers and barcodes are
 * written back into the same rows, and the grid is then locked read-only.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal sealed class QuickProductsWindow : Window
{
    private readonly IProductService _products;
    private readonly ICurrentUser _user;
    /// <summary>
    /// Every grid row is bound to an Entry here, including blank rows the user added and left
    /// empty; blank rows are skipped on save and removed afterwards.
    /// </summary>
    private readonly ObservableCollection<Entry> _rows = [];
    private readonly ComboBox _category = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinWidth = 180 };
    private readonly ComboBox _unit = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinWidth = 140 };
    private readonly CheckBox _tax = new() { IsChecked = true };
    private readonly CheckBox _autoBarcode = new();
    private readonly TextBox _firstNumber = new() { Width = 170, FlowDirection = FlowDirection.LeftToRight };
    private readonly WarehouseSelector _openingWarehouse = new(false);
    private readonly DataGrid _grid;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _save = new();
    /// <summary>
    /// _saved becomes true once, after a successful batch, and from then on blocks editing,
    /// renumbering and saving again; _busy is true only while the service call runs and blocks
    /// re-entry and closing.
    /// </summary>
    private bool _saved, _busy;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal QuickProductsWindow(IProductService products, ILookupService lookups, ICurrentUser user)
    {
        _products = products; _user = user;
        Title = T("إضافة أصناف سريعة", "Quick item entry"); Width = 1100; Height = 700; MinWidth = 700; MinHeight = 420;
        MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var panel = new DockPanel { Margin = new Thickness(18) }; Content = panel;
        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        footer.Children.Add(_status);
        var buttons = new WrapPanel(); footer.Children.Add(buttons);
        _save.Content = T("حفظ جميع الأصناف", "Save all items"); _save.IsEnabled = false; buttons.Children.Add(_save);
        var close = new Button { Content = T("إغلاق", "Close") }; buttons.Children.Add(close); close.Click += (_, _) => Close();
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
        top.Children.Add(new TextBlock { Text = T("اختر القسم والوحدة مرة واحدة، ثم أدخل الأصناف بالجدول. يولد النظام رقمًا متسلسلًا بحسب القسم وباركودًا فريدًا لكل صنف عند حفظ الدفعة كاملة.", "Choose a category and unit once, then enter items below. Saving creates category-based sequential numbers and unique barcodes for the entire batch."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var choices = new WrapPanel(); top.Children.Add(choices);
        void Choice(string label, FrameworkElement control) { var p = new StackPanel { Margin = new Thickness(0, 0, 12, 10) }; p.Children.Add(new TextBlock { Text = label }); p.Children.Add(control); choices.Children.Add(p); }
        Choice(T("القسم لجميع الأصناف", "Category for all items"), _category);
        Choice(T("الوحدة لجميع الأصناف", "Unit for all items"), _unit);
        Choice(T("مستودع الافتتاح", "Opening warehouse"), _openingWarehouse);
        Choice(T("رقم البداية / الرقم التالي بالقسم", "Category start / next number"), _firstNumber);
        // The checkbox is shown only to users with the barcode permission; SaveAsync also requires
        // it to be visible, so users without that permission never request automatic barcodes.
        _autoBarcode.Content = T("توليد باركود تلقائي", "Generate barcodes automatically"); _autoBarcode.IsChecked = user.HasPermission("products.barcodeGenerate");
        _autoBarcode.Visibility = _autoBarcode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        Choice(T("الباركود", "Barcode"), _autoBarcode);
        // Selecting a category, including the automatic first selection made after loading,
        // fetches a suggested start number and overwrites whatever is in the start-number box.
        _category.SelectionChanged += async (_, _) => await LoadSuggestedNumberAsync();
        _tax.Content = T("أصناف خاضعة للضريبة — حسب إعدادات المنشأة", "Taxable items — business tax settings apply"); Choice(T("الضريبة", "Tax"), _tax);
        top.Children.Add(new TextBlock { Text = T("حتى 500 صنف في الدفعة. الكمية رصيد افتتاحي، وليست فاتورة شراء. للصنف المعفى أو الميزاني أو الضريبة الخاصة استخدم شاشة الإضافة العادية. يمكنك تعديل الصور والتفاصيل لاحقًا.", "Up to 500 items. Quantity is opening stock, not a purchase invoice. Use normal entry for exempt, scale or special-tax items. Pictures and details remain editable later."), TextWrapping = TextWrapping.Wrap, Opacity = .8, Margin = new Thickness(0, 0, 0, 12) });
        _grid = new() { Name = "QuickProductsGrid", AutoGenerateColumns = false, IsReadOnly = false, CanUserAddRows = true, CanUserDeleteRows = true, SelectionUnit = DataGridSelectionUnit.CellOrRowHeader };
        _grid.ItemsSource = _rows;
        var cellStyle = new Style(typeof(TextBlock), (Style)FindResource("Grid.DisplayText"));
        cellStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        void Column(string title, string path, double width, bool readOnly = false)
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap },
                ElementStyle = cellStyle,
                Binding = new System.Windows.Data.Binding(path) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(width, path == nameof(Entry.Name) ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel),
                MinWidth = path == nameof(Entry.Name) ? 170 : 90,
                IsReadOnly = readOnly,
                Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible
            });
        }
        Column(T("اسم الصنف", "Item name"), nameof(Entry.Name), 1);
        Column(T("سعر الشراء", "Purchase price"), nameof(Entry.Purchase), 110);
        Column(T("سعر البيع", "Sale price"), nameof(Entry.Sale), 110);
        Column(T("الكمية الافتتاحية", "Opening quantity"), nameof(Entry.Quantity), 120);
        Column(T("رقم الصنف (اختياري)", "Item number (optional)"), nameof(Entry.Number), 135);
        Column(T("باركود يدوي (اختياري)", "Manual barcode (optional)"), nameof(Entry.Barcode), 145);
        _grid.PreviewKeyDown += NavigateEntry;
        panel.Children.Add(_grid);
        // Lookups load after the window appears; Save stays disabled unless every load succeeds
        // and the user holds the manage permission, so a load error only shows its message and
        // leaves nothing savable.
        Loaded += async (_, _) =>
        {
            try
            {
                // The checkbox starts checked only when the user has the permission and the stored
                // setting is on; with the permission but the setting off, it stays visible but
                // unchecked.
                _autoBarcode.IsChecked = user.HasPermission("products.barcodeGenerate") && await UiSettings.Flag(AppServices.Get<IApplicationSettingsService>(), "Products.AutoBarcode", false);
                await _openingWarehouse.LoadDefaultAsync(AppServices.Get<IApplicationSettingsService>());
                _category.ItemsSource = (await lookups.GetCategoriesAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
                _unit.ItemsSource = (await lookups.GetUnitsAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
                if (_category.Items.Count > 0 && _category.SelectedIndex < 0) _category.SelectedIndex = 0;
                if (_unit.Items.Count > 0 && _unit.SelectedIndex < 0) _unit.SelectedIndex = 0;
                _save.IsEnabled = user.HasPermission("products.manage");
            }
            catch (Exception exception) { _status.Text = exception.Message; }
        };
        _save.Click += async (_, _) => await SaveAsync();
        // Closing is always refused while a save runs; otherwise unsaved input asks for
        // confirmation, except when an expired idle session is closing the window.
        Closing += (_, e) =>
        {
            if (_busy) { e.Cancel = true; return; }
            if (!IdleSession.ClosingExpiredSession && !_saved && _rows.Any(HasInput) && MessageBox.Show(this, T("إغلاق دون حفظ الأصناف المدخلة؟", "Close without saving entered items?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) e.Cancel = true;
        };
    }

    private async Task LoadSuggestedNumberAsync()
    {
        // No lookup is made once the batch is saved, or while no category id is selected.
        if (_saved || _category.SelectedValue is not Guid category) return;
        try
        {
            var number = await _products.GetNextCategoryNumberAsync(category);
            _firstNumber.Text = number ?? "";
            // A blank or null suggestion means the category has no numbered items yet, and the
            // user gets a different hint.
            _status.Text = string.IsNullOrWhiteSpace(number)
                ? T("هذا القسم لا يحتوي على أصناف مرقمة بعد؛ أدخل رقم البداية للقسم أو اتركه ليرقّم النظام تلقائيًا.", "This category has no numbered items yet; enter a starting number or leave blank for automatic numbering.")
                : T("تم تحديد رقم البداية تلقائيًا بعد آخر صنف بالقسم (" + number + ")، ويمكنك تعديله يدويًا.", "Start number automatically set after the last item in this category (" + number + "); you can edit it manually.");
        }
        catch (Exception exception) { _status.Text = exception.Message; }
    }

    /// <summary>
    /// All cells are strings so the grid accepts any text while typing; they are validated and
    /// converted to decimals only in SaveAsync.
    /// </summary>
    internal sealed class Entry
    {
        public string Name { get; set; } = "";
        public string Purchase { get; set; } = "0";
        public string Sale { get; set; } = "0";
        public string Quantity { get; set; } = "0";
        public string Number { get; set; } = "";
        public string Barcode { get; set; } = "";
    }

    private void NavigateEntry(object sender, KeyEventArgs e)
    {
        // Only plain Tab or Enter inside a grid row with a current column is intercepted; every
        // other key keeps the grid's default behaviour.
        if (_saved || _busy || e.Key is not (Key.Tab or Key.Enter) || e.KeyboardDevice.Modifiers != ModifierKeys.None
            || e.OriginalSource is not DependencyObject source
            || System.Windows.Controls.ItemsControl.ContainerFromElement(_grid, source) is not DataGridRow row
            || _grid.CurrentColumn is not { } currentColumn) return;
        e.Handled = true;
        // The placeholder row is not an Entry yet; starting an edit on its first cell makes the
        // grid create a new Entry.
        if (ReferenceEquals(row.Item, CollectionView.NewItemPlaceholder)) { EditCell(row.Item, _grid.Columns[0]); return; }
        // If the cell edit cannot be committed, the cursor stays in place and the key has no other
        // effect.
        if (row.Item is not Entry entry || !_grid.CommitEdit(DataGridEditingUnit.Cell, true)) return;
        var column = _grid.Columns.IndexOf(currentColumn);
        // Enter moves one cell right only from the first three columns, so from Name it goes to
        // Purchase, then Sale, then Quantity; from Quantity or later, and for Tab, it moves to the
        // next row.
        if (e.Key == Key.Enter && column >= 0 && column < 3)
        {
            EditCell(entry, _grid.Columns[column + 1]);
            return;
        }
        // A freshly added row that is still untouched returns to its Name cell instead of being
        // committed, so an empty row is not added to the list.
        if (!HasInput(entry) && ReferenceEquals(((IEditableCollectionView)_grid.Items).CurrentAddItem, entry))
        {
            EditCell(entry, _grid.Columns[0]);
            return;
        }
        if (!_grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
        var next = _grid.Items.IndexOf(entry) + 1;
        // The next item may be the new-item placeholder, which starts another row; IndexOf
        // returning -1 makes next zero, and then nothing moves.
        if (next > 0 && next < _grid.Items.Count) EditCell(_grid.Items[next], _grid.Columns[0]);
    }

    private void EditCell(object item, DataGridColumn column)
    {
        _grid.ScrollIntoView(item, column);
        // Forcing layout after scrolling creates the row's container, so GetCellContent can find
        // the cell even for a row that was off screen.
        _grid.UpdateLayout();
        _grid.CurrentCell = new DataGridCellInfo(item, column);
        if (column.GetCellContent(item)?.Parent is DataGridCell cell) cell.Focus();
        _grid.BeginEdit();
    }

    /// <summary>
    /// A row counts as entered if any cell differs from its default; the comparison with "0" is
    /// textual, so "0.0" or " 0" counts as input.
    /// </summary>
    private static bool HasInput(Entry entry) => !string.IsNullOrWhiteSpace(entry.Name) || entry.Purchase != "0" || entry.Sale != "0"
        || entry.Quantity != "0" || !string.IsNullOrWhiteSpace(entry.Number) || !string.IsNullOrWhiteSpace(entry.Barcode);
    /// <summary>
    /// Two Unicode ranges of ten digit characters are mapped to '0' through '9' by offset, so the
    /// fourth character of either range becomes '3', and one separator character becomes '.'.
    /// Parsing then uses the invariant culture with only a decimal point and a leading sign, so
    /// "-2.5" parses and "1,5" throws. The error reports the given row number.
    /// </summary>
    private static decimal Number(string value, int row) => decimal.TryParse(new string(value.Trim().Select(c => c is >= '\u0660' and <= '\u0669' ? (char)(c - '\u0660' + '0') : c is >= '\u06F0' and <= '\u06F9' ? (char)(c - '\u06F0' + '0') : c == '\u066B' ? '.' : c).ToArray()),
        System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : throw new ArgumentException(T($"السطر {row}: أدخل رقمًا صحيحًا، واستخدم النقطة للفاصل العشري.", $"Row {row}: enter a valid number, using a decimal point."));

    private async Task SaveAsync()
    {
        if (_busy || _saved) return;
        try
        {
            // Pending cell and row edits are committed first, so the last typed value is included.
            if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true) || !_grid.CommitEdit(DataGridEditingUnit.Row, true))
                throw new ArgumentException(T("أكمل تحرير السطر أولًا", "Finish editing the row first"));
            // These checks and the parsing below run before _busy is set, so any failure only
            // shows a message and leaves every control enabled.
            if (_category.SelectedValue is not Guid category || _unit.SelectedValue is not Guid unit) throw new ArgumentException(T("اختر القسم والوحدة", "Choose category and unit"));
            var entered = _rows.Where(HasInput).ToArray();
            // The row number in a parse error is the position among entered rows, not among grid
            // rows: if grid row 2 is blank, grid row 3 is reported as row 2. A bad value stops the
            // save before the service is called.
            var rows = entered.Select((r, i) => new QuickProductRow(r.Name, Number(r.Purchase, i + 1), Number(r.Sale, i + 1), Number(r.Quantity, i + 1), r.Number, r.Barcode)).ToList();
            var user = _user.UserId ?? throw new UnauthorizedAccessException();
            _busy = true; _save.IsEnabled = false; _grid.IsEnabled = false; _category.IsEnabled = false; _unit.IsEnabled = false; _tax.IsEnabled = false;
            // The start number is sent trimmed and may be empty; automatic barcodes are requested
            // only when the checkbox is both checked and visible.
            var result = await _products.AddQuickBatchAsync(new QuickProductBatch(category, unit, rows, _tax.IsChecked == true, _firstNumber.Text.Trim(), _autoBarcode.IsChecked == true && _autoBarcode.Visibility == Visibility.Visible) { OpeningWarehouseId = _openingWarehouse.WarehouseId }, user);
            // Blank rows are removed only after the service call succeeds, so a failed save leaves
            // the grid exactly as typed.
            foreach (var row in _rows.Where(row => !HasInput(row)).ToArray()) _rows.Remove(row);
            // Results are matched to entered rows by position, which assumes the service returns
            // them in submission order; the loop stops at result.Count.
            for (var index = 0; index < result.Count; index++) { entered[index].Number = result[index].Number; entered[index].Barcode = result[index].Barcode; }
            foreach (var column in _grid.Columns) column.Visibility = Visibility.Visible;
            // Entry raises no change notifications, so the grid is refreshed to show the assigned
            // numbers and barcodes.
            _grid.Items.Refresh();
            _grid.IsReadOnly = true; _grid.CanUserAddRows = false; _grid.CanUserDeleteRows = false;
            _saved = true;
            _status.Text = T($"تم حفظ {result.Count} صنفًا. أرقامها وباركوداتها ظاهرة بالجدول، ومتاحة للتعديل والطباعة من صفحة الأصناف.", $"Saved {result.Count} items. Assigned numbers and barcodes are shown below; edit and print them from the items page.");
        }
        catch (Exception exception) { _status.Text = exception.Message; }
        finally { _busy = false; _grid.IsEnabled = true; _save.IsEnabled = !_saved; _category.IsEnabled = !_saved; _unit.IsEnabled = !_saved; _tax.IsEnabled = !_saved; }
    }
}
