/*
 * The near-expiry alert list behind the side-menu button: every recorded batch that expires within
 * the chosen number of days, soonest first, read through IStockExpiryService.AlertsAsync. It only
 * reads; batches are added and closed in the stock-expiry window.
 */
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Builds the whole window in code. Both the Refresh click and the first Loaded event call
/// LoadAsync, and each load replaces the grid's ItemsSource with a new list.
/// </summary>
internal sealed class ExpiryAlertsWindow : Window
{
    /// <summary>
    /// Defaults to 30 days and is parsed again on every load. It is kept left-to-right so digits
    /// stay in order under the Arabic layout.
    /// </summary>
    private readonly TextBox _days = new() { Text = "30", Width = 70, FlowDirection = FlowDirection.LeftToRight };
    private readonly DataGrid _grid = new() { Name = "ExpiryAlertsGrid", AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal ExpiryAlertsWindow()
    {
        Title = T("تنبيهات قرب انتهاء الصلاحية", "Near-expiry alerts");
        Width = 900; Height = 560; MinWidth = 560; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var panel = new DockPanel { Margin = new Thickness(16) }; Content = panel;
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) }; DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
        top.Children.Add(new TextBlock { Text = T("خلال (أيام)", "Within (days)"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        top.Children.Add(_days);
        var refresh = new Button { Content = T("تحديث", "Refresh"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 3, 12, 3), IsDefault = true };
        top.Children.Add(refresh);
        DockPanel.SetDock(_status, Dock.Bottom); panel.Children.Add(_status);
        // Local column builder: a width of 0 or less makes a star column that takes the remaining
        // width. With the calls below, only the Item column gets this.
        void Column(string ar, string en, string path, double width, string? format = null) => _grid.Columns.Add(new DataGridTextColumn
        {
            Header = T(ar, en), Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
            Binding = new Binding(path) { StringFormat = format }
        });
        Column("رقم الصنف", "Item no.", nameof(Row.ProductNumber), 110);
        Column("الصنف", "Item", nameof(Row.Name), 0);
        Column("الوحدة", "Unit", nameof(Row.Unit), 80);
        Column("تاريخ الانتهاء", "Expiry", nameof(Row.ExpiryDate), 110, "yyyy-MM-dd");
        Column("الأيام المتبقية", "Days left", nameof(Row.DaysLeft), 100);
        Column("الكمية", "Quantity", nameof(Row.Quantity), 90, "0.###");
        Column("على الرف", "On shelf", nameof(Row.OnShelf), 90, "0.###");
        Column("فاتورة الشراء", "Purchase", nameof(Row.PurchaseNumber), 110);
        panel.Children.Add(_grid);
        // Refresh is IsDefault, so pressing Enter in the days box also runs this handler.
        refresh.Click += async (_, _) => await LoadAsync();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Text that is not an integer, or a value outside 0–3650, throws here. The catch below
            // shows the message in the status line, and the grid keeps the rows of the previous
            // load.
            if (!int.TryParse(_days.Text, out var days) || days is < 0 or > 3650)
                throw new ArgumentException(T("أدخل عدد أيام بين 0 و3650.", "Enter 0-3650 days."));
            var alerts = await AppServices.Get<IStockExpiryService>().AlertsAsync(days);
            // Sorted here whatever order the service returns. OrderBy is stable, so batches with
            // the same expiry keep the service's order.
            var rows = alerts.OrderBy(x => x.ExpiryDate).Select(x => new Row(x)).ToList();
            _grid.ItemsSource = rows;
            // Expired means DaysLeft is below zero. For example, rows with -2, -1, 0, 3 and 10
            // days read "5 batch(es), 2 already expired"; a batch that expires today is not
            // counted.
            _status.Text = rows.Count == 0
                ? T("لا توجد دفعات تنتهي خلال هذه المدة.", "No batch expires within this period.")
                : T($"{rows.Count} دفعة، منها {rows.Count(x => x.DaysLeft < 0)} منتهية.", $"{rows.Count} batch(es), {rows.Count(x => x.DaysLeft < 0)} already expired.");
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Flattens an alert into bindable properties. Name is resolved in the current UI language each
    /// time it is read, and a missing purchase number shows as an empty cell.
    /// </summary>
    private sealed record Row(StockExpiryAlert Alert)
    {
        public string ProductNumber => Alert.ProductNumber;
        public string Name => UiLanguage.Name(Alert.Name, Alert.NameEn);
        public string Unit => Alert.Unit;
        public DateTime ExpiryDate => Alert.ExpiryDate;
        public int DaysLeft => Alert.DaysLeft;
        public decimal Quantity => Alert.Quantity;
        public decimal OnShelf => Alert.OnShelf;
        public string PurchaseNumber => Alert.PurchaseNumber ?? "";
    }
}
