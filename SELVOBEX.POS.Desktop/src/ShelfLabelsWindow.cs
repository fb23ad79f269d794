/*
 * Builds the shelf-label list from one of three sources and hands the ticked lines to
 * ShelfLabelDocument for preview and printing. The sources are items whose price changed since a
 * date, one category, or single scanned items. The date and category sources both go through
 * LoadAsync, which replaces the whole list and uses a version counter so only the newest load is
 * shown. Scanning adds lines to the existing list and skips any product and unit already there. On
 * Loaded, pricing settings and categories are read first, then the first date-based load runs, so
 * every line is priced with the loaded settings.
 */
namespace SELVOBEX.POS.Desktop;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Settings;

/// <summary>
/// طباعة ملصقات أسعار الرفوف — من تغيير الأسعار أو من قسم أو بمسح الصنف.
/// </summary>
internal sealed class ShelfLabelsWindow : Window
{
    /// <summary>
    /// True only in a local (not remote) client and only when the user holds either products.view
    /// or products.manage.
    /// </summary>
    internal static bool Allowed(ICurrentUser user)
        => !CentralClientRuntime.IsRemote && (user.HasPermission("products.view") || user.HasPermission("products.manage"));

    /// <summary>
    /// Chooses the Arabic or English text according to UiLanguage.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>سطر في المعاينة — يمكن إزالته قبل الطباعة.</summary>
    internal sealed class Line : INotifyPropertyChanged
    {
        /// <summary>
        /// Captured when the line is made, so if the window later replaces its _pricing, existing
        /// lines keep the old one.
        /// </summary>
        private readonly ShelfPricing _pricing;
        private bool _print;

        public Line(SELVOBEX.POS.Application.Catalog.ShelfLabelItem item, ShelfPricing pricing)
        {
            _pricing = pricing;
            // Every new line starts ticked for printing.
            _print = true;
            Item = item;
        }

        public SELVOBEX.POS.Application.Catalog.ShelfLabelItem Item { get; }

