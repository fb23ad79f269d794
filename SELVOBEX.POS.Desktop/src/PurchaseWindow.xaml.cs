/*
 * Configures the purchase window's layout, column preferences and sizing. ApplyLayout(true) moves
 * the search panel, supplier fields and the history and report buttons into the barcode header
 * hosts. It also starts a clock timer and subscribes to language changes, which relabel everything
 * through LabelPurchaseBarcode. The code and barcode grid columns are created once, toggled from a
 * grid context menu and saved to a JSON preference file. The classic layout instead reacts to size
 * changes, and compact mode caps shared resource sizes for this window.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
    /// <summary>
    /// Both columns default to shown. Instances are replaced through `with` copies, never mutated.
    /// </summary>
    sealed record PurchaseTableOptions(bool Code = true, bool Barcode = true);

    /// <summary>
    /// Loaded in InstallPurchaseCodeColumns, replaced on every menu toggle and written back by
    /// SavePurchaseTableOptions.
    /// </summary>
    PurchaseTableOptions _purchaseTableOptions = new();
    /// <summary>
    /// RefreshCompactPurchaseSizing does nothing while this is false.
    /// </summary>
    bool _compactPurchase;
    bool _adaptingPurchase;
    /// <summary>
    /// Holds the button captions as they were before AdaptCompactPurchaseLayout first runs.
    /// </summary>
    object? _purchaseHistoryCaption;
    object? _purchaseReportCaption;
    Border? _purchaseCompletion;
    bool _purchaseEntryInclusive;
    decimal _purchaseRecoveryPercent;

    internal Func<ProductDialog, bool?>? PresentNewPurchaseProductForCheck;
    internal Func<string, bool>? ConfirmMissingPurchaseProductForCheck;
    internal Func<ProductDialog, bool?>? PresentLineProductForCheck;

    // The request being picked up - null for a brand new purchase.
    Guid? _requestId;

    // The request being edited as a request - null for a brand new one (or for one loaded to convert).
    Guid? _editingRequestId;
    string _requestNumber = "";
    IReadOnlyList<DraftLine>? _requestLines;
    DataGridTemplateColumn? _purchaseSerialColumn;
    PartnerSearchPicker? _supplierPicker;
    bool _refreshingSuppliers;

    /// <summary>
    /// Recomputed on each access under BackupManager.Root. SavePurchaseTableOptions creates the
    /// prefs folder when it is missing.
    /// </summary>
    static string PurchaseTableOptionsPath =>
        Path.Combine(BackupManager.Root, "prefs", "purchase-table.json");

    /// <summary>
    /// Both columns stay null until InstallPurchaseCodeColumns runs, so every user checks for null
    /// first.
    /// </summary>
    internal DataGridTextColumn? PurchaseCodeColumn { get; private set; }
    internal DataGridTextColumn? PurchaseBarcodeColumn { get; private set; }

    readonly PurchaseEntryPlaceholder _purchaseEntry = new();
    readonly System.Collections.ObjectModel.ObservableCollection<object> _purchaseTableRows = [];

    /// <summary>
    /// Has a single permit, so only one caller at a time can hold it.
    /// </summary>
    readonly SemaphoreSlim _purchaseProductGate = new(1, 1);
    TextBox? _purchaseInlineBox;
    Popup? _purchaseInlinePopup;
    ListBox? _purchaseInlineMatches;
    CancellationTokenSource? _purchaseInlineDelay;
    string? _purchaseInlineTerm;
    bool _purchaseEntryMode;
    bool _purchaseEntryBusy;
    readonly WarehouseSelector _purchaseWarehouse;
    readonly IPurchaseService _purchases;
    readonly IProductService _products;
    readonly IPartnerService _partners;
    readonly IFinanceService _finance;
    readonly ICurrentUser _user;
    readonly ObservableCollection<Line> _lines = [];
    CancellationTokenSource? _delay;
    IReadOnlyList<ProductListItem> _found = [];
    bool _barcode;
    bool _taxEnabled;
    decimal _defaultTax;

    // Who actually paid, and how.
    readonly ComboBox _paymentMethod = new() { Name = "PurchasePaymentMethodBox", DisplayMemberPath = "Name", SelectedValuePath = "Value" };
    IReadOnlyList<AccountItem> _paymentAccounts = [];
    decimal _suggestedPaid;

    // SAVE-AND-PRINT GUARD: prevents a second concurrent save (double click, barcode + click, or a scan
    // racing the button) and keeps the window open until the invoice and its print are handed off.
    bool _savingPurchase;

    Popup? _suggestions;
    ListBox? _suggestionList;

    /// <summary>
    /// The tax column and table alignment are set in both modes. Only barcode mode goes on to
    /// rebuild the header. That branch detaches controls from their current panels and adds
    /// handlers, so it expects to run once per window.
    /// </summary>
    void ApplyLayout(bool barcode)
    {
        // Take effect immediately, so the first product a barcode scan adds already lands in the
        // barcode grid.
        _barcode = barcode;
        TaxColumn.Visibility = _taxEnabled ? Visibility.Visible : Visibility.Collapsed;

        if (barcode) SetBarcodePurchaseColumnDefaults();

        TableAlignment.Center(LinesGrid, "purchases", false, barcode ? (Style)FindResource("PurchaseBarcodeHeader") : null, true);

        if (!barcode) return;

        TilesPanel.Visibility = TopBar.Visibility = ClassicBottom.Visibility = PanelSplitter.Visibility = Visibility.Collapsed;
        // MinWidth is cleared before the widths go to zero, because a nonzero minimum would keep
        // the collapsed tiles column from shrinking.
        TilesColumn.MinWidth = 0d;
        SplitterColumn.Width = TilesColumn.Width = new GridLength(0);

        BarcodePurchaseTop.Visibility = BarcodeBar.Visibility = Visibility.Visible;

        ((System.Windows.Controls.Panel)SearchPanel.Parent).Children.Remove(SearchPanel);
        SearchPanel.Children.RemoveAt(0);
        var fieldHost = (Panel)SearchBox.Parent;
        fieldHost.Children.Remove(NewPurchaseProductButton);
        NewPurchaseProductButton.Style = (Style)FindResource("PurchaseBarcodeAction");
        // Clearing the local width lets the new header style or the content decide the button's
        // size.
        NewPurchaseProductButton.ClearValue(FrameworkElement.WidthProperty);
        NewPurchaseProductButton.FontSize = 12.5;
        NewPurchaseProductButton.SetResourceReference(Control.BackgroundProperty, "Pos.BarcodeHeaderBrush");
        NewPurchaseProductButton.Foreground = System.Windows.Media.Brushes.White;
        UiStyle.SetIcon(NewPurchaseProductButton, "add");
        BarcodeSearchTools.Children.Add(NewPurchaseProductButton);
        SearchBox.FontSize = 13;
        SearchBox.SetResourceReference(FrameworkElement.HeightProperty, "ControlHeight");
        SearchBox.Margin = new Thickness(0);
        // The left padding of 30 keeps typed text clear of the magnifier, which sits 9 in and is
        // 16 wide, ending at 25. The hint's margin of 32 lines up with the text start.
        SearchBox.Padding = new Thickness(30, 3, 8, 3);
        SearchBox.VerticalContentAlignment = VerticalAlignment.Center;
        var magnifier = new VisualIcon { Kind = "search", Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(9, 0, 0, 0), IsHitTestVisible = false };
        magnifier.SetResourceReference(VisualIcon.StrokeProperty, "PrimaryBrush");
        fieldHost.Children.Add(magnifier);
        var hint = new TextBlock { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(32, 0, 8, 0), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        hint.SetResourceReference(TextBlock.TextProperty, "Pos.Search");
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // Installed BEFORE Refresh() below, so the first paint is already correct.
        SearchBox.TextChanged += (_, _) => hint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Set once by hand, because TextChanged fires only on later edits, not for text already in
        // the box.
        hint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        fieldHost.Children.Add(hint);

        BarcodeSearchHost.Content = SearchPanel;

        ((System.Windows.Controls.Panel)SupplierField.Parent).Children.Remove(SupplierField);
        ((System.Windows.Controls.Panel)SupplierInvoiceField.Parent).Children.Remove(SupplierInvoiceField);
        // Each supplier field loses its fixed width and margin so that it fills its header host.
        foreach (var item in new[] { (SupplierField, BarcodeSupplierHost), (SupplierInvoiceField, BarcodeSupplierInvoiceHost) })
        {
            item.Item1.ClearValue(WidthProperty);
            item.Item1.Margin = new Thickness(0);
            item.Item1.VerticalAlignment = VerticalAlignment.Center;
            item.Item2.Content = item.Item1;
        }
        SupplierLabel.Visibility = SupplierInvoiceLabel.Visibility = Visibility.Collapsed;
        _supplierPicker?.UseCompactSupplierField();
        SupplierInvoiceBox.TextChanged += (_, _) => BarcodeNoteChanged();
        // Called once now so the note state matches the current invoice text before any edit.
        BarcodeNoteChanged();

        // Both buttons leave TopBar, which is collapsed in this mode. History goes in at index 1
        // of BarcodeTools and Report goes at the end.
        foreach (var button in new[] { HistoryButton, ReportButton })
        {
            TopBar.Children.Remove(button);
            button.Style = (Style)FindResource("PurchaseBarcodeAction");
            button.Margin = new Thickness(4, 0, 0, 0);
        }
        BarcodeTools.Children.Insert(1, HistoryButton);
        BarcodeTools.Children.Add(ReportButton);
        // The report button is tied to the "reports.view" permission.
        UiAccess.SetPermission(ReportButton, "reports.view");

        base.SizeChanged += (_, _) => FitPurchaseBarcodeHeader();
        FitPurchaseBarcodeHeader();
        // With a 20 second interval, the shown minute can lag the real time by up to 20 seconds.
        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        clock.Tick += (_, _) => RefreshPurchaseClock();
        clock.Start();
        UiLanguage.Changed += LabelPurchaseBarcode;
        // UiLanguage.Changed is static, so the handler is removed on close. Otherwise the event
        // would keep a reference to this window after it is closed.
        Closed += (_, _) => { clock.Stop(); UiLanguage.Changed -= LabelPurchaseBarcode; };
        PurchaseLanguageButton.Click += (_, _) => UiLanguage.Toggle();
        // Applies the current language right away instead of waiting for the first toggle.
        LabelPurchaseBarcode();
    }

    /// <summary>
    /// Items are dropped as the window narrows: the clock first, then the brand, then the employee
    /// name. For example, at width 1000 the brand and employee show but the clock does not; at 900
    /// only the employee shows; at 800 none of them show.
    /// </summary>
    void FitPurchaseBarcodeHeader()
    {
        BarcodePurchaseClock.Visibility = ActualWidth >= 1150 ? Visibility.Visible : Visibility.Collapsed;
        PurchaseBrand.Visibility = ActualWidth >= 980 ? Visibility.Visible : Visibility.Collapsed;
        BarcodePurchaseEmployee.Visibility = ActualWidth >= 860 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs on every language toggle. Besides the texts, it reinstalls the pay and request buttons,
    /// updates the clock and calls Refresh, so all of them follow the current language.
    /// </summary>
    void LabelPurchaseBarcode()
    {
        BarcodePurchaseTitle.Text = UiLanguage.T("المشتريات", "Purchases");
        BarcodePurchaseEmployee.Text = UiLanguage.T("الموظف: ", "Employee: ") + _user.DisplayName;
        BarcodePurchaseEmployee.ToolTip = BarcodePurchaseEmployee.Text;
        // The button shows the language it will switch to, not the one in use.
        PurchaseLanguageButton.Content = UiLanguage.English ? "عربي" : "EN";
        PurchaseLanguageButton.ToolTip = UiLanguage.T("تبديل لغة الواجهة", "Switch interface language");
        HistoryButton.Content = UiLanguage.T("الفواتير السابقة", "Previous invoices");
        BarcodePurchaseReturn.Content = UiLanguage.T("المرتجع", "Return");
        ReportButton.Content = UiLanguage.T("تقارير المشتريات", "Purchase reports");
        NewPurchaseProductButton.Content = UiLanguage.T("إضافة صنف", "Add item");
        AddSupplierButton.ToolTip = UiLanguage.T("إضافة مورد جديد", "Add new supplier");
        SupplierLabel.Text = UiLanguage.T("المورد", "Supplier");
        _supplierPicker?.UpdateHint();
        LabelPurchaseNotes();
        LabelPurchaseColumns();
        NetLabel.Text = UiLanguage.T("الصافي قبل الضريبة", "Net before VAT");
        DiscountLabel.Text = UiLanguage.T("الخصم", "Discount");
        TaxLabel.Text = UiLanguage.T("الضريبة", "VAT");
        GrandLabel.Text = UiLanguage.T("الإجمالي النهائي", "Final total");
        BarcodeDiscountButton.Content = UiLanguage.T("خصم إجمالي", "Invoice discount");

        InstallPurchasePayButton();
        InstallPurchaseRequestButtons();
        RefreshPurchaseClock();
        Refresh();
    }

    void RefreshPurchaseClock()
    {
        // The invariant culture keeps digits and separators in the fixed pattern whatever the
        // current culture is.
        var riyadh = Application.Reports.BusinessPeriod.Local(DateTime.UtcNow);
        BarcodePurchaseClock.Text = riyadh.ToString("yyyy/MM/dd  ·  HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        BarcodePurchaseClock.ToolTip = UiLanguage.T("تاريخ ووقت الرياض", "Riyadh date and time");
    }

    void BarcodeReturn_Click(object sender, RoutedEventArgs e)
    {
        // Both permissions are needed. Without them the click does nothing and shows no message.
        if (!_user.HasPermission("purchases.view") || !_user.HasPermission("purchases.return")) return;
        var browser = new DocumentBrowser(AppServices.Get<IDocumentService>(), _user, true, false, true)
        { Owner = this };
        browser.ShowDialog();
    }

    void SetBarcodePurchaseColumnDefaults()
    {
        // Fixed widths for barcode mode. Null entries are skipped, since the code and barcode
        // columns may not exist yet. If they are installed later, they keep their own widths of
        // 120 and 95.
        foreach (var (column, width) in new (DataGridColumn? Column, double Width)[]
        {
            (NumberColumn, 36), (PurchaseCodeColumn, 75), (PurchaseBarcodeColumn, 85), (UnitColumn, 63),
            (QuantityColumn, 62), (PriceColumn, 86), (DiscountColumn, 64), (TaxColumn, 64),
            (TotalColumn, 76), (StockColumn, 62), (LastPurchaseColumn, 76), (DeleteColumn, 42)
        })
        {
            if (column != null) column.Width = new DataGridLength(width);
        }
    }

    void LabelPurchaseColumns()
    {
        NameColumn.Header = UiLanguage.T("الصنف", "Item");
        UnitColumn.Header = UiLanguage.T("الوحدة", "Unit");
        StockColumn.Header = UiLanguage.T("الرصيد", "Stock");
        LastPurchaseColumn.Header = UiLanguage.T("سعر آخر شراء", "Last purchase price");
        QuantityColumn.Header = UiLanguage.T("الكمية", "Qty");
        // The header depends on _purchaseEntryInclusive, so this must run again whenever that flag
        // changes.
        PriceColumn.Header = _purchaseEntryInclusive
            ? UiLanguage.T("سعر الشراء شامل الضريبة", "Purchase incl. VAT")
            : UiLanguage.T("سعر الشراء قبل الضريبة", "Purchase excl. VAT");
        DiscountColumn.Header = UiLanguage.T("الخصم", "Discount");
        TaxColumn.Header = UiLanguage.T("الضريبة", "VAT");
        TotalColumn.Header = UiLanguage.T("المجموع", "Total");
        DeleteColumn.Header = UiLanguage.T("حذف", "Del.");
        if (PurchaseCodeColumn != null) PurchaseCodeColumn.Header = UiLanguage.T("كود الصنف", "Item code");
        if (PurchaseBarcodeColumn != null) PurchaseBarcodeColumn.Header = UiLanguage.T("الباركود", "Barcode");
    }

    void InstallPurchaseCodeColumns()
    {
        // Returns early if the columns already exist, so the columns and the menu are built only
        // once.
        if (PurchaseCodeColumn != null) return;
        PurchaseBarcodeColumn = TextColumn("Barcode", "الباركود", "Barcode", 120);
        PurchaseCodeColumn = TextColumn("Code", "كود الصنف", "Item code", 95);
        try
        {
            // A missing file keeps the current options. A file holding JSON null, or a read, parse
            // or access error, resets both columns to shown. Other exception types are not caught.
            if (File.Exists(PurchaseTableOptionsPath))
                _purchaseTableOptions = JsonSerializer.Deserialize<PurchaseTableOptions>(File.ReadAllText(PurchaseTableOptionsPath)) ?? new(true, true);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { _purchaseTableOptions = new(true, true); }
        // The menu takes the window's FlowDirection, so it opens right to left when the window
        // does.
        ContextMenu menu = new() { FlowDirection = FlowDirection };
        AddOption("PurchaseShowCodeItem", "إظهار كود الصنف", "Show item code", x => x.Code, (x, v) => x with { Code = v });
        AddOption("PurchaseShowBarcodeItem", "إظهار الباركود", "Show barcode", x => x.Barcode, (x, v) => x with { Barcode = v });
        LinesGrid.ContextMenu = menu;
        ApplyPurchaseTableOptions();

        // Each toggle stores the changed record, applies the visibility and saves at once. When
        // the menu opens it resyncs the check mark from the options. On a first open the item
        // starts unchecked, so a true option raises Checked, which also writes the file.
        void AddOption(string key, string ar, string en, Func<PurchaseTableOptions, bool> get, Func<PurchaseTableOptions, bool, PurchaseTableOptions> set)
        {
            var caption = UiLanguage.T(ar, en);
            var item = new MenuItem { Name = key, Header = caption, IsCheckable = true };
            item.Checked += (_, _) => { _purchaseTableOptions = set(_purchaseTableOptions, true); ApplyPurchaseTableOptions(); SavePurchaseTableOptions(); };
            item.Unchecked += (_, _) => { _purchaseTableOptions = set(_purchaseTableOptions, false); ApplyPurchaseTableOptions(); SavePurchaseTableOptions(); };
            // The table can be created before localization strings are applied.
            menu.Opened += (_, _) => { item.IsChecked = get(_purchaseTableOptions); item.Header = UiLanguage.T(ar, en); };
            menu.Items.Add(item);
        }
    }

    void ApplyPurchaseTableOptions()
    {
        // Returns until both columns exist. Options loaded earlier take effect when
        // InstallPurchaseCodeColumns calls this.
        if (PurchaseCodeColumn is null || PurchaseBarcodeColumn is null) return;
        PurchaseCodeColumn.Visibility = _purchaseTableOptions.Code ? Visibility.Visible : Visibility.Collapsed;
        PurchaseBarcodeColumn.Visibility = _purchaseTableOptions.Barcode ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Failures are only logged. The columns keep their current state, but the choice is not kept
    /// for the next session.
    /// </summary>
    void SavePurchaseTableOptions()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PurchaseTableOptionsPath)!);
            File.WriteAllText(PurchaseTableOptionsPath, JsonSerializer.Serialize(_purchaseTableOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log(ex); }
    }

    // Classic purchases use the same selected Standard/Compact/Adaptive interface as sales.
    // The barcode capture keeps its own layout.
    void InstallCompactPurchaseLayout()
    {
        // Barcode mode keeps its own header layout, so no size handler is added there.
        if (_barcode) return;
        _purchaseHistoryCaption = HistoryButton.Content;
        _purchaseReportCaption = ReportButton.Content;
        SizeChanged += (_, _) => AdaptCompactPurchaseLayout();
        AdaptCompactPurchaseLayout();
    }

    /// <summary>
    /// Copies capped values into the window's own resources, which take priority over the
    /// application ones inside this window. In "Current" mode each value is just capped at its
    /// standard. Otherwise it is the app value times the factor, held between the floor and the
    /// standard. With factor 0.8, an app font of 15 gives 12, raised to the floor of 13.
    /// ControlHeight always resolves to 44, because its floor equals its standard.
    /// </summary>
    internal void RefreshCompactPurchaseSizing()
    {
        if (!_compactPurchase) return;
        double factor = ScreenLayoutSettings.Factor(this);
        foreach (var item in new (string Key, double Standard, double Floor)[]
        {
            ("ControlHeight", 44, 44), ("AppFontSize", 15, 13), ("Ui.TitleSize", 22, 18)
        })
        {
            // Reads the application value rather than the window's, so repeated calls never scale
            // an already scaled size.
            double standard = (double)System.Windows.Application.Current.Resources[item.Key];
            double value = ScreenLayoutSettings.Mode == "Current" ? Math.Min(standard, item.Standard)
                : Math.Min(Math.Max(item.Floor, standard * factor), item.Standard);
            // Only write the resource when it is missing or has actually changed.
            if (base.Resources[item.Key] is not double old || Math.Abs(old - value) > .01) base.Resources[item.Key] = value;
        }
    }
}
