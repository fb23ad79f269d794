/*
 * Builds a WPF window, entirely in code, where users who can both view reports and manage users
 * review employee actions between two dates, optionally for one employee. LoadAsync reads the rows
 * for the date range and employee from a report database into _rows. Show then filters and
 * presents them without reloading: the action-type filter narrows only the details grid, while the
 * per-employee summary and the clickable count cards always reflect every loaded row. The _loading
 * flag keeps combo box setup and overlapping loads from triggering Show or a second read while one
 * is in progress. Double-clicking a detail row opens its linked document, and double-clicking a
 * summary row narrows the load to that employee.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Holds the filter controls and the last loaded rows; every UI path ends in LoadAsync (reads data)
/// or Show (redraws from _rows).
/// </summary>
internal sealed class EmployeeActivityWindow : Window
{
    private readonly ComboBox _employee, _kind;
    private readonly DatePicker _from, _to;
    private readonly WrapPanel _cards;
    private readonly DataGrid _summary, _details;
    private readonly TextBlock _status;
    /// <summary>
    /// Unfiltered result of the last successful load; starts empty so Show and Rows never see null.
    /// </summary>
    private IReadOnlyList<EmployeeActivityRow> _rows = [];
    /// <summary>
    /// True while the combo boxes are being filled or a load is running; LoadAsync returns at once
    /// and kind changes skip Show while it is set.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Requires both permissions and a non-remote runtime; either permission alone is not enough.
    /// </summary>
    internal static bool Allowed(ICurrentUser user) =>
        !CentralClientRuntime.IsRemote && user.HasPermission("reports.view") && user.HasPermission("users.manage");

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// The optional employee id preselects that employee once the list loads; when it is null or
    /// not found, index 0 ("All employees") is used.
    /// </summary>
    internal EmployeeActivityWindow(Guid? employee = null)
    {
        _employee = new ComboBox { Name = "ActivityEmployee", MinWidth = 200, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        _kind = new ComboBox { Name = "ActivityKind", MinWidth = 170, DisplayMemberPath = "Name", SelectedValuePath = "Code" };
        _from = new DatePicker { Name = "ActivityFrom", MinWidth = 130 };
        _to = new DatePicker { Name = "ActivityTo", MinWidth = 130 };
        _cards = new WrapPanel { Name = "ActivityCards", Margin = new Thickness(0, 10, 0, 6) };
        _summary = Grid("ActivitySummary");
        _details = Grid("ActivityDetails");
        _status = new TextBlock { Margin = new Thickness(2, 6, 2, 0), Foreground = new SolidColorBrush(Color.FromRgb(98, 113, 109)) };
        Title = T("حركات الموظفين", "Employee activity");
        Width = 1180; Height = 760; MinWidth = 720; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock
        {
            Text = Title,
            Style = (Style)FindResource("Ui.Heading"),
            FontWeight = FontWeights.Bold,
        });
        top.Children.Add(new TextBlock
        {
            Text = T("كل ما فعله الموظف: البيع والمرتجعات وإعادة الطباعة والدخول وفتح التقارير وتعديل الصلاحيات.",
                "Everything an employee did: sales, returns, reprints, sign-ins, reports opened and permission changes."),
            Foreground = new SolidColorBrush(Color.FromRgb(98, 113, 109)),
            Margin = new Thickness(0, 2, 0, 10),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var filters = new WrapPanel();
        top.Children.Add(filters);
        // Wraps each input in a small labelled stack so the filter row wraps as a unit per field.
        void Field(string ar, string en, FrameworkElement input)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            stack.Children.Add(new TextBlock
            {
                Text = T(ar, en),
                FontSize = 12,
                Margin = new Thickness(2, 0, 2, 2),
            });
            stack.Children.Add(input);
            filters.Children.Add(stack);
        }
        Field("الموظف", "Employee", _employee);
        Field("من", "From", _from);
        Field("إلى", "To", _to);
        Field("الحركة", "Action", _kind);
        var quick = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 10, 6),
        };
        // The day offsets are subtracted from today, so 0 gives a one-day range and 6 gives seven
        // days counting today.
        foreach (var (ar, en, days) in new[] { ("اليوم", "Today", 0), ("آخر 7 أيام", "Last 7 days", 6), ("آخر 30 يومًا", "Last 30 days", 29) })
        {
            var button = new Button
            {
                Content = T(ar, en),
                MinWidth = 0,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 0),
            };
            button.Click += async (_, _) =>
            {
                // Today is taken from BusinessPeriod.Local of the current UTC time rather than the
                // machine clock's date, matching the default range set further down.
                var date = BusinessPeriod.Local(DateTime.UtcNow).Date;
                _from.SelectedDate = date.AddDays(-days);
                _to.SelectedDate = date;
                await LoadAsync();
            };
            quick.Children.Add(button);
        }
        filters.Children.Add(quick);
        var show = new Button
        {
            Name = "ActivityShow",
            Content = T("عرض", "Show"),
            MinWidth = 90,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6),
            IsDefault = true,
        };
        show.SetResourceReference(BackgroundProperty, "PrimaryBrush");
        show.Foreground = Brushes.White;
        UiStyle.SetIcon(show, "search");
        show.Click += async (_, _) => await LoadAsync();
        filters.Children.Add(show);
        top.Children.Add(_cards);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = T("ملخص الموظفين", "Summary by employee"), Content = _summary });
        tabs.Items.Add(new TabItem { Header = T("تفاصيل الحركات", "All actions"), Content = _details });
        root.Children.Add(tabs);
        // Binding paths must match the property names of SummaryRow, and those of DetailRow in the
        // next grid, or the cells stay empty.
        Column(_summary, T("الموظف", "Employee"), "Employee", star: true);
        Column(_summary, T("فواتير البيع", "Sales"), "Sales", 90, number: true);
        Column(_summary, T("قيمة البيع", "Sales value"), "SalesTotal", 110, money: true);
        Column(_summary, T("المرتجعات", "Returns"), "Returns", 85, number: true);
        Column(_summary, T("قيمة المرتجع", "Returned value"), "ReturnsTotal", 110, money: true);
        Column(_summary, T("إعادة طباعة", "Reprints"), "Reprints", 90, number: true);
        Column(_summary, T("الدخول", "Sign-ins"), "SignIns", 75, number: true);
        Column(_summary, T("دخول فاشل", "Failed"), "FailedSignIns", 80, number: true);
        Column(_summary, T("التقارير", "Reports"), "Reports", 75, number: true);
        Column(_summary, T("تعديل صلاحيات", "Permission edits"), "PermissionChanges", 105, number: true);
        Column(_summary, T("المناوبات", "Shifts"), "Shifts", 80, number: true);
        Column(_summary, T("تغيير أسعار", "Price changes"), "PriceChanges", 95, number: true);
        Column(_summary, T("آخر حركة", "Last action"), "Last", 130);
        // Only this column passes a format, so it alone gets invariant-culture date formatting.
        Column(_details, T("الوقت", "Time"), "Local", 140, format: "yyyy/MM/dd HH:mm");
        Column(_details, T("الموظف", "Employee"), "Employee", 140);
        Column(_details, T("الحركة", "Action"), "ActionText", 170);
        Column(_details, T("المستند", "Document"), "Document", 130);
        Column(_details, T("المبلغ", "Amount"), "Amount", 100, money: true);
        Column(_details, T("التفاصيل", "Details"), "Details", star: true);
        Column(_details, T("الجهاز", "Device"), "Device", 120);
        _details.MouseDoubleClick += async (_, e) =>
        {
            // Walking up from the clicked element ignores double-clicks on headers or empty grid
            // space, which would otherwise reopen whatever row was already selected.
            if (e.OriginalSource is not DependencyObject origin || !InRow(origin))
                return;
            // Rows with no document id or kind do nothing, and only kinds that
            // FigureDrawers.CanShowDocument accepts are opened; the document label falls back to
            // an empty string.
            if (_details.SelectedItem is DetailRow { Row.DocumentId: { } document, Row.DocumentKind: { } kind })
            {
                if (FigureDrawers.CanShowDocument(kind))
                    await FigureDrawers.ShowDocumentAsync(this, kind, document, _details.SelectedItem is DetailRow selected ? selected.Row.Document ?? "" : "");
            }
        };
        _summary.MouseDoubleClick += async (_, _) =>
        {
            // Matches the employee by display name, so the first choice with that name wins; if no
            // choice has that name (for example the "Unknown" group), the selection becomes null
            // and the reload covers all employees.
            if (_summary.SelectedItem is not SummaryRow line || _employee.ItemsSource is not IEnumerable<Choice> employees)
                return;
            _employee.SelectedItem = employees.FirstOrDefault(x => x.Name == line.Employee);
            // Switches to the details tab so the reloaded actions for that employee are what the
            // user sees.
            tabs.SelectedIndex = 1;
            await LoadAsync();
        };
        // A kind change only refilters the rows already in memory; no database read happens.
        _kind.SelectionChanged += (_, _) => { if (!_loading) Show(); };
        var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
        _from.SelectedDate = today;
        _to.SelectedDate = today;
        Loaded += async (_, _) =>
        {
            try
            {
                // The "All employees" choice has a null code, which LoadAsync passes through as a
                // null employee filter.
                var employees = (await AppServices.Get<IReportService>().GetEmployeesAsync()).Select(x => new Choice(x.Id, x.Name)).Prepend(new Choice(null, T("كل الموظفين", "All employees"))).ToList();
                // Set before assigning ItemsSource so the selection changes that assignment raises
                // do not run Show or LoadAsync on a half-filled form.
                _loading = true;
                _employee.ItemsSource = employees;
                _employee.SelectedIndex = Math.Max(0, employees.FindIndex(x => Equals(x.Code, employee)));
                // These codes drive both the kind filter and the card names; a code missing here
                // can still appear as a card but cannot be chosen in the combo box.
                var kinds = new[] { "Sale", "Return", "Debit", "Reprint", "SignIn", "SignInFailed", "ReportOpened", "RolePermissions", "EmployeeChanged", "ShiftOpen", "ShiftClose", "PriceChange", "Approval" };
                _kind.ItemsSource = kinds.Select(x => new Choice(x, UiLanguage.Pick(EmployeeActivity.KindName(x)))).Prepend(new Choice(null, T("كل الحركات", "All actions"))).ToList();
                _kind.SelectedIndex = 0;
                // Must be cleared before LoadAsync, which returns immediately while _loading is
                // true.
                _loading = false;
                await LoadAsync();
            }
            catch (Exception ex) { _loading = false; App.Log(ex); _status.Text = UiLanguage.Pick(ex.Message); }
        };
    }

    /// <summary>
    /// Exposes the unfiltered rows from the last successful load, not the kind-filtered subset
    /// shown in the details grid.
    /// </summary>
    internal IReadOnlyList<EmployeeActivityRow> Rows =>
        _rows;

    internal async Task LoadAsync()
    {
        if (_loading)
            return;
        // An empty From date means today, and an empty To date copies From, giving a one-day
        // range.
        var start = _from.SelectedDate ?? DateTime.Today;
        var end = _to.SelectedDate ?? start;
        // The error is shown without reading, so the grids keep their previous contents.
        if (end < start)
        {
            _status.Text = T("تاريخ النهاية قبل البداية.", "The end date is before the start.");
            return;
        }
        _loading = true;
        _status.Text = T("جارٍ التحميل…", "Loading…");
        try
        {
            // A fresh database context is opened per load and disposed asynchronously when the
            // method ends, whether or not the read succeeds.
            await using var db = ReportDelivery.OpenDatabase();
            // SelectedValue is the chosen Choice's Code; for "All employees" it is null, so the
            // cast yields null and no employee filter is applied.
            _rows = await EmployeeActivity.ReadAsync(db, start, end, _employee.SelectedValue as Guid?);
            Show();
        }
        catch (Exception ex)
        {
            App.Log(ex);
            _status.Text = UiLanguage.Pick(ex.Message);
        }
        finally
        {
            _loading = false;
        }
    }

    private void Show()
    {
        var kind = _kind.SelectedValue as string;
        // A null kind (the "All actions" choice) keeps the full list; otherwise only rows whose
        // Kind equals the code exactly.
        var rows = kind is null ? _rows : _rows.Where(x => x.Kind == kind).ToList();
        _details.ItemsSource = rows.Select(x => new DetailRow(x)).ToList();
        // Built from _rows, not the filtered list, so the summary ignores the action filter;
        // groups are ordered by the raw employee key, and blank keys are labelled Unknown.
        _summary.ItemsSource = _rows.GroupBy(x => x.Employee).OrderBy(x => x.Key).Select(g => new SummaryRow(
            string.IsNullOrWhiteSpace(g.Key) ? T("غير معروف", "Unknown") : g.Key,
            g.Count(x => x.Kind == "Sale"), g.Where(x => x.Kind == "Sale").Sum(x => x.Amount ?? 0),
            g.Count(x => x.Kind == "Return"), -g.Where(x => x.Kind == "Return").Sum(x => x.Amount ?? 0),
            g.Count(x => x.Kind == "Reprint"), g.Count(x => x.Kind == "SignIn"),
            g.Count(x => x.Kind == "SignInFailed"), g.Count(x => x.Kind == "ReportOpened"),
            g.Count(x => x.Kind is "RolePermissions" or "EmployeeChanged"),
            g.Count(x => x.Kind == "ShiftOpen"), g.Count(x => x.Kind == "PriceChange"),
            g.Max(x => x.Local).ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture))).ToList();
        _cards.Children.Clear();
        // One card per kind present in the loaded rows, busiest first; kinds with no rows get no
        // card.
        foreach (var group in _rows.GroupBy(x => x.Kind).OrderByDescending(g => g.Count()))
        {
            // Only Sale, Return and Debit add to the amount; it is shown as an absolute value and
            // left out when the total is zero.
            var amount = group.Where(x => x.Kind is "Sale" or "Return" or "Debit").Sum(x => x.Amount ?? 0);
            var card = new Border
            {
                Name = "ActivityCard_" + group.Key,
                Background = Brushes.White,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 6),
                Cursor = Cursors.Hand,
                MinWidth = 120,
            };
            // The card matching the current kind filter gets the primary border so the active
            // filter is visible.
            card.BorderBrush = group.Key == kind ? (Brush)FindResource("PrimaryBrush") : new SolidColorBrush(Color.FromRgb(217, 222, 216));
            var stack = new StackPanel();
            card.Child = stack;
            stack.Children.Add(new TextBlock
            {
                Text = UiLanguage.Pick(EmployeeActivity.KindName(group.Key)),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(98, 113, 109)),
            });
            stack.Children.Add(new TextBlock
            {
                Text = group.Count().ToString("N0", CultureInfo.InvariantCulture) + (amount != 0 ? "  ·  " + Math.Abs(amount).ToString("N2", CultureInfo.InvariantCulture) + " ⃁" : ""),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
            if (group.Key == "SignInFailed")
                ((TextBlock)stack.Children[1]).SetValue(TextBlock.ForegroundProperty, ThemeBrushes.Error);
            card.MouseLeftButtonUp += (_, _) =>
            {
                // Clicking the active card clears the filter, and clicking another card selects
                // it; the selection change then runs Show, which rebuilds all cards.
                _kind.SelectedValue = Equals(_kind.SelectedValue, group.Key) ? null : group.Key;
                if (_kind.SelectedValue is null)
                    _kind.SelectedIndex = 0;
            };
            _cards.Children.Add(card);
        }
        // The empty message tests all loaded rows, while the count shows the filtered rows, so a
        // filter that matches nothing reads "0 actions".
        _status.Text = _rows.Count == 0
            ? T("لا توجد حركات في هذه الفترة.", "No actions in this period.")
            : T(rows.Count.ToString("N0") + " حركة — انقر مرتين على البيع أو المرتجع لفتح مستنده.",
                rows.Count.ToString("N0") + " actions — double-click a sale or return to open it.");
    }

    /// <summary>
    /// Read-only, single-selection grid with explicit columns only; Column adds them.
    /// </summary>
    private static DataGrid Grid(string name) => new()
    {
        Name = name,
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        SelectionMode = DataGridSelectionMode.Single,
        Background = Brushes.White,
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Money columns format as N2 in the binding's default culture, while an explicit format is
    /// rendered with the invariant culture. Numeric, money and formatted columns stay left-to-right
    /// even in a right-to-left window, with money right-aligned and the rest centred; text columns
    /// are trimmed with an ellipsis. A star column takes the remaining width and never shrinks
    /// below 160.
    /// </summary>
    private static void Column(
        DataGrid grid,
        string header,
        string path,
        double width = 100,
        bool star = false,
        bool number = false,
        bool money = false,
        string format = null)
    {
        var binding = new System.Windows.Data.Binding(path)
        {
            StringFormat = money ? "N2" : format,
        };
        if (format is not null)
            binding.ConverterCulture = CultureInfo.InvariantCulture;
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(6, 0, 6, 0)));
        if (number || money || format is not null)
        {
            style.Setters.Add(new Setter(TextBlock.FlowDirectionProperty, FlowDirection.LeftToRight));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, money ? TextAlignment.Right : TextAlignment.Center));
        }
        else
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = binding,
            ElementStyle = style,
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            MinWidth = star ? 160 : 0,
        });
    }

    /// <summary>
    /// Climbs the visual tree from the clicked element and returns true only when a DataGridRow is
    /// an ancestor.
    /// </summary>
    private static bool InRow(DependencyObject node)
    {
        for (var item = node; item is not null; item = VisualTreeHelper.GetParent(item))
        {
            if (item is DataGridRow)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Id mirrors Code so the employee combo box (SelectedValuePath "Id") and the kind combo box
    /// ("Code") can share this record.
    /// </summary>
    internal sealed record Choice(object Code, string Name)
    {
        public object Id => Code;
    }

    internal sealed record SummaryRow(string Employee, int Sales, decimal SalesTotal, int Returns, decimal ReturnsTotal, int Reprints, int SignIns, int FailedSignIns, int Reports, int PermissionChanges, int Shifts, int PriceChanges, string Last);
    internal sealed record DetailRow(EmployeeActivityRow Row)
    {
        public DateTime Local => Row.Local;
        public string Employee => Row.Employee;
        public string ActionText => UiLanguage.Pick(Row.Action);
        public string Document => Row.Document;
        public decimal? Amount => Row.Amount;
        /// <summary>
        /// Text with both " / " and '|' is split on " | ", each part is passed to UiLanguage.Pick,
        /// and the parts are rejoined. Text with only " / " is picked as a whole, and any other
        /// text, including null, is returned unchanged.
        /// </summary>
        public string Details => Row.Details is { } details && details.Contains(" / ") && details.Contains('|')
            ? string.Join(" | ", details.Split(" | ").Select(UiLanguage.Pick))
            : Row.Details is { } plain && plain.Contains(" / ") ? UiLanguage.Pick(plain) : Row.Details;
        public string Device => Row.Device;
    }
}