        public bool Print
        {
            get => _print;
            // Raises PropertyChanged on every set, even an unchanged value, so the grid's checkbox
            // follows Select all and Select none.
            set
            {
                _print = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Print)));
            }
        }

        public string Name => UiLanguage.Name(Item.Name, Item.NameEn);
        public string Unit => UiLanguage.Name(Item.UnitName, Item.UnitNameEn);

        /// <summary>
        /// The stored price goes through the pricing rules with the item's taxable flag and tax
        /// rate before Money formats it; Old does the same for the previous price and is empty when
        /// there is none.
        /// </summary>
        public string Price => ShelfPricing.Money(_pricing.Price(Item.Price, Item.IsTaxable, Item.TaxRate));

        public string Old => Item.OldPrice is { } old
            ? ShelfPricing.Money(_pricing.Price(old, Item.IsTaxable, Item.TaxRate))
            : "";

        /// <summary>
        /// The change time is converted to local business time and formatted with the invariant
        /// culture as year/month/day hour:minute.
        /// </summary>
        public string Changed => Item.ChangedAtUtc is { } at
            ? BusinessPeriod.Local(at).ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)
            : "";

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// The grid's item source: date and category loads clear and refill it, while scans only
    /// append.
    /// </summary>
    private readonly ObservableCollection<Line> _lines = [];
    /// <summary>
    /// Shares the ShelfSource group with _category, so the two radio buttons exclude each other;
    /// this one starts checked.
    /// </summary>
    private readonly RadioButton _changed = new()
    {
        Name = "ShelfSourceChanged",
        Content = T("تغيّر سعرها منذ", "Price changed since"),
        IsChecked = true,
        GroupName = "ShelfSource",
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly DatePicker _since = new()
    {
        Name = "ShelfSince",
        Width = 150,
        Margin = new Thickness(6, 0, 18, 0),
    };
    private readonly RadioButton _category = new()
    {
        Name = "ShelfSourceCategory",
        Content = T("قسم", "Category"),
        GroupName = "ShelfSource",
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// SelectedValue is the Choice's Guid Id, which LoadCategoryAsync needs before it will load.
    /// </summary>
    private readonly ComboBox _categories = new()
    {
        Name = "ShelfCategory",
        Width = 190,
        Margin = new Thickness(6, 0, 18, 0),
        DisplayMemberPath = nameof(Choice.Name),
        SelectedValuePath = nameof(Choice.Id),
    };
    /// <summary>
    /// Kept left-to-right so scanned codes read in order even when the window is right-to-left.
    /// </summary>
    private readonly TextBox _scan = new()
    {
        Name = "ShelfScanBox",
        Width = 220,
        MinHeight = 32,
        FlowDirection = FlowDirection.LeftToRight,
    };
    private readonly ComboBox _perRow = new() { Name = "ShelfPerRow", Width = 110 };
    private readonly CheckBox _showOld = new()
    {
        Name = "ShelfShowOld",
        Content = T("السعر السابق مشطوبًا", "Previous price struck"),
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0, 0, 0),
    };
    private readonly CheckBox _showBarcode = new()
    {
        Name = "ShelfShowBarcode",
        Content = T("الباركود", "Barcode"),
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0, 0, 0),
    };
    private readonly DataGrid _grid = new()
    {
        Name = "ShelfLabelsGrid",
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        MinRowHeight = 32,
    };
    private readonly TextBlock _status = new()
    {
        Name = "ShelfStatus",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly Button _print = new() { Name = "ShelfPrint", Content = T("معاينة وطباعة", "Preview and print"), MinWidth = 150 };

    /// <summary>
    /// Default pricing, used until the Loaded handler replaces it with values read from settings.
    /// </summary>
    private ShelfPricing _pricing = new(true, false, 15);
    /// <summary>
    /// Counts load requests; each LoadAsync takes the next number and drops its rows if a newer
    /// load has started.
    /// </summary>
    private int _version;

    internal ShelfLabelsWindow()
    {
        Title = T("ملصقات الرفوف", "Shelf labels");
        Width = 1000;
        Height = 680;
        MinWidth = 640;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = T("ملصقات الرفوف", "Shelf labels"),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 10),
        });

        var sources = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        sources.Children.Add(_changed);
        sources.Children.Add(_since);
        sources.Children.Add(_category);
        sources.Children.Add(_categories);
        sources.Children.Add(new TextBlock
        {
            Text = T("أو امسح صنفًا لإضافته:", "Or scan an item to add it:"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        sources.Children.Add(_scan);
        header.Children.Add(sources);

        var layout = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        layout.Children.Add(new TextBlock { Text = T("في السطر الواحد", "Labels across"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        layout.Children.Add(_perRow);
        layout.Children.Add(_showOld);
        layout.Children.Add(_showBarcode);
        header.Children.Add(layout);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        _perRow.ItemsSource = new[] { 2, 3, 4 };
        _perRow.SelectedItem = 3;
        // A week before today's local business date. It is set before the change handler is
        // attached, so it starts no load.
        _since.SelectedDate = BusinessPeriod.Local(DateTime.UtcNow).Date.AddDays(-7);
        _since.SelectedDateChanged += async (_, _) =>
        {
            if (_changed.IsChecked == true) await LoadChangedAsync();
        };
        // The IsLoaded guard leaves the first load to the Loaded handler, which reads pricing
        // before loading.
        _changed.Checked += async (_, _) => { if (IsLoaded) await LoadChangedAsync(); };
        _category.Checked += async (_, _) => await LoadCategoryAsync();
        // Picking a category also checks the category radio button, whose Checked handler loads
        // too. Both loads may start, and the version counter keeps only the later result.
        _categories.SelectionChanged += async (_, _) =>
        {
            _category.IsChecked = true;
            await LoadCategoryAsync();
        };
        _scan.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                // Marked handled so Return goes no further once it has triggered the scan.
                e.Handled = true;
                await AddScannedAsync();
            }
        };
        // The window does not listen to Line.PropertyChanged, so the count refreshes when the
        // current cell moves after a tick.
        _grid.CurrentCellChanged += (_, _) => Count();
        _print.Click += (_, _) => Preview();
        Loaded += async (_, _) =>
        {
            try
            {
                // If this fails, the default pricing stays, the error is shown, and the date-based
                // load still runs below.
                _pricing = await ShelfPricing.LoadAsync(AppServices.Get<IApplicationSettingsService>());
                _categories.ItemsSource = (await AppServices.Get<SELVOBEX.POS.Application.Catalog.ILookupService>().GetCategoriesAsync())
                    .Select(x => new Choice(x.Id, UiLanguage.Name(x.Name, x.NameEn)))
                    .ToList();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Status(UiLanguage.Pick(ex.Message), true);
            }
            await LoadChangedAsync();
        };
        // The PropertyChanged trigger writes Print as soon as the box is clicked, not when the
        // cell is left.
        _grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = T("طباعة", "Print"),
            Binding = new Binding(nameof(Line.Print)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = 64,
        });
        // Widths are star weights: the item column gets 2.4 shares of the free width for every 1
        // share a price column gets.
        foreach (var (title, path, width) in (IEnumerable<(string Header, string Path, double FillStar)>)
        [
            (T("الصنف", "Item"), nameof(Line.Name), 2.4),
            (T("الوحدة", "Unit"), nameof(Line.Unit), 1.1),
            (T("سعر الرف", "Shelf price"), nameof(Line.Price), 1),
            (T("السعر السابق", "Previous"), nameof(Line.Old), 1),
            (T("تاريخ التغيير", "Changed"), nameof(Line.Changed), 1.2),
        ])
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = title,
                Binding = new Binding(path),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star),
                IsReadOnly = true,
                MinWidth = 70,
            });
        }

        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var all = new Button { Name = "ShelfSelectAll", Content = T("تحديد الكل", "Select all"), MinWidth = 0, Margin = new Thickness(0, 0, 8, 0) };
        all.Click += (_, _) =>
        {
            foreach (var line in _lines) line.Print = true;
            Count();
        };
        var none = new Button { Name = "ShelfSelectNone", Content = T("إلغاء التحديد", "Select none"), MinWidth = 0, Margin = new Thickness(0, 0, 8, 0) };
        none.Click += (_, _) =>
        {
            foreach (var line in _lines) line.Print = false;
            Count();
        };
        UiStyle.SetIcon(_print, "print");
        _print.SetResourceReference(Button.BackgroundProperty, "PrimaryBrush");
        _print.Foreground = Brushes.White;
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 100, Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        // Replaces the margins given to these buttons above, so all four share one spacing.
        foreach (var button in new[] { all, none, _print, close })
            button.Margin = new Thickness(0, 4, 8, 0);
        buttons.Children.Add(all);
        buttons.Children.Add(none);
        buttons.Children.Add(_print);
        buttons.Children.Add(close);

        footer.Children.Add(buttons);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // The grid is added last, so the DockPanel gives it all the space left between header and
        // footer.
        _grid.ItemsSource = _lines;
        root.Children.Add(_grid);
    }

    internal IReadOnlyList<Line> Lines => _lines;

    internal async Task LoadChangedAsync()
    {
        // A cleared date falls back to today. The chosen day's midnight is converted from business
        // time to UTC for the query.
        var from = BusinessPeriod.Utc((_since.SelectedDate ?? DateTime.Today).Date);
        await LoadAsync(
            service => service.ChangedSinceAsync(from),
            T("لا توجد أصناف تغيّر سعرها منذ هذا التاريخ.", "No item price changed since this date."));
    }

    private async Task LoadCategoryAsync()
    {
        // Without a selected category Guid nothing loads, and the current list stays.
        if (_categories.SelectedValue is not Guid id) return;
        await LoadAsync(
            service => service.CategoryAsync(id),
            T("لا توجد أصناف فعالة في هذا القسم.", "No active items in this category."));
    }

    private async Task LoadAsync(
        Func<SELVOBEX.POS.Application.Catalog.IShelfLabelService, Task<IReadOnlyList<SELVOBEX.POS.Application.Catalog.ShelfLabelItem>>> read,
        string empty)
    {
        // If load A takes 1 and load B takes 2 before A returns, A sees 1 ≠ 2 and discards its
        // rows.
        var version = ++_version;
        try
        {
            var rows = await read(AppServices.Get<SELVOBEX.POS.Application.Catalog.IShelfLabelService>());
            if (version != _version) return;
            // Replacing the list also drops scanned lines and any unticking the user did.
            _lines.Clear();
            foreach (var row in rows) _lines.Add(new Line(row, _pricing));
            if (_lines.Count == 0)
            {
                Status(empty, false);
                return;
            }
            Count();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors from a load that has been overtaken are not shown.
            if (version == _version) Status(UiLanguage.Pick(ex.Message), true);
        }
    }

    internal async Task AddScannedAsync()
    {
        var query = _scan.Text.Trim();
        // Selecting the text lets the next scan overwrite it, and focus stays in the box for the
        // scanner.
        _scan.SelectAll();
        _scan.Focus();
        if (query.Length == 0) return;
        try
        {
            var results = await AppServices.Get<SELVOBEX.POS.Application.Catalog.IProductService>().SearchAsync(query, 1, 2);
            // Takes the first result whose unit matched, or whose barcode or product number equals
            // the query ignoring case. Failing that, it takes the sole result if there is exactly
            // one. Two loose name hits with no exact match give null and the "more than one"
            // message.
            var item = results.FirstOrDefault(x => x.MatchedUnitId is not null
                || string.Equals(x.Barcode, query, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.ProductNumber, query, StringComparison.OrdinalIgnoreCase)) ?? (results.Count == 1 ? results[0] : null);
            if (item is null)
            {
                Status(results.Count > 1
                    ? T("أكثر من صنف — امسح الباركود أو اكتب كلمة أدق.", "More than one item — scan the barcode or type a closer word.")
                    : T("لا يوجد صنف بهذا الباركود أو الاسم.", "No item has this barcode or name."), true);
                return;
            }
            var labels = (await AppServices.Get<SELVOBEX.POS.Application.Catalog.IShelfLabelService>()
                .ProductsAsync([item.Id]))
                .Where(x => item.MatchedUnitId is { } u && u != item.BaseUnitId ? x.UnitId == u : x.UnitId is null)
                .ToList();
            var added = 0;
            foreach (var label in labels)
            {
                // A product and unit pair already in the list is skipped, so scanning it again
                // adds nothing.
                if (_lines.Any(x => x.Item.ProductId == label.ProductId && x.Item.UnitId == label.UnitId)) continue;
                _lines.Add(new Line(label, _pricing));
                added++;
            }
            // Unlike loads, this reports the added item rather than the counts.
            Status(added == 0
                ? T("الصنف موجود في القائمة.", "The item is already listed.")
                : T($"أضيف {UiLanguage.Name(item.NameAr, item.NameEn)}.", $"Added {UiLanguage.Name(item.NameAr, item.NameEn)}."), false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), true);
        }
    }

    internal FlowDocument? BuildDocument()
    {
        // Only ticked lines print; with none ticked, an error is shown and null tells Preview to
        // stop.
        var chosen = _lines.Where(x => x.Print).Select(x => x.Item).ToList();
        if (chosen.Count == 0)
        {
            Status(T("اختر صنفًا واحدًا على الأقل للطباعة.", "Choose at least one item to print."), true);
            return null;
        }
        // Labels across falls back to 3 when no choice is selected.
        return ShelfLabelDocument.Build(chosen, _pricing, new ShelfLabelDocument.Options(
            _perRow.SelectedItem as int? ?? 3,
            _showOld.IsChecked == true,
            _showBarcode.IsChecked == true));
    }

    private void Preview()
    {
        var document = BuildDocument();
        if (document is null) return;
        // The document is shown under the window's title, with this window as owner.
        DocumentOutput.Show(document, Title, this);
    }

    private void Count()
    {
        var chosen = _lines.Count(x => x.Print);
        // Shows the total number of lines and how many are ticked, formatted with digit grouping.
        Status(T($"{_lines.Count:N0} ملصقًا في القائمة، المحدد للطباعة {chosen:N0}.",
            $"{_lines.Count:N0} labels listed, {chosen:N0} selected to print."), false);
    }

    private void Status(string text, bool error)
    {
        _status.Text = text;
        // Error text uses the theme's error brush and everything else the success brush.
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

    /// <summary>
    /// One category choice: its Guid feeds SelectedValue and its localised name is displayed.
    /// </summary>
    private sealed record Choice(Guid Id, string Name);
}
