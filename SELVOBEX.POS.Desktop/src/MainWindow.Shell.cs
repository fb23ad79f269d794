/*
 * The back-office window's own piece: the fields its code-built tree (InitializeComponent in
 * MainWindow.Layout) assigns, the constructor the container calls, and the small navigation helpers
 * the other pieces share. The constructor keeps the services, creates the product-page and
 * today-pulse controls the other pieces expect, builds the tree and installs the side entries,
 * tiles, palette and clock in the order the pieces rely on; entries that need a database read
 * are added once the window has loaded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

public partial class MainWindow
{
    // Sidebar
    private ColumnDefinition SideColumn;
    private Border Sidebar;
    private ScrollViewer NavigationScroll;
    private TextBlock CompanyText, CurrentUserText, LicenseStateText;
    private Expander SalesGroup, StoreGroup, MoneyGroup, ReportsGroup, SystemGroup, ServicesGroup;
    private Button ProductsNav, CategoriesNav, SalesHistoryNav, PurchasesNav, CustomersNav, SuppliersNav,
        FinanceNav, ShiftsNav, ReportsNav, FiscalMonitorNav, UsersNav, SettingsNav, SupportNav, SelvobexAppsNav, LanguageNav;
    private CheckBox TouchModeCheck;
    // Header
    private DockPanel MainHeaderBar;
    private Button MenuToggleButton, TrialStatusButton, FiscalBellButton;
    private ContentControl HeaderClockHost, ReminderBellHost;
    private TextBlock VersionText, PageTitle;
    // Dashboard
    private ScrollViewer DashboardPanel;
    private StackPanel DashboardContent, HomeCompanyHeader, SalesSection;
    private Button CustomizeDashboardButton, SelectedAccountsTotalButton;
    private TextBlock QuickActionsTitle, HomeCompanyName, HomeCompanyDetails, AccountsTitle;
    private UniformGrid QuickActionsGrid, DashboardMetrics;
    private Border QuickActionsSurface, TodayProfitCard, PendingShortageCard, PendingSurplusCard;
    private TextBlock TodaySalesText, TodayReturnsLabel, TodayReturnsText, SalesInvoiceCountLabel, InvoiceCountText,
        TodayCashText, TodayCardText, TodayTransferLabel, TodayTransferText, TodayPurchasesText,
        PurchaseInvoiceCountLabel, PurchaseInvoiceCountText, OpenPurchaseRequestsLabel, OpenPurchaseRequestsText,
        TodayExpensesText, TodayProfitText, LowStockText, PendingShortageText, PendingSurplusText;
    private WrapPanel AccountsHeader;
    private ItemsControl DashboardAccounts;
    // Products and partners pages
    private Grid ProductsPanel, PartnersPanel;
    private WrapPanel ProductActionsBar, ProductFiltersBar;
    private Button ProductToolsButton, EditPartnerButton, AddPartnerButton;
    private TextBox ProductSearchBox, PartnerSearchBox;
    private DataGridTemplateColumn ProductFavoriteColumn;
    private DataGrid ProductsGrid, PartnersGrid;
    // Near-expiry page, shown in a panel window from the side entry.
    private readonly Grid ExpiryPanel = new() { Visibility = Visibility.Collapsed };
    private readonly DataGrid _expiryGrid = new() { AutoGenerateColumns = false, IsReadOnly = true };

    public MainWindow(IProductService products, IProductSpreadsheetService productSheets, IPartnerService partners,
        IDevicePreferencesService preferences, IApplicationSettingsService appSettings, IFinanceService finance,
        ICurrentUser currentUser, IAuthenticationService authentication, IServiceProvider services)
    {
        _products = products;
        _productSheets = productSheets;
        _partners = partners;
        _preferences = preferences;
        _appSettings = appSettings;
        _finance = finance;
        _currentUser = currentUser;
        _authentication = authentication;
        _services = services;
        // Device preferences are keyed by machine name, as App reads the touch mode.
        _deviceId = Environment.MachineName;

        _pulseNet = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold };
        _pulseChange = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
        _pulseChangeChip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Left };
        _pulseCounts = new TextBlock { FontSize = 12 };
        _pulseTopDetail = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        _pulseBars = new Grid { Height = 72, Margin = new Thickness(0, 6, 0, 0) };
        _pulseTopRows = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        _quickProducts = new Button { Name = "QuickProductsButton", Margin = new Thickness(2) };
        _deleteProduct = new Button { Name = "DeleteProductButton", Margin = new Thickness(2), Visibility = Visibility.Collapsed };
        _categoryFilter = new ComboBox { MinWidth = 160, Margin = new Thickness(2), DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        _showAllProducts = new CheckBox { Margin = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
        _productCount = new TextBlock { Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        _productKindFilter = new ComboBox { MinWidth = 140, Margin = new Thickness(2), DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        _catalogPrevious = new Button { Margin = new Thickness(2) };
        _catalogNext = new Button { Margin = new Thickness(2) };
        _catalogPageText = new TextBlock { Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        _useBaseSaleUnits = new MenuItem { Tag = "products.manage" };
        // Typing restarts this timer, so a search runs once typing pauses.
        _catalogSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _catalogWarehouse = new WarehouseSelector { Margin = new Thickness(2) };

        // A tree built in code has no name scope of its own; the product filters register names in it.
        NameScope.SetNameScope(this, new NameScope());
        InitializeComponent();
        Title = "SELVOBEX POS";
        Width = 1280;
        Height = 800;
        MinWidth = 900;
        MinHeight = 600;
        WindowState = WindowState.Maximized;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        VersionText.Text = "v" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        CurrentUserText.Text = currentUser.DisplayName;
        foreach (var group in NavigationGroups()) group.Expanded += DrawerGroup_Expanded;

        // Product page: quick entry and safe delete sit in the action bar, balances in the partner bar.
        var handlers = new PanelHandlers { owner = this, services = services };
        _quickProducts.Click += QuickProducts_Click;
        _deleteProduct.Click += handlers.DeleteSelectedProduct;
        ProductActionsBar.Children.Insert(Math.Min(1, ProductActionsBar.Children.Count), _quickProducts);
        ProductActionsBar.Children.Add(_deleteProduct);
        var balances = new Button { Name = "PartnerBalancesButton", Margin = new Thickness(2), Content = UiLanguage.T("الأرصدة", "Balances") };
        balances.Click += handlers.ShowPartnerBalances;
        ((Panel)PartnerSearchBox.Parent).Children.Add(balances);
        UiLanguage.Changed += LanguageChanged;
        Closed += handlers.DetachLanguage;

        // Header clock: Riyadh time with Gregorian and Hijri dates, ticking every second.
        var clock = new ClockHandlers
        {
            clock = new TextBlock { FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
            dates = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
            clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }
        };
        clock.clockTimer.Tick += clock.OnTick;
        HeaderClockHost.Content = new StackPanel { Children = { clock.clock, clock.dates } };
        Loaded += clock.OnLoaded;
        Closed += clock.OnClosed;

        BuildExpiryPanel();
        InstallProductKindFilter();
        InstallSerialStockActions();
        InstallPriceCheckEntry();
        InstallServiceEntries();
        InstallOperationTimelineEntry();
        InstallEmployeeActivityEntry();
        InstallModelsEntry();
        InstallMoreHomeActions();
        InstallCompactDashboardActions();
        PrioritizeHomeActions();
        InstallTodayPulse();
        InstallFigureDrill();
        InstallCommandPalette();
        InstallDashboardRefreshMenu();
        OrganizeNavigation();
        MarkNavigationGroupKeys();
        Loaded += MainWindow_Loaded;
        Loaded += async (_, _) =>
        {
            // Entries that depend on a setting or on stored data appear after the first paint.
            await CreateExpiryNavAsync();
            await CreateFitmentNavAsync();
        };
    }

    /// <summary>Reopens the sales screen, as after a language switch made inside it.</summary>
    internal void OpenSales() => _ = OpenPosAsync();

    /// <summary>Navigates by route name ("dashboard", "products", "customers", "suppliers").</summary>
    private Task NavigateAsync(string? route)
    {
        Navigate(new Button { Tag = route ?? "dashboard" }, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    private void OpenOperationTimeline()
    {
        if (_currentUser.HasPermission("reports.operations.timeline"))
            new OperationTimelineWindow { Owner = this }.Show();
    }

    /// <summary>Relabels the optional side entries that exist after a language switch.</summary>
    private void OnLanguageChanged()
    {
        if (_expiryNav is not null) ExpiryLanguage_Changed();
        if (_modelsNav is not null) ApplyModelsNavText();
        if (_employeeActivityNav is not null) ApplyEmployeeActivityNavText();
        MarkNavigationGroupKeys();
    }

    /// <summary>
    /// Records each side button's group caption as its item type, so the command palette and
    /// screen readers can tell which group an entry belongs to.
    /// </summary>
    private void MarkNavigationGroupKeys()
    {
        foreach (var group in NavigationGroups())
            foreach (var button in ((Panel)group.Content).Children.OfType<Button>())
                AutomationProperties.SetItemType(button, group.Header as string ?? "");
    }

    /// <summary>
    /// Hides groups whose entries are all hidden; with expand, the group holding the current page
    /// stays open and the others close.
    /// </summary>
    private void ApplyFilter(bool expand)
    {
        foreach (var group in NavigationGroups())
        {
            var any = ((Panel)group.Content).Children.OfType<UIElement>().Any(x => x.Visibility == Visibility.Visible);
            group.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            if (expand && any && ReferenceEquals(group, StoreGroup)) group.IsExpanded = true;
        }
    }

    private void BuildExpiryPanel()
    {
        DataGridTextColumn Column(string ar, string en, string path, string? format = null)
            => new() { Header = UiLanguage.T(ar, en), Binding = new System.Windows.Data.Binding(path) { StringFormat = format } };
        _expiryGrid.Columns.Add(Column("رقم الصنف", "Item no.", nameof(StockExpiryAlert.ProductNumber)));
        _expiryGrid.Columns.Add(Column("الصنف", "Item", nameof(StockExpiryAlert.Name)));
        _expiryGrid.Columns.Add(Column("الوحدة", "Unit", nameof(StockExpiryAlert.Unit)));
        _expiryGrid.Columns.Add(Column("تاريخ الانتهاء", "Expiry date", nameof(StockExpiryAlert.ExpiryDate), "yyyy-MM-dd"));
        _expiryGrid.Columns.Add(Column("الأيام المتبقية", "Days left", nameof(StockExpiryAlert.DaysLeft)));
        _expiryGrid.Columns.Add(Column("على الرف", "On shelf", nameof(StockExpiryAlert.OnShelf), "N2"));
        _expiryGrid.Columns.Add(Column("فاتورة الشراء", "Purchase invoice", nameof(StockExpiryAlert.PurchaseNumber)));
        ExpiryPanel.Children.Add(_expiryGrid);
        ((Panel)ProductsPanel.Parent).Children.Add(ExpiryPanel);
    }

    /// <summary>Fills the near-expiry page with batches expiring within 30 days that are still on the shelf.</summary>
    private async Task LoadExpiryAsync()
    {
        var alerts = await AppServices.Get<IStockExpiryService>().AlertsAsync(30);
        _expiryGrid.ItemsSource = alerts.Where(x => x.OnShelf > 0)
            .Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) })
            .OrderBy(x => x.DaysLeft).ToList();
    }
}
