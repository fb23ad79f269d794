/*
 * Two WPF dialogs load their data asynchronously and hand back a choice, through DialogResult when
 * opened with ShowModal or through the return value of Confirm. The invoice picker queries
 * IBarcodePurchaseSource with the search text and keeps the Id of the chosen summary. The product
 * window loads categories and active products page by page into Row objects, filters them by
 * category and search words, and recounts the picked items and labels whenever a row's copy count
 * changes. Its Confirm commits any pending grid edit, enforces the 10,000-label total and returns
 * product-and-count pairs. Loading holds the running load task so callers can await it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Locate one purchase invoice by searching for it.
/// </summary>
internal sealed class BarcodePurchasePickerWindow : Window
{
    private readonly DataGrid _grid;
    private readonly TextBox _search;
    /// <summary>
    /// Set only by ShowModal; Confirm writes DialogResult only when this is true, because WPF
    /// throws if DialogResult is set on a window not opened with ShowDialog.
    /// </summary>
    private bool _modal;

    internal Guid? Chosen { get; private set; }

    /// <summary>
    /// Replaced each time a search starts, so awaiting it waits for the most recent load.
    /// </summary>
    internal Task Loading { get; private set; }

    internal bool? ShowModal()
    {
        _modal = true;
        return ShowDialog();
    }

    /// <summary>
    /// Falls back to an empty list when the grid has no source yet or its source is not a read-only
    /// list of summaries.
    /// </summary>
    internal IReadOnlyList<DocumentSummary> Invoices =>
        _grid.ItemsSource as IReadOnlyList<DocumentSummary> ?? [];

    /// <summary>
    /// Failures other than out-of-memory are logged and shown in a message box instead of
    /// propagating, so the task in Loading still completes normally.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var rows = await AppServices.Get<IBarcodePurchaseSource>()
                .SearchAsync(_search.Text);
            _grid.ItemsSource = rows;

            // Land on the first row so it can be confirmed without picking it by hand.
            if (rows.Count > 0)
            {
                _grid.SelectedIndex = 0;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
    }

    internal Guid? Confirm(DocumentSummary? row = null)
    {
        // An explicit row takes priority over the grid selection; with neither, Chosen keeps its
        // old value and null is returned.
        var picked = row ?? _grid.SelectedItem as DocumentSummary;
        if (picked is null)
        {
            return null;
        }

        Chosen = picked.Id;
        if (_modal)
        {
            DialogResult = true;
        }

        return Chosen;
    }

    private void Choose_Click(object sender, RoutedEventArgs e) =>
        Confirm();

    private void Row_DoubleClick(object sender, MouseButtonEventArgs e) =>
        Confirm();

    /// <summary>
    /// This is the tunnelling preview event, so marking Enter handled stops the grid's own
    /// move-to-next-row handling.
    /// </summary>
    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter confirms the selected row.
        if (e.Key == Key.Enter)
        {
            Confirm();
            e.Handled = true;
        }
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        Loading = LoadAsync();
        _search.Focus();
    }
}

/// <summary>
/// Tick products and give each one its own number of labels -- one job, one printer pass.
/// </summary>
/// <remarks>
/// The deliberately simple answer: a checkbox plus a copy count beside each product.
/// </remarks>
internal sealed class BarcodeAllProductsWindow : Window
{
    private readonly IProductService _products;
    private readonly ObservableCollection<Row> _rows = [];
    private readonly ICollectionView _view;
    private readonly TextBox _search;
    private readonly ComboBox _category;
    private readonly TextBlock _count;
    private readonly TextBlock _picked;
    private readonly DataGrid _grid;
    private bool _modal;

    /// <summary>
    /// Stays empty until a Confirm call passes both the total and the emptiness checks.
    /// </summary>
    internal IReadOnlyList<(ProductListItem Product, int Copies)> Chosen { get; private set; } = [];

    internal ObservableCollection<Row> Rows => _rows;

    /// <summary>
    /// Builds the picker in code: search and category filters over a grid of every active product
    /// with a tick and a copy count per row; the products load when the window opens.
    /// </summary>
    internal BarcodeAllProductsWindow(IProductService products)
    {
        _products = products;
        Title = UiLanguage.T("ملصقات من كل الأصناف", "Labels from all items");
        Width = 900; Height = 640; MinWidth = 600; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var panel = new DockPanel { Margin = new Thickness(14) }; Content = panel;
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) }; DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
        _search = new TextBox { Name = "LabelProductSearchBox", Width = 260, Margin = new Thickness(0, 0, 8, 0) };
        _search.TextChanged += Filter_Changed; _search.PreviewKeyDown += Search_KeyDown;
        _category = new ComboBox { DisplayMemberPath = nameof(CategoryChoice.Name), SelectedValuePath = nameof(CategoryChoice.Id), Width = 200, Margin = new Thickness(0, 0, 8, 0) };
        _category.SelectionChanged += Category_Changed;
        _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        top.Children.Add(new TextBlock { Text = UiLanguage.T("بحث", "Search"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        top.Children.Add(_search); top.Children.Add(_category); top.Children.Add(_count);
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(buttons, Dock.Right); footer.Children.Add(buttons);
        var ok = new Button { Name = "LabelProductsOkButton", Content = UiLanguage.T("إضافة للملصقات", "Add to labels"), IsDefault = true, Padding = new Thickness(14, 4, 14, 4) };
        ok.Click += Ok_Click; buttons.Children.Add(ok);
        buttons.Children.Add(new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) });
        _picked = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }; footer.Children.Add(_picked);
        _grid = new DataGrid { Name = "LabelProductsGrid", AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single };
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = UiLanguage.T("تحديد", "Pick"), Binding = new System.Windows.Data.Binding(nameof(Row.Picked)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 60 });
        _grid.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("الرقم", "Code"), Binding = new System.Windows.Data.Binding(nameof(Row.Code)), IsReadOnly = true, Width = 110 });
        _grid.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("الصنف", "Item"), Binding = new System.Windows.Data.Binding(nameof(Row.Name)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("السعر", "Price"), Binding = new System.Windows.Data.Binding(nameof(Row.Price)) { StringFormat = "N2" }, IsReadOnly = true, Width = 90 });
        _grid.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("عدد الملصقات", "Labels"), Binding = new System.Windows.Data.Binding(nameof(Row.Copies)) { ValidatesOnExceptions = true }, Width = 100 });
        panel.Children.Add(_grid);
        _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = Matches;
        _grid.ItemsSource = _view;
        Loading = Task.CompletedTask;
        Loaded += Window_Loaded;
    }

    internal Task Loading { get; private set; }

    internal bool? ShowModal()
    {
        _modal = true;
        return ShowDialog();
    }

    private async Task LoadAsync()
    {
        try
        {
            var categories = await AppServices.Get<ILookupService>().GetCategoriesAsync();
            // The all-categories entry comes first with a null Id and is selected through index 0.
            _category.ItemsSource = (CategoryChoice[])[
                new(null, UiLanguage.T("كل الأقسام", "All categories")),
                .. categories.Select(c => new CategoryChoice(c.Id, UiLanguage.Name(c.Name, c.NameEn))),
            ];
            _category.SelectedIndex = 0;

            const int PageSize = 200;
            // At most 50 pages of 200 rows are requested. For example, 430 products arrive as 200,
            // 200 and 30, and the short third page ends the loop; a last page of exactly 200 costs
            // one more request that returns nothing.
            for (var page = 1; page <= 50; page++) // 10 000 products is the hard ceiling, not a guess
            {
                var batch = await _products.SearchAsync(
                    null, page, PageSize, default,
                    null, null, null, null, null, null,
                    false, false);

                // Inactive products are dropped here on the client, so a page can add fewer than
                // 200 rows.
                foreach (var item in batch.Where(x => x.IsActive))
                {
                    var row = new Row(item);
                    // Every copy or tick change on any row recounts the picked totals.
                    row.PropertyChanged += (_, _) => UpdatePicked();
                    _rows.Add(row);
                }

                if (batch.Count < PageSize)
                {
                    break;
                }
            }

            // The filter and totals are computed once, after all pages are in, rather than per
            // page.
            Refilter();
            UpdatePicked();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
            // Errors are reported in the count label instead of a message box.
            _count.Text = UiLanguage.Pick(ex.Message);
        }
    }

    /// <summary>
    /// A row must pass the category test and then contain every normalized search word somewhere in
    /// its names, code or barcode. Empty search text lets every row in the category through.
    /// </summary>
    private bool Matches(object item)
    {
        if (item is not Row row)
        {
            return false;
        }

        if (_category.SelectedValue is Guid categoryId && row.CategoryId != categoryId)
        {
            return false;
        }

        var needles = ProductSearchText.Words(_search.Text);
        if (needles.Count == 0)
        {
            return true;
        }

        var haystack = ProductSearchText.Normalize(
            $"{row.Name} {row.Product.NameAr} {row.Product.NameEn} {row.Code} {row.Product.Barcode}");
        return needles.All(haystack.Contains);
    }

    private void UpdatePicked()
    {
        // The sum is taken as long so that many large counts cannot wrap.
        var picked = _rows.Where(x => x.Copies > 0).ToList();
        _picked.Text = UiLanguage.T(
            $"المحدد: {picked.Count:N0} صنف — {picked.Sum(x => (long)x.Copies):N0} ملصق",
            $"Picked: {picked.Count:N0} items — {picked.Sum(x => (long)x.Copies):N0} labels");
    }

    private void Refilter()
    {
        _view.Refresh();
        // Both language strings are formatted before one is picked, so Matches runs over every row
        // twice per call.
        _count.Text = UiLanguage.T(
            $"الأصناف: {_rows.Count(Matches):N0}",
            $"Items: {_rows.Count(Matches):N0}");
    }

    internal IReadOnlyList<(ProductListItem Product, int Copies)> Confirm()
    {
        // A copy count typed straight into the grid cell is still an open edit until it is
        // committed. Without this, clicking the button right after typing a number could hand
        // over whatever the row held before the edit.
        _grid.CommitEdit(DataGridEditingUnit.Cell, true);
        // The cell commit pushes the typed value into Copies, and the row commit then closes the
        // row edit.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);

        var chosen = _rows.Where(x => x.Copies > 0)
            .Select(x => (x.Product, x.Copies))
            .ToArray();
        // The total is checked before emptiness. For example, three items at 4,000 each give
        // 12,000, which is rejected with an empty result and leaves Chosen unchanged.
        if (chosen.Sum(x => (long)x.Copies) > 10000L)
        {
            _count.Text = UiLanguage.T(
                "الحد الأقصى 10000 ملصق لكل أمر.",
                "Maximum 10,000 labels per job.");
            return [];
        }

        // Reached only when no row has a positive count; the hint goes to the picked label.
        if (chosen.Length == 0)
        {
            _picked.Text = UiLanguage.T(
                "حدد صنفًا واحدًا على الأقل بعلامة «تحديد» أو اكتب كميته.",
                "Pick at least one item with the tick or type its count.");
            return [];
        }

        // Chosen is replaced only on success, so a rejected Confirm keeps the previous selection.
        Chosen = chosen;
        if (_modal)
        {
            DialogResult = true;
        }

        return chosen;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) =>
        Confirm();

    private void Filter_Changed(object sender, TextChangedEventArgs e) =>
        Refilter();

    private void Category_Changed(object sender, SelectionChangedEventArgs e) =>
        Refilter();

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        // Down from the filter box lands on the first row's copy count.
        if (e.Key == Key.Down && _grid.Items.Count > 0)
        {
            _grid.Focus();
            _grid.SelectedIndex = 0;
            _grid.CurrentCell = new DataGridCellInfo(
                _grid.Items[0],
                _grid.Columns[4]);
            e.Handled = true;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Loading starts only when the window has loaded, and focus goes straight to the search
        // box.
        Loading = LoadAsync();
        _search.Focus();
    }

    /// <summary>One master-list product and the labels it wants now.</summary>
    internal sealed class Row : INotifyPropertyChanged
    {
        /// <summary>
        /// The single stored value; Picked is derived from it.
        /// </summary>
        private int _copies;

        public Row(ProductListItem product) => Product = product;

        public ProductListItem Product { get; }

        public string Code => Product.ProductNumber;

        public string Name => UiLanguage.Name(Product.NameAr, Product.NameEn);

        public decimal Price => Product.SalePrice;

        public Guid? CategoryId => Product.CategoryId;

        /// <summary>How many copies of this sticker the sheet gets -- 0 keeps it off.</summary>
        public int Copies
        {
            get => _copies;
            set
            {
                // 10 000 is the same ceiling Confirm() already enforces on the chosen total -- held
                // here too so a bound edit can never land a value that the window could no longer
                // hand over on its own.
                if (value is < 0 or > 10000)
                {
                    throw new ArgumentException(UiLanguage.T(
                        "العدد من صفر إلى 10000.",
                        "0 to 10,000."));
                }

                _copies = value;
                // Both notifications fire on every change, so the tick column follows the count,
                // and the row handler, and with it UpdatePicked, runs twice per change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Copies)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Picked)));
            }
        }

        /// <summary>True exactly when at least one copy is going to be printed.</summary>
        public bool Picked
        {
            get => _copies > 0;
            set
            {
                // Ticking a row that already has copies keeps its count, for example 5 stays 5;
                // unticking always sets the count to 0.
                if (value && _copies == 0)
                {
                    Copies = 1; // a bare tick still names something printable, never a silent zero
                }
                else if (!value)
                {
                    Copies = 0;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// The display name is resolved for the current language when the list is built.
    /// </summary>
    private sealed record CategoryChoice(Guid? Id, string Name);
}
