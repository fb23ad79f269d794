/*
 * Builds in code a window that lists a product's extra barcodes in a read-only grid. Users with
 * the products.manage permission also see an entry form and a Remove button on each row. Loading
 * fills the unit picker with the product's active units and the grid with the service's list.
 * Adding and removing send the current user's id to the service, then reload both and report the
 * result in a status line. Scanning a code and pressing Enter works like the Add button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>Extra barcodes per item: alternative codes of one product (another supplier, case packs). Sales, purchases and returns resolve them; labels still print the main barcode.</summary>
internal sealed class ProductBarcodesWindow : Window
{
    private readonly Guid _productId;
    private readonly IProductBarcodeService _service;
    private readonly ICurrentUser _user;
    private readonly TextBox _barcode;
    private readonly ComboBox _unit;
    private readonly TextBox _note;
    private readonly DataGrid _grid;
    private readonly TextBlock _status;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// This is checked only while the constructor builds the window, so it decides whether the form
    /// and the Remove column exist at all.
    /// </summary>
    private bool CanManage => _user.HasPermission("products.manage");

    internal ProductBarcodesWindow(Guid productId, string productName)
    {
        _service = AppServices.Get<IProductBarcodeService>();
        _user = AppServices.Get<ICurrentUser>();
        _status = new TextBlock { Name = "ExtraBarcodeStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _productId = productId;
        Title = T("باركودات إضافية — ", "Extra barcodes — ") + productName;
        Width = 640; Height = 520; MinWidth = 480; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        DockPanel root = new() { Margin = new Thickness(18) };
        Content = root;

        StackPanel top = new();
        top.Children.Add(new TextBlock { Text = T("باركودات إضافية للصنف", "Extra barcodes of the item"), FontSize = 18, FontWeight = FontWeights.Bold });
        top.Children.Add(new TextBlock
        {
            Text = T(
                "لمورد آخر أو تغليف مختلف. كلها تقرأ نفس الصنف في البيع والشراء والمرتجع، والباركود الرئيسي يبقى للملصقات.",
                "For another supplier or packaging. Each reads the same item in sales, purchases and returns; the main barcode stays on labels."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 103, 100)),
            Margin = new Thickness(0, 4, 0, 12)
        });

        // Without the permission the form is collapsed, but the grid still lists the existing
        // codes.
        Grid form = new() { Visibility = CanManage ? Visibility.Visible : Visibility.Collapsed };
        foreach (double weight in new[] { 2.0, 1.4, 1.6 })
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The barcode box is forced left-to-right so codes stay readable under the Arabic
        // right-to-left layout.
        _barcode = new TextBox { Name = "ExtraBarcodeBox", FlowDirection = System.Windows.FlowDirection.LeftToRight, MinHeight = 32, MaxLength = 64 };
        // SelectedValue comes from UnitOption.Id, which is null for the base unit.
        _unit = new ComboBox { Name = "ExtraBarcodeUnit", DisplayMemberPath = "Name", SelectedValuePath = "Id", MinHeight = 32 };
        _note = new TextBox { Name = "ExtraBarcodeNote", MinHeight = 32, MaxLength = 120 };
        Field(T("الباركود (امسح ثم Enter)", "Barcode (scan, then Enter)"), _barcode, 0, form);
        Field(T("الوحدة", "Unit"), _unit, 1, form);
        Field(T("ملاحظة (اختياري)", "Note (optional)"), _note, 2, form);
        Button add = new() { Name = "ExtraBarcodeAdd", Content = T("إضافة", "Add"), MinWidth = 90, Height = 32, VerticalAlignment = VerticalAlignment.Bottom };
        UiStyle.SetIcon(add, "add");
        add.Click += async (_, _) => await AddAsync();
        Grid.SetColumn(add, 3);
        form.Children.Add(add);
        top.Children.Add(form);
        top.Children.Add(_status);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        Button close = new() { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        // A RowHeight of NaN lets rows size to their content, with at least 34 pixels each.
        _grid = new DataGrid { Name = "ExtraBarcodesGrid", Margin = new Thickness(0, 12, 0, 0), AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, RowHeight = double.NaN, MinRowHeight = 34, MinHeight = 160 };
        foreach ((string header, string path, double width) in new[] { (T("الباركود", "Barcode"), "Barcode", 2.0), (T("الوحدة", "Unit"), "UnitName", 1.2), (T("ملاحظة", "Note"), "Note", 1.8) })
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
        if (CanManage)
        {
            // The factory stamps one Remove button into every row, and the click handler gets that
            // row's ProductBarcodeView from the button's DataContext.
            FrameworkElementFactory del = new(typeof(Button));
            del.SetValue(ContentProperty, T("حذف", "Remove"));
            del.SetValue(PaddingProperty, new Thickness(8, 0, 8, 0));
            del.SetValue(MinWidthProperty, 0.0);
            del.SetValue(MinHeightProperty, 0.0);
            del.SetValue(HeightProperty, 26.0);
            del.SetValue(MarginProperty, new Thickness(2));
            del.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            del.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(async (sender, _) => { if (((FrameworkElement)sender).DataContext is ProductBarcodeView row) await RemoveAsync(row); }));
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "", Width = 80, CellTemplate = new DataTemplate { VisualTree = del } });
        }
        root.Children.Add(_grid);

        // Enter is marked handled and starts the same add as the button, so a scanner that ends
        // with Enter adds the code directly.
        _barcode.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await AddAsync(); } };
        // Loading waits for Loaded so that any error can be shown in the visible status line, and
        // focus then goes to the barcode box for scanning.
        Loaded += async (_, _) => { await LoadAsync(); _barcode.Focus(); };
    }

    /// <summary>
    /// A null Id stands for the product's base unit.
    /// </summary>
    private sealed record UnitOption(Guid? Id, string Name);

    private async Task LoadAsync()
    {
        try
        {
            IProductService catalog = AppServices.Get<IProductService>();
            // This is a search with no text, filtered to this product's id. SingleOrDefault throws
            // if more than one item comes back, and the catch below reports it.
            IReadOnlyList<ProductListItem> found = await catalog.SearchAsync(null, 1, 1, productId: _productId);
            ProductListItem? product = found.SingleOrDefault();
            if (product is not null)
            {
                // Only active units are listed, and the base unit maps to a null id. A unit with
                // BaseFactor 12 shows as "Box × 12", 2.5 shows as "× 2.5", and a factor of 1 gets
                // no suffix.
                _unit.ItemsSource = product.UnitChoices
                    .Where(u => u.IsActive)
                    .Select(u => new UnitOption(u.UnitId == product.BaseUnitId ? null : u.UnitId, UiLanguage.Name(u.Name, u.NameEn) + (u.BaseFactor == 1m ? "" : $" × {u.BaseFactor:0.###}")))
                    .ToList();
            }
            // If no unit is selected, the first option is chosen, so a new window starts with a
            // unit already picked.
            if (_unit.SelectedIndex < 0) _unit.SelectedIndex = 0;
            _grid.ItemsSource = await _service.ListAsync(_productId);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Status(UiLanguage.Pick(exception.Message), true); }
    }

    private async Task AddAsync()
    {
        // Nothing happens if no user id is available or the box is blank or only spaces, and no
        // message is shown.
        if (_user.UserId is not Guid userId || string.IsNullOrWhiteSpace(_barcode.Text)) return;
        try
        {
            // The trimmed code is kept so the status message can name it after the box is cleared.
            string code = _barcode.Text.Trim();
            // The unit is null when the base unit or nothing is selected. The note is sent as
            // typed, without trimming.
            await _service.AddAsync(new ProductBarcodeInput(_productId, code, _unit.SelectedValue as Guid?, _note.Text), userId);
            _barcode.Clear();
            _note.Clear();
            // Reloading rebuilds the grid and also the unit list.
            await LoadAsync();
            Status(T("أضيف الباركود ", "Barcode ") + code + T(".", " added."), false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(exception.Message), true);
            // Selecting the rejected text means the next scan replaces it.
            _barcode.SelectAll();
        }
        // Focus returns to the barcode box whether the add succeeded or failed, ready for the next
        // scan.
        _barcode.Focus();
    }

    private async Task RemoveAsync(ProductBarcodeView row)
    {
        if (_user.UserId is not Guid userId) return;
        // Any answer other than Yes cancels the removal.
        if (MessageBox.Show(this, T("حذف الباركود ", "Remove barcode ") + row.Barcode + T(" من الصنف؟", " from the item?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The barcode is removed by the row's Id, not by its code text.
            await _service.RemoveAsync(row.Id, userId);
            await LoadAsync();
            Status(T("حُذف الباركود.", "Barcode removed."), false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(exception.Message), true);
        }
    }

    /// <summary>
    /// The status colour shows the result: the theme's error brush for failures and its success
    /// brush otherwise.
    /// </summary>
    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

    /// <summary>
    /// Each field is a label stacked above its input in the given form column, with an 8-pixel gap
    /// before the next column.
    /// </summary>
    private static void Field(string label, FrameworkElement input, int column, Grid form)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 0, 8, 0), Children = { new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) }, input } };
        Grid.SetColumn(panel, column);
        form.Children.Add(panel);
    }
}
