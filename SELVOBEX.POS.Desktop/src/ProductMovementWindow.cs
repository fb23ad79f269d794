/*
 * Builds, in code, a window that shows one product's stock movements for a chosen date range and
 * an optional warehouse. The constructor lays out the filters, grid and footer. The Show, Previous
 * and Next buttons and the Loaded event all call LoadAsync. It checks the permission and the
 * dates, asks the movement service for one page of 200 rows, and fills the heading, grid, totals
 * and page status. The fields _page and _busy are shared: handlers change _page before loading,
 * and _busy stops overlapping loads and warehouse changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

internal sealed class ProductMovementWindow : Window
{
    private readonly Guid _product;
    private readonly ICurrentUser _user;
    private readonly IProductMovementService _service;
    private readonly DatePicker _from;
    private readonly DatePicker _to;
    private readonly WarehouseSelector _warehouse;
    private readonly DataGrid _table;
    private readonly TextBlock _heading;
    private readonly TextBlock _summary;
    private readonly TextBlock _status;
    private readonly Button _show;
    private readonly Button _previous;
    private readonly Button _next;
    /// <summary>
    /// One-based page number sent with each request; the button handlers change it before calling
    /// LoadAsync.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// True only while LoadAsync runs; it makes new loads return at once and, through CanChange,
    /// keeps the warehouse selector from changing mid-load.
    /// </summary>
    private bool _busy;

    internal ProductMovementWindow(Guid productId, Guid? warehouseId = null)
    {
        _product = productId;
        _user = AppServices.Get<ICurrentUser>();
        _service = AppServices.Get<IProductMovementService>();
        Title = UiLanguage.T("تقرير حركة الصنف", "Item movement report");
        // Capping MaxHeight at the screen work area keeps the window no taller than the usable
        // screen.
        Width = 960; Height = 640; MinWidth = 600; MinHeight = 420; MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        _heading = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 18, FontWeight = FontWeights.Bold };
        header.Children.Add(_heading);
        var filters = new WrapPanel { Margin = new Thickness(0, 10, 0, 8) };
        header.Children.Add(filters);
        void DatePart(string title, Control control)
        {
            var panel = new StackPanel { Margin = new Thickness(4) };
            panel.Children.Add(new TextBlock { Text = title });
            panel.Children.Add(control);
            filters.Children.Add(panel);
        }
        _from = new DatePicker { Width = 150 };
        _to = new DatePicker { Width = 150 };
        // The default range runs from the first day of the current month to today, both taken from
        // the business-local date of the current UTC time.
        var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
        _from.SelectedDate = new DateTime(today.Year, today.Month, 1);
        _to.SelectedDate = today;
        DatePart(UiLanguage.T("من تاريخ", "From"), _from);
        DatePart(UiLanguage.T("إلى تاريخ", "To"), _to);
        _warehouse = new WarehouseSelector(true);
        // Preselects the warehouse only when the caller passed one; otherwise the selector keeps
        // its own initial choice.
        if (warehouseId is { } wid) _warehouse.Select(wid);
        _warehouse.CanChange = () => !_busy;
        DatePart(UiLanguage.T("المستودع", "Warehouse"), _warehouse);
        _show = new Button { Content = UiLanguage.T("عرض الحركة", "Show movements"), VerticalAlignment = VerticalAlignment.Bottom };
        filters.Children.Add(_show);
        header.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("الكميات بالوحدة الأساسية للصنف. التحويلات الداخلية تظهر واردًا وصادرًا دون تغيير إجمالي مخزون المنشأة.",
                "Quantities use the item's base unit. Internal transfers show incoming and outgoing without changing total company stock."),
            TextWrapping = TextWrapping.Wrap, Opacity = .7, Margin = new Thickness(4, 0, 4, 8)
        });

        _table = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 120 };
        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The footer is docked to the bottom before the grid is added, because DockPanel lets its
        // last child fill the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        footer.Children.Add(_summary);
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        footer.Children.Add(_status);
        var pager = new WrapPanel();
        footer.Children.Add(pager);
        _previous = new Button { Content = UiLanguage.T("السابق", "Previous") };
        _next = new Button { Content = UiLanguage.T("التالي", "Next") };
        pager.Children.Add(_previous); pager.Children.Add(_next);
        root.Children.Add(_table);
        // Each property name must match a property of the anonymous row objects built in
        // LoadAsync, or that column shows blank; In and Out show at most three decimals.
        Column("التاريخ", "Date", "Date", 140);
        Column("الحركة", "Movement", "Kind", 115);
        Column("رقم المستند", "Document no.", "Number", 115);
        Column("المستودع", "Warehouse", "Warehouse", 140);
        Column("وارد", "In", "Incoming", 85, "0.###");
        Column("صادر", "Out", "Outgoing", 85, "0.###");
        _table.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("الملاحظات", "Notes"), Binding = new Binding("Notes"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 160 });
        ReportColumnOrder.Track(_table, "stock.movement");

        // Show goes back to page 1 because new filters may produce fewer pages than the current
        // one.
        _show.Click += async (_, _) => { _page = 1; await LoadAsync(); };
        _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadAsync(); } };
        // Next has no bounds check of its own; it depends on LoadAsync leaving the button disabled
        // when no later page exists.
        _next.Click += async (_, _) => { _page++; await LoadAsync(); };
        // The first load runs once the window is shown, using the default filters.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_busy) return;
        _busy = true;
        // All three buttons are disabled during the load. The finally block re-enables only Show,
        // so Previous and Next come back only after a successful load sets them below.
        _show.IsEnabled = _previous.IsEnabled = _next.IsEnabled = false;
        try
        {
            // Permission is checked on every load, not just at open, and a missing UserId is
            // treated as no access.
            if (_user.UserId is not { } actor || !_user.HasPermission("products.movement.view"))
                throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية تقرير حركة الصنف.", "Item movement permission is required."));
            if (_from.SelectedDate is not { } from || _to.SelectedDate is not { } to)
                throw new ArgumentException(UiLanguage.T("حدد تاريخ البداية والنهاية.", "Select both dates."));
            // The page size of 200 must stay in step with the page-count and Next arithmetic
            // below.
            var report = await _service.RunAsync(new ProductMovementFilter(_product, from, to, _warehouse.WarehouseId, _page, 200), actor);
            _heading.Text = report.Number + " — " + UiLanguage.Name(report.Name, report.NameEn) + " (" + UiLanguage.Name(report.Unit, report.UnitEn) + ")";
            // Rows are turned into anonymous objects whose dates are converted from UTC to
            // business-local time; ToArray builds them once, not on each grid enumeration.
            _table.ItemsSource = report.Rows.Select(x => new
            {
                Date = BusinessPeriod.Local(x.DateUtc).ToString("yyyy/MM/dd HH:mm"),
                Kind = MovementName(x.Kind), Number = x.DocumentNumber, Warehouse = UiLanguage.Name(x.Warehouse, x.WarehouseEn),
                x.Incoming, x.Outgoing, x.Notes
            }).ToArray();
            _summary.Text = UiLanguage.T($"رصيد أول المدة: {report.Opening:0.###}   •   وارد: {report.Incoming:0.###}   •   صادر: {report.Outgoing:0.###}   •   رصيد آخر المدة: {report.Closing:0.###}",
                $"Opening: {report.Opening:0.###}   •   In: {report.Incoming:0.###}   •   Out: {report.Outgoing:0.###}   •   Closing: {report.Closing:0.###}");
            // The page count rounds up: 401 rows gives (401 + 199) / 200 = 3 pages, and Math.Max
            // keeps it at least 1.
            _status.Text = report.TotalRows == 0 ? UiLanguage.T("لا توجد حركة خلال الفترة.", "No movements in this period.")
                : UiLanguage.T($"الصفحة {_page} من {Math.Max(1, (report.TotalRows + 199) / 200)} — {report.TotalRows} حركة",
                    $"Page {_page} of {Math.Max(1, (report.TotalRows + 199) / 200)} — {report.TotalRows} movements");
            _previous.IsEnabled = _page > 1;
            // Next stays enabled while earlier pages hold fewer rows than the total. For example,
            // on page 2 of 401 rows, 400 < 401 keeps it on, while on page 3 it turns off.
            _next.IsEnabled = _page * 200 < report.TotalRows;
        }
        catch (Exception ex) { _table.ItemsSource = null; _summary.Text = ""; _status.Text = UiLanguage.Pick(ex.Message); }
        finally { _busy = false; _show.IsEnabled = true; }
    }

    /// <summary>
    /// Unknown kinds are shown unchanged, and "PositiveAdjustment" and "Addition" share one label.
    /// </summary>
    internal static string MovementName(string kind) => kind switch
    {
        "Purchase" => UiLanguage.T("شراء", "Purchase"), "Sale" => UiLanguage.T("بيع", "Sale"),
        "SalesReturn" => UiLanguage.T("مرتجع بيع", "Sales return"), "PurchaseReturn" => UiLanguage.T("مرتجع شراء", "Purchase return"),
        "Transfer" => UiLanguage.T("تحويل مستودعي", "Warehouse transfer"),
        "OpeningBalance" => UiLanguage.T("رصيد افتتاحي", "Opening stock"),
        "PositiveAdjustment" or "Addition" => UiLanguage.T("إضافة / تسوية زيادة", "Addition / adjustment"),
        "NegativeAdjustment" => UiLanguage.T("تسوية نقص", "Stock reduction"), _ => kind
    };

    private void Column(string ar, string en, string property, double width, string? format = null)
    {
        var column = new DataGridTextColumn { Header = UiLanguage.T(ar, en) };
        // A null format leaves the binding without a StringFormat, so values show with default
        // formatting.
        var binding = new Binding(property) { StringFormat = format };
        column.Binding = binding;
        column.Width = width; _table.Columns.Add(column);
    }
}
