/*
 * The "current stock and balances" report tab: reads one capital snapshot through the capital
 * report service and shows its totals (stock value at cost, expected sales, VAT and profit, cash
 * and bank, customer and supplier balances) above four read-only grids for stock, accounts,
 * customers and suppliers. The snapshot is read when the tab is first shown and on Refresh.
 * Only users with report, profit and account rights see the tab at all.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// The grids are built once as fields, and each load only swaps their ItemsSource, so Refresh
/// replaces the rows but keeps the columns, headers and styles.
/// </summary>
public sealed class CapitalReportPane : UserControl
{
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Each tuple is the binding path, the Arabic header, the English header and the width. A width
    /// of 0 gives a star column that takes the remaining space, so Name stretches while the others
    /// stay fixed.
    /// </summary>
    private readonly DataGrid _stock = Grid(("Code", "الرمز", "Code", 110), ("Name", "الصنف", "Item", 0), ("Unit", "الوحدة", "Unit", 80),
        ("Quantity", "الكمية", "Quantity", 90), ("UnitCost", "التكلفة", "Unit cost", 100), ("Value", "قيمة التكلفة", "Cost value", 120),
        ("SaleValue", "قيمة البيع", "Sale value", 120), ("ExpectedProfitExVat", "الربح المتوقع", "Expected profit", 120));
    private readonly DataGrid _accounts = Grid(("Code", "الرقم", "Number", 110), ("Name", "الحساب", "Account", 0), ("Type", "النوع", "Type", 120), ("Balance", "الرصيد", "Balance", 140));
    private readonly DataGrid _customers = Grid(("Code", "الرقم", "Number", 110), ("Name", "العميل", "Customer", 0), ("Balance", "الرصيد", "Balance", 140));
    private readonly DataGrid _suppliers = Grid(("Code", "الرقم", "Number", 110), ("Name", "المورد", "Supplier", 0), ("Balance", "الرصيد", "Balance", 140));
    /// <summary>
    /// Guards the Loaded handler. Loaded can fire again when the tab is re-attached, and this flag
    /// limits the automatic read to the first one, so only Refresh rereads afterwards.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// All three permissions are required. For example, a user with reports.view and reports.profit
    /// but without accounts.manage gets false.
    /// </summary>
    internal static bool CanView(ICurrentUser user) =>
        user.HasPermission("reports.view") && user.HasPermission("reports.profit") && user.HasPermission("accounts.manage");

    public CapitalReportPane()
    {
        var refresh = new Button { Content = T("تحديث", "Refresh"), Padding = new Thickness(14, 4, 14, 4), HorizontalAlignment = HorizontalAlignment.Left };
        // LoadAsync catches its own exceptions and writes them to the notice line, so this async
        // handler does not throw.
        refresh.Click += async (_, _) => await LoadAsync();
        var top = new StackPanel { Margin = new Thickness(12, 12, 12, 0) };
        top.Children.Add(new TextBlock { Text = T("المخزون والأرصدة الحالية", "Current stock and balances"), FontSize = 18, FontWeight = FontWeights.SemiBold });
        top.Children.Add(refresh);
        top.Children.Add(_summary);
        top.Children.Add(_notice);
        // A resource reference rather than a fixed brush, so the notice colour follows a theme
        // change without rebuilding the pane.
        _notice.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var tabs = new TabControl { Margin = new Thickness(12) };
        tabs.Items.Add(new TabItem { Header = T("المخزون", "Stock"), Content = _stock });
        tabs.Items.Add(new TabItem { Header = T("الحسابات", "Accounts"), Content = _accounts });
        tabs.Items.Add(new TabItem { Header = T("العملاء", "Customers"), Content = _customers });
        tabs.Items.Add(new TabItem { Header = T("الموردون", "Suppliers"), Content = _suppliers });
        var root = new DockPanel();
        // Only the header block is docked. The TabControl is added last, so the DockPanel gives it
        // all the remaining height.
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(tabs);
        Content = root;
        Loaded += async (_, _) => { if (_loaded) return; _loaded = true; await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        // This text stays until the load ends, when it is replaced by either the as-of line or the
        // error message.
        _notice.Text = T("جارٍ القراءة...", "Loading...");
        try
        {
            var user = AppServices.Get<ICurrentUser>();
            // Services are looked up through AppServices on each load rather than held in fields.
            // A missing user id is passed as Guid.Empty.
            var snapshot = await AppServices.Get<ICapitalReportService>().GetAsync(user.UserId ?? Guid.Empty);
            // Archived items stay visible only while they still hold a quantity. For example, an
            // archived item at 0 is hidden, an archived item at -2 is shown, and an active item at
            // 0 is shown.
            _stock.ItemsSource = snapshot.Stock.Where(x => !x.Archived || x.Quantity != 0).ToList();
            // Accounts follow the same rule on their balance. The projection replaces the enum
            // with localized text, and because its path is Type, Grid leaves that column
            // unformatted.
            _accounts.ItemsSource = snapshot.Accounts.Where(x => !x.Archived || x.Balance != 0)
                .Select(x => new { x.Code, x.Name, Type = AccountTypeText(x.Type), x.Balance }).ToList();
            // Customers and suppliers with a zero balance are hidden whatever their state.
            _customers.ItemsSource = snapshot.Customers.Where(x => x.Balance != 0).ToList();
            _suppliers.ItemsSource = snapshot.Suppliers.Where(x => x.Balance != 0).ToList();
            // Seven totals are joined by a bullet separator. M formats each one, so 1234.5 becomes
            // "1,234.50".
            _summary.Text = string.Join("   •   ",
                T("قيمة المخزون بالتكلفة: ", "Stock at cost: ") + M(snapshot.InventoryValue),
                T("المبيعات المتوقعة: ", "Expected sales: ") + M(snapshot.TotalExpectedSales),
                T("الضريبة المتوقعة: ", "Expected VAT: ") + M(snapshot.ExpectedVat),
                T("الربح المتوقع قبل الضريبة: ", "Expected profit ex VAT: ") + M(snapshot.ExpectedProfitExVat),
                T("النقد والبنوك: ", "Cash and banks: ") + M(snapshot.LiquidBalance),
                T("أرصدة العملاء: ", "Customer balances: ") + M(snapshot.CustomerBalance),
                T("أرصدة الموردين: ", "Supplier balances: ") + M(snapshot.SupplierBalance));
            // A count adds a warning only when it is positive. With no warnings, the notice holds
            // just the as-of stamp.
            var warnings = new List<string>();
            if (snapshot.NegativeStockItems > 0) warnings.Add(T($"{snapshot.NegativeStockItems} صنف بكمية سالبة", $"{snapshot.NegativeStockItems} items with negative quantity"));
            if (snapshot.ZeroCostStockItems > 0) warnings.Add(T($"{snapshot.ZeroCostStockItems} صنف بلا تكلفة", $"{snapshot.ZeroCostStockItems} items without cost"));
            // The snapshot time is converted from UTC by RiyadhTime.InRiyadh before formatting.
            // Warnings follow after a dash and are joined by an Arabic comma.
            _notice.Text = T("حتى ", "As of ") + RiyadhTime.InRiyadh(snapshot.AsOfUtc).ToString("yyyy-MM-dd HH:mm")
                + (warnings.Count == 0 ? "" : " — " + string.Join("، ", warnings));
        }
        catch (Exception ex) { _notice.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Any type not listed here, including values added to the enum later, is shown as Other.
    /// </summary>
    private static string AccountTypeText(SELVOBEX.POS.Domain.Finance.AccountType type) => type switch
    {
        SELVOBEX.POS.Domain.Finance.AccountType.Cash => T("صندوق", "Cash"),
        SELVOBEX.POS.Domain.Finance.AccountType.Bank => T("بنك", "Bank"),
        SELVOBEX.POS.Domain.Finance.AccountType.Card => T("شبكة", "Card"),
        SELVOBEX.POS.Domain.Finance.AccountType.Wallet => T("محفظة", "Wallet"),
        SELVOBEX.POS.Domain.Finance.AccountType.Customer => T("عملاء", "Customers"),
        SELVOBEX.POS.Domain.Finance.AccountType.Supplier => T("موردون", "Suppliers"),
        SELVOBEX.POS.Domain.Finance.AccountType.Expense => T("مصروفات", "Expenses"),
        SELVOBEX.POS.Domain.Finance.AccountType.Equity => T("حقوق الملكية", "Equity"),
        SELVOBEX.POS.Domain.Finance.AccountType.Asset => T("أصول", "Assets"),
        _ => T("أخرى", "Other")
    };

    private static DataGrid Grid(params (string Path, string Ar, string En, double Width)[] columns)
    {
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false };
        grid.SetResourceReference(StyleProperty, "ReportTable");
        grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        // Text paths (Code, Name, Unit, Type) are bound as they are. Every other path gets the N2
        // format, so a quantity of 3 shows as 3.00.
        foreach (var (path, ar, en, width) in columns)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = T(ar, en),
                Binding = new Binding(path) { StringFormat = path is "Code" or "Name" or "Unit" or "Type" ? null : "N2" },
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        return grid;
    }

    /// <summary>
    /// The invariant culture keeps the comma as the group separator and the point as the decimal
    /// mark, whatever the machine's culture.
    /// </summary>
    private static string M(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
    private static string T(string ar, string en) => UiLanguage.T(ar, en);
}
