/*
 * Shows a searchable, paged product list that reloads 200 ms after typing stops and cancels any
 * search still running when a new one starts. Each load fetches one page of rows and, when the
 * user has the permission and the server supports it, their purchase prices, before filling the
 * grid. The permission-gated footer buttons open dialogs and reload the current page when those
 * dialogs close. LoadAsync is the single path that refreshes the grid, paging buttons and status
 * text.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Threading; using SELVOBEX.POS.Application.Abstractions; using SELVOBEX.POS.Application.Catalog;
namespace SELVOBEX.POS.Desktop;
internal sealed class CompanionProductsWindow : Window
{
    /// <summary>
    /// PageSize also decides paging: a page that comes back full is taken to mean more rows may
    /// follow.
    /// </summary>
    const int PageSize = 100; readonly TextBox _search;
    readonly DataGrid _grid; readonly Button _previous, _next; readonly TextBlock _status;
    /// <summary>
    /// Debounce timer, restarted on every keystroke so a search runs only after a 200 ms pause.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// _searchRequest is the token source of the load in flight, or null when none runs; _page is
    /// 1-based.
    /// </summary>
    CancellationTokenSource? _searchRequest; int _page = 1;
    /// <summary>
    /// Replaced on every load and read lazily by the purchase column's converter.
    /// </summary>
    IReadOnlyDictionary<Guid, decimal> _purchasePrices = new Dictionary<Guid, decimal>(); readonly DataGridTextColumn _purchaseColumn;
    internal CompanionProductsWindow()
    {
        _purchaseColumn = new DataGridTextColumn { Header = UiLanguage.T("سعر الشراء", "Purchase price"), Width = 100, Visibility = Visibility.Collapsed, IsReadOnly = true, CanUserSort = false };
        _search = new TextBox { Name = "CompanionProductSearch", MinWidth = 230 }; _grid = new DataGrid { Name = "CompanionProductResults", IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false };
        _previous = new(); _next = new(); _status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
        Title = UiLanguage.T("الأصناف", "Products"); Width = 790; Height = 590; MinWidth = 460; MinHeight = 340; WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new(16) }; Content = root;
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiLanguage.T("بحث بالاسم أو الرقم أو الباركود", "Search by name, number or barcode") });
        top.Children.Add(_search);
        var footer = new WrapPanel(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        _previous.Content = UiLanguage.T("السابق", "Previous"); _next.Content = UiLanguage.T("التالي", "Next"); footer.Children.Add(_previous); footer.Children.Add(_next); footer.Children.Add(_status);
        var user = AppServices.Get<ICurrentUser>();
        // Adds a button only when allowed; its click runs the action and then reloads, showing any
        // failure from either step in the status line.
        void Button(string name, string ar, string en, bool allowed, Func<Task> run)
        {
            if (!allowed) return;
            var button = new Button { Name = name, Content = UiLanguage.T(ar, en), FontSize = 12 }; footer.Children.Add(button);
            button.Click += async (_, _) => { try { await run(); await LoadAsync(); } catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); } };
        }
        Button("CompanionProductAdd", "إضافة صنف", "Add item", ProductAccess.CanCreate(user), () => { new ProductDialog(AppServices.Get<IProductService>(), AppServices.Get<ILookupService>(), user) { Owner = this }.ShowDialog(); return Task.CompletedTask; });
        Button("CompanionProductQuick", "إضافة سريعة", "Quick entry", ProductAccess.CanCreate(user), () => { new QuickProductsWindow(AppServices.Get<IProductService>(), AppServices.Get<ILookupService>(), user) { Owner = this }.ShowDialog(); return Task.CompletedTask; });
        // With no row selected nothing opens, but the grid still reloads.
        Button("CompanionProductEdit", "تعديل الصنف", "Edit item", ProductAccess.CanEdit(user), () => { if (_grid.SelectedItem is ProductListItem row) { var dialog = AppServices.Get<ProductDialog>(); dialog.ConfigureForEdit(row.Id); dialog.Owner = this; dialog.ShowDialog(); } return Task.CompletedTask; });
        Button("CompanionStockAdjust", "تسوية المخزون", "Adjust stock", ProductAccess.CanAdjust(user), () => { if (_grid.SelectedItem is ProductListItem row) { var dialog = new StockAdjustmentWindow(AppServices.Get<IProductService>(), user); dialog.Configure(row); dialog.Owner = this; dialog.ShowDialog(); } return Task.CompletedTask; });
        // Previous stops at page 1. Next increments without a check, so it relies on being
        // disabled unless the last page was full; an empty next page shows "Page n · 0 items" with
        // Next disabled.
        _previous.Click += async (_, _) => { if (_page > 1) _page--; await LoadAsync(); }; _next.Click += async (_, _) => { _page++; await LoadAsync(); };
        _grid.Columns.Add(Column("الرقم", "Number", "ProductNumber", 100));
        _grid.Columns.Add(Column("الصنف", "Item", "NameAr", new DataGridLength(1, DataGridLengthUnitType.Star)));
        var barcode = Column("الباركود", "Barcode", "Barcode", 145); _grid.Columns.Add(barcode);
        // Binds to Id and looks the price up when the cell renders, so _purchasePrices must be set
        // before ItemsSource is assigned.
        _purchaseColumn.Binding = new System.Windows.Data.Binding(nameof(ProductListItem.Id)) { Converter = new PriceDisplay(id => _purchasePrices.TryGetValue(id, out var price) ? price : null) };
        _grid.Columns.Add(_purchaseColumn);
        UiAccess.SetPermission(_purchaseColumn, "products.purchasePrice.view");
        // The barcode column hides when the grid is narrower than 680 pixels, leaving room for the
        // star-sized name column.
        _grid.Columns.Add(Column("سعر البيع", "Sale price", "SalePrice", 90, "N2")); _grid.Columns.Add(Column("الرصيد", "Stock", "CurrentQuantity", 75, "0.######")); _grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize"); _grid.SizeChanged += (_, e) => barcode.Visibility = e.NewSize.Width < 680 ? Visibility.Collapsed : Visibility.Visible; root.Children.Add(_grid);
        // Editing the query cancels the running load, returns to page 1 and blocks paging until
        // the debounced load finishes.
        _search.TextChanged += (_, _) => { _searchRequest?.Cancel(); _page = 1; _previous.IsEnabled = _next.IsEnabled = false; _timer.Stop(); _timer.Start(); };
        _timer.Tick += async (_, _) => await LoadAsync(); Loaded += async (_, _) => { await LoadAsync(); _search.Focus(); }; Closed += (_, _) => { _timer.Stop(); _searchRequest?.Cancel(); };
    }
    async Task LoadAsync()
    {
        // Stopping the timer keeps a pending tick from starting a second load for the same
        // request.
        _timer.Stop(); _searchRequest?.Cancel();
        // Disposed when the method ends; the finally block clears the field only if no newer load
        // has replaced it.
        using var request = new CancellationTokenSource(); _searchRequest = request; _previous.IsEnabled = _next.IsEnabled = false;
        // Cleared before awaiting so the previous page's prices never show against new rows.
        _purchasePrices = new Dictionary<Guid, decimal>(); _purchaseColumn.Visibility = Visibility.Collapsed;
        // Cancellation is ignored only when it belongs to this request; other failures clear the
        // grid but re-enable Previous so the user can step back.
        try
        {
            // The page number is captured so the status and buttons describe the page actually
            // requested.
            var page = _page; var rows = await AppServices.Get<IProductService>().SearchAsync(_search.Text, page, PageSize, request.Token);
            // Stops if the window has closed or a newer load has superseded this one while
            // awaiting.
            if (!IsLoaded || request.IsCancellationRequested) return;
            var user = AppServices.Get<ICurrentUser>();
            if (user.HasPermission("products.purchasePrice.view") && CentralClientRuntime.Supports("product-purchase-prices-v1"))
            {
                var prices = await AppServices.Get<IProductPurchasePrices>().ReadAsync(rows.Select(row => row.Id).ToArray(), request.Token);
                _purchasePrices = prices; if (!IsLoaded || request.IsCancellationRequested) return; _purchaseColumn.Visibility = Visibility.Visible;
            }
            // NameAr is overwritten with the name chosen for the UI language; for example 100 rows
            // enables Next, while 37 rows disables it.
            _grid.ItemsSource = rows.Select(row => row with { NameAr = UiLanguage.Name(row.NameAr, row.NameEn) }).ToArray(); _previous.IsEnabled = page > 1; _next.IsEnabled = rows.Count == PageSize;
            _status.Text = UiLanguage.T($"صفحة {page} · {rows.Count} صنف", $"Page {page} · {rows.Count} items");
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
        catch (Exception ex) { if (request.IsCancellationRequested) return; _grid.ItemsSource = null; _status.Text = UiLanguage.Pick(ex.Message); _previous.IsEnabled = _page > 1; }
        finally { if (ReferenceEquals(_searchRequest, request)) _searchRequest = null; }
    }
    /// <summary>
    /// Builds a bound text column with an optional string format, such as N2 for prices.
    /// </summary>
    static DataGridTextColumn Column(string ar, string en, string path, DataGridLength width, string? format = null) { var column = new DataGridTextColumn { Header = UiLanguage.T(ar, en), Binding = new System.Windows.Data.Binding(path) { StringFormat = format }, Width = width }; return column; }

    /// <summary>
    /// One-way converter from a product Id to its formatted purchase price.
    /// </summary>
    private sealed class PriceDisplay(Func<Guid, decimal?> price) : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// A found price of 1234.5 renders as N2 in the binding culture, e.g. "1,234.50"; a
        /// non-Guid value or missing price shows a dash.
        /// </summary>
        public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture) => value is Guid id && price(id) is { } amount ? amount.ToString("N2", culture) : "—";
        public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
    }
}
