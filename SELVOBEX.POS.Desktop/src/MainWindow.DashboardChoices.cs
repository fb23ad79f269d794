/*
 * Drives the home-screen dashboard: a table of named blocks, each with Arabic and English labels
 * and a required permission, is combined with the user's saved set of hidden blocks to decide
 * which metric cards and quick-action buttons are visible. A customize dialog, open only to users
 * with settings.manage, edits that hidden set and reloads the dashboard after Save. Account
 * balance cards are reordered by a drag that runs in three steps: mouse down records the card,
 * mouse move starts the drag, and drop moves the card. The new order is saved per user.
 * _dragAccount and _dragStart carry the state from mouse down to the drag.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SELVOBEX.POS.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pointer position at mouse down, relative to DashboardAccounts, so later moves can be
    /// measured against the system drag threshold.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Card pressed but not yet dragged; cleared as soon as a drag starts, so one press starts at
    /// most one drag.
    /// </summary>
    private DashboardAccountView? _dragAccount;
    private readonly Dictionary<TextBlock, DateTime> _lastFigureRead = [];
    private Button? _paletteButton;
    private (double Width, string Name, bool ScreenChanged, bool MonitorChanged)? _dashboardScreenSizing;
    private Button? _employeeActivityNav, _expiryNav;
    private DateTime _expiryCountedUtc;
    private readonly List<(Border Tile, PaymentMethod Method)> _methodTiles = [];
    private Button? _fitmentNav, _modelsNav;
    private TextBlock? _dayBoardStrip;
    private const double NavigationSidebarWidth = 300;
    private Window? _panelHost;
    private Button? _priceCheckNav, _shelfLabelsNav, _repairsNav, _warrantyNav;
    private Border? _pulse;
    private readonly TextBlock _pulseNet, _pulseChange, _pulseCounts, _pulseTopDetail;
    private readonly Border _pulseChangeChip;
    private readonly Grid _pulseBars;
    private readonly StackPanel _pulseTopRows;
    private CancellationTokenSource? _pulseRead;
    /// <summary>
    /// Holds a single permit, so only one holder at a time gets through.
    /// </summary>
    private readonly SemaphoreSlim _pulseReadGate = new(1, 1);
    private readonly List<(Border Card, Func<bool> PermissionChecker, Action Navigate, string TitleAr, string TitleEn)> _tileDrills = [];
    private readonly IProductService _products;
    private readonly IProductSpreadsheetService _productSheets;
    private readonly IPartnerService _partners;
    private readonly IDevicePreferencesService _preferences;
    private readonly IApplicationSettingsService _appSettings;
    private readonly IFinanceService _finance;
    private readonly ICurrentUser _currentUser;
    private readonly IAuthenticationService _authentication;
    private readonly IServiceProvider _services;
    private readonly string _deviceId;
    private string? _partnerMode;
    private bool _loadingPreferences, _posOpenedOnStartup, _menuOpen;
    private readonly Button _quickProducts, _deleteProduct;
    private static bool _backupReminded;
    /// <summary>
    /// Holds a single permit, so only one holder at a time gets through.
    /// </summary>
    private readonly SemaphoreSlim _dashboardGate = new(1, 1);
    private DashboardSummary? _lastDashboardSummary;
    private readonly ComboBox _categoryFilter;
    private readonly CheckBox _showAllProducts;
    private readonly TextBlock _productCount;
    private bool _categoriesLoaded;
    private readonly ComboBox _productKindFilter;
    private readonly Button _catalogPrevious, _catalogNext;
    private readonly TextBlock _catalogPageText;
    private readonly SemaphoreSlim _catalogLoadGate = new(1, 1);
    private int _catalogPage, _catalogGeneration;
    private readonly MenuItem _useBaseSaleUnits;
    private readonly DispatcherTimer _catalogSearchTimer;
    private string? _catalogSort;
    private bool _catalogSortDescending;
    private IReadOnlyDictionary<Guid, decimal>? _catalogPurchasePrices;
    private DataGridTextColumn? _catalogPurchasePriceColumn;
    private readonly WarehouseSelector _catalogWarehouse;

    /// <summary>
    /// Builds a new array on every call. Each Name must match a metric card's Tag or a quick
    /// button's Tag or Uid, and must be unique: ApplyDashboardChoices looks up each card's tag with
    /// Single, which throws if the tag is absent or listed twice. The Permission column is the
    /// default rule; some blocks are overridden in ApplyDashboardChoices.
    /// </summary>
    private (string Name, string Ar, string En, string Permission)[] DashboardBlocks() =>
    [
        ("quick", "الوصول السريع (القسم كله)", "Quick actions (whole section)", "dashboard.view"),
        ("quick.sales", "زر وصول سريع: البيع", "Quick action: Sales", "sales.create"),
        ("quick.purchases", "زر وصول سريع: المشتريات", "Quick action: Purchases", "dashboard.view"),
        ("quick.finance", "زر وصول سريع: الحسابات", "Quick action: Accounts", "dashboard.view"),
        ("quick.products", "زر وصول سريع: الأصناف", "Quick action: Items", "products.view"),
        ("quick.customers", "زر وصول سريع: العملاء", "Quick action: Customers", "customers.manage"),
        ("quick.suppliers", "زر وصول سريع: الموردون", "Quick action: Suppliers", "suppliers.manage"),
        ("quick.shifts", "زر وصول سريع: المناوبات", "Quick action: Shifts", "shifts.manage"),
        ("quick.reports", "زر وصول سريع: التقارير", "Quick action: Reports", "reports.view"),
        ("quick.settings", "زر وصول سريع: الإعدادات", "Quick action: Settings", "settings.manage"),
        ("quick.transfers", "زر وصول سريع: التحويلات", "Quick action: Transfers", "transfers.create"),
        ("quick.accounts", "زر وصول سريع: شجرة الحسابات", "Quick action: Chart of accounts", "accounts.manage"),
        ("quick.dayboard", "زر وصول سريع: لوحة اليوم", "Quick action: Today's board", "reports.view"),
        ("sales.summary", "ملخص اليوم بالكامل", "Entire daily summary", "dashboard.view"),
        ("sales.total", "مبيعات اليوم", "Today's sales", "dashboard.sales"),
        ("sales.returns", "مرتجعات اليوم", "Today’s returns", "dashboard.sales"),
        ("sales.count", "فواتير بيع", "Sales invoices", "dashboard.sales"),
        ("sales.cash", "النقدي", "Cash", "dashboard.sales"),
        ("sales.card", "الشبكة", "Card", "dashboard.sales"),
        ("sales.transfer", "تحويل اليوم", "Today's transfers", "dashboard.sales"),
        ("sales.profit", "أرباح اليوم", "Today's profit", "reports.profit"),
        ("ops.purchases", "مشتريات اليوم", "Today's purchases", "dashboard.operations"),
        ("ops.purchases.count", "فواتير مشتريات", "Purchase invoices", "dashboard.operations"),
        ("ops.purchaseRequests", "طلبات الشراء المفتوحة", "Open purchase requests", "purchases.view"),
        ("ops.expenses", "مصروفات اليوم", "Today's expenses", "dashboard.operations"),
        ("ops.lowstock", "أصناف منخفضة المخزون", "Low-stock products", "dashboard.operations"),
        ("ops.shortage", "العجز المعلّق", "Pending shortage", "shifts.manage"),
        ("ops.surplus", "الفائض المعلّق", "Pending surplus", "shifts.manage"),
        ("accounts", "أرصدة الحسابات", "Account balances", "dashboard.balances"),
        ("quick.receipt", "زر وصول سريع: سند قبض", "Quick action: Receipt voucher", "vouchers.receipt.create"),
        ("quick.payment", "زر وصول سريع: سند دفع", "Quick action: Payment voucher", "vouchers.payment.create"),
        ("quick.installments", "زر وصول سريع: التقسيط", "Quick action: Installments", "installments.settle"),
        ("quick.expense", "زر وصول سريع: سند مصروف", "Quick action: Expense voucher", "vouchers.expense.create")
    ];

    /// <summary>
    /// Sets the fixed labels, then sets the visibility of every tagged card and quick button: a
    /// block shows only when it is not hidden and the user is allowed to see it. Returns the Shown
    /// predicate, which only checks the hidden set and ignores permissions.
    /// </summary>
    private Func<string, bool> ApplyDashboardChoices()
    {
        // Uses Collapsed rather than Hidden, so a removed card takes no space and the column split
        // below counts only cards that are really shown.
        static Visibility V(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
        TodayReturnsLabel.Text = UiLanguage.T("مرتجعات اليوم", "Today's returns");
        TodayTransferLabel.Text = UiLanguage.T("تحويل اليوم", "Today's transfers");
        SalesInvoiceCountLabel.Text = UiLanguage.T("فواتير بيع", "Sales invoices");
        PurchaseInvoiceCountLabel.Text = UiLanguage.T("فواتير مشتريات", "Purchase invoices");
        OpenPurchaseRequestsLabel.Text = UiLanguage.T("طلبات الشراء المفتوحة", "Open purchase requests");
        // The hidden set is stored per user id, so each person on the device keeps their own
        // dashboard.
        var hidden = MainWindow.DashboardPrefs.LoadHidden(_currentUser.UserId);
        bool Shown(string key) => !hidden.Contains(key);
        QuickActionsGrid.Visibility = V(Shown("quick"));
        // The title stays collapsed even when the quick-actions grid is shown.
        QuickActionsTitle.Visibility = Visibility.Collapsed;
        CustomizeDashboardButton.ToolTip = UiLanguage.T("تخصيص الشاشة الرئيسية", "Customize dashboard");
        AutomationProperties.SetName(CustomizeDashboardButton, CustomizeDashboardButton.ToolTip.ToString());
        // The same permission guards the click handler, so hiding the button and refusing the
        // click agree.
        CustomizeDashboardButton.Visibility = _currentUser.HasPermission("settings.manage") ? Visibility.Visible : Visibility.Collapsed;
        // Hide blocks the user may not see; the card's tag is the block name.
        foreach (var card in DashboardMetrics.Children.OfType<Border>())
        {
            // Cards without a string tag are skipped and keep whatever visibility they already
            // had.
            if (card.Tag is not string key) continue;
            // Shortage/surplus need shift management or account management.
            var allowed = key is "ops.shortage" or "ops.surplus"
                ? _currentUser.HasPermission("shifts.manage") || _currentUser.HasPermission("accounts.manage")
                : _currentUser.HasPermission(DashboardBlocks().Single(b => b.Name == key).Permission);
            // Replaces the table's rule: either purchases.view or purchases.manage is enough, but
            // the central must also report support for the purchase-request count, or the card
            // stays collapsed.
            if (key == "ops.purchaseRequests")
                allowed = (_currentUser.HasPermission("purchases.view") || _currentUser.HasPermission("purchases.manage"))
                    && CentralClientRuntime.Supports("purchase-request-count-v1");
            // Today's transfers is not shown when working against a remote central.
            if (key == "sales.transfer") allowed = allowed && !CentralClientRuntime.IsRemote;
            // A user's choice can only hide a permitted card; ticking a block never reveals one
            // the permission check refused.
            card.Visibility = V(Shown(key) && allowed);
        }
        foreach (var button in QuickActionsGrid.Children.OfType<Button>())
        {
            // Takes the block name from Tag when it starts with "quick.", otherwise from Uid; a
            // button with neither is left untouched. Ordinal comparison keeps the match
            // independent of culture.
            var block = button.Tag is string tag && tag.StartsWith("quick.", StringComparison.Ordinal) ? tag : (button.Uid.StartsWith("quick.", StringComparison.Ordinal) ? button.Uid : null);
            if (block is null) continue;
            // Installments use the register's own check of whether it may open.
            button.Visibility = V(Shown(block) && (block == "quick.installments" ? InstallmentRegisterWindow.CanOpen(_currentUser) : UiAccess.Allowed(_currentUser, UiAccess.GetPermission(button))));
        }
        UpdateDashboardColumns(DashboardPanel.ActualWidth);   // re-split the grid now the visible count changed with the hidden flags
        return Shown;
    }

    /// <summary>
    /// Builds the customize dialog in code as a modal window owned by the main window, with one
    /// checkbox per block the user may see.
    /// </summary>
    private void CustomizeDashboard_Click(object sender, RoutedEventArgs e) // one screen per person
    {
        if (!_currentUser.HasPermission("settings.manage")) return;
        // Read once before the dialog opens; Save merges against this snapshot.
        var hidden = MainWindow.DashboardPrefs.LoadHidden(_currentUser.UserId);
        // Inherits the main window's FlowDirection, so the dialog follows the same right-to-left
        // or left-to-right layout.
        var dialog = new Window { Title = UiLanguage.T("تخصيص الشاشة الرئيسية", "Customize the home screen"), Owner = this, Width = 430, Height = 560, MinHeight = 320, ResizeMode = ResizeMode.CanResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection };
        var root = new DockPanel { Margin = new Thickness(18) };
        dialog.Content = root;
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);   // BEFORE the ScrollViewer fills the window: the picker scrolls, Save/Cancel never leave the window
        root.Children.Add(buttons);
        var list = new StackPanel();
        // As the last DockPanel child, the ScrollViewer fills whatever space the bottom button row
        // leaves.
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        list.Children.Add(new TextBlock { Text = UiLanguage.T("اختر ما يظهر لك في الشاشة الرئيسية. تبقى الصلاحيات هي الأساس: لا يظهر هنا إلا ما يُسمح لك برؤيته.", "Choose what shows on your home screen. Permissions still apply: only what you may see is listed."), TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 10) });
        var checks = new List<(string Name, CheckBox Box)>();
        // Lists blocks by their table permission, except that installments use the register's
        // CanOpen check and purchase requests are also listed for purchases.manage. Blocks the
        // user may not see get no checkbox and cannot be changed here.
        foreach (var (name, ar, en, permission) in DashboardBlocks().Where(b => b.Name == "quick.installments" ? InstallmentRegisterWindow.CanOpen(_currentUser) : _currentUser.HasPermission(b.Permission) || b.Name == "ops.purchaseRequests" && _currentUser.HasPermission("purchases.manage"))) // only what the USER may see, not every block the code knows
        {
            // A tick means shown, so a block in the hidden set starts unticked.
            var box = new CheckBox { Content = UiLanguage.T(ar, en), IsChecked = !hidden.Contains(name), Margin = new Thickness(0, 4, 0, 4) };
            checks.Add((name, box));
            list.Children.Add(box);
        }
        var save = new Button { Content = UiLanguage.T("حفظ", "Save"), IsDefault = true, Background = (Brush)FindResource("PrimaryBrush"), Foreground = Brushes.White, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
        var showAll = new Button { Content = UiLanguage.T("إظهار الكل", "Show all"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true, Padding = new Thickness(12, 4, 12, 4) };
        buttons.Children.Add(save); buttons.Children.Add(showAll); buttons.Children.Add(cancel);
        // Show all only ticks the boxes; nothing is stored until Save.
        showAll.Click += (_, _) => { foreach (var (_, box) in checks) box.IsChecked = true; };
        save.Click += (_, _) =>
        {
            if (!_currentUser.HasPermission("settings.manage")) return;   // permission is checked again at save
            // Example: saved hidden {x, sales.cash}, where x has no checkbox; the user ticks
            // sales.cash and unticks sales.total. x is kept because it is not listed, sales.cash
            // drops out, and sales.total is added, so {x, sales.total} is saved.
            var listed = checks.Select(c => c.Name).ToHashSet();
            DashboardPrefs.SaveHidden(_currentUser.UserId, hidden.Where(k => !listed.Contains(k))   // blocks not listed keep their saved choice
                .Concat(checks.Where(c => c.Box.IsChecked != true).Select(c => c.Name)));
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            dialog.DialogResult = true;
        };
        // The dashboard is loaded again only after Save; Cancel or closing the window leaves it as
        // it was.
        if (dialog.ShowDialog() == true) LoadDashboardAsync();
    }

    // Dragging the card onto another moves it there — reorder by direct action, no "move up" buttons.
    private void AccountDragStart(object sender, MouseButtonEventArgs e)
    {
        // Records the card under the pointer; if the sender's DataContext is not an account view,
        // this is null and the move handler does nothing.
        _dragAccount = (sender as FrameworkElement)?.DataContext as DashboardAccountView;
        _dragStart = e.GetPosition(DashboardAccounts);
    }

    private void AccountDragMove(object sender, MouseEventArgs e)
    {
        // Continues only while the left button is held and the pointer is still over the same card
        // that was pressed.
        if (e.LeftButton != MouseButtonState.Pressed || _dragAccount is null || (sender as FrameworkElement)?.DataContext != _dragAccount) return;
        var delta = e.GetPosition(DashboardAccounts) - _dragStart;
        // Small movements below the system threshold on both axes stay a click; crossing either
        // threshold starts the drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var dragged = _dragAccount;
        // Cleared before DoDragDrop, so move events arriving after the drag cannot start a second
        // drag from the same press.
        _dragAccount = null;
        DragDrop.DoDragDrop((FrameworkElement)sender, new DataObject(typeof(DashboardAccountView), dragged), DragDropEffects.Move);
    }

    private void AccountDrop(object sender, DragEventArgs e)
    {
        // Ignores drops that carry other data or land on an element whose DataContext is not an
        // account card.
        if (e.Data.GetData(typeof(DashboardAccountView)) is not DashboardAccountView source ||
            (sender as FrameworkElement)?.DataContext is not DashboardAccountView target) return;
        MoveDashboardAccount(source, target);
    }

    /// <summary>
    /// Moves source into target's position and saves the new order. Example: [A,B,C,D], D dropped
    /// on B gives index 1; removing D leaves [A,B,C]; inserting gives [A,D,B,C]. A dropped on C
    /// gives index 2; removing A leaves [B,C,D]; inserting gives [B,C,A,D], so a card dragged
    /// downward lands after its target.
    /// </summary>
    internal void MoveDashboardAccount(DashboardAccountView source, DashboardAccountView target)
    {
        var accounts = DashboardAccounts.Items.OfType<DashboardAccountView>().ToList();
        var index = accounts.IndexOf(target);
        // The index is taken before the removal, which produces the after-the-target placement
        // when dragging downward. Dropping a card on itself, or a card no longer in the list,
        // changes nothing.
        if (index < 0 || target == source || !accounts.Remove(source)) return;
        accounts.Insert(index, source);
        try
        {
            // Saves a comma-joined list of account Ids under a per-user key before swapping
            // ItemsSource. If saving throws an IO or access error, the message is shown and the
            // on-screen order stays unchanged. Other exception types are not caught here.
            new PresentationProfile(_currentUser).Set("Home.AccountOrder", string.Join(",", accounts.Select(account => account.Id)));
            DashboardAccounts.ItemsSource = accounts;
        }
        catch (IOException exception) { MessageBox.Show(this, UiLanguage.Pick(exception.Message)); }
        catch (UnauthorizedAccessException exception) { MessageBox.Show(this, UiLanguage.Pick(exception.Message)); }
    }

    /// <summary>
    /// True only for Cash, Safe and Bank accounts.
    /// </summary>
    private static bool IsLiquidAccount(DashboardAccountView account) => account.Type is AccountType.Cash or AccountType.Bank;
}
