/*
 * Lists recorded expiry batches that fall within a chosen number of days and lets permitted users
 * add new batches or close existing ones. The constructor builds the whole layout in code and
 * wires every control to three async handlers. LoadAsync asks IStockExpiryService for alerts,
 * applies the on-shelf filter locally and refills the shared _rows collection that the grid is
 * bound to. AddAsync and CloseSelectedAsync call the service and then reload. Each handler reports
 * its outcome through Status, so whichever call runs last decides the message the user sees.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// The near-expiry register. It shows one row per recorded expiry batch within the chosen period, with the
/// expiry date, the days left and how much of the batch is still on the shelf.
/// </summary>
/// <remarks>
/// Users who may write can scan or type an item, enter the expiry date stamped on the box and the quantity, and
/// add it. They can also close a batch that has been dealt with; a closed batch stays on record.
/// </remarks>
internal sealed class StockExpiryWindow : Window
{
    /// <summary>
    /// The grid is bound to this one instance for the life of the window. LoadAsync clears and
    /// refills it rather than replacing it, so the binding never has to be reset.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    private readonly ComboBox _within;
    private readonly CheckBox _onShelfOnly;
    private readonly DataGrid _grid;
    private readonly TextBox _scan;
    private readonly DatePicker _date;
    private readonly TextBox _quantity;
    private readonly TextBlock _status;
    /// <summary>
    /// Read once in the constructor. It decides whether the entry row is built and whether the
    /// Dealt with button is visible.
    /// </summary>
    private readonly bool _canWrite;

    /// <summary>
    /// Every caption passes through here so that UiLanguage can choose between the Arabic and the
    /// English text.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>The batches currently shown.</summary>
    internal IReadOnlyList<Row> Rows => _rows;

    internal StockExpiryWindow()
    {
        _within = new ComboBox { Name = "ExpiryWithin", Width = 140 };
        _onShelfOnly = new CheckBox { Name = "ExpiryOnShelfOnly", Content = T("المتبقي على الرف فقط", "Only stock still on the shelf"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        _grid = new DataGrid
        {
            Name = "ExpiryGrid",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MinRowHeight = 34,
        };
        _scan = new TextBox { Name = "ExpiryScan", Width = 180, MinHeight = 32, FlowDirection = FlowDirection.LeftToRight };
        _date = new DatePicker { Name = "ExpiryAddDate", Width = 150 };
        _quantity = new TextBox { Name = "ExpiryAddQuantity", Width = 80, MinHeight = 32, FlowDirection = FlowDirection.LeftToRight };
        _status = new TextBlock { Name = "ExpiryStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _canWrite = StockExpiry.CanWrite(AppServices.Get<ICurrentUser>());

        Title = T("قرب انتهاء الصلاحية", "Near expiry");
        Width = 1000;
        Height = 640;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Arabic is the default, so the layout mirrors right-to-left unless the English UI is
        // active.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        filters.Children.Add(new TextBlock { Text = T("ينتهي خلال", "Expiring within"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        filters.Children.Add(_within);
        filters.Children.Add(_onShelfOnly);
        top.Children.Add(filters);
        // Without write permission the scan, date and quantity controls are still created but
        // never added to the visual tree.
        if (_canWrite)
        {
            var entry = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            entry.Children.Add(new TextBlock { Text = T("تأريخ مخزون موجود: الصنف", "Date stock on hand: item"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            entry.Children.Add(_scan);
            entry.Children.Add(new TextBlock { Text = T("ينتهي", "expires"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) });
            entry.Children.Add(_date);
            entry.Children.Add(new TextBlock { Text = T("الكمية", "quantity"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) });
            entry.Children.Add(_quantity);
            var add = new Button { Name = "ExpiryAdd", Content = T("إضافة", "Add"), MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
            UiStyle.SetIcon(add, "add");
            // Event handlers cannot return a Task, so the lambda awaits the handler. AddAsync
            // catches its own exceptions, so failures end up in the status line.
            add.Click += async (_, _) => await AddAsync();
            entry.Children.Add(add);
            top.Children.Add(entry);
        }

        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var sold = new Button { Name = "ExpiryClose", Content = T("تم التصرف", "Dealt with"), MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Visibility = _canWrite ? Visibility.Visible : Visibility.Collapsed };
        UiStyle.SetIcon(sold, "check");
        sold.ToolTip = T("بيعت أو أُرجعت للمورد أو أُتلفت — تبقى في السجل", "Sold out, returned or written off — kept on record");
        sold.Click += async (_, _) => await CloseSelectedAsync();
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 100 };
        close.Click += (_, _) => Close();
        // The chained assignment gives both buttons the same 36-pixel height.
        sold.Height = close.Height = 36;
        actions.Children.Add(sold);
        actions.Children.Add(close);
        bottom.Children.Add(actions);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // Five columns.
        foreach (var (header, binding, width) in new[]
                 {
                     (T("الصنف", "Item"), nameof(Row.Name), 2.2),
                     (T("تاريخ الانتهاء", "Expiry"), nameof(Row.Expiry), 1.0),
                     (T("المتبقي", "Left"), nameof(Row.Left), 1.1),
                     (T("على الرف / المستلم", "On shelf / received"), nameof(Row.OnShelf), 1.3),
                     (T("المصدر", "Source"), nameof(Row.Source), 1.1),
                 })
        {
            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(binding),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star),
                MinWidth = 80,
            };
            // Only the date and days-left cells are coloured. Their foreground binds to each row's
            // Tone, and they are drawn semi-bold.
            if (binding is nameof(Row.Left) or nameof(Row.Expiry))
            {
                column.ElementStyle = new Style(typeof(TextBlock));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(nameof(Row.Tone))));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            }
            _grid.Columns.Add(column);
        }

        _grid.ItemsSource = _rows;
        root.Children.Add(_grid);

        _within.ItemsSource = new[]
        {
            new Within(7, T("7 أيام", "7 days")),
            new Within(30, T("30 يومًا", "30 days")),
            new Within(60, T("60 يومًا", "60 days")),
            new Within(90, T("90 يومًا", "90 days")),
        };
        // Index 1 is the 30-day entry, which matches the fallback used in LoadAsync.
        _within.SelectedIndex = 1;
        // Changing the period or toggling the check box triggers a fresh query, not just a local
        // re-filter.
        _within.SelectionChanged += async (_, _) => await LoadAsync();
        _onShelfOnly.Checked += async (_, _) => await LoadAsync();
        _onShelfOnly.Unchecked += async (_, _) => await LoadAsync();
        // The date field defaults to thirty days from today.
        _date.SelectedDate = BusinessPeriod.Local(DateTime.UtcNow).Date.AddDays(30);
        // The first load waits until the window is shown, so the constructor itself never touches
        // the service.
        Loaded += async (_, _) => await LoadAsync();
    }

    internal async Task LoadAsync()
    {
        try
        {
            // If nothing is selected, the period falls back to 30 days.
            var days = (_within.SelectedItem as Within)?.Days ?? 30;
            var items = await AppServices.Get<IStockExpiryService>().AlertsAsync(days);
            _rows.Clear();
            // The filter runs on the client. When the box is checked, batches with nothing left on
            // the shelf are dropped. An unchecked or indeterminate box keeps every batch.
            foreach (StockExpiryAlert alert in items.Where(x => _onShelfOnly.IsChecked != true || x.OnShelf > 0))
            {
                _rows.Add(new Row(alert));
            }

            // A DaysLeft of zero counts as expired. For example, rows with DaysLeft of -2, 0 and
            // 12 produce "3 batches, 2 expired or expiring today".
            var expired = _rows.Count(x => x.Alert.DaysLeft <= 0);
            Status(_rows.Count == 0
                ? T("لا توجد أصناف قريبة الانتهاء في هذه المدة.", "Nothing expires within this period.")
                : T($"{_rows.Count:N0} دفعة، منها {expired:N0} منتهية أو تنتهي اليوم.", $"{_rows.Count:N0} batches, {expired:N0} expired or expiring today."), false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), true);
        }
    }

    internal async Task AddAsync()
    {
        // Without a signed-in user id the method returns silently and shows no message.
        if (AppServices.Get<ICurrentUser>().UserId is not { } actor)
        {
            return;
        }

        try
        {
            var query = _scan.Text.Trim();
            // Empty input skips the search entirely. An exact ordinal barcode match wins.
            // Otherwise the item is accepted only when the search returned exactly one product, so
            // text that matches several products is rejected.
            IReadOnlyList<ProductListItem> matches = query.Length == 0
                ? []
                : await AppServices.Get<IProductService>().SearchAsync(query, 1, 2);
            var item = matches.FirstOrDefault(p => string.Equals(p.Barcode, query, StringComparison.Ordinal))
                       ?? (matches.Count == 1 ? matches[0] : null);
            if (item is null)
            {
                Status(T("امسح باركود الصنف أو اكتب رقمه.", "Scan the item's barcode or type its number."), true);
                return;
            }

            if (_date.SelectedDate is not { } dated)
            {
                Status(T("اختر تاريخ الانتهاء.", "Choose the expiry date."), true);
                return;
            }

            // The quantity is parsed with the invariant culture, so "1,250.5" reads as 1250.5.
            // Zero, negative and unparsable values are refused.
            if (!decimal.TryParse(_quantity.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
            {
                Status(T("اكتب الكمية بالوحدة الأساسية.", "Enter the quantity in the base unit."), true);
                return;
            }

            // The current user's id is passed as the actor for the new record.
            await AppServices.Get<IStockExpiryService>().AddAsync(new StockExpiryInput(item.Id, dated, quantity, null, T("مخزون موجود", "Stock on hand")), actor);
            _scan.Clear();
            _quantity.Clear();
            _scan.Focus();
            // The reload comes before the success message because LoadAsync writes its own summary
            // to the status line. In the other order, the confirmation would be overwritten at
            // once.
            await LoadAsync();
            Status(T($"سُجلت صلاحية {UiLanguage.Name(item.NameAr, item.NameEn)}.", $"Recorded the expiry of {UiLanguage.Name(item.NameAr, item.NameEn)}."), false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), true);
        }
    }

    private async Task CloseSelectedAsync()
    {
        // A missing selection and a missing user id produce the same prompt.
        if (_grid.SelectedItem is not Row row || AppServices.Get<ICurrentUser>().UserId is not { } actor)
        {
            Status(T("اختر دفعة من الجدول.", "Choose a batch in the table."), true);
            return;
        }

        // Nothing changes unless the user answers Yes.
        if (MessageBox.Show(this, T($"إغلاق دفعة {row.Name} المنتهية {row.Expiry}؟ تبقى في السجل.", $"Close the {row.Name} batch expiring {row.Expiry}? It stays on record."), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The batch is closed by its alert id, and the grid is then reloaded from the service.
            await AppServices.Get<IStockExpiryService>().CloseAsync(row.Alert.Id, actor);
            await LoadAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), true);
        }
    }

    private void Status(string text, bool error)
    {
        // One text block serves both errors and confirmations, so each call replaces the previous
        // message.
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

    /// <summary>UI model for one alert batch.</summary>
    internal sealed class Row(StockExpiryAlert alert)
    {
        /// <summary>
        /// Every display property is computed from this alert on read, so a row never holds stale
        /// text of its own.
        /// </summary>
        public StockExpiryAlert Alert { get; } = alert;
        public string Name => UiLanguage.Name(Alert.Name, Alert.NameEn);
        public string Expiry => Alert.ExpiryDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// A negative DaysLeft of -4 reads "Expired " + Days(4) + " ago". The Arabic suffix is
        /// empty because its wording comes before the number.
        /// </summary>
        public string Left => Alert.DaysLeft < 0
            ? T("منتهٍ منذ ", "Expired ") + StockExpiry.Days(-Alert.DaysLeft) + T("", " ago")
            : Alert.DaysLeft == 0 ? T("ينتهي اليوم", "Expires today")
            : StockExpiry.Days(Alert.DaysLeft);

        /// <summary>
        /// Shows the remaining quantity against the quantity received, followed by the unit, for
        /// example "3 / 12" plus the unit.
        /// </summary>
        public string OnShelf => StockExpiry.Quantity(Alert.OnShelf) + " / " + StockExpiry.Quantity(Alert.Quantity) + " " + Alert.Unit;
        /// <summary>
        /// Uses the purchase number when there is one, otherwise the note, otherwise an empty cell.
        /// </summary>
        public string Source => Alert.PurchaseNumber ?? Alert.Note ?? "";
        /// <summary>
        /// Zero or fewer days uses the error brush, 1 to 7 days the warning brush, and anything
        /// later plain black.
        /// </summary>
        public System.Windows.Media.Brush Tone => Alert.DaysLeft <= 0
            ? ThemeBrushes.Error
            : Alert.DaysLeft <= 7
                ? ThemeBrushes.Warning
                : System.Windows.Media.Brushes.Black;
    }

    private sealed record Within(int Days, string Name)
    {
        /// <summary>
        /// The ComboBox shows an item's ToString, so this makes the list display the localised
        /// label.
        /// </summary>
        public override string ToString() => Name;
    }
}
