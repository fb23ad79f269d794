/*
 * Builds, in code, a window that shows a paged and filtered timeline of recorded operations, and
 * lets the user preview the document behind a row. The constructor lays out the header with dates,
 * shortcuts, search and collapsible filters, then the bottom bar and the grid columns. It wires
 * every filter change, debounced search keystroke, shortcut, refresh or paging click to set
 * `_page` and call `LoadAsync`. On `Loaded`, `InitializeAsync` fills the combo boxes, sets both
 * dates to the business-local today, sets `_ready` and loads the first page. `LoadAsync` cancels
 * the previous read and uses `_generation` so that only the newest result reaches the grid. Users
 * with `roles.manage` on a local runtime also get a discount-approval dialog that queries
 * `PosDbContext` directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// All controls are created and arranged in the constructor. The `Name` values only label elements
/// and are not looked up anywhere in this class.
/// </summary>
internal sealed class OperationTimelineWindow : Window
{
    private readonly DatePicker _from;
    private readonly DatePicker _to;
    private readonly ComboBox _employee, _terminal, _kind;
    private readonly ComboBox _account, _payment;
    private readonly TextBox _search;
    private readonly CheckBox _descending;
    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    private readonly TextBlock _selection;
    private readonly Button _preview, _previous, _next;
    private readonly TextBlock _pageLabel;
    private readonly Button _allPeriods;
    /// <summary>
    /// Token source of the load currently in flight. A newer `LoadAsync` or closing the window
    /// cancels it, and only the load that created it sets it back to null.
    /// </summary>
    private CancellationTokenSource? _read;
    /// <summary>
    /// Current page, counted from 1. Filter, date, search and refresh actions reset it to 1;
    /// Previous and Next step it by one.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Stays false until `InitializeAsync` has filled the combos. `LoadAsync` and the search and
    /// filter handlers return early while it is false, so setting `SelectedIndex = 0` during setup
    /// triggers no loads. Closing the window clears it again.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Incremented by each load and on close. A load applies its rows only if the value it captured
    /// is still current, so a slow older read cannot overwrite a newer one.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Debounce timer. Every keystroke or filter change restarts it, so typing three characters
    /// quickly produces a single load 300 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    /// <summary>
    /// Opens a modal log of at most 300 discount approvals, newest first, read straight from the
    /// database rather than through the timeline service.
    /// </summary>
    private async Task ShowDiscountApprovalsAsync()
    {
        // The button that calls this is only created when not remote, so this throw repeats that
        // check. The caller shows the exception text in a message box.
        if (CentralClientRuntime.IsRemote) throw new RemoteFeatureUnavailableException();
        // The query runs on a thread-pool thread in its own DI scope, so the `DbContext` is
        // created and disposed entirely there.
        var rows = await Task.Run(async () =>
        {
            using var scope = AppServices.Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<SELVOBEX.POS.Persistence.PosDbContext>();
            // This is an inner join on `ApprovedById`, so approvals with no matching user are
            // dropped. The Employee column is the requesting user's name, while Approver is the
            // approving user's name. `Number` is null when `UsedDocumentId` is null or matches no
            // invoice.
            return await db.SupervisorApprovals.Join(db.Users, approval => approval.ApprovedById, employee => employee.Id,
                    (approval, employee) => new { approval.CreatedAtUtc, Employee = db.Users.Where(user => user.Id == approval.RequestedById).Select(user => user.DisplayName).FirstOrDefault() ?? "", Approver = employee.DisplayName, approval.Reason, Limit = approval.Limit, Number = db.SalesInvoices.Where(invoice => (Guid?)invoice.Id == approval.UsedDocumentId).Select(invoice => invoice.InvoiceNumber).FirstOrDefault(), approval.UsedDocumentId })
                .OrderByDescending(row => row.CreatedAtUtc)
                .Take(300)
                .ToListAsync();
        });
        // The window may have closed while the query ran; in that case no dialog is shown.
        if (!IsLoaded) return;

        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };
        grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        grid.SetResourceReference(StyleProperty, "ReportTable");
        grid.Columns.Add(new DataGridTextColumn { Header = T("الوقت", "Time"), Binding = new System.Windows.Data.Binding("Time"), Width = 130 });
        grid.Columns.Add(new DataGridTextColumn { Header = T("الموظف", "Employee"), Binding = new System.Windows.Data.Binding("Employee"), Width = 120 });
        grid.Columns.Add(new DataGridTextColumn { Header = T("المصدّق", "Approver"), Binding = new System.Windows.Data.Binding("Approver"), Width = 120 });
        grid.Columns.Add(new DataGridTextColumn { Header = T("السبب / الفاتورة", "Reason / invoice"), Binding = new System.Windows.Data.Binding("Reason"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = T("حد المصدّق", "Approver limit"), Binding = new System.Windows.Data.Binding("Limit") { StringFormat = "N2" }, Width = 95 });
        // Times are converted with `RiyadhTime.InRiyadh` and shown to the minute. Rows become
        // `ApprovalRow` so the double-click handler can pattern-match on `Document`.
        grid.ItemsSource = rows.Select(row => new ApprovalRow(RiyadhTime.InRiyadh(row.CreatedAtUtc).ToString("yyyy-MM-dd HH:mm"), row.Employee, row.Approver, row.Reason, row.Limit, row.Number, row.UsedDocumentId)).ToArray();
        var note = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8), Text = T("سجل آخر 300 موافقة معتمدة؛ اضغط مرتين على السطر لفتح الفاتورة المرتبطة بنسخة للقراءة. السجل دائم ولا يحذف عند إقفال اليوم.", "The latest 300 approved overrides. Double-click a row to open its linked invoice as a read-only copy. The log is permanent and is not deleted by day close."), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
        DockPanel.SetDock(note, Dock.Top);
        var dialog = new Window
        {
            Title = T("سجل موافقات الخصم", "Discount approval log"),
            Owner = this,
            Width = 900,
            Height = 500,
            Content = new DockPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    note,
                    grid,
                },
            },
        };
        // Rows with no linked document are ignored, and so is the click when the invoice viewer is
        // not available. Errors go to a message box owned by the dialog, and a missing invoice
        // number is passed as an empty string.
        grid.MouseDoubleClick += async (_, _) =>
        {
            if (grid.SelectedItem is not ApprovalRow { Document: { } document } item) return;
            if (!FigureDrawers.CanShowDocument("Invoice")) return;
            try { await FigureDrawers.ShowDocumentAsync(dialog, "Invoice", document, item.Number ?? ""); }
            catch (Exception ex) { System.Windows.MessageBox.Show(dialog, UiLanguage.Pick(ex.Message)); }
        };
        // `ShowDialog` blocks until the dialog closes, so the awaiting click handler finishes only
        // then.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Chooses the Arabic or English text through `UiLanguage.T`.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// For `REPORT_OPEN` rows, `Number` is passed to `OperationTimelineLabels.Report` and the
    /// result goes through `UiLanguage.Pick`. Every other kind shows `Number` unchanged.
    /// </summary>
    internal static string Reference(OperationTimelineRow row) =>
        row.Kind == "REPORT_OPEN"
            ? UiLanguage.Pick(OperationTimelineLabels.Report(row.Number))
            : row.Number;

    /// <summary>
    /// Row view model bound by the grid columns. `Sequence` is the absolute position across pages,
    /// not the index within the page.
    /// </summary>
    internal sealed record Display(int Sequence, OperationTimelineRow Source)
    {
        public string Time => BusinessPeriod.Stamp(Source.ExecutedUtc, "yyyy-MM-dd HH:mm:ss");
        public string Kind => UiLanguage.Pick(OperationTimelineKinds.Names[Source.Kind]);
        public string Number => Reference(Source);
        /// <summary>
        /// A null amount shows as an em dash; otherwise it is formatted to two decimals in the
        /// current culture.
        /// </summary>
        public string Amount => Source.Amount?.ToString("N2", CultureInfo.CurrentCulture) ?? "—";
        public string Employee => Source.Employee;
        public string Description => Source.Description;
    }

    /// <summary>
    /// Every filter combo binds to `Pick`: it shows `Name` and exposes `Id` as `SelectedValue`. The
    /// fixed width is later cleared by `Field`.
    /// </summary>
    private static ComboBox Choice(string name, double width) => new()
    {
        Name = name, Width = width, DisplayMemberPath = nameof(Pick.Name), SelectedValuePath = nameof(Pick.Id),
        MaxDropDownHeight = 300,
    };

    internal OperationTimelineWindow()
    {
        _from = new DatePicker { Name = "TimelineFrom", Width = 145 };
        _to = new DatePicker { Name = "TimelineTo", Width = 145 };
        _employee = Choice("TimelineEmployee", 155);
        _terminal = Choice("TimelineTerminal", 170);
        _kind = Choice("TimelineKind", 160);
        _account = Choice("TimelineAccount", 210);
        _payment = Choice("TimelinePayment", 150);
        _search = new TextBox { Name = "TimelineSearch", Width = 200 };
        _descending = new CheckBox
        {
            Name = "TimelineNewest", Content = T("الأحدث أولًا", "Newest first"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5),
        };
        _grid = new DataGrid
        {
            Name = "OperationTimelineGrid", AutoGenerateColumns = false, IsReadOnly = true,
            CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single,
            RowHeight = double.NaN, MinRowHeight = 34, Margin = new Thickness(0, 8, 0, 5),
        };
        _status = new TextBlock { Name = "TimelineStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        _selection = new TextBlock { Name = "TimelineSelection", FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxHeight = 60, Margin = new Thickness(4) };
        _preview = new Button { Name = "TimelinePreview", Content = T("معاينة المستند", "Preview document"), IsEnabled = false };
        _previous = new Button { Content = T("السابق", "Previous") };
        _next = new Button { Content = T("التالي", "Next") };
        _pageLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        // Hidden until a load returns zero rows for a non-empty search.
        _allPeriods = new Button { Content = T("بحث في كل الفترات", "Search across periods"), Visibility = Visibility.Collapsed };

        Title = T("السجل الزمني للعمليات", "Operation timeline");
        Width = 1180; Height = 740; MinWidth = 700; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A resource reference, rather than a fixed value, lets the font size follow later changes
        // to the `Ui.TableSize` resource.
        SetResourceReference(FontSizeProperty, "Ui.TableSize");
        _grid.SetResourceReference(StyleProperty, "ReportTable");

        var root = new DockPanel { Margin = new Thickness(12) };
        Content = root;
        var head = new StackPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var titleRow = new DockPanel();
        head.Children.Add(titleRow);
        titleRow.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeights.Bold });
        titleRow.ToolTip = T("ترتّب العمليات حسب وقت تسجيلها.", "Events follow their recording time.");
        // The permission is checked once, when the window is built. A user who gains or loses
        // `roles.manage` later sees no change until the window is reopened.
        if (!CentralClientRuntime.IsRemote && AppServices.Get<ICurrentUser>().HasPermission("roles.manage"))
        {
            var due = new Button
            {
                Name = "TimelineDiscountApprovals",
                Content = T("موافقات الخصم", "Discount approvals"),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            due.Click += async (_, _) =>
            {
                // Any exception, including the remote-unavailable one, is shown to the user
                // instead of escaping the async event handler.
                try { await ShowDiscountApprovalsAsync(); }
                catch (Exception ex) { System.Windows.MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
            };
            due.MinHeight = 24;
            due.Height = 24;
            due.Padding = new Thickness(7, 0, 7, 0);
            DockPanel.SetDock(due, Dock.Right);
            // Inserted first with `Dock.Right`, so the title text added earlier becomes the last
            // child and fills the remaining width.
            titleRow.Children.Insert(0, due);
        }

        head.Name = "TimelineHeader";
        // These keys set on the header shadow the same keys from outer resources for lookups made
        // by controls inside the header only.
        head.Resources["AppFontSize"] = 12d;
        head.Resources["ControlHeight"] = 30d;
        head.Resources["IconSize"] = 14d;
        // Wraps a control under a caption. It clears the fixed width set at creation, so the
        // control stretches to whatever grid column `FitRibbon` assigns.
        FrameworkElement Field(string caption, Control control)
        {
            control.Width = double.NaN;
            control.MinWidth = 0;
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            control.Height = 30;
            control.MinHeight = 30;
            control.FontSize = 12;
            return new StackPanel
            {
                Margin = new Thickness(3, 2, 3, 4),
                Children = { new TextBlock { Text = caption, FontSize = 12, Margin = new Thickness(1, 0, 1, 2) }, control },
            };
        }
        // This grid gets its rows and columns only in `FitRibbon`, which must run before the
        // header is shown.
        var dates = new Grid { Name = "TimelineDateActions" };
        head.Children.Add(dates);

        var fromField = Field(T("من تاريخ", "From"), _from);
        var toField = Field(T("إلى تاريخ", "To"), _to);
        dates.Children.Add(fromField);
        dates.Children.Add(toField);
        var actions = new WrapPanel { Name = "TimelineActions", VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2, 0, 2, 4) };
        dates.Children.Add(actions);
        // `days` is how many days From sits before today. Today (0) gives today–today, Yesterday
        // (1) gives today−1 to today−1, and Last 7 days (6) gives today−6 to today, seven days
        // inclusive.
        foreach (var (ar, en, days) in new[] { ("اليوم", "Today", 0), ("أمس", "Yesterday", 1), ("آخر 7 أيام", "Last 7 days", 6) })
        {
            var shortcut = new Button { Content = T(ar, en), MinWidth = 0, Height = 30, MinHeight = 30, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 3, 0), FontSize = 12 };
            actions.Children.Add(shortcut);
            shortcut.Click += async (_, _) =>
            {
                // Uses the same `BusinessPeriod.Local` basis as `InitializeAsync` rather than the
                // machine's local date.
                var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
                _from.SelectedDate = today.AddDays(-days);
                _to.SelectedDate = days == 1 ? today.AddDays(-1) : today;
                _page = 1;
                await LoadAsync();
            };
        }
        var refresh = new Button { Name = "TimelineRefresh", Content = T("عرض / تحديث", "Show / refresh"), MinWidth = 0, Height = 30, MinHeight = 30, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 3, 0), FontSize = 12 };
        UiStyle.SetIcon(refresh, "refresh");
        actions.Children.Add(refresh);
        _descending.FontSize = 12;
        actions.Children.Add(_descending);
        // Refresh always returns to page 1 and loads at once, without the debounce delay.
        refresh.Click += async (_, _) => { _page = 1; await LoadAsync(); };

        var filters = new Grid { Name = "TimelineFilters" };
        var employeeField = Field(T("الموظف", "Employee"), _employee);
        var terminalField = Field(T("الجهاز / الفرع", "Device / branch"), _terminal);
        var kindField = Field(T("نوع العملية", "Event type"), _kind);
        _search.Width = double.NaN;
        _search.Height = 30;
        _search.MinHeight = 30;
        var searchPanel = new DockPanel { Margin = new Thickness(3, 2, 3, 2) };
        var searchLabel = new Label { Content = T("بحث", "Search"), Target = _search, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 8, 0) };
        DockPanel.SetDock(searchLabel, Dock.Left);
        searchPanel.Children.Add(searchLabel);
        searchPanel.Children.Add(_search);
        _search.ToolTip = T("رقم المستند، البيان والملاحظات، العميل أو المورد، المرجع، الموظف، الجهاز، الفرع أو نوع العملية", "Document number, description and notes, customer or supplier, reference, employee, device, branch or event type");
        var moneyFilters = new Grid { Name = "TimelineMoneyFilters" };
        moneyFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2d, GridUnitType.Star) });
        moneyFilters.ColumnDefinitions.Add(new ColumnDefinition());
        var accountField = Field(T("الصندوق / الحساب", "Drawer / account"), _account);
        var paymentField = Field(T("طريقة الدفع", "Payment method"), _payment);
        moneyFilters.Children.Add(accountField);
        moneyFilters.Children.Add(paymentField);
        // The account field stays in column 0 and payment moves to column 1 of the money sub-grid.
        Grid.SetColumn(paymentField, 1);
        var filterRow = new DockPanel();
        head.Children.Add(filterRow);
        var moreFilters = new System.Windows.Controls.Primitives.ToggleButton
        {
            Name = "TimelineMoreFilters", Content = T("فلاتر إضافية", "More filters"), Margin = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Bottom, MinHeight = 30,
        };
        DockPanel.SetDock(moreFilters, Dock.Right);
        filterRow.Children.Add(moreFilters);
        filterRow.Children.Add(searchPanel);
        var active = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 0) };
        head.Children.Add(active);
        head.Children.Add(filters);
        filters.Visibility = Visibility.Collapsed;
        moreFilters.Checked += (_, _) => filters.Visibility = Visibility.Visible;
        moreFilters.Unchecked += (_, _) => filters.Visibility = Visibility.Collapsed;
        var choices = new[] { _employee, _terminal, _kind, _account, _payment };
        // The summary lists the name of every combo not on index 0, the "All" entry, joined by
        // dots, and hides when there are none. After setup, a change also resets the page and
        // restarts the debounce timer, so several quick changes cause one load.
        SelectionChangedEventHandler updateFilterSummary = (_, _) =>
        {
            active.Text = string.Join("  ·  ", choices.Where(c => c.SelectedIndex > 0).Select(c => ((Pick)c.SelectedItem).Name));
            active.Visibility = active.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (!_ready) return;
            _page = 1;
            _searchTimer.Stop();
            _searchTimer.Start();
        };
        foreach (var choice in choices) choice.SelectionChanged += updateFilterSummary;
        foreach (var item in new FrameworkElement[] { employeeField, terminalField, kindField, moneyFilters }) filters.Children.Add(item);
        // Money filters appear only when the runtime supports the `operations-timeline-money-v1`
        // feature. Otherwise their combos never get items and `LoadAsync` takes the plain path.
        moneyFilters.Visibility = CentralClientRuntime.Supports("operations-timeline-money-v1")
            ? Visibility.Visible : Visibility.Collapsed;

        // These remember the last layout chosen. Null forces the first call to build both grids,
        // and later calls rebuild only when a width threshold is crossed.
        bool? wideDates = null, wideFilters = null;
        void FitRibbon()
        {
            var width = head.ActualWidth;
            // At 800 px or more, From, To and the actions share one row. Narrower, the actions
            // drop to a second row spanning both date columns. For example, at 900 px the dates
            // are in one row while the filters stay in the narrow layout.
            var denseDates = width >= 800;
            var denseFilters = width >= 1000;
            if (wideDates != denseDates)
            {
                wideDates = denseDates;
                dates.ColumnDefinitions.Clear();
                dates.RowDefinitions.Clear();
                dates.ColumnDefinitions.Add(new ColumnDefinition());
                dates.ColumnDefinitions.Add(new ColumnDefinition());
                if (denseDates) dates.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                dates.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (!denseDates) dates.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(toField, 1);
                Grid.SetColumn(actions, denseDates ? 2 : 0);
                Grid.SetRow(actions, denseDates ? 0 : 1);
                Grid.SetColumnSpan(actions, denseDates ? 1 : 2);
            }
            if (wideFilters == denseFilters) return;
            wideFilters = denseFilters;
            filters.ColumnDefinitions.Clear();
            filters.RowDefinitions.Clear();
            // Wide layout uses four columns, giving money filters weight 2.2, or 0 when they are
            // hidden. Narrow layout uses three columns with the money filters on a second row
            // spanning two of them.
            var widths = denseFilters
                ? new[] { 1d, 1d, 1d, moneyFilters.Visibility == Visibility.Visible ? 2.2d : 0 }
                : new[] { 1d, 1d, 1.4d };
            foreach (var weight in widths)
                filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (!denseFilters) filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(employeeField, 0);
            Grid.SetColumn(terminalField, 1);
            Grid.SetColumn(kindField, 2);
            Grid.SetColumn(moneyFilters, denseFilters ? 3 : 0);
            Grid.SetRow(moneyFilters, denseFilters ? 0 : 1);
            Grid.SetColumnSpan(moneyFilters, denseFilters ? 1 : 2);
        }
        // The first call runs before layout, when `ActualWidth` is 0, so both grids start narrow
        // and widen on the first size change.
        head.SizeChanged += (_, _) => FitRibbon();
        FitRibbon();

        // Choosing Credit or Installment disables the account filter and resets it to "All". That
        // reset raises the account's `SelectionChanged`, which restarts the same debounce timer.
        _payment.SelectionChanged += (_, _) =>
        {
            var credit = _payment.SelectedValue as string is "Credit" or "Installment";
            _account.IsEnabled = !credit;
            if (credit) _account.SelectedIndex = 0;
        };
        _account.ToolTip = T("يعرض المستندات المرتبطة بهذا الحساب فعليًا، بما فيها التحويلات الداخلة والخارجة وفتح الصندوق وإقفاله.", "Shows documents actually linked to this account, including incoming/outgoing transfers and drawer opening/closing.");
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(_selection);
        var buttons = new WrapPanel();
        bottom.Children.Add(buttons);
        foreach (var button in new[] { _preview, _previous, _next })
        {
            button.FontSize = 12; button.MinHeight = 30; button.Padding = new Thickness(8, 3, 8, 3); button.Margin = new Thickness(3);
            buttons.Children.Add(button);
        }
        // Index 2 places the page label between Previous and Next.
        buttons.Children.Insert(2, _pageLabel);
        UiStyle.SetIcon(_preview, "search");
        buttons.Children.Add(_allPeriods);
        // Hands the trimmed search text to the command palette so the search can run beyond this
        // timeline's filters.
        _allPeriods.Click += (_, _) => CommandPalette.Open(this, _search.Text.Trim());
        bottom.Children.Add(_status);
        root.Children.Add(_grid);
        _grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        void Column(string ar, string en, string path, DataGridLength width)
        {
            // Based on the default `TextBlock` style found in resources, so these setters extend
            // it rather than replace it. The tooltip binds to the same property so trimmed text
            // can still be read in full.
            var cell = new Style(typeof(TextBlock), (Style)FindResource(typeof(TextBlock)));
            cell.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            cell.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            cell.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding(path)));
            // Document references wrap onto more lines and are never cut off with an ellipsis.
            if (path == nameof(Display.Number))
            {
                cell.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.None));
                cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            }
            // User sorting is off, but `SortMemberPath` still carries the property name because
            // `FitColumns` identifies columns by it.
            _grid.Columns.Add(new DataGridTextColumn { Header = T(ar, en), Binding = new System.Windows.Data.Binding(path), Width = width, MinWidth = path == nameof(Display.Description) ? 100 : 0, ElementStyle = cell, CanUserSort = false, SortMemberPath = path });
        }
        Column("#","#","Sequence",32);
        Column("وقت التسجيل", "Recorded at", "Time", 145);
        Column("العملية", "Event", "Kind", 115);
        Column("المستند", "Document", "Number", 100);
        Column("مبلغ المستند", "Document total", "Amount", 95);
        Column("الموظف", "Employee", "Employee", 110);
        Column(
            "البيان", "Description", "Description",
            new DataGridLength(1, DataGridLengthUnitType.Star)
        );
        _grid.SelectionChanged += (_, _) => Select();
        _grid.MouseDoubleClick += async (_, _) => await PreviewAsync();
        _preview.Click += async (_, _) => await PreviewAsync();
        // Previous is guarded at page 1. Next has no such check and relies on being disabled once
        // the last page is shown.
        _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadAsync(); } };
        _next.Click += async (_, _) => { _page++; await LoadAsync(); };
        _search.TextChanged += (_, _) =>
        {
            if (!_ready) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        };
        // The tick stops the timer first so it fires once per burst of changes, then loads page 1.
        _searchTimer.Tick += async (_, _) =>
        {
            _searchTimer.Stop();
            _page = 1;
            await LoadAsync();
        };
        // Enter skips the debounce and loads at once; the pending tick is stopped so the same
        // search is not loaded twice.
        _search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { _searchTimer.Stop(); _page = 1; await LoadAsync(); e.Handled = true; } };
        _grid.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { await PreviewAsync(); e.Handled = true; } };
        // Initialisation waits for `Loaded` because its `IsLoaded` checks would otherwise return
        // immediately.
        Loaded += async (_, _) => await InitializeAsync();
        // Closing clears `_ready`, advances the generation, cancels the read and stops the timer.
        // Any load still running therefore discards its result, and a pending tick loads nothing.
        Closed += (_, _) => { _ready = false; Interlocked.Increment(ref _generation); _read?.Cancel(); _searchTimer.Stop(); };
        var fitted = false;
        // The grid's `Loaded` can fire more than once, so the flag limits fitting to the first
        // time. It is skipped when `WindowLayoutSettings` has a saved layout for this table.
        _grid.Loaded += (_, _) =>
        {
            if (fitted) return;
            fitted = true;
            if (!WindowLayoutSettings.HasSavedTable(_grid)) FitColumns();
        };
    }

    /// <summary>
    /// Below 900 px of grid width, five columns take narrower fixed widths. Sequence and
    /// Description keep their widths, and Description is star-sized.
    /// </summary>
    private void FitColumns()
    {
        var compact = _grid.ActualWidth < 900;
        foreach (var column in _grid.Columns)
        {
            if (column.SortMemberPath == nameof(Display.Kind)) column.Width = compact ? 95 : 115;
            if (column.SortMemberPath == nameof(Display.Employee)) column.Width = compact ? 85 : 110;
            if (column.SortMemberPath == nameof(Display.Number)) column.Width = compact ? 100 : 120;
            if (column.SortMemberPath == nameof(Display.Amount)) column.Width = compact ? 85 : 95;
            if (column.SortMemberPath == nameof(Display.Time)) column.Width = compact ? 132 : 145;
        }
    }

    /// <summary>
    /// Returns null for the "All" entries, whose `Id` is null, for non-string values and for text
    /// that is not a GUID. A null result means that filter is not applied.
    /// </summary>
    internal static Guid? Guid(ComboBox box) => System.Guid.TryParse(box.SelectedValue as string, out var id) ? id : null;

    /// <summary>
    /// Runs the read on the thread pool with a fresh DI scope, so each call gets its own
    /// `IOperationTimeline` and scoped services, disposed when it ends. A token already cancelled
    /// before the task starts stops `Task.Run` from running the delegate at all.
    /// </summary>
    private static async Task<T> ReadAsync<T>(Func<IOperationTimeline, CancellationToken, Task<T>> read, CancellationToken ct = default)
    {
        var provider = AppServices.Provider;
        return await Task.Run(async () =>
        {
            using var scope = provider.CreateScope();
            return await read(scope.ServiceProvider.GetRequiredService<IOperationTimeline>(), ct);
        }, ct);
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Options are read without a cancellation token; the `IsLoaded` check afterwards
            // covers a window closed meanwhile.
            var options = await ReadAsync(static (service, ct) => service.OptionsAsync(ct));
            if (!IsLoaded) return;
            // Each list starts with a `Pick` whose `Id` is null at index 0, which `Guid` and the
            // filter summary treat as "no filter".
            _employee.ItemsSource = new[] { new Pick(null, T("كل الموظفين", "All employees")) }.Concat(options.Employees.Select(x => new Pick(x.Id.ToString(), x.Name))).ToArray();
            _employee.SelectedIndex = 0;
            _terminal.ItemsSource = new[] { new Pick(null, T("كل الأجهزة", "All devices")) }.Concat(options.Terminals.Select(x => new Pick(x.Id.ToString(), $"{x.Name} — {x.Branch}"))).ToArray();
            _terminal.SelectedIndex = 0;
            _kind.ItemsSource = new[] { new Pick(null, T("كل العمليات", "All events")) }
                .Concat(OperationTimelineKinds.Names.Select(x => new Pick(x.Key, UiLanguage.Pick(x.Value)))).ToArray();
            _kind.SelectedIndex = 0;
            if (CentralClientRuntime.Supports("operations-timeline-money-v1"))
            {
                // Money accounts come from `IOperationTimelineMoney`, read in its own scope.
                var moneyAccounts = await Task.Run(async () =>
                {
                    using var scope = AppServices.Provider.CreateScope();
                    return await scope.ServiceProvider.GetRequiredService<IOperationTimelineMoney>()
                        .MoneyAccountsAsync();
                });
                if (!IsLoaded) return;
                _account.ItemsSource = new[] { new Pick(null, T("كل الحسابات", "All accounts")) }
                    .Concat(moneyAccounts.Select(x => new Pick(x.Id.ToString(), $"{x.Number} — {x.Name}"))).ToArray();
                _account.SelectedIndex = 0;
                // Installment is listed only when the runtime also supports `installments-v1`.
                _payment.ItemsSource = new[] { new Pick(null, T("كل طرق الدفع", "All payment methods")) }
                    .Concat(Enum.GetValues<PaymentMethod>().Where(x => x != PaymentMethod.Installment || CentralClientRuntime.Supports("installments-v1")).Select(x => new Pick(x.ToString(), UiLanguage.Pick(OperationTimelineLabels.Payment(x)))))
                    .ToArray();
                _payment.SelectedIndex = 0;
            }
            // `_ready` is set only after every combo has its first selection, so none of those
            // assignments started a load.
            _from.SelectedDate = _to.SelectedDate = BusinessPeriod.Local(DateTime.UtcNow).Date;
            _ready = true;
            await LoadAsync();
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Loads the current page with the current filters. It may be called while another load is
    /// running; only the last call started can fill the grid.
    /// </summary>
    internal async Task LoadAsync()
    {
        if (!_ready) return;
        _searchTimer.Stop();
        // Cancels the earlier read before starting another, so a superseded query can stop early.
        _read?.Cancel();
        var pending = new CancellationTokenSource();
        try
        {
            _read = pending;
            var actor = AppServices.Get<ICurrentUser>().UserId;
            var generation = Interlocked.Increment(ref _generation);
            _allPeriods.Visibility = Visibility.Collapsed;
            // Clears the rows and disables the buttons while loading, so rows from the previous
            // query cannot be previewed or paged.
            _grid.ItemsSource = null;
            _preview.IsEnabled = _next.IsEnabled = _previous.IsEnabled = false;
            _selection.Text = "";
            _status.Text = T("جارٍ تحميل العمليات…", "Loading events…");
            try
            {
                // Empty date pickers fall back to `DateTime.Today`. Each page holds 200 rows, and
                // the search text is passed untrimmed.
                var filter = new OperationTimelineFilter(
                    _from.SelectedDate ?? DateTime.Today, _to.SelectedDate ?? DateTime.Today,
                    Guid(_employee), Guid(_terminal), _kind.SelectedValue as string, _search.Text, _page, 200,
                    _descending.IsChecked == true);
                // The "All" payment entry has a null `Id`, so `TryParse` fails and no payment
                // filter is applied.
                var method = Enum.TryParse<PaymentMethod>(_payment.SelectedValue as string, out var value) ? value : (PaymentMethod?)null;
                var accountId = Guid(_account);
                // The money reader is used only when the feature is supported and an account or
                // payment method is chosen. Otherwise the plain `IOperationTimeline.ReadAsync`
                // runs, in both cases with this load's token.
                OperationTimelinePage data = CentralClientRuntime.Supports("operations-timeline-money-v1")
                    ? accountId is null && method is null
                        ? await ReadAsync((service, ct) => service.ReadAsync(filter, ct), pending.Token)
                        : await Task.Run(async () =>
                        {
                            using var scope = AppServices.Provider.CreateScope();
                            return await scope.ServiceProvider.GetRequiredService<IOperationTimelineMoney>()
                                .ReadMoneyAsync(new OperationTimelineMoneyFilter(filter, accountId, method), pending.Token);
                        }, pending.Token)
                    : await ReadAsync((service, ct) => service.ReadAsync(filter, ct), pending.Token);
                // Results are dropped if this load was cancelled or superseded, the signed-in user
                // changed, or the window is no longer loaded.
                if (pending.IsCancellationRequested || generation != _generation ||
                    actor != AppServices.Get<ICurrentUser>().UserId || !IsLoaded) return;
                // For example, with `Page` 3 and `PageSize` 200 the first row gets sequence
                // (3−1)·200+0+1 = 401.
                _grid.ItemsSource = data.Rows.Select((x, i) => new Display((data.Page - 1) * data.PageSize + i + 1, x)).ToArray();
                _previous.IsEnabled = _page > 1;
                // Next is enabled while rows remain after this page. Page 2 of 200 with 401 in
                // total gives 400 < 401, so it is enabled; with exactly 400 it is disabled.
                _next.IsEnabled = _page * data.PageSize < data.Total;
                _allPeriods.Visibility = data.Total == 0 && !string.IsNullOrWhiteSpace(_search.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                _pageLabel.Text = T($"صفحة {_page}", $"Page {_page}");
                _status.Text = T($"{data.Total:N0} عملية — المبلغ قيمة المستند كاملة، وقد يكون دفعه موزعًا على أكثر من حساب.", $"{data.Total:N0} events — full document totals; payment may be split across accounts.");
            }
            catch (OperationCanceledException) when (pending.IsCancellationRequested) { }
            catch (Exception ex) { if (generation == _generation) _status.Text = UiLanguage.Pick(ex.Message); }
            finally
            {
                // Cleared only if `_read` still points at this load's source; a newer load may
                // already have replaced it.
                if (ReferenceEquals(_read, pending)) _read = null;
            }
        }
        finally { pending?.Dispose(); }
    }

    /// <summary>
    /// Preview is enabled only when a row is selected and the user holds at least one permission
    /// that `OperationTimelineAccess.PreviewPermissions` lists for its kind; an empty list keeps it
    /// disabled. The selection text shows terminal, branch and description.
    /// </summary>
    private void Select()
    {
        var row = (_grid.SelectedItem as Display)?.Source;
        _preview.IsEnabled = row is not null && OperationTimelineAccess.PreviewPermissions(row.Kind).Any(AppServices.Get<ICurrentUser>().HasPermission);
        _selection.Text = row is null ? "" : $"{row.Terminal} — {row.Branch}\n{row.Description}";
    }

    /// <summary>
    /// Double-click and Enter also come through here, so the `_preview.IsEnabled` check enforces
    /// the same permission rule as the button. The button is disabled during the read against
    /// repeat clicks, and `Select` recomputes its state afterwards.
    /// </summary>
    private async Task PreviewAsync()
    {
        if (!_preview.IsEnabled || _grid.SelectedItem is not Display row) return;
        _preview.IsEnabled = false;
        var actor = AppServices.Get<ICurrentUser>().UserId;
        try
        {
            var document = await ReadAsync((service, ct) => service.DocumentAsync(row.Source.Kind, row.Source.Id, ct));
            // The document window opens only if this window is still loaded and the same user is
            // signed in as when the read began.
            if (IsLoaded && actor == AppServices.Get<ICurrentUser>().UserId)
                new OperationTimelineDocumentWindow(document) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
        finally { Select(); }
    }
    /// <summary>
    /// `Id` is null for the "All" entry; otherwise it holds a GUID string, a kind key or a
    /// `PaymentMethod` name.
    /// </summary>
    private sealed record Pick(string? Id, string Name);
    /// <summary>
    /// `Document` is null for approvals that were never used on an invoice, and the double-click
    /// handler skips those rows.
    /// </summary>
    private sealed record ApprovalRow(string Time, string Employee, string Approver, string Reason, decimal Limit, string? Number, Guid? Document);
}
