/*
 * Runs the back-office reports and presents them in the grid, the footer summary, printouts,
 * Excel/CSV files and e-mail or Telegram messages. Any filter change goes through
 * InvalidateResults, which bumps _filterVersion and clears the shown result. RunAsync and
 * WritePeriodWorkbookAsync capture that version before they await and drop their work if it has
 * changed. ReportRow data from IReportService is copied into private Row records. Profit is
 * removed unless the user holds reports.profit, and ConfigureReportColumns then sets which columns
 * show, and what they are called, for the chosen report kind. The constructor rebuilds the layout
 * from the XAML at runtime: filters move into an expander, the send buttons merge into one menu
 * button, and the whole screen goes into tabs. Each Install* step finds controls through parents
 * set by the steps before it, so their order matters.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Exports;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

public partial class ReportsWindow : Window
{
    /// <summary>
    /// Set in LoadedAsync only when the "Fiscal.Mode" setting equals "Phase2", and false until
    /// then. It controls the sending-status column, filter and log button, and whether each row's
    /// FiscalState is copied into its Row at all.
    /// </summary>
    private bool _reportPhaseTwo;
    /// <summary>
    /// Re-entry guards. While either flag is set, RunAsync returns without doing anything and
    /// WritePeriodWorkbookAsync throws; UpdateReportActions reads both flags to disable the run,
    /// export and output buttons.
    /// </summary>
    private bool _runningReport;
    private bool _exportingPeriod;
    /// <summary>
    /// Assigned only in InstallReportSizing, and only when the footer has buttons tagged "email" or
    /// "telegram". UpdateReportActions checks it for null because it is called once before that
    /// happens.
    /// </summary>
    private Button _sendMenuButton = null!;

    /// <summary>
    /// One entry in KindBox. PrepareInitialReport lists these in the same order as the ReportKind
    /// values, because Configure and PrepareInitialReport select an entry with SelectedIndex =
    /// (int)kind.
    /// </summary>
    private sealed record Choice(ReportKind Kind, string Arabic, string English, string HelpAr, string HelpEn)
    {
        /// <summary>
        /// Name and Help are resolved on every read, so they follow the current UI language and not
        /// the language at construction.
        /// </summary>
        public string Name => UiLanguage.T(Arabic, English);
        public string Help => UiLanguage.T(HelpAr, HelpEn);
        public override string ToString() => Name;
    }
    /// <summary>
    /// Key is matched by SelectInitialPeriod and passed to BusinessPeriod.Preset; the entry with
    /// key "custom" means the user set the dates by hand.
    /// </summary>
    private sealed record PeriodChoice(string Key, string Name) { public override string ToString() => Name; }
    /// <summary>
    /// The grid binds these properties by name, and OutputSheet reads them by reflection through
    /// the same binding paths, so renaming one breaks both the grid and every export. A null
    /// GrossProfit means the profit is either unavailable for that row or hidden from the user.
    /// </summary>
    private sealed record Row(DateTime LocalDate, string Number, string Type, string Party, string Employee, string Description,
        decimal? Quantity, decimal Amount, string Status, decimal Net, decimal Tax, decimal? GrossProfit)
    {
        /// <summary>
        /// DocumentKind and DocumentId are filled only by RunAsync, not by the period workbook, and
        /// drill-down needs both of them (see CanOpenRow).
        /// </summary>
        public string? DocumentKind { get; init; }
        public Guid? DocumentId { get; init; }
        public string? FiscalState { get; init; }
        /// <summary>
        /// Bound by the sending-status column that InstallFiscalStatusFilters adds; it shows a dash
        /// when the row has no fiscal state.
        /// </summary>
        public string FiscalSending => FiscalState is null ? "—" : FiscalStatusUi.Text(FiscalState);
    }
    /// <summary>
    /// Written at the end of a successful RunAsync, and read later by printing and by the
    /// workbook's information sheet, so outputs describe the run that produced the rows.
    /// </summary>
    private DateTime _resultTime; private string _resultContext = "", _resultTitle = "", _companyName = "";
    /// <summary>
    /// Created in InstallFiscalStatusFilters. ConfigureReportColumns sets
    /// _fiscalStatusColumn.Visibility without a null check, so that install step must run before
    /// the first column setup in PrepareInitialReport.
    /// </summary>
    private StackPanel _fiscalStatusPanel = null!; private DataGridColumn _fiscalStatusColumn = null!; private Button _fiscalLogButton = null!;
    /// <summary>
    /// Filled by the Amount helper in RunAsync. The Profit flag lets OutputSummary and
    /// WriteCurrentWorkbook leave out profit lines when ProfitForOutput reports no permission.
    /// </summary>
    private readonly List<(string Name, decimal Amount, bool Profit)> _outputTotals = [];
    /// <summary>
    /// Keeps each column's first header. ConfigureReportColumns puts these back on every call, so a
    /// header renamed for one report kind does not carry over to the next.
    /// </summary>
    private readonly Dictionary<DataGridColumn, object> _columnHeaders = [];
    /// <summary>
    /// Set by Configure. Before that, PrepareInitialReport uses the enum's default value and a null
    /// period key, which SelectInitialPeriod maps to the current month.
    /// </summary>
    private ReportKind _initialKind; private string? _initialPeriodKey;
    private readonly ComboBox _fiscalStatus = FiscalStatusUi.Selector(includeUnlinked: false);
    /// <summary>
    /// Supplies the source filter and its text description. InstallReportSourceFilters places it in
    /// the filter panel and points its Changed callback at InvalidateResults.
    /// </summary>
    private readonly OperationSourceSelector _reportSource = new();
    private readonly IReportService _reports; private readonly IApplicationSettingsService _settings;
    /// <summary>
    /// _loading stays true until LoadedAsync has loaded employees successfully. Until then
    /// InvalidateResults does nothing, so the dates, kind and period set during construction do not
    /// clear anything or bump the version.
    /// </summary>
    private List<Row> _rows = []; private ReportResult? _lastResult; private int _filterVersion; private bool _loading = true;
    private GridTotalsBar? _totalsBar;
    /// <summary>
    /// Shown under the grid only when at least one current row can be opened (see
    /// RefreshReportTotals).
    /// </summary>
    private readonly TextBlock _drillHint = new()
    {
        Name = "ReportDrillHint", FontSize = 12, Margin = new Thickness(4, 4, 4, 0),
        TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Builds one sheet per report kind in kinds, plus a final information sheet, and returns the
    /// sheet count, which is 12 for the list below. It ignores search text, the sending-status
    /// filter and the reconciliation filter. The user id, the profit permission, the filter
    /// version, the dates, the employee and the source are all captured before the first await. A
    /// filter change during the loop aborts the export, and a permission change is checked once
    /// more before anything is written, so no partial file is ever produced.
    /// </summary>
    internal async Task<int> WritePeriodWorkbookAsync(string path)
    {
        var user = AppServices.Get<ICurrentUser>();
        // Throws rather than returning so that ExportAll_Click shows the failure to the user.
        if (!user.HasPermission("reports.view")) throw new UnauthorizedAccessException();
        if (_runningReport || _exportingPeriod) throw new InvalidOperationException(UiLanguage.T("انتظر اكتمال التقرير الحالي.", "Wait for the current report to finish."));
        // These snapshots are compared against live values after the awaits, at the version check
        // inside the loop and the permission check before writing.
        var reader = user.UserId; var includedProfit = user.HasPermission("reports.profit"); var version = _filterVersion;
        // A cleared date picker falls back to today, so an empty From and To gives a one-day
        // period.
        var from = FromDate.SelectedDate ?? RiyadhTime.Today; var to = ToDate.SelectedDate ?? RiyadhTime.Today;
        // Guid.Empty belongs to the "All employees" entry that LoadedAsync puts first; it becomes
        // null, meaning no employee filter.
        var employee = EmployeeBox.SelectedValue is Guid id && id != Guid.Empty ? id : (Guid?)null;
        var source = _reportSource.Filter; var sourceDescription = _reportSource.Description;
        // The kind shown on screen. The column layout is switched back to it after each sheet, so
        // the grid is never left with another kind's columns.
        var current = ((Choice?)KindBox.SelectedItem)?.Kind ?? ReportKind.Activity;
        // Activity and StockMovements are not included. This order is the sheet order in the file,
        // with the information sheet added last.
        var kinds = new[] { ReportKind.PerformanceSummary, ReportKind.Sales, ReportKind.Purchases, ReportKind.Vouchers, ReportKind.TopSellingProducts, ReportKind.SalesByCategory, ReportKind.SalesByEmployee, ReportKind.PaymentMethods, ReportKind.Shifts, ReportKind.Vat, ReportKind.CategorySales };
        // Needs KindBox.ItemsSource to have been set by PrepareInitialReport; choices[kind] then
        // gives each sheet its localized title.
        var choices = ((IEnumerable<Choice>)KindBox.ItemsSource!).ToDictionary(x => x.Kind);
        var sheets = new List<ExcelWorkbook.Sheet>();
        // The first information rows: a header row, company with period, employee with source
        // description, and a note that search and sending-status filters do not apply to this
        // file.
        var metadata = new List<IReadOnlyList<ExcelWorkbook.Cell>>
        {
            new[] { ExcelWorkbook.T(UiLanguage.T("التقرير / البيان", "Report / field")), ExcelWorkbook.T(UiLanguage.T("القيمة", "Value")) },
            new[] { ExcelWorkbook.T(_companyName), ExcelWorkbook.T($"{from:yyyy-MM-dd} — {to:yyyy-MM-dd}") },
            new[] { ExcelWorkbook.T(EmployeeBox.Text), ExcelWorkbook.T(sourceDescription) },
            new[] { ExcelWorkbook.T(UiLanguage.T("نطاق الملف", "Workbook scope")), ExcelWorkbook.T(UiLanguage.T("الفترة والموظف والفرع؛ لا يطبق بحث النص أو فلتر الإرسال على الملف الشامل.",
                "Period, employee and source; text search and sending-status filters do not restrict the full workbook.")) },
        };
        // Set before the first await so UpdateReportActions can disable run and export while the
        // loop runs; the finally block clears it on every path.
        _exportingPeriod = true; UpdateReportActions();
        try
        {
            foreach (var kind in kinds)
            {
                // Search text is passed as null and no FiscalState is set, so each sheet covers
                // the whole period for the chosen employee and source.
                var result = await _reports.RunAsync(new ReportFilter(kind, from, to, null, employee, source), default);
                // Checked after every await. A filter change made while the export runs aborts the
                // whole workbook, and nothing is written.
                if (version != _filterVersion) throw new InvalidOperationException(UiLanguage.T(
                    "تغيرت فلاتر التقرير أثناء التجهيز؛ أعد التصدير.", "Report filters changed during preparation; export again."));
                // Same mapping as RunAsync, but without document links. Profit still passes
                // through VisibleProfit, so a user without reports.profit gets null profit cells.
                var rows = result.Rows.Select(x => new Row(BusinessPeriod.Local(x.Date), kind == ReportKind.CategorySales ? DisplayCategory(x.Number) : x.Number,
                    DisplayText(x.Type), x.Party, x.Employee, x.Description, x.Quantity, x.Amount, DisplayText(x.Status), x.Net, x.Tax, VisibleProfit(x))
                { FiscalState = _reportPhaseTwo ? x.FiscalState : null });
                // OutputSheet picks columns from the grid's current visibility and headers, so the
                // layout is switched to this kind just for building the sheet and then switched
                // back. For example, the Vouchers sheet has no Net or Tax columns because
                // ConfigureReportColumns hides them for that kind.
                ConfigureReportColumns(kind); sheets.Add(OutputSheet(choices[kind].Name, rows)); ConfigureReportColumns(current);
                metadata.Add(new[] { ExcelWorkbook.T(choices[kind].Name + UiLanguage.T(" — عدد الصفوف", " — row count")), ExcelWorkbook.N(result.Rows.Count) });
                // Only these three kinds have a report-level Total, the same ones RunAsync shows
                // as a single calculated total.
                if (kind is ReportKind.PerformanceSummary or ReportKind.Vat or ReportKind.CategorySales)
                    metadata.Add(new[] { ExcelWorkbook.T(choices[kind].Name + UiLanguage.T(" — الملخص المحسوب للتقرير", " — calculated report summary")), ExcelWorkbook.M(result.Total) });
                // Uses the permission captured at the start. If it was lost during the export, the
                // check before writing throws rather than leaving these figures in the file.
                if (kind == ReportKind.PerformanceSummary && includedProfit)
                {
                    var figures = BusinessReportProfit.Calculate(result);
                    metadata.Add(new[] { ExcelWorkbook.T(UiLanguage.T("إجمالي المصروفات", "Total expenses")), ExcelWorkbook.M(figures.Expenses) });
                    metadata.Add(new[] { ExcelWorkbook.T(UiLanguage.T("رسوم الشبكة", "Card fees")), ExcelWorkbook.M(figures.CardFees) });
                    // A null GrossProfit or NetProfit from BusinessReportProfit means the cost
                    // data is incomplete, so a text cell takes the place of a misleading number.
                    metadata.Add(new[] { ExcelWorkbook.T(UiLanguage.T("الربح الإجمالي قبل المصروفات", "Gross profit before expenses")),
                        figures.GrossProfit is { } gross ? ExcelWorkbook.M(gross) : ExcelWorkbook.T(UiLanguage.T("غير متاح بالكامل — راجع التكلفة", "Not fully available — review cost")) });
                    metadata.Add(new[] { ExcelWorkbook.T(UiLanguage.T("أثر فروق تكلفة المخزون", "Inventory cost effect")), ExcelWorkbook.M(figures.InventoryCostEffect) });
                    metadata.Add(new[] { ExcelWorkbook.T(UiLanguage.T("صافي الربح بعد المصروفات", "Net profit after expenses")),
                        figures.NetProfit is { } net ? ExcelWorkbook.M(net) : ExcelWorkbook.T(UiLanguage.T("غير متاح بالكامل — راجع التكلفة", "Not fully available — review cost")) });
                }
                // Each non-empty service notice is kept with the name of its report, in the
                // language chosen by DisplayText.
                if (!string.IsNullOrWhiteSpace(result.Notice)) metadata.Add(new[] { ExcelWorkbook.T(choices[kind].Name), ExcelWorkbook.T(DisplayText(result.Notice)) });
            }
            metadata.Add(new[] { ExcelWorkbook.T(UiLanguage.T("اكتمل التجهيز", "Prepared at")), ExcelWorkbook.D(BusinessPeriod.Local(DateTime.UtcNow)) });
            // Column widths of 35 and 110 for the field and value columns of the information
            // sheet.
            sheets.Add(new ExcelWorkbook.Sheet(UiLanguage.T("بيانات الملف", "Workbook information"), metadata, [35, 110]));
            // Last permission check before writing: a different signed-in user, a lost
            // reports.view, or reports.profit lost after profit was included all throw, so no file
            // is created.
            if (user.UserId != reader || !user.HasPermission("reports.view") || (includedProfit && !user.HasPermission("reports.profit")))
                throw new UnauthorizedAccessException(UiLanguage.T("تغيرت صلاحيات التقرير؛ أعد التجهيز.", "Report permissions changed; prepare it again."));
            // The last argument is true when the UI is not English; the same flag is passed in
            // WriteCurrentWorkbook.
            ExcelWorkbook.Write(path, sheets, !UiLanguage.English);
            return sheets.Count;
        }
        finally
        {
            // KindBox may have changed during the awaits, so the live selection is restored if
            // there is one, otherwise the kind captured at the start.
            _exportingPeriod = false;
            ConfigureReportColumns(((Choice?)KindBox.SelectedItem)?.Kind ?? current);
            UpdateReportActions();
        }
    }

    /// <summary>
    /// The order is required. UpdateReportActions first disables run and export while _loading is
    /// true. Source and fiscal controls are added to the filter panel before InstallReportSizing
    /// splits that panel into primary filters and an expander. InstallReportSizing captures the
    /// grid's parent before InstallReportTotalsAndDrill moves the grid into a DockPanel.
    /// InstallAnalyticsTab wraps the finished layout last.
    /// </summary>
    public ReportsWindow(IReportService reports, IApplicationSettingsService settings)
    {
        InitializeComponent(); _reports = reports; _settings = settings; UpdateReportActions(); InstallVoucherReportActions();
        InstallReportSourceFilters();
        InstallFiscalStatusFilters();
        InstallReportSizing();
        InstallReportTotalsAndDrill();
        InstallAnalyticsTab();
        Loaded += LoadedAsync;
        // Switches the saved column order by the key "activity." plus the kind, so each report
        // kind keeps its own arrangement.
        var columnOrder = new ReportColumnOrder(ResultsGrid);
        // Changing the kind does not reconfigure columns here. InvalidateResults empties the grid,
        // and the new kind's columns are applied on the next RunAsync.
        // UpdateFiscalStatusVisibility has its own handler on this event.
        KindBox.SelectionChanged += (_, _) => { if (KindBox.SelectedItem is Choice selected) columnOrder.Use("activity." + selected.Kind); ReportHelpText.Text = (KindBox.SelectedItem as Choice)?.Help ?? ""; InvalidateResults(); };
        // FillPeriods adds further handlers to these date pickers that switch PeriodBox to Custom
        // whenever a date is edited.
        FromDate.SelectedDateChanged += (_, _) => InvalidateResults(); ToDate.SelectedDateChanged += (_, _) => InvalidateResults();
        EmployeeBox.SelectionChanged += (_, _) => InvalidateResults(); SearchBox.TextChanged += (_, _) => InvalidateResults();
        ReconciliationFilterBox.SelectionChanged += (_, _) => InvalidateResults();
        // Runs while _loading is still true, so the kind and date changes it makes fire the
        // handlers above without clearing anything.
        PrepareInitialReport();
    }
    /// <summary>
    /// Rebuilds the column layout for one report kind. Every column first gets its cached header
    /// back and becomes visible, and then the kind-specific rules hide or rename columns. RunAsync,
    /// Configure and PrepareInitialReport call it, and the period export calls it twice per sheet.
    /// RunAsync reads the profit column's visibility right after this call to decide whether to
    /// show profit totals.
    /// </summary>
    private void ConfigureReportColumns(ReportKind kind)
    {
        void Show(string path, bool visible) => Column(path).Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        UiAccess.SetPermission(Column("GrossProfit"), "reports.profit");
        // When a saved table layout exists, minimum widths are not forced, so the user's saved
        // widths are kept.
        var savedWidths = WindowLayoutSettings.HasSavedTable(ResultsGrid);
        ((DataGridBoundColumn)Column("GrossProfit")).Binding = new Binding(nameof(Row.GrossProfit)) { StringFormat = "N2", TargetNullValue = UiLanguage.T("غير متاح", "Unavailable") };
        foreach (var column in ResultsGrid.Columns)
        {
            // Cached on first sight only. Bound columns take a caption from FieldCaption for their
            // path, or keep their existing header when the path has no caption.
            if (!_columnHeaders.ContainsKey(column)) _columnHeaders[column] = (column as DataGridBoundColumn)?.Binding is Binding binding ? FieldCaption(binding.Path.Path) ?? Header(column) : Header(column);
            // Visibility is reset to Visible so the Show calls below always start from a full grid
            // and never inherit the previous kind's hidden columns.
            column.Header = _columnHeaders[column]; column.Visibility = Visibility.Visible;
            // Date column minimum 110 and all others 85, unless a saved layout exists.
            if (!savedWidths) column.MinWidth = column is DataGridBoundColumn { Binding: Binding { Path.Path: nameof(Row.LocalDate) } } ? 110 : 85;
            // Header template: a bold, wrapping TextBlock bound to the header text, using the
            // grid's FontSize, with the same text as tooltip so a long caption stays readable.
            var title = new FrameworkElementFactory(typeof(TextBlock)); title.SetBinding(TextBlock.TextProperty, new Binding()); title.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = ResultsGrid }); title.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold); title.SetBinding(ToolTipProperty, new Binding()); title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap); title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.None);
            column.HeaderTemplate = new DataTemplate { VisualTree = title };
        }
        ((DataGridBoundColumn)Column("LocalDate")).Binding = new Binding(nameof(Row.LocalDate)) { StringFormat = "yyyy-MM-dd HH:mm" };
        ((DataGridBoundColumn)Column("Quantity")).Binding = new Binding(nameof(Row.Quantity)) { StringFormat = "0.######" };
        // Quantity is shown only for kinds whose rows carry counts or quantities.
        Show("Quantity", kind is ReportKind.Activity or ReportKind.StockMovements or ReportKind.TopSellingProducts or ReportKind.SalesByCategory or ReportKind.SalesByEmployee or ReportKind.PaymentMethods);
        Show("Amount", kind != ReportKind.StockMovements);
        Show("Net", kind is not (ReportKind.Activity or ReportKind.StockMovements or ReportKind.Vouchers or ReportKind.Shifts));
        Show("Tax", kind is not (ReportKind.Activity or ReportKind.StockMovements or ReportKind.Vouchers or ReportKind.Shifts));
        // The profit column shows only when the current user holds reports.profit
        // (ProfitForOutput(0) is non-null) and the kind is one of the sales-based reports.
        Show("GrossProfit", ProfitForOutput(0) is not null && kind is ReportKind.Sales or ReportKind.PerformanceSummary or ReportKind.TopSellingProducts or ReportKind.SalesByCategory or ReportKind.SalesByEmployee);
        // Date is hidden for kinds whose rows are per category, product, employee or payment
        // method rather than per document.
        Show("LocalDate", kind is not (ReportKind.CategorySales or ReportKind.TopSellingProducts or ReportKind.SalesByCategory or ReportKind.SalesByEmployee or ReportKind.PaymentMethods));
        // Payment methods reuse the generic columns: Quantity is the payment count, Net the
        // collected amount, Tax the refunded amount, and Amount the net collection.
        if (kind == ReportKind.PaymentMethods) { Column("Quantity").Header = UiLanguage.T("العمليات", "Payments"); Column("Net").Header = UiLanguage.T("المحصّل", "Collected"); Column("Tax").Header = UiLanguage.T("المرتجع", "Refunded"); Column("Amount").Header = UiLanguage.T("صافي التحصيل", "Net collection"); }
        if (kind == ReportKind.SalesByEmployee) Column("Quantity").Header = UiLanguage.T("عدد الفواتير", "Invoices");
        if (kind == ReportKind.Shifts) Column("Amount").Header = UiLanguage.T("المتوقع عند الإقفال", "Expected at close");
        // Performance summary rows are daily, so the date column drops the time and the
        // document-level columns are hidden.
        if (kind == ReportKind.PerformanceSummary) { Show("Number", false); Show("Party", false); Show("Employee", false); ((DataGridBoundColumn)Column("LocalDate")).Binding = new Binding(nameof(Row.LocalDate)) { StringFormat = "yyyy-MM-dd" }; }
        if (kind == ReportKind.TopSellingProducts) { Column("Number").Header = UiLanguage.T("الترتيب", "Rank"); Column("Party").Header = UiLanguage.T("الصنف", "Product"); Column("Description").Header = UiLanguage.T("القسم", "Category"); }
        // For VAT categories the Number column holds the category text that DisplayCategory
        // rewrote in RunAsync.
        if (kind == ReportKind.CategorySales) { Column("Number").Header = UiLanguage.T("التصنيف / النسبة", "Category / rate"); Show("Party", false); Show("Employee", false); }
        // Same rule as UpdateFiscalStatusVisibility, repeated here because the header reset above
        // would otherwise leave the column visible.
        _fiscalStatusColumn.Visibility = _reportPhaseTwo && kind is ReportKind.Activity or ReportKind.Sales ? Visibility.Visible : Visibility.Collapsed;
        ((FrameworkElement)ReconciliationFilterBox.Parent).Visibility = kind == ReportKind.Shifts ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Maps a binding path to its localized column caption. It returns null for any other path, so
    /// the column keeps whatever header it already has.
    /// </summary>
    private static string? FieldCaption(string field) => field switch
    {
        nameof(Row.LocalDate) => UiLanguage.T("التاريخ والوقت", "Date / time"), nameof(Row.Number) => UiLanguage.T("الرقم", "Number"), nameof(Row.Type) => UiLanguage.T("النوع", "Type"),
        nameof(Row.Party) => UiLanguage.T("الجهة", "Party"), nameof(Row.Employee) => UiLanguage.T("الموظف", "Employee"), nameof(Row.Description) => UiLanguage.T("البيان", "Description"),
        nameof(Row.Quantity) => UiLanguage.T("الكمية", "Quantity"), nameof(Row.Amount) => UiLanguage.T("المبلغ", "Amount"), nameof(Row.Net) => UiLanguage.T("الصافي دون الضريبة", "Net ex. VAT"),
        nameof(Row.Tax) => UiLanguage.T("الضريبة", "VAT"), nameof(Row.GrossProfit) => UiLanguage.T("الربح الإجمالي", "Gross profit"), nameof(Row.Status) => UiLanguage.T("الحالة", "Status"),
        nameof(Row.FiscalSending) => UiLanguage.T("حالة الإرسال", "Sending status"), _ => null
    };
    /// <summary>
    /// Runs the selected report and updates the grid, the summary line and the notice. It captures
    /// _filterVersion before awaiting and leaves the screen untouched if any filter has changed
    /// since. It builds _lastResult (profit removed when the user lacks reports.profit) and _rows,
    /// then sets the column layout before ItemsSource, because the ItemsSource change triggers
    /// RefreshReportTotals. Failures are shown in NoticeText only while the result is still
    /// current.
    /// </summary>
    private async Task RunAsync()
    {
        // A second run while one run or the period export is busy is ignored rather than queued.
        if (_runningReport || _exportingPeriod) return;
        var version = _filterVersion;
        var kind = ((Choice?)KindBox.SelectedItem)?.Kind ?? ReportKind.Activity;
        _runningReport = true; UpdateReportActions();
        try {
        var user = AppServices.Get<ICurrentUser>();
        // Thrown errors land in the catch below and appear as the notice text.
        if (!user.HasPermission("reports.view")) throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية التقارير.", "No report permission."));
        var from = FromDate.SelectedDate ?? RiyadhTime.Today; var to = ToDate.SelectedDate ?? RiyadhTime.Today;
        // Only the date parts are compared, so the same day with different times passes.
        if (from.Date > to.Date) throw new InvalidOperationException(UiLanguage.T("تاريخ البداية بعد النهاية.", "Start date is after the end date."));
        var employee = EmployeeBox.SelectedValue is Guid id && id != Guid.Empty ? id : (Guid?)null;
        // The fiscal state filter is non-null only for the Sales report in phase two (see
        // RequestedFiscalStatus).
        var result = await _reports.RunAsync(new ReportFilter(kind, from, to, SearchBox.Text, employee, _reportSource.Filter) { FiscalState = RequestedFiscalStatus });
        // A stale result is dropped silently; the finally block still clears _runningReport and
        // re-enables the actions.
        if (version != _filterVersion) return;
        // The index follows the XAML items: 0 for all shifts, 1 for shifts with differences, 2 for
        // matching shifts. This filter is applied to the returned result, not sent to the service.
        result = ReportResultPresentation.FilterReconciliation(result, kind, ReconciliationFilterBox.SelectedIndex);
        // _lastResult is also what printing, export and sending read, so profit removal here
        // applies to all outputs of this run.
        _lastResult = user.HasPermission("reports.profit") ? result : ReportVisibility.WithoutProfit(result);
        // Type and Status pass through DisplayText to pick one side of a bilingual "Arabic /
        // English" value, and VAT-category numbers go through DisplayCategory.
        _rows = _lastResult.Rows.Select(x => new Row(BusinessPeriod.Local(x.Date), kind == ReportKind.CategorySales ? DisplayCategory(x.Number) : x.Number, DisplayText(x.Type),
            x.Party, x.Employee, x.Description, x.Quantity, x.Amount, DisplayText(x.Status), x.Net, x.Tax, VisibleProfit(x)) { DocumentKind = x.DocumentKind, DocumentId = x.DocumentId, FiscalState = _reportPhaseTwo ? x.FiscalState : null }).ToList();
        // The context line is the date range, employee name and source description joined with
        // bullets; search text, the reconciliation choice and the fiscal filter are appended below
        // when they apply.
        ConfigureReportColumns(kind); ResultsGrid.ItemsSource = _rows; _resultTime = BusinessPeriod.Local(DateTime.UtcNow); _resultTitle = ((Choice?)KindBox.SelectedItem)?.Name ?? "SELVOBEX"; _resultContext = $"{from:yyyy-MM-dd} — {to:yyyy-MM-dd} • {EmployeeBox.Text} • {_reportSource.Description}";
        if (!string.IsNullOrWhiteSpace(SearchBox.Text)) _resultContext += " • " + SearchBox.Text;
        if (kind == ReportKind.Shifts && ReconciliationFilterBox.SelectedIndex > 0) _resultContext += " • " + ((ComboBoxItem)ReconciliationFilterBox.SelectedItem).Content;
        if (_reportPhaseTwo && RequestedFiscalStatus is { } fiscalFilter) _resultContext += " • " + FiscalStatusUi.Text(fiscalFilter);
        // The first entry is always the row count. It is dropped from the displayed line when the
        // totals bar already shows a count (see visibleTotals).
        var totals = new List<string> { UiLanguage.T("النتائج: ", "Rows: ") + _rows.Count.ToString("N0") };
        _outputTotals.Clear();
        // Records each total twice: as a name and amount pair in _outputTotals for exports, and as
        // formatted text for the on-screen summary.
        void Amount(string ar, string en, decimal amount, bool profit = false)
        {
            _outputTotals.Add((UiLanguage.T(ar, en), amount, profit));
            totals.Add(UiLanguage.T(ar, en) + ": " + amount.ToString("N2") + " ⃁");
        }
        // The report-level Total gets a different label per kind. For example, for Vat it is
        // recorded output VAT less input VAT, and for PerformanceSummary it is net sales excluding
        // VAT.
        if (kind is ReportKind.PerformanceSummary or ReportKind.Vat or ReportKind.CategorySales) Amount(kind == ReportKind.Vat ? "فرق ضريبة المخرجات والمدخلات المسجلة" : kind == ReportKind.PerformanceSummary ? "صافي المبيعات بدون الضريبة" : "ضريبة المبيعات", kind == ReportKind.Vat ? "Recorded output less input VAT" : kind == ReportKind.PerformanceSummary ? "Net sales ex. VAT" : "Sales VAT", result.Total);
        else if (kind is ReportKind.Vouchers or ReportKind.Shifts or ReportKind.PaymentMethods) Amount(kind == ReportKind.PaymentMethods ? "صافي التحصيل" : kind == ReportKind.Shifts ? "إجمالي المتوقع عند الإقفال" : "مجموع مبالغ السندات", kind == ReportKind.PaymentMethods ? "Net collection" : kind == ReportKind.Shifts ? "Expected closing total" : "Voucher amounts", result.Total);
        // These sums come from the shown rows, not from the service total; VAT-category sales add
        // only the net amount.
        if (kind is ReportKind.Sales or ReportKind.Purchases or ReportKind.CategorySales or ReportKind.TopSellingProducts or ReportKind.SalesByCategory or ReportKind.SalesByEmployee) { Amount("الصافي بدون الضريبة", "Net ex. VAT", _rows.Sum(x => x.Net)); if (kind != ReportKind.CategorySales) { Amount("الضريبة", "VAT", _rows.Sum(x => x.Tax)); Amount("الإجمالي شامل الضريبة", "Total incl. VAT", _rows.Sum(x => x.Amount)); } }
        // Profit totals appear only when ConfigureReportColumns left the profit column visible,
        // which already needs both the permission and a sales-based kind.
        if (Column("GrossProfit").Visibility == Visibility.Visible) {
            if (kind == ReportKind.PerformanceSummary)
            {
                // Calculated from _lastResult, which keeps profit here because this branch runs
                // only when the profit column is visible.
                var figures = BusinessReportProfit.Calculate(_lastResult);
                Amount("المصروفات", "Expenses", figures.Expenses);
                if (figures.CardFees != 0) Amount("رسوم الشبكة", "Card fees", figures.CardFees);
                // NetProfit is read with ! only inside the branch where GrossProfit has a value; a
                // zero card fee or inventory cost effect is left out.
                if (figures.GrossProfit is { } gross) { Amount("الربح الإجمالي قبل المصروفات", "Gross profit before expenses", gross, true);
                    if (figures.InventoryCostEffect != 0) Amount("أثر فروق تكلفة المخزون", "Inventory cost effect", figures.InventoryCostEffect, true);
                    Amount("صافي الربح بعد المصروفات", "Net profit after expenses", figures.NetProfit!.Value, true);
                }
                else totals.Add(UiLanguage.T("الربح غير متاح بالكامل — توجد تكلفة تاريخية غير مؤكدة.", "Profit not fully available — uncertain historical cost exists."));
            }
            else if (_lastResult.Rows.Any(x => !x.ProfitAvailable)) totals.Add(UiLanguage.T("الربح الإجمالي: غير متاح بالكامل — توجد تكلفة غير مؤكدة؛ راجع التقرير التحليلي للأصناف.", "Gross profit: not fully available — uncertain cost exists; review item analytics."));
            else if (_rows.Count > 0) Amount("الربح الإجمالي قبل المصروفات", "Gross profit before expenses", _rows.Sum(x => x.GrossProfit.GetValueOrDefault()), true);
        }
        // The same kinds for which RefreshReportTotals puts money totals in the grid's totals bar,
        // and only when there are rows.
        var strongTotalsVisible = kind is not (ReportKind.Activity or ReportKind.StockMovements or ReportKind.Vat) && _rows.Count > 0;
        // Column sums of the shown rows. Profit uses decimal.MinValue when any row lacks a profit,
        // so it can match no total in DuplicatesTopLine.
        decimal[] sums = [_rows.Sum(x => x.Amount), _rows.Sum(x => x.Net), _rows.Sum(x => x.Tax),
            _rows.All(x => x.GrossProfit is not null) ? _rows.Sum(x => x.GrossProfit!.Value) : decimal.MinValue];
        // True when a summary line is one of the recorded totals and its amount equals one of
        // these column sums. For example, if the rows' Tax sums to 15.00 and the VAT total is
        // 15.00, the "VAT" line is hidden because the totals bar already shows that number.
        bool DuplicatesTopLine(string text) => _outputTotals.Any(o => text.StartsWith(o.Name + ": ", StringComparison.Ordinal) && sums.Contains(o.Amount));
        // With the totals bar showing, the row count and duplicated amounts are dropped; otherwise
        // the full list, count included, is shown.
        var visibleTotals = strongTotalsVisible
            ? totals.Skip(1).Where(t => !DuplicatesTopLine(t)).ToList()
            : totals;
        SummaryText.Text = string.Join("   •   ", visibleTotals);
        // The summary collapses when nothing is left after duplicates are removed.
        SummaryText.Visibility = visibleTotals.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = DisplayText(result.Notice ?? "");
        } catch (Exception ex) { if (version == _filterVersion) { _lastResult = null; _rows = []; ResultsGrid.ItemsSource = null; SummaryText.Text = ""; NoticeText.Text = UiLanguage.Pick(ex.Message); } } finally { _runningReport = false; UpdateReportActions(); }
    }
    /// <summary>
    /// The sending-status filter applies only to the Sales report in phase two; in every other case
    /// the request carries no fiscal filter.
    /// </summary>
    private string? RequestedFiscalStatus => _reportPhaseTwo && ((Choice?)KindBox.SelectedItem)?.Kind == ReportKind.Sales ? _fiscalStatus.SelectedValue as string : null;
    /// <summary>
    /// Adds a sending-status selector, a submission-log button and a sending-status grid column to
    /// the filter panel. It must run before InstallReportSizing, which later sorts these controls
    /// between the primary row and the expander. The selector and the log button are enabled only
    /// when CentralClientRuntime reports support for them.
    /// </summary>
    private void InstallFiscalStatusFilters()
    {
        _fiscalStatus.Name = "ReportFiscalStatusFilter"; _fiscalStatus.IsEnabled = CentralClientRuntime.Supports("fiscal-status");
        if (!_fiscalStatus.IsEnabled) _fiscalStatus.ToolTip = UiLanguage.T("حدّث الرئيسي لتفعيل فلترة حالات الإرسال.", "Update the primary to enable sending-status filtering.");
        // The filter WrapPanel, reached as the parent of KindBox's labelled StackPanel.
        var panel = (Panel)((FrameworkElement)KindBox.Parent).Parent;
        _fiscalStatusPanel = new StackPanel { Width = 200 }; _fiscalStatusPanel.Children.Add(new TextBlock { Text = UiLanguage.T("حالة الإرسال", "Sending status") });
        _fiscalStatusPanel.Children.Add(_fiscalStatus); panel.Children.Add(_fiscalStatusPanel);
        _fiscalStatus.SelectionChanged += (_, _) => InvalidateResults();
        _fiscalLogButton = new Button { Content = UiLanguage.T("سجل إرسال الفواتير", "Invoice submission log"), VerticalAlignment = VerticalAlignment.Bottom };
        _fiscalLogButton.Click += (_, _) => new FiscalSubmissionLogWindow { Owner = this }.ShowDialog();
        panel.Children.Add(_fiscalLogButton); _fiscalLogButton.IsEnabled = CentralClientRuntime.Supports("fiscal-log");
        _fiscalStatusColumn = new DataGridTextColumn { Header = UiLanguage.T("حالة الإرسال", "Sending status"), Binding = new Binding(nameof(Row.FiscalSending)), Width = 190 };
        // Placed as the third column on screen, while staying last in the Columns collection.
        ResultsGrid.Columns.Add(_fiscalStatusColumn); _fiscalStatusColumn.DisplayIndex = 2;
        // The first call runs while _reportPhaseTwo is still false, so the panel, column and log
        // button all start collapsed.
        KindBox.SelectionChanged += (_, _) => UpdateFiscalStatusVisibility(); UpdateFiscalStatusVisibility();
    }
    private void UpdateFiscalStatusVisibility()
    {
        var kind = (KindBox.SelectedItem as Choice)?.Kind;
        // The filter panel is for Sales only, the column for Activity and Sales, and the log
        // button also for Vat.
        _fiscalStatusPanel.Visibility = _reportPhaseTwo && kind == ReportKind.Sales ? Visibility.Visible : Visibility.Collapsed;
        _fiscalStatusColumn.Visibility = _reportPhaseTwo && kind is ReportKind.Activity or ReportKind.Sales ? Visibility.Visible : Visibility.Collapsed;
        _fiscalLogButton.Visibility = _reportPhaseTwo && kind is ReportKind.Activity or ReportKind.Sales or ReportKind.Vat ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Appends the localized sending status after a bullet only in phase two and when the row has a
    /// fiscal state; otherwise the status is returned as is.
    /// </summary>
    private string OutputStatus(Row row) => row.Status + (!_reportPhaseTwo || row.FiscalState is null ? "" : " • " + FiscalStatusUi.Text(row.FiscalState));
    /// <summary>
    /// Same as the Row overload, but it also picks the language side of the raw status with
    /// DisplayText.
    /// </summary>
    private string OutputStatus(ReportRow row) => DisplayText(row.Status) + (!_reportPhaseTwo || row.FiscalState is null ? "" : " • " + FiscalStatusUi.Text(row.FiscalState));
    private void InstallReportSourceFilters()
    {
        // Puts the source selector into the same panel as the employee field, and does nothing if
        // those parents are not panels as expected.
        if (EmployeeBox.Parent is FrameworkElement field && field.Parent is Panel parent) parent.Children.Add(_reportSource);
        _reportSource.Changed = InvalidateResults;
    }
    /// <summary>
    /// Used throughout as a permission test: ProfitForOutput(0) is non-null only when the current
    /// user holds reports.profit. The user is read on every call, so a permission change takes
    /// effect at the next check.
    /// </summary>
    private static decimal? ProfitForOutput(decimal? value) => AppServices.Get<ICurrentUser>().HasPermission("reports.profit") ? value : null;
    /// <summary>
    /// Null when the service marked the row's profit unavailable or when the user lacks
    /// reports.profit, so the grid shows its "Unavailable" text in both cases.
    /// </summary>
    private static decimal? VisibleProfit(ReportRow row) => row.ProfitAvailable && AppServices.Get<ICurrentUser>().HasPermission("reports.profit") ? row.GrossProfit : null;
    /// <summary>
    /// Wraps the existing layout as the first tab and adds an analytics tab. The stock and balances
    /// tab is added only when CapitalReportPane.CanView allows the current user.
    /// </summary>
    private void InstallAnalyticsTab()
    {
        TabItem Tab(string ar, string en, string icon, UIElement content)
        {
            var item = new TabItem { Header = UiLanguage.T(ar, en), Content = content };
            UiStyle.SetIcon(item, icon);
            return item;
        }

        var original = (UIElement)Content!;
        // The window must release its content before the same element can become a tab's content,
        // because a WPF element can have only one logical parent.
        Content = null;
        var tabs = new TabControl();
        tabs.Items.Add(Tab("تقارير الحركة", "Activity reports", "receipt", original));
        tabs.Items.Add(Tab("التقارير التحليلية", "Analytics", "chart", new SalesAnalyticsPane()));
        if (CapitalReportPane.CanView(AppServices.Get<ICurrentUser>()))
            tabs.Items.Add(Tab("المخزون والأرصدة الحالية", "Current stock and balances", "box", new CapitalReportPane()));
        Content = tabs;
    }
    /// <summary>
    /// Presets the kind and period for a caller. If this runs after loading, the resulting kind and
    /// date changes invalidate any shown result like a user edit would.
    /// </summary>
    public void Configure(ReportKind kind, string? periodKey = null) { _initialKind = kind; _initialPeriodKey = periodKey; KindBox.SelectedIndex = (int)kind; ConfigureReportColumns(kind); SelectInitialPeriod(); }
    /// <summary>
    /// Any filter change calls this. It bumps _filterVersion so in-flight runs and exports notice,
    /// clears the current result, and asks the user to run the report again. It does nothing while
    /// _loading is true.
    /// </summary>
    private void InvalidateResults()
    {
        if (_loading) return; _filterVersion++; _rows = []; _lastResult = null; ResultsGrid.ItemsSource = null;
        SummaryText.Text = UiLanguage.T("اضغط عرض التقرير لإظهار النتائج.", "Choose Show report to load results.");
        UpdateReportActions();
    }
    /// <summary>
    /// Runs once the window is shown. It reads the fiscal mode, the company name and the employee
    /// list, then enables filtering and runs the first report. If the window closed during the
    /// awaits, IsLoaded stops the rest. If any step throws, _loading stays true, so Run and the
    /// full workbook export stay disabled.
    /// </summary>
    private async void LoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var fiscalMode = await _settings.GetAsync("Fiscal.Mode");
            _reportPhaseTwo = fiscalMode == "Phase2";
            var options = await ReceiptPrintOptions.LoadAsync(_settings);
            _companyName = options.CompanyName;
            // The "All employees" entry uses Guid.Empty; RunAsync and WritePeriodWorkbookAsync
            // turn that into a null employee filter.
            var employees = (await _reports.GetEmployeesAsync()).Prepend(new ReportEmployee(Guid.Empty, UiLanguage.T("كل الموظفين", "All employees"))).ToList();
            if (!IsLoaded) return;
            EmployeeBox.ItemsSource = employees; EmployeeBox.SelectedIndex = 0; _loading = false; await RunAsync();
        }
        catch (Exception ex) { NoticeText.Text = UiLanguage.Pick(ex.Message); SummaryText.Text = ""; UpdateReportActions(); }
    }
    /// <summary>
    /// Splits bilingual values at the first " / " and lets UiLanguage.T pick a side. For example,
    /// "A / B" yields A or B depending on the language, and text without the separator is returned
    /// unchanged. Because the split is limited to two parts, any later separators stay in the
    /// second part.
    /// </summary>
    private static string DisplayText(string text)
    {
        var pair = text.Split(" / ", 2, StringSplitOptions.TrimEntries);
        return pair.Length == 2 ? UiLanguage.T(pair[0], pair[1]) : text;
    }
    /// <summary>
    /// Rewrites a leading category code followed by a space into its localized label and keeps the
    /// rest. For example, "E 12" becomes "Exempt 12" in English. Text with no matching prefix is
    /// returned unchanged.
    /// </summary>
    private static string DisplayCategory(string text)
    {
        foreach (var (code, ar, en) in new[] { ("S", "خاضعة للضريبة", "Standard VAT"), ("Z", "ضريبة صفرية", "Zero-rated"), ("E", "معفاة", "Exempt"), ("O", "غير خاضعة", "Outside VAT"), ("Unspecified", "تحتاج تحديد الضريبة", "VAT classification needed") })
            if (text.StartsWith(code + " ", StringComparison.Ordinal)) return UiLanguage.T(ar, en) + " " + text[(code.Length + 1)..];
        return text;
    }
    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync();
    /// <summary>
    /// Sends a text summary of the current result. Each original button's Tag selects the channel:
    /// "email" goes by mail, and any other value goes to Telegram. The button is disabled while
    /// sending, and profit is removed again if the user lost reports.profit after the run.
    /// </summary>
    private async void SendReport_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOutput() || _lastResult is null || !AppServices.Get<ICurrentUser>().HasPermission("reports.view")) return;
        if (sender is Button button) button.IsEnabled = false; 
        try {
            var settings = DeliveryConfiguration.Load();
            // Any date change invalidates _lastResult and CanOutput then blocks sending, so these
            // dates always match the result being sent.
            var subject = "SELVOBEX report " + FromDate.SelectedDate?.ToString("yyyy-MM-dd") + " — " + ToDate.SelectedDate?.ToString("yyyy-MM-dd");
            var report = AppServices.Get<ICurrentUser>().HasPermission("reports.profit") ? _lastResult
                : ReportVisibility.WithoutProfit(_lastResult);
            var body = ReportDelivery.Format(subject, report);
            if ((sender as Button)?.Tag?.ToString() == "email") await ReportDelivery.SendEmailAsync(settings, subject, body);
            else await ReportDelivery.SendTelegramAsync(settings, body);
            MessageBox.Show(UiLanguage.T("تم الإرسال", "Report sent"));
        } catch (Exception ex) { MessageBox.Show(ex.Message); }
        finally { if (sender is Button done) done.IsEnabled = true; }
    }
    /// <summary>
    /// Fills the report kinds and sets the starting selection, dates, period and columns. The
    /// Choice list must follow the order of the ReportKind values because entries are selected by
    /// (int)kind.
    /// </summary>
    private void PrepareInitialReport()
    {
        KindBox.ItemsSource = new[] { 
            new Choice(ReportKind.Activity, "حركة النشاط", "Activity history", "المبيعات والمشتريات والمخزون والسندات والمناوبات خلال الفترة المختارة.", "Sales, purchases, stock, vouchers and shifts in the selected period."),
            new Choice(ReportKind.Sales, "المبيعات والمرتجعات", "Sales and returns", "فواتير البيع والإشعارات الدائنة والضريبة والربح الإجمالي قبل المصروفات.", "Sales, credit notes, VAT and gross profit before expenses."),
            new Choice(ReportKind.Purchases, "المشتريات", "Purchases", "فواتير المشتريات والمبالغ المدفوعة والمتبقية للموردين.", "Purchase invoices and amounts paid or due to suppliers."),
            new Choice(ReportKind.StockMovements, "حركة المخزون", "Stock movements", "الكميات الداخلة والخارجة والتسويات؛ الرصيد الحالي لكل صنف في صفحة الأصناف.", "Stock received, issued and adjusted; current item balances are on the products page."),
            new Choice(ReportKind.Vouchers, "السندات والمصروفات", "Vouchers and expenses", "سندات القبض والدفع والمصروفات المسجلة خلال الفترة.", "Receipt/payment vouchers and recorded expenses."),
            new Choice(ReportKind.Shifts, "المناوبات وتسوية الصندوق", "Shifts and cash reconciliation", "افتتاح وإغلاق المناوبات ومبالغ الصندوق وفروق التسوية.", "Shift opening/closing, cash amounts and reconciliation differences."),
            new Choice(ReportKind.PerformanceSummary, "ملخص أداء النشاط", "Business performance summary", "ملخص يومي للمبيعات والمشتريات والمصروفات. الربح المعروض قبل المصروفات، والإجمالي هو صافي المبيعات.", "Daily sales, purchases and expenses. Profit is before expenses; the total is net sales."),
            new Choice(ReportKind.Vat, "ملخص ضريبة المبيعات والمشتريات", "Sales and purchase VAT summary", "مقارنة الضريبة المسجلة على المبيعات والمشتريات؛ يحتاج مراجعة المحاسب قبل إعداد الإقرار.", "Compare recorded sales and purchase VAT; accountant review is needed before filing."),
            new Choice(ReportKind.CategorySales, "تفصيل المبيعات حسب الضريبة", "Sales by VAT category", "المبيعات الخاضعة والصفرية والمعفاة وغير الخاضعة ونسبها بعد المرتجعات.", "Standard, zero-rated, exempt and outside-scope sales after returns."),
            new Choice(ReportKind.TopSellingProducts, "الأصناف الأكثر مبيعًا", "Top-selling products", "ترتيب الأصناف بالكمية المباعة بعد المرتجعات مع الصافي والضريبة والربح الإجمالي.", "Products ranked by quantity sold after returns, with net, VAT and gross profit."),
            new Choice(ReportKind.SalesByCategory, "المبيعات حسب القسم", "Sales by category", "صافي مبيعات كل قسم بعد المرتجعات ونسبته من الإجمالي.", "Net sales of each category after returns and its share."),
            new Choice(ReportKind.SalesByEmployee, "المبيعات حسب الموظف", "Sales by employee", "عدد الفواتير والمبيعات ومتوسط الفاتورة لكل موظف.", "Invoice count, sales and average invoice per employee."),
            new Choice(ReportKind.PaymentMethods, "طرق الدفع", "Payment methods", "المحصّل والمرتجع لكل طريقة دفع (نقدي، شبكة، تحويل، آجل).", "Collected and refunded per payment method (cash, card, transfer, credit)."),
        };
        KindBox.SelectedIndex = (int)_initialKind;
        var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
        // A 30-day default, which SelectInitialPeriod replaces at once with the chosen preset's
        // dates.
        FromDate.SelectedDate = today.AddDays(-30); ToDate.SelectedDate = today;
        FillPeriods();
        SelectInitialPeriod();
        // The loading message stays until LoadedAsync's first RunAsync replaces it.
        ConfigureReportColumns(_initialKind); SummaryText.Text = UiLanguage.T("جارٍ تحميل التقرير…", "Loading report…");
    }
    /// <summary>
    /// Selects the preset named by _initialPeriodKey, or "This month" for null or unknown keys,
    /// then applies its dates. The indices must match the order of PeriodChoice entries in
    /// FillPeriods.
    /// </summary>
    private void SelectInitialPeriod()
    {
        // The flag makes the SelectionChanged handler from the XAML return early, so the dates are
        // applied once, by the explicit call below.
        _applyingPeriod = true;
        PeriodBox.SelectedIndex = _initialPeriodKey switch
        {
            "today" => 0, "yesterday" => 1, "last7" => 2, "month" => 3, "prevMonth" => 4,
            "quarter" => 5, "prevQuarter" => 6, "year" => 7, _ => 3
        };
        _applyingPeriod = false;
        // Called with null event args; Period_Changed reads only PeriodBox.
        Period_Changed(PeriodBox, null!);
    }
    /// <summary>
    /// Fills the period presets, hooks date edits to MarkCustom and sets the export button
    /// captions. "custom" must stay last because MarkCustom selects the last item.
    /// </summary>
    private void FillPeriods()
    {
        PeriodLabel.Text = UiLanguage.T("الفترة", "Period");
        PeriodBox.ItemsSource = new PeriodChoice[] {
            new("today", UiLanguage.T("اليوم", "Today")), new("yesterday", UiLanguage.T("أمس", "Yesterday")),
            new("last7", UiLanguage.T("آخر 7 أيام", "Last 7 days")), new("month", UiLanguage.T("هذا الشهر", "This month")),
            new("prevMonth", UiLanguage.T("الشهر السابق", "Previous month")), new("quarter", UiLanguage.T("هذا الربع", "This quarter")),
            new("prevQuarter", UiLanguage.T("الربع السابق", "Previous quarter")), new("year", UiLanguage.T("هذه السنة", "This year")),
            new("custom", UiLanguage.T("فترة مخصصة", "Custom")) };
        FromDate.SelectedDateChanged += (_, _) => MarkCustom();
        ToDate.SelectedDateChanged += (_, _) => MarkCustom();
        ExportButton.Content = UiLanguage.T("تصدير Excel", "Export to Excel");
        ExportAllButton.Content = UiLanguage.T("Excel شامل للفترة", "Full period workbook"); ExportAllButton.ToolTip = UiLanguage.T("ملف واحد بأوراق: ملخص الأداء، المبيعات، المشتريات، السندات، الأكثر مبيعًا، الأقسام، الموظفين، طرق الدفع، المناوبات، الضريبة", "One file with sheets: performance, sales, purchases, vouchers, top sellers, categories, employees, payment methods, shifts, VAT");
    }
    private bool _applyingPeriod;
    /// <summary>
    /// Switches PeriodBox to Custom when the user edits a date. It is skipped while a preset is
    /// being applied, so applying a preset never marks itself as custom.
    /// </summary>
    private void MarkCustom()
    {
        if (_applyingPeriod || PeriodBox.Items.Count == 0) return;
        _applyingPeriod = true; PeriodBox.SelectedIndex = PeriodBox.Items.Count - 1; _applyingPeriod = false;
    }
    /// <summary>
    /// Applies a preset's date range. Choosing Custom keeps the current dates, and the flag stops
    /// the date changes from bouncing back into MarkCustom.
    /// </summary>
    private void Period_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_applyingPeriod || PeriodBox.SelectedItem is not PeriodChoice choice || choice.Key == "custom") return;
        _applyingPeriod = true;
        var pair = BusinessPeriod.Preset(choice.Key, BusinessPeriod.Local(DateTime.UtcNow));
        FromDate.SelectedDate = pair.Item1;
        ToDate.SelectedDate = pair.Item2;
        _applyingPeriod = false;
    }
    /// <summary>
    /// Output needs an idle window, a loaded result and reports.view; InvalidateResults clears
    /// _lastResult, so any filter change disables output until the next run.
    /// </summary>
    private bool CanOutput() => !_runningReport && !_exportingPeriod && _lastResult is not null && AppServices.Get<ICurrentUser>().HasPermission("reports.view");
    private void UpdateReportActions()
    {
        var user = AppServices.Get<ICurrentUser>();
        var output = CanOutput();
        ExportButton.IsEnabled = output; ReportRunButton.IsEnabled = !_loading && !_runningReport && !_exportingPeriod && user.HasPermission("reports.view");
        // Printing needs both sales.print and sales.reprint, the same pair Print_Click checks
        // again before printing.
        ReportPrintButton.IsEnabled = output && user.HasPermission("sales.print") && user.HasPermission("sales.reprint");
        if (_sendMenuButton is not null) _sendMenuButton.IsEnabled = output;
        // The full workbook does not need a shown result, only an idle, loaded window and
        // reports.view.
        ExportAllButton.IsEnabled = !_loading && !_runningReport && !_exportingPeriod && user.HasPermission("reports.view");
    }
    /// <summary>
    /// Builds the detail sheet from the grid's current items and visible columns, so a user sort on
    /// the grid carries into printing and export.
    /// </summary>
    internal ExcelWorkbook.Sheet CurrentOutputSheet()
    {
        if (!CanOutput()) throw new InvalidOperationException(UiLanguage.T("اعرض التقرير أولًا.", "Show the report first."));
        return OutputSheet(_resultTitle, [.. ResultsGrid.Items.OfType<Row>()]);
    }
    /// <summary>
    /// Turns rows into a sheet using the grid's visible bound columns in display order, with profit
    /// removed again by permission. Values are read by reflection through each column's binding
    /// path. DateTime becomes a date cell, Quantity a plain number and other decimals money;
    /// everything else becomes text. A null profit becomes an "unavailable" note. Widths are pixel
    /// width divided by 6, clamped to 12–42: 200 gives about 33, 60 gives 12, and non-absolute
    /// widths give 25.
    /// </summary>
    private ExcelWorkbook.Sheet OutputSheet(string title, IEnumerable<Row> source)
    {
        var columns = ResultsGrid.Columns.OfType<DataGridBoundColumn>()
            .Where(x => { if (x.Visibility != Visibility.Visible) return false;
                if (x.Binding is Binding b && b.Path?.Path == nameof(Row.GrossProfit)) return ProfitForOutput(0) is not null;
                return true; })
            .OrderBy(x => x.DisplayIndex).ToArray();
        var rows = new List<IReadOnlyList<ExcelWorkbook.Cell>>();
        // The header row uses the live column headers, so kind-specific captions such as "Rank" or
        // "Collected" carry into the file.
        rows.Add(columns.Select(x => ExcelWorkbook.T(Header(x))).ToArray());
        foreach (var row in source) rows.Add(columns.Select(column =>
        {
            var path = ((Binding)column.Binding!).Path.Path;
            var value = typeof(Row).GetProperty(path)!.GetValue(row);
            return value is DateTime time ? ExcelWorkbook.D(time) : value is decimal money ? (path == nameof(Row.Quantity) ? ExcelWorkbook.N(money) : ExcelWorkbook.M(money))
                : ExcelWorkbook.T(value?.ToString() ?? (path == nameof(Row.GrossProfit) ? UiLanguage.T("غير متاح — راجع التكلفة", "Unavailable — review cost") : ""));
        }).ToArray());
        return new ExcelWorkbook.Sheet(title, rows, columns.Select(x => Math.Clamp(x.Width.IsAbsolute ? x.Width.Value / 6 : 25, 12, 42)).ToArray());
    }
    /// <summary>
    /// Writes the detail sheet plus an information sheet with company, title, filter context, read
    /// time, summary, notes and one money row per recorded total. Profit totals are left out for
    /// users without reports.profit.
    /// </summary>
    internal void WriteCurrentWorkbook(string path)
    {
        var detail = CurrentOutputSheet();
        var meta = new ExcelWorkbook.Sheet(UiLanguage.T("بيانات التقرير", "Report information"), [
            new[] { ExcelWorkbook.T(UiLanguage.T("البند", "Field")), ExcelWorkbook.T(UiLanguage.T("القيمة", "Value")) },
            new[] { ExcelWorkbook.T(UiLanguage.T("المنشأة", "Company")), ExcelWorkbook.T(_companyName) },
            new[] { ExcelWorkbook.T(UiLanguage.T("التقرير", "Report")), ExcelWorkbook.T(_resultTitle) },
            new[] { ExcelWorkbook.T(UiLanguage.T("الفترة والفلاتر", "Period and filters")), ExcelWorkbook.T(_resultContext) },
            new[] { ExcelWorkbook.T(UiLanguage.T("وقت القراءة", "Read at")), ExcelWorkbook.D(_resultTime) },
            new[] { ExcelWorkbook.T(UiLanguage.T("المجاميع", "Totals")), ExcelWorkbook.T(OutputSummary) },
            new[] { ExcelWorkbook.T(UiLanguage.T("ملاحظات", "Notes")), ExcelWorkbook.T(NoticeText.Text) },
        ], [25, 100]);
        meta = meta with { Rows = [.. meta.Rows, .. _outputTotals.Where(x => !x.Profit || ProfitForOutput(0) is not null).Select(x => new[] { ExcelWorkbook.T(x.Name), ExcelWorkbook.M(x.Amount) })] };
        ExcelWorkbook.Write(path, new[] { detail, meta }, !UiLanguage.English);
    }
    /// <summary>
    /// Prints the current result as an HTML table document. Permissions are checked first, and the
    /// version and output state are checked again after loading print options, so a filter change
    /// during that await cancels printing.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOutput()) return;
        var user = AppServices.Get<ICurrentUser>();
        if (!user.HasPermission("sales.print") || !user.HasPermission("sales.reprint")) return;
        var version = _filterVersion;
        var options = await ReceiptPrintOptions.LoadAsync(_settings, true);
        if (version != _filterVersion || !CanOutput()) return;
        var html = ReportTableOutput.Document(options.CompanyName, _resultTitle, _resultContext, CurrentOutputSheet(), OutputSummary, NoticeText.Text);
        DocumentOutput.Show(html, _resultTitle, this, null, true);
    }
    /// <summary>
    /// The format follows the extension of the chosen path: .csv writes only the detail rows as
    /// UTF-8 with a byte-order mark, one comma-joined line per row with cells formatted by
    /// ReportCsv.Cell; any other path gets the two-sheet workbook from WriteCurrentWorkbook.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOutput()) return;
        var path = PickFile("SELVOBEX-report", true); if (path is null) return;
        try { if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) { using var writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(true)); foreach (var row in CurrentOutputSheet().Rows) writer.WriteLine(string.Join(",", row.Select(ReportCsv.Cell))); }
            else WriteCurrentWorkbook(path); Toast.Show(UiLanguage.T("تم التصدير.", "Exported."));
        } catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }
    /// <summary>
    /// Row count, then the recorded totals (profit totals only with permission), then an
    /// incomplete-profit note when profit is allowed and any result row lacks an available profit.
    /// </summary>
    private string OutputSummary => string.Join("   •   ", new[] { UiLanguage.T("النتائج: ", "Rows: ") + _rows.Count.ToString("N0") }.Concat(
        _outputTotals.Where(x => !x.Profit || ProfitForOutput(0) is not null).Select(x => x.Name + ": " + x.Amount.ToString("N2") + " ⃁"))
        .Concat(ProfitForOutput(0) is not null && _lastResult?.Rows.Any(x => !x.ProfitAvailable) == true ? [UiLanguage.T("الربح غير متاح بالكامل — راجع التكلفة", "Profit not fully available — review cost")] : []));
    /// <summary>
    /// Finds the one bound column with this path. Single throws if none or more than one matches,
    /// so the sending-status column binds FiscalSending to stay distinct.
    /// </summary>
    private DataGridColumn Column(string path) => ResultsGrid.Columns.OfType<DataGridBoundColumn>().Single(x => x.Binding is Binding b && b.Path.Path == path);
    /// <summary>
    /// Handles both a TextBlock header and a plain object header, and falls back to an empty
    /// string.
    /// </summary>
    private static string Header(DataGridColumn column) => column.Header is TextBlock t ? t.Text : column.Header?.ToString() ?? "";
    /// <summary>
    /// Needs no shown report. WritePeriodWorkbookAsync does its own checks, and the finally block
    /// lets UpdateReportActions restore the button according to the current state.
    /// </summary>
    private async void ExportAll_Click(object sender, RoutedEventArgs e)
    {
        if (!AppServices.Get<ICurrentUser>().HasPermission("reports.view")) return;
        var path = PickFile("SELVOBEX-period", false); if (path is null) return;
        ExportAllButton.IsEnabled = false;
        try { var count = await WritePeriodWorkbookAsync(path); Toast.Show(UiLanguage.T($"تم تصدير {count} أوراق للفترة.", $"Exported {count} sheets for the period.")); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        finally { UpdateReportActions(); }
    }
    /// <summary>
    /// Suggests a name made of the prefix and both dates as yyyyMMdd, and returns null if the user
    /// cancels.
    /// </summary>
    private string? PickFile(string name, bool allowCsv)
    {
        var dialog = new SaveFileDialog { Filter = allowCsv ? "Excel|*.xlsx|CSV|*.csv" : "Excel|*.xlsx", FileName = $"{name}-{FromDate.SelectedDate:yyyyMMdd}-{ToDate.SelectedDate:yyyyMMdd}.xlsx" };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Rearranges the XAML layout. The kind, period, date and search fields and the run button stay
    /// in the top row; employee, reconciliation, source, sending status and the log button go into
    /// an expander. The summary moves above the footer with a top border, and the help text goes
    /// into its own expander. The e-mail and Telegram buttons merge into one Send menu. Fit then
    /// trims sizes on short windows.
    /// </summary>
    private void InstallReportSizing()
    {
        // Captured before InstallReportTotalsAndDrill moves the grid, so this is the window's main
        // Grid, which Fit casts to Grid.
        var content = (FrameworkElement)ResultsGrid.Parent;
        var cardPanel = (Panel)((FrameworkElement)KindBox.Parent).Parent;
        var originalControls = cardPanel.Children.Cast<FrameworkElement>().ToArray();
        cardPanel.Children.Clear();
        var topics = new StackPanel(); var primaryControls = new WrapPanel(); var moreFilters = new WrapPanel();
        foreach (var control in originalControls)
        {
            // Every button except the submission-log button counts as a primary control, which
            // keeps the run button in the top row.
            var primary = control == KindBox.Parent || control == PeriodBox.Parent || control == FromDate.Parent || control == ToDate.Parent
                || control == SearchBox.Parent || control is Button button && button != _fiscalLogButton;
            control.Margin = new Thickness(3, 2, 3, 5);
            // Restores the XAML widths of the main fields after re-parenting.
            if (control == KindBox.Parent) control.Width = 220; else if (control == FromDate.Parent || control == ToDate.Parent) control.Width = 184; else if (control == PeriodBox.Parent) control.Width = 155;
            (primary ? primaryControls : moreFilters).Children.Add(control);
        }
        topics.Children.Add(primaryControls);
        topics.Children.Add(new Expander { Header = UiLanguage.T("فلاتر إضافية — الموظف والفرع والتسوية والإرسال", "More filters — employee, branch, reconciliation and sending"), Content = moreFilters, Margin = new Thickness(3) });
        ReportFiltersScroll.Content = topics;

        var summaryPanel = (Panel)SummaryText.Parent;
        summaryPanel.Children.Remove(SummaryText);
        SummaryText.TextWrapping = TextWrapping.Wrap; SummaryText.Margin = new Thickness(6, 5, 6, 3); SummaryText.FontSize = 14;
        var footer = (StackPanel)ReportFooterScroll.Content;
        footer.Children.Insert(0, new Border { Child = SummaryText, Padding = new Thickness(4), BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = (Brush)FindResource("LineBrush") });
        ReportHelpText.FontSize = 12; ReportHelpText.Margin = new Thickness(6, 2, 6, 2); footer.Children.Remove(ReportHelpText);
        footer.Children.Insert(1, new Expander { Header = UiLanguage.T("عن التقرير وطريقة احتسابه", "About this report"), Content = ReportHelpText });

        // The original send buttons are found by their Tag; without them no Send menu is created
        // and _sendMenuButton stays null.
        var actionButtons = summaryPanel.Children.OfType<Button>().Where(x => x.Tag is "email" or "telegram").ToArray();
        if (actionButtons.Length > 0)
        {
            var send = new Button { Content = UiLanguage.T("إرسال", "Send"), MinHeight = 44 }; _sendMenuButton = send;
            UiStyle.SetIcon(send, "upload");
            var menu = new ContextMenu();
            foreach (var action in actionButtons)
            {
                summaryPanel.Children.Remove(action);
                var item = new MenuItem { Header = action.Content };
                // Each menu item follows its original button's IsEnabled, so the item is greyed
                // out while SendReport_Click has that button disabled.
                item.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled)) { Source = action });
                // Raising Click on the original button runs SendReport_Click with that button as
                // sender, so its Tag still picks the channel.
                item.Click += (_, _) => action.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                menu.Items.Add(item);
            }
            send.Click += (_, _) => { menu.PlacementTarget = send; menu.IsOpen = true; };
            summaryPanel.Children.Add(send);
        }
        foreach (var button in summaryPanel.Children.OfType<Button>()) { button.FontSize = 12; button.Padding = new Thickness(7, 3, 7, 3); button.Margin = new Thickness(3); button.MinWidth = 0; button.MinHeight = 44; }
        // The action buttons leave the scrolling footer and go into their own grid row below it,
        // so they stay visible while the footer scrolls.
        footer.Children.Remove(summaryPanel);
        var grid = (Grid)ReportFooterScroll.Parent;
        var row = Grid.GetRow(ReportFooterScroll);
        grid.Children.Remove(ReportFooterScroll);
        var bottom = new Grid();
        bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bottom.Children.Add(ReportFooterScroll); Grid.SetRow(ReportFooterScroll, 0);
        Grid.SetRow(summaryPanel, 1); summaryPanel.Margin = new Thickness(0, 4, 0, 0); bottom.Children.Add(summaryPanel);
        Grid.SetRow(bottom, row); grid.Children.Add(bottom);
        // Runs again now that _sendMenuButton exists, so its enabled state matches the others.
        UpdateReportActions();
        // A window shorter than 700 is compact: the title is hidden and fields get a fixed height
        // of 36 and a smaller font. Otherwise those local values are cleared so styles apply
        // again. For example, an available height of 800 gives a filter area of min(232, 210) =
        // 210 and a footer of min(128, 110) = 110; 500 gives 145 and 80.
        void Fit(object? _, EventArgs __)
        {
            var available = content.ActualHeight > 0 ? content.ActualHeight : ActualHeight;
            var compact = (ActualHeight > 0 ? ActualHeight : Height) < 700;
            // The first TextBlock in the main Grid is the window title from the XAML.
            if (((Grid)content).Children.OfType<TextBlock>().FirstOrDefault() is { } heading) heading.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            if (ReportFiltersScroll.Parent is Border host) { host.Padding = new Thickness(6); host.Margin = new Thickness(0, 5, 0, 6); }
            foreach (FrameworkElement field in new FrameworkElement[] { KindBox, PeriodBox, FromDate, ToDate, EmployeeBox, ReconciliationFilterBox, SearchBox })
            {
                if (compact) { field.MinHeight = 36; field.Height = 36; field.Margin = new Thickness(2); if (field is Control control) control.FontSize = 13; }
                else { field.ClearValue(FrameworkElement.MinHeightProperty); field.ClearValue(FrameworkElement.HeightProperty); field.ClearValue(FrameworkElement.MarginProperty); if (field is Control control) control.ClearValue(Control.FontSizeProperty); }
            }
            ReportFiltersScroll.MaxHeight = Math.Clamp(available * 0.29, 105, 210);
            ReportFooterScroll.MaxHeight = Math.Clamp(available * 0.16, 60, 110);
        }
        // Runs on every size change of the main Grid and once after loading.
        content.SizeChanged += Fit; Loaded += (_, _) => Fit(this, EventArgs.Empty);
    }
    /// <summary>
    /// Puts the grid in a DockPanel with the drill hint at the bottom and the totals bar above it.
    /// It keeps the totals in step with every ItemsSource change and opens a row's document on
    /// double-click or Enter.
    /// </summary>
    private void InstallReportTotalsAndDrill()
    {
        var gridHost = (Panel)ResultsGrid.Parent;
        var gridRow = Grid.GetRow(ResultsGrid);
        gridHost.Children.Remove(ResultsGrid);
        // The grid and its column headers take their font size from the table size setting.
        ResultsGrid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        // Based on the current column header style, with only the font size added, so the other
        // header setters still apply.
        var headers = new Style(typeof(DataGridColumnHeader), (Style)FindResource(typeof(DataGridColumnHeader)));
        headers.Setters.Add(new Setter(Control.FontSizeProperty, new DynamicResourceExtension("Ui.TableSize")));
        ResultsGrid.Resources[typeof(DataGridColumnHeader)] = headers;
        _totalsBar = new GridTotalsBar(ResultsGrid);
        _drillHint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _drillHint.Text = UiLanguage.T("اضغط مرتين على السطر أو Enter لفتح مستنده.", "Double-click a row or press Enter to open its document.");
        var stack = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_drillHint, Dock.Bottom); stack.Children.Add(_drillHint);
        DockPanel.SetDock(_totalsBar, Dock.Bottom);
        stack.Children.Add(_totalsBar);
        stack.Children.Add(ResultsGrid);
        Grid.SetRow(stack, gridRow);
        gridHost.Children.Add(stack);
        // RunAsync and InvalidateResults both change ItemsSource, so the totals bar refreshes on
        // every new result and every clear.
        var itemsSource = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
        EventHandler totals = (_, _) => RefreshReportTotals();
        itemsSource.AddValueChanged(ResultsGrid, totals);
        Closed += (_, _) => itemsSource.RemoveValueChanged(ResultsGrid, totals);
        // Only a double-click on a row opens its document; header double-clicks stay with the grid.
        ResultsGrid.MouseDoubleClick += (_, e) =>
        {
            // Finds the row under the clicked element; a click on a header gives no row, so the
            // event passes through.
            if (ItemsControl.ContainerFromElement(ResultsGrid, e.OriginalSource as DependencyObject) is DataGridRow row
                && row.Item is Row report && CanOpenRow(report))
            {
                e.Handled = true;
                OpenRow(report);
            }
        };
        ResultsGrid.PreviewKeyDown += (_, e) =>
        {
            // Only a plain Enter opens the document; Enter with a modifier keeps the grid's
            // default behaviour.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && ResultsGrid.SelectedItem is Row report && CanOpenRow(report))
            {
                e.Handled = true;
                OpenRow(report);
            }
        };
    }
    /// <summary>
    /// A row can open only when it has a document id and FigureDrawers can show its document kind;
    /// period workbook rows never qualify.
    /// </summary>
    private static bool CanOpenRow(Row row) => row.DocumentId is Guid && FigureDrawers.CanShowDocument(row.DocumentKind);
    private async void OpenRow(Row row)
    {
        // Errors other than OutOfMemoryException become a message box, so a failed open never ends
        // the async void handler with an unhandled exception.
        try { await FigureDrawers.ShowDocumentAsync(this, row.DocumentKind, row.DocumentId!.Value, row.Number); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }
    /// <summary>
    /// Refills the totals bar from _rows for the current kind, or clears it and hides the drill
    /// hint when there is nothing shown.
    /// </summary>
    private void RefreshReportTotals()
    {
        if (_totalsBar is null) return;
        if (ResultsGrid.ItemsSource is null || _rows.Count == 0)
        {
            _totalsBar.Clear();
            _drillHint.Visibility = Visibility.Collapsed;
            return;
        }
        var kind = (KindBox.SelectedItem as Choice)?.Kind ?? ReportKind.Activity;
        var rows = _rows;
        // The bar totals only the columns that make sense for the selected report.
        var money = kind is not (ReportKind.Activity or ReportKind.StockMovements or ReportKind.Vat);
        var netAndTax = kind is ReportKind.Sales or ReportKind.Purchases or ReportKind.PerformanceSummary or ReportKind.CategorySales or ReportKind.TopSellingProducts
            or ReportKind.SalesByCategory or ReportKind.SalesByEmployee or ReportKind.PaymentMethods;
        // Count totals are only for invoice and payment counts, and only when at least one row has
        // a quantity.
        var counts = kind is ReportKind.SalesByEmployee or ReportKind.PaymentMethods
            && rows.Any(x => x.Quantity is not null);
        var label = money ? UiLanguage.T($"الإجمالي ({rows.Count:N0})", $"Total ({rows.Count:N0})") : UiLanguage.T($"{rows.Count:N0} سطر", $"{rows.Count:N0} rows");
        _totalsBar.Show(label, column => (column as DataGridBoundColumn)?.Binding is Binding b ? b.Path.Path switch
        {
            nameof(Row.Amount) when money => FormatMoney(rows.Sum(x => x.Amount)),
            nameof(Row.Net) when netAndTax => FormatMoney(rows.Sum(x => x.Net)),
            nameof(Row.Tax) when netAndTax => FormatMoney(rows.Sum(x => x.Tax)),
            nameof(Row.Quantity) when counts => rows.Sum(x => x.Quantity).GetValueOrDefault().ToString("N0", CultureInfo.InvariantCulture),
            nameof(Row.GrossProfit) => rows.All(x => x.GrossProfit is not null) ? FormatMoney(rows.Sum(x => x.GrossProfit!.Value)) : UiLanguage.T("غير مكتمل", "Incomplete"),
            _ => null
        } : null);
        _drillHint.Visibility = rows.Any(CanOpenRow) ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Invariant culture with two decimals, for example 1234.5 becomes "1,234.50" whatever the UI
    /// culture is.
    /// </summary>
    internal static string FormatMoney(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// A right-click first selects the row under the pointer, so the menu built on opening is for
    /// that row. When no menu applies, the event is marked handled and nothing opens.
    /// </summary>
    private void InstallVoucherReportActions()
    {
        ResultsGrid.ContextMenu = new ContextMenu();
        ResultsGrid.PreviewMouseRightButtonDown += (_, e) => { if (ItemsControl.ContainerFromElement(ResultsGrid, e.OriginalSource as DependencyObject) is DataGridRow row) ResultsGrid.SelectedItem = row.Item; };
        ResultsGrid.ContextMenuOpening += (_, e) =>
        {
            var menu = CreateVoucherReportMenu();
            if (menu is null) { e.Handled = true; return; }
            ResultsGrid.ContextMenu = menu;
        };
    }
    /// <summary>
    /// Offers to view or print a voucher row. It returns null for a remote client, for a selection
    /// that is not a VOUCHER row, or for a user without any voucher-create permission.
    /// </summary>
    private ContextMenu? CreateVoucherReportMenu()
    {
        if (CentralClientRuntime.IsRemote || ResultsGrid.SelectedItem is not Row { DocumentKind: "VOUCHER" } row) return null;
        var user = AppServices.Get<ICurrentUser>(); if (!new[] { "vouchers.create", "vouchers.receipt.create", "vouchers.payment.create", "vouchers.expense.create" }.Any(user.HasPermission)) return null;
        var menu = new ContextMenu { FlowDirection = UiLanguage.English ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft };
        var viewVoucher = new MenuItem { Header = UiLanguage.T("عرض السند / طباعته", "View / print voucher") };
        viewVoucher.Click += async (_, _) =>
        {
            // Looks up the voucher by its number and opens it through LedgerDocumentView with zero
            // amounts, passing the voucher's id and the kind "VOUCHER".
            try { var voucher = await AppServices.Get<IDocumentService>().GetVoucherByNumberAsync(row.Number); await LedgerDocumentView.OpenAsync(this, new Application.Finance.LedgerRow(voucher.Date, voucher.Number, voucher.Type, voucher.Description, 0, 0, 0, voucher.Id, "VOUCHER")); }
            catch (Exception exception) { MessageBox.Show(this, UiLanguage.Pick(exception.Message)); }
        };
        menu.Items.Add(viewVoucher);
        return menu;
    }
}
