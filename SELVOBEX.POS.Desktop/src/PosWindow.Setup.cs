/*
 * Runs the cart side of the checkout window, with all state held in the shared `_cart` collection
 * that feeds both cart views, the quantity summary and the warranty column. Unit changes go
 * through a per-row context menu, opened either from a row button or from the keyboard shortcut.
 * Warranty options are fetched per product through `IWarrantyService` and cached by product id,
 * and shown in a template column added in code. The rows whose warranty changed are gathered by
 * `WarrantyChoices` and saved against an invoice by `ApplyWarrantyChoicesAsync`. The constructor
 * stores services and installs features in a fixed order, and the Loaded handler reads settings,
 * loads data, recovers any cart and then reveals the window.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using QRCoder;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    /// <summary>
    /// Adds up `Quantity` over every row regardless of unit. The format switches to three decimals
    /// as soon as any row is a scale product, so 1.25 on a scale row plus 2 on a plain row shows
    /// 3.250, while plain rows alone show 3.00.
    /// </summary>
    private void UpdateUnitQuantitySummary()
    {
        decimal total = _cart.Sum(x => x.Quantity);
        SaleQuantityLabel.Text = UiLanguage.T("الكمية", "Quantity");
        SaleQuantityText.Text = total.ToString(_cart.Any(x => x.IsScaleProduct) ? "0.000" : "0.00");
    }
    /// <summary>
    /// The unit button carries its `CartRow` in `Tag`, and any other sender is ignored. The button
    /// is passed on so the menu opens under it.
    /// </summary>
    private void ChooseCartUnit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CartRow row }) return;
        OpenUnitMenuForRow(row, sender as UIElement);
    }

    /// <summary>
    /// Does nothing unless the row allows a unit change and has at least two units to pick from.
    /// Every failure inside, including a refused commit, ends in the catch block and is shown as a
    /// message instead of propagating.
    /// </summary>
    private void OpenUnitMenuForRow(CartRow row, UIElement? targetElement = null)
    {
        if (!row.CanChangeUnit || row.Units.Count < 2) return;
        try
        {
            // Pending cell and row edits in the table are committed first, so the unit switch is
            // not applied beside an invalid or half-typed value. If either commit is refused, the
            // method throws and the menu never opens.
            if (CartTable.IsVisible)
            {
                if (!(CartTable.CommitEdit(DataGridEditingUnit.Cell, true) &&
                      CartTable.CommitEdit(DataGridEditingUnit.Row, true)))
                    throw new System.InvalidOperationException(UiLanguage.T(
                        "صحح الخانة الحالية قبل اختيار الوحدة.",
                        "Correct the current cell before choosing a unit."));
            }
            // With no element given, as on the keyboard path, it finds the row's own enabled and
            // visible button in whichever view is showing. If none is found, the menu is anchored
            // to that view itself.
            targetElement ??= CartVisuals<Button>(CartTable.IsVisible ? CartTable : CartGrid)
                .FirstOrDefault(b => ReferenceEquals(b.Tag, row) &&
                    b.IsEnabled && b.IsVisible);

            var menu = new ContextMenu
            {
                PlacementTarget = targetElement ?? (CartTable.IsVisible ? CartTable : CartGrid),
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                FlowDirection = FlowDirection
            };
            // Builds one checkable item per unit, showing its localized name and its sale price to
            // two decimals, with the row's current unit pre-checked.
            foreach (var unit in row.Units)
            {
                var item = new MenuItem
                {
                    Header = $"{UiLanguage.Name(unit.Name, unit.NameEn)} — {unit.SalePrice:N2} ⃁",
                    IsCheckable = true,
                    IsChecked = row.UnitId == unit.UnitId
                };
                // `SetUnit` may throw, for example when a unit is not allowed, and the message is
                // then shown. On success the cart is refreshed before totals are recalculated.
                item.Click += (_, _) =>
                {
                    try { row.SetUnit(unit.UnitId); RefreshCart(); Recalculate(); }
                    catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
                };
                menu.Items.Add(item);
            }
            // When the anchor is a `FrameworkElement`, the menu is also stored as that element's
            // `ContextMenu` before it is opened.
            if (targetElement is FrameworkElement preview) preview.ContextMenu = menu;
            menu.IsOpen = true;
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    /// <summary>
    /// Does nothing on an empty cart or while payment is in progress. The target is picked in this
    /// order: the selected row of the visible view if it can change unit, then the last added row
    /// if it is still in the cart and changeable, then the last changeable row. For example, if the
    /// selected row is fixed and the last added row was removed, the last changeable row is used.
    /// </summary>
    private void SelectCartUnitShortcut()
    {
        if (_cart.Count == 0 || _paying) return;
        var row = (CartTable.IsVisible
            ? CartTable.SelectedItem
            : CartGrid.SelectedItem) as CartRow;
        var target = row is { CanChangeUnit: true }
            ? row
            : _lastAddedRow is not null && _cart.Contains(_lastAddedRow) && _lastAddedRow.CanChangeUnit
                ? _lastAddedRow
                : _cart.LastOrDefault(x => x.CanChangeUnit);
        if (target is null) return;
        OpenUnitMenuForRow(target);
    }

    /// <summary>
    /// Returns at once in remote client mode, leaving `_warrantyCartColumn` null, so
    /// `ShowWarrantyColumn` never shows anything. Each cell is a button whose content is
    /// `WarrantyLabel` and whose visibility follows `HasWarrantyOptions`. The column starts
    /// collapsed.
    /// </summary>
    private void InstallWarrantyCartColumn()
    {
        if (CentralClientRuntime.IsRemote)
            return;
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(FrameworkElement.NameProperty, "CartWarrantyButton");
        button.SetBinding(ContentControl.ContentProperty, new Binding(nameof(CartRow.WarrantyLabel)));
        // A path-less binding puts the row object itself in `Tag`, which is what
        // `ChooseCartWarranty_Click` pattern-matches on.
        button.SetBinding(FrameworkElement.TagProperty, new Binding());
        button.SetBinding(VisibilityProperty,
            new Binding(nameof(CartRow.HasWarrantyOptions))
            {
                Converter = (IValueConverter)FindResource("BoolVisibility")
            });
        button.SetValue(MinWidthProperty, 0d);
        button.SetResourceReference(MinHeightProperty, "Pos.CartFieldHeight");
        button.SetResourceReference(FontSizeProperty, "Pos.CartFontSize");
        button.SetValue(MarginProperty, new Thickness(2));
        button.SetValue(PaddingProperty, new Thickness(6, 0, 6, 0));
        button.SetValue(ToolTipProperty, UiLanguage.T("اضغط لاختيار ضمان آخر مسموح لهذا الصنف", "Press to choose another warranty allowed for this item"));
        button.AddHandler(Button.ClickEvent, new RoutedEventHandler(ChooseCartWarranty_Click));
        _warrantyCartColumn = new DataGridTemplateColumn
        {
            Header = UiLanguage.T("الضمان", "Warranty"),
            CellTemplate = new DataTemplate { VisualTree = button },
            Width = 150,
            Visibility = Visibility.Collapsed
        };
        // Places the column right after the serial column when one was installed, which the
        // constructor does just before this call. Otherwise it goes at the stock column's index.
        // `Math.Max` turns a not-found index of -1 into position 0.
        var serialIndex = _serialCartColumn is null
            ? CartTable.Columns.IndexOf(TableStockColumn)
            : CartTable.Columns.IndexOf(_serialCartColumn) + 1;
        CartTable.Columns.Insert(Math.Max(0, serialIndex), _warrantyCartColumn);
        // A Reset, such as clearing the cart, drops the option cache so the next rows fetch fresh
        // options. New rows are loaded one after another, and column visibility is recomputed
        // after every change, including removals.
        _cart.CollectionChanged += async (_, e) =>
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                _warrantyOptionsCache.Clear();
            foreach (var row in e.NewItems?.OfType<CartRow>() ?? Array.Empty<CartRow>())
                await LoadWarrantyOptionsAsync(row);
            ShowWarrantyColumn();
        };
    }

    /// <summary>
    /// Options are cached by `ProductId`, so several rows of the same product query the service
    /// only once until the cache is reset. Any failure other than running out of memory is
    /// swallowed, and the row's options are then left untouched.
    /// </summary>
    private async Task LoadWarrantyOptionsAsync(CartRow row)
    {
        try
        {
            if (!_warrantyOptionsCache.TryGetValue(row.ProductId, out var options))
                _warrantyOptionsCache[row.ProductId] = options =
                    await AppServices.Get<IWarrantyService>().OptionsAsync(row.ProductId);
            row.SetWarrantyOptions(options);
            ShowWarrantyColumn();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private void ShowWarrantyColumn()
    {
        // The column is visible while at least one row has warranty options, and collapsed
        // otherwise, including when the cart is empty.
        if (_warrantyCartColumn is not null)
            _warrantyCartColumn.Visibility = _cart.Any(x => x.HasWarrantyOptions)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void ChooseCartWarranty_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks on rows without options. A fresh menu is built on every click.
        if (sender is not Button { Tag: CartRow row } b || !row.HasWarrantyOptions) return;
        var menu = new ContextMenu { FlowDirection = FlowDirection, PlacementTarget = b };
        // Adds one item per allowed option, with the template kind shown and the default option
        // marked. An item is checked when its template id equals the row's current choice.
        foreach (var option in row.WarrantyOptions)
        {
            var item = new MenuItem
            {
                Header = $"{WarrantyText.Short(option.Template)}  —  {WarrantyText.Kind(option.Template.Kind)}{(option.IsDefault ? UiLanguage.T("  (الافتراضي)", "  (default)") : "")}",
                IsCheckable = true,
                IsChecked = row.WarrantyTemplateId == option.Template.Id
            };
            item.Click += (_, _) => row.ChooseWarranty(option.Template.Id);
            menu.Items.Add(item);
        }
        // "No warranty" always comes last, after a separator. It sets the choice to null and is
        // checked when the row has no template chosen.
        var none = new MenuItem
        {
            Header = UiLanguage.T("بلا ضمان", "No warranty"),
            IsCheckable = true,
            IsChecked = row.WarrantyTemplateId is null
        };
        none.Click += (_, _) => row.ChooseWarranty(null);
        menu.Items.Add(new Separator());
        menu.Items.Add(none);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Only rows that have options and whose warranty was changed are sent. Unchanged rows are left
    /// out, missing serial lists become empty arrays, and a null template id is passed through as
    /// the no-warranty choice.
    /// </summary>
    private List<WarrantySaleChoice> WarrantyChoices() =>
        _cart.Where(x => x.HasWarrantyOptions && x.WarrantyChanged)
             .Select(x => new WarrantySaleChoice(x.ProductId,
                 x.SerialNumbers ?? Array.Empty<string>(), x.WarrantyTemplateId))
             .ToList();

    /// <summary>
    /// Expects an invoice that already exists. It returns silently for an empty list, in remote
    /// mode, or when the current user has no id.
    /// </summary>
    private async Task ApplyWarrantyChoicesAsync(
        Guid invoiceId, IReadOnlyList<WarrantySaleChoice> choices)
    {
        if (choices.Count == 0 || CentralClientRuntime.IsRemote ||
            _currentUser.UserId is not { } userId) return;
        try
        {
            await AppServices.Get<IWarrantyService>().ChooseAsync(invoiceId, choices, userId);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failure is only reported as a toast and not rethrown, because the invoice itself
            // is already stored at this point.
            Toast.Show(UiLanguage.T("حُفظت الفاتورة، وتعذر حفظ اختيار الضمان: ", "The invoice is saved; the warranty choice was not: ") + UiLanguage.Pick(error.Message), false);
        }
    }

    private void TrialActivation_Click(object sender, RoutedEventArgs e)
        => TrialPresentation.UpdateLicense(this);

    private readonly BarcodeEntryPlaceholder _barcodeEntryPlaceholder = new();
    private string _barcodeInlineTerm = "";
    private TableOptions _tableOptions = new(false, true, true, true, true, true);
    private readonly List<DataGridColumn> _autoHiddenColumns = new();
    private string _lastFillColumns = "";
    private double _tileNameSize = 15d;
    private double _rowScale = 1d;
    /// <summary>
    /// Held orders count toward the close prompt, alongside the cart.
    /// </summary>
    private SessionHeldSales<HeldSaleState> _heldSales = new();
    private SalePaymentAccess _salePaymentAccess = SalePaymentAccess.All;
    private double _touchTarget = 44d;
    private double _screenSizingFactor = 1d;
    /// <summary>
    /// Maps a product id to its warranty options. It is cleared whenever the cart collection is
    /// reset.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<ProductWarrantyChoice>> _warrantyOptionsCache = new();
    /// <summary>
    /// The single cart list: its changes drive the warranty column, and `CartGrid` binds to it
    /// directly.
    /// </summary>
    private readonly ObservableCollection<CartRow> _cart = new();
    private IReadOnlyList<ProductListItem> _loadedProducts = Array.Empty<ProductListItem>();
    /// <summary>
    /// Stays at 15 unless the `Tax.DefaultRate` setting parses to a non-negative value when the
    /// window loads.
    /// </summary>
    private decimal _defaultTax = 15m;
    private bool _taxEnabled = true;
    private int _menuRows = 3;
    private int _menuColumns = 5;
    private int _page = 1;
    /// <summary>
    /// A count of one lets a single caller hold the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _productLoadGate = new(1, 1);
    private Guid _requestId = Guid.NewGuid();
    private LoyaltyBalance _loyalty = new(0, 0.1m, 10m, false);
    private Guid _selectedCategoryId = Guid.Empty;
    private readonly Button _clearCustomerButton = new();
    private double _posZoom = 1d;
    private double _requestedZoom = 1d;
    /// <summary>
    /// A fixed-size warehouse picker, created once together with the window.
    /// </summary>
    private readonly WarehouseSelector _saleWarehouse = new(false)
    {
        MinWidth = 0d,
        MaxWidth = 165d,
        Margin = new Thickness(2, 0, 2, 0),
        Padding = new Thickness(6, 3, 6, 3),
        FontSize = 12.5
    };

    /// <summary>
    /// `InitializeComponent` must run first because the install steps touch named controls.
    /// Services are stored before any install step that may use them. The serial column is
    /// installed before the warranty column so the warranty column can be placed after it.
    /// </summary>
    public PosWindow(IProductService products, ILookupService lookups, IPartnerService partners,
        ISalesService sales, IShortcutService shortcuts, IApplicationSettingsService settings,
        ICurrentUser currentUser, IShiftService shifts, IDevicePreferencesService preferences,
        IServiceProvider services)
    {
        InitializeComponent();
        InstallShortcutsFromLists();
        FiscalBell.Attach(FiscalBellButton, false);
        QuotesButton.Content = UiLanguage.T("عروض الأسعار", "Quotes");
        SaveQuoteButton.Content = UiLanguage.T("حفظ كعرض سعر — دون أثر على المخزون", "Save as quote — no stock effect");
        QuoteActionButton.Content = UiLanguage.T("عرض سعر", "Quote");
        QuoteActionButton.ToolTip = UiLanguage.T("حفظ السلة كعرض سعر وطباعته", "Save cart as quote and print it");
        _products = products;
        _lookups = lookups;
        _partners = partners;
        _sales = sales;
        _shortcuts = shortcuts;
        _settings = settings;
        _currentUser = currentUser;
        _shifts = shifts;
        _preferences = preferences;
        _services = services;
        InstallCustomerPicker();
        CartGrid.ItemsSource = _cart;
        InstallScaleEditingPolicy();
        InstallSaleWarehouse();
        InstallMissingProductSearch();
        InstallHeldSales();
        InstallSalesFooter();
        CartTable.SizeChanged += (_, _) => FitCartColumns();
        InstallSerialCartColumn();
        InstallWarrantyCartColumn();
        InstallTablesAsync();
        LoadFitmentFlagAsync();
        InstallCartStockDetails();
        InstallProductLineActions();
        InstallCentralRecovery();
        Loaded += PosWindow_Loaded;
        PreviewKeyDown += ZoomShortcut;
        UiLanguage.Changed += LanguageChanged;
        ItemNamePresentation.Changed += ItemNamesChanged;
        // Unhooks the static language and item-name events on close, so a closed window no longer
        // receives them.
        Closed += (_, _) =>
        {
            UiLanguage.Changed -= LanguageChanged;
            ItemNamePresentation.Changed -= ItemNamesChanged;
        };
        // Closing is refused outright while paying or holding a sale. Otherwise the user is asked
        // only when nothing has been submitted, the close is not an idle-session expiry, a cart or
        // held orders exist, no layout switch was confirmed, and it is not a visual check. The
        // prompt defaults to No, and any answer except Yes cancels the close and clears `_reopen`.
        Closing += (_, e) =>
        {
            if (_paying || _holdingSale)
            {
                e.Cancel = true;
                return;
            }
            if (_submittedCart is null && !IdleSession.ClosingExpiredSession &&
                (_cart.Count > 0 || _heldSales.Orders.Count > 0) &&
                !_layoutSwitchConfirmed && !App.IsVisualCheck &&
                MessageBox.Show(
                    UiLanguage.T(
                        $"سيتم إلغاء السلة الحالية ومسح الطلبات المعلقة ({_heldSales.Orders.Count}) نهائيًا من هذه الجلسة. هل تريد إغلاق شاشة البيع؟",
                        $"The current cart and held orders ({_heldSales.Orders.Count}) will be discarded from this session. Close the sales screen?"),
                    UiLanguage.T("تأكيد الخروج", "Confirm Exit"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                _reopen = false;
            }
        };
        // When the owner is the main window, control goes back to its dashboard.
        Closed += (_, _) =>
        {
            if (Owner is MainWindow main)
                main.ReturnToDashboard();
        };
        // The window stays hidden until `WindowReveal.Reveal` runs at the end of the Loaded
        // handler.
        WindowReveal.HideUntilReady(this);
        Loaded += (_, _) =>
        {
            CentralUpdateNotice.Request();
            // The trial reminder is queued at idle priority, so it comes after pending loading
            // work.
            Dispatcher.BeginInvoke(new Action(() => TrialPresentation.ShowReminder(this)),
                DispatcherPriority.ApplicationIdle);
        };
        Loaded += async (_, _) => await ItemNamePresentation.LoadCompanyAsync(_settings);
    }

    /// <summary>
    /// Steps run in order and each await finishes before the next starts. Products and shortcuts
    /// load only after the tax settings, layout, customers and shift status are in place.
    /// </summary>
    private async void PosWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeSaleEmployeeAsync();
        LoadHybridLayout();
        LoadSalesDesign();
        ScannerFocusBehavior.Attach(this, SearchBox,
            () => !_paying && !_scanning && !_holdingSale && !_addingMissingProduct &&
                  (!_barcodeLayout || !_barcodeEntryMode),
            () => true,
            new FrameworkElement[] { CartGrid, CartTable });
        // On a failed parse, `TryParse` sets the rate to 0, and both that case and a negative
        // value fall back to 15. So "abc" and "-5" both give 15, while "0" keeps 0.
        if (!decimal.TryParse(await _settings.GetAsync("Tax.DefaultRate"), out _defaultTax) || _defaultTax < 0)
            _defaultTax = 15m;
        // `Tax.Enabled` overrides the default only when it parses as a boolean.
        if (bool.TryParse(await _settings.GetAsync("Tax.Enabled"), out var taxEnabled))
            _taxEnabled = taxEnabled;
        // In Phase2 mode, a signer is opened for the configured environment, defaulting to
        // "simulation", only to read `SupportsStandard`. Any failure leaves it false, which locks
        // the invoice type to the first entry and disables the export check.
        if (await _settings.GetAsync("Fiscal.Mode") == "Phase2")
        {
            var supportsStandard = false;
            try
            {
                var environment = await _settings.GetAsync("Fiscal.Environment") ?? "simulation";
                using var signer = AppServices.Get<IFiscalUnitSource>().Open(environment);
                supportsStandard = signer.SupportsStandard;
            }
            catch { }
            InvoiceTypeBox.SelectedIndex = 0;
            InvoiceTypeBox.IsEnabled = supportsStandard;
            InvoiceTypeBox.ToolTip = supportsStandard
                ? UiLanguage.T("اختر نوع الفاتورة: مبسطة للأفراد (B2C) أو ضريبية قياسية للمنشآت (B2B)", "Select invoice type: Simplified (B2C) or Standard (B2B)")
                : UiLanguage.T("الربط الحالي للفواتير المبسطة للأفراد", "This integration issues simplified B2C invoices");
            ExportInvoiceCheck.IsChecked = false;
            ExportInvoiceCheck.IsEnabled = supportsStandard;
        }
        var categories = await SaleCategoriesAsync();
        // The same category list feeds both the drop-down and the touch category strip, each
        // starting at the first entry.
        CategoryBox.ItemsSource = categories;
        CategoryBox.SelectedIndex = 0;
        TouchCategories.ItemsSource = categories;
        var devicePreferences = await _preferences.GetAsync(Environment.MachineName);
        ApplyPosMode(devicePreferences.TouchModeEnabled);
        SearchToolbar.Visibility = await UiSettings.Flag(_settings, "POS.ShowProductSearch", true)
            ? Visibility.Visible
            : Visibility.Collapsed;
        LoadPosZoom();
        await LoadInvoiceAmountWarningAsync();
        _showNotesAndLoyalty = await UiSettings.Flag(_settings, "POS.ShowNotesAndLoyalty", false);
        _pricesIncludeTax = await UiSettings.Flag(_settings, "Tax.PricesIncludeTax", false);
        ShortcutHelpButton.Visibility = await UiSettings.Flag(_settings, "POS.ShowShortcutHelp", false)
            ? Visibility.Visible
            : Visibility.Collapsed;
        LoyaltyButton.Visibility = _showNotesAndLoyalty && _loyalty.Enabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        SupplyDateBox.SelectedDate = BusinessPeriod.Local(DateTime.UtcNow).Date;
        LoadLayout();
        LoadMenuLayout();
        LoadMenuLayoutButton();
        UpdateCreditPayOptions();
        ApplyScreenLayout();
        await RefreshDiningOptionsAsync();
        ResetOrderType();
        // The drawer button is hidden when the setting parses to false or the user lacks the
        // permission. A missing or unparseable setting leaves it visible for permitted users.
        var showDrawer = await _settings.GetAsync("POS.ShowDrawerButton");
        DrawerButton.Visibility = bool.TryParse(showDrawer, out var drawerShown) && !drawerShown ||
                                  !_currentUser.HasPermission("cashdrawer.open")
            ? Visibility.Collapsed
            : Visibility.Visible;
        DrawerButton.IsEnabled = _currentUser.HasPermission("cashdrawer.open");
        await LoadSaleWarehouseAsync();
        await RefreshCustomersAsync(null);
        await RefreshShiftStatusAsync();
        await LoadProductsAsync();
        await LoadShortcutsAsync();
        FocusProductSearch();
        Recalculate();
        await RefreshEarlierSaleAccessAsync();
        // If cart recovery returns false, the window closes before the layout session is restored
        // and is never revealed.
        if (!await OpenCartRecoveryAsync(_previousLayout is not null))
        {
            Close();
            return;
        }
        RestoreLayoutSession();
        // The final cart and design layout is applied at Loaded priority, and only then is the
        // window shown.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            ApplyHybridCart();
            ApplySalesDesign();
            WindowReveal.Reveal(this);
        }));
    }

    /// <summary>
    /// Resolves the personal layout file, with a fallback path under the backup root.
    /// </summary>
    private string SalesSplitFile =>
        PresentationProfile.PersonalFile("pos-layout.txt", Path.Combine(BackupManager.Root, "pos-layout.txt"));

    private string MenuArrangementFile =>
        PresentationProfile.PersonalFile("pos-menu.json", Path.Combine(BackupManager.Root, "pos-menu.json"));
}
