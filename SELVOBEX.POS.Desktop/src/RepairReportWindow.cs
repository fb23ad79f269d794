/*
 * Builds the repairs report window in code and fills it from IRepairOrderService.ReportAsync for
 * the chosen technician and date range. The constructor lays out the filters, the summary cards
 * and two tabs of grids, then sets the range to the current month. The Loaded handler fills the
 * technician list when the user has "reports.view", and otherwise collapses that field. Every load
 * goes through LoadAsync. It stores the report and calls Build, which rebuilds the grid columns
 * and cards each time. Rows are shown through the SummaryRow and DetailRow wrappers, whose
 * property names the columns bind to.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Service;

namespace SELVOBEX.POS.Desktop;

/// <summary>Repairs delivered in a period; the technician sees only their own.</summary>
internal sealed class RepairReportWindow : Window
{
    /// <summary>
    /// Display and selected-value paths use nameof on Choice, so the combo shows Choice.Name and
    /// SelectedValue is Choice.Id, a Guid? that is null for the "all" entry.
    /// </summary>
    private readonly ComboBox _technician = new()
    {
        Name = "RepairReportTechnician",
        MinWidth = 200,
        DisplayMemberPath = nameof(Choice.Name),
        SelectedValuePath = nameof(Choice.Id),
    };

    private readonly DatePicker _from = new() { Name = "RepairReportFrom", MinWidth = 130 };
    private readonly DatePicker _to = new() { Name = "RepairReportTo", MinWidth = 130 };
    private readonly DataGrid _summary = Grid("RepairReportSummary");
    private readonly DataGrid _details = Grid("RepairReportDetails");
    private readonly WrapPanel _cards = new() { Name = "RepairReportCards", Margin = new Thickness(0, 10, 0, 6) };
    private readonly TextBlock _status = new()
    {
        Name = "RepairReportStatus",
        Margin = new Thickness(2, 6, 2, 0),
        TextWrapping = TextWrapping.Wrap,
    };
    /// <summary>
    /// A dedicated container for the technician caption and combo, so both can be collapsed
    /// together and the double-click handler can test its Visibility.
    /// </summary>
    private readonly StackPanel _technicianField = new() { Margin = new Thickness(0, 0, 10, 6) };

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Blank or whitespace-only technician names fall back to a localized "No technician" label.
    /// Both row wrappers use this.
    /// </summary>
    private static string Name(string? technician) =>
        !string.IsNullOrWhiteSpace(technician) ? technician : T("بدون فني", "No technician");

    /// <summary>
    /// Holds the last successfully loaded report. A failed load leaves the previous value and grids
    /// in place.
    /// </summary>
    internal RepairReport? Report { get; private set; }

    internal RepairReportWindow()
    {
        Title = T("تقرير الصيانة والفنيين", "Repairs and technicians report");
        Width = 1180; Height = 740; MinWidth = 720; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold });
        var subtitle = new TextBlock
        {
            Text = T("الصيانات المسلّمة بفاتورة في الفترة: الإيراد قبل الضريبة بعد المرتجعات، وتكلفة القطع من المخزون، ونسبة الفني حسب السياسة.",
                "Repairs delivered in the period: revenue before VAT after returns, parts cost from stock, and the technician's commission per the policy."),
            Margin = new Thickness(0, 2, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        header.Children.Add(subtitle);

        var filters = new WrapPanel();
        header.Children.Add(filters);

        // Adds a caption above the input and appends the pair to the filter row. Passing a box
        // lets the caller reuse an existing container instead of a new one.
        StackPanel Labeled(string label, FrameworkElement input, StackPanel? box = null)
        {
            box ??= new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            box.Children.Add(new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(2, 0, 2, 2) });
            box.Children.Add(input);
            filters.Children.Add(box);
            return box;
        }

        Labeled(T("الفني", "Technician"), _technician, _technicianField);
        Labeled(T("من", "From"), _from);
        Labeled(T("إلى", "To"), _to);
        var quick = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 6) };
        // Each quick-range button captures its own tuple, so Previous selects this month or last
        // month independently of the other button.
        foreach (var item in new[] { (Ar: "هذا الشهر", En: "This month", Previous: false), (Ar: "الشهر الماضي", En: "Last month", Previous: true) })
        {
            var button = new Button { Content = T(item.Ar, item.En), MinWidth = 0, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += async (_, _) =>
            {
                Month(item.Previous);
                await LoadAsync();
            };
            quick.Children.Add(button);
        }

        filters.Children.Add(quick);
        // IsDefault makes the Enter key run the same load as clicking Show.
        var show = new Button
        {
            Name = "RepairReportShow",
            Content = T("عرض", "Show"),
            MinWidth = 90,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6),
            IsDefault = true,
            Foreground = System.Windows.Media.Brushes.White,
        };
        show.SetResourceReference(BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(show, "search");
        show.Click += async (_, _) => await LoadAsync();
        filters.Children.Add(show);
        header.Children.Add(_cards);
        // The status line is docked before the tabs are added, because DockPanel gives the last
        // child the remaining space and the tabs must get it.
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        var tabs = new TabControl { Name = "RepairReportTabs" };
        tabs.Items.Add(new TabItem { Header = T("ملخص الفنيين", "By technician"), Content = _summary });
        tabs.Items.Add(new TabItem { Header = T("تفاصيل الصيانات", "Repairs"), Content = _details });
        root.Children.Add(tabs);
        // Double-clicking a technician row drills down: it selects that technician in the filter,
        // switches to the Repairs tab and reloads.
        _summary.MouseDoubleClick += async (_, _) =>
        {
            // The drill-down is skipped when nothing is selected or the technician filter is
            // hidden, since hidden users cannot change the filter.
            if (_summary.SelectedItem is not SummaryRow row || _technicianField.Visibility != Visibility.Visible)
            {
                return;
            }

            _technician.SelectedValue = row.Line.TechnicianId;
            tabs.SelectedIndex = 1;
            await LoadAsync();
        };
        // Sets the dates before Loaded fires, so the first LoadAsync already has a range.
        Month(false);
        Loaded += async (_, _) =>
        {
            if (AppServices.Get<ICurrentUser>().HasPermission("reports.view"))
            {
                try
                {
                    var technicians = await AppServices.Get<IRepairOrderService>().TechniciansAsync(true);
                    // An "All technicians" entry with a null Id is put first and selected. That
                    // null becomes the filter's technician value, meaning no technician
                    // restriction is passed.
                    _technician.ItemsSource = technicians.Select(x => new Choice(x.UserId, x.Name))
                        .Prepend(new Choice(null, T("كل الفنيين", "All technicians"))).ToList();
                    _technician.SelectedIndex = 0;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException) { Status(UiLanguage.Pick(exception.Message)!, true); }
            }
            else
            {
                // Without "reports.view" the filter stays unset (null) and is hidden. The load
                // still runs, and the status shows the own-repairs note when report.OwnOnly is
                // set.
                _technicianField.Visibility = Visibility.Collapsed;
            }

            await LoadAsync();
        };
    }

    private void Month(bool previous)
    {
        // Example for This month: if today is the 15th, the range is the 1st to the 15th. Last
        // month starts one month before this month's 1st and ends the day before this month's 1st,
        // so months of any length end correctly.
        var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
        var first = new DateTime(today.Year, today.Month, 1);
        if (previous)
        {
            first = first.AddMonths(-1);
            _from.SelectedDate = first;
            _to.SelectedDate = first.AddMonths(1).AddDays(-1);
        }
        else
        {
            _from.SelectedDate = first;
            _to.SelectedDate = today;
        }
    }

    internal async Task LoadAsync()
    {
        // With no current user id, nothing is loaded and the screen stays as it was.
        if (AppServices.Get<ICurrentUser>().UserId is not { } actor)
        {
            return;
        }

        try
        {
            // A missing From date becomes today, and a missing To date copies From, giving a
            // single-day range.
            var from = _from.SelectedDate ?? DateTime.Today;
            var to = _to.SelectedDate ?? from;
            var report = await AppServices.Get<IRepairOrderService>().ReportAsync(
                new RepairReportFilter(from, to, _technician.SelectedValue as Guid?), actor);
            Report = report;
            Build(report);
            // Any failure below is shown in the status line in the error colour, except
            // OutOfMemoryException, which propagates.
            Status(report.OwnOnly ? T("تعرض صيانتك فقط.", "Showing your own repairs.") : string.Empty, false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Status(UiLanguage.Pick(exception.Message)!, true); }
    }

    private void Build(RepairReport report)
    {
        // Parts cost and profit columns and cards appear only when some detail row has a profit
        // value or some technician is flagged ProfitMissing. Otherwise they are left out entirely.
        var byShop = report.Rows.Any(x => x.Profit.HasValue) || report.Technicians.Any(x => x.ProfitMissing);
        // Columns are cleared and rebuilt on every load because the column set depends on byShop.
        // Without clearing, each load would append duplicates.
        _summary.Columns.Clear();
        _details.Columns.Clear();
        Column(_summary, T("الفني", "Technician"), nameof(SummaryRow.Technician), 100, true);
        Column(_summary, T("الصيانات", "Repairs"), nameof(SummaryRow.Repairs), 85, number: true);
        Column(_summary, T("إعادة صيانة", "Reworks"), nameof(SummaryRow.Reworks), 95, number: true);
        Column(_summary, T("عادت بالضمان", "Back under warranty"), nameof(SummaryRow.Returns), 110, number: true);
        Column(_summary, T("الإيراد", "Revenue"), nameof(SummaryRow.Revenue), 115, money: true);
        if (byShop)
        {
            Column(_summary, T("تكلفة القطع", "Parts cost"), nameof(SummaryRow.PartsCost), 115, money: true);
            Column(_summary, T("الربح", "Profit"), nameof(SummaryRow.Profit), 115, money: true);
        }

        Column(_summary, T("نسبة الفني", "Commission"), nameof(SummaryRow.Commission), 115, money: true);
        Column(_summary, T("نسب ملغاة", "Cancelled"), nameof(SummaryRow.Cancelled), 105, money: true);

        Column(_details, T("الأمر", "Order"), nameof(DetailRow.Number), 90);
        Column(_details, T("التسليم", "Delivered"), nameof(DetailRow.Delivered), 95);
        Column(_details, T("العميل", "Customer"), nameof(DetailRow.Customer), 140);
        Column(_details, T("الجهاز", "Device"), nameof(DetailRow.Device), 130);
        Column(_details, T("الفني", "Technician"), nameof(DetailRow.Technician), 120);
        Column(_details, T("الفاتورة", "Invoice"), nameof(DetailRow.Invoice), 110);
        Column(_details, T("الإيراد", "Revenue"), nameof(DetailRow.Revenue), 100, money: true);
        Column(_details, T("الأجور", "Labour"), nameof(DetailRow.Labour), 90, money: true);
        if (byShop)
        {
            Column(_details, T("تكلفة القطع", "Parts cost"), nameof(DetailRow.PartsCost), 100, money: true);
            Column(_details, T("الربح", "Profit"), nameof(DetailRow.Profit), 100, money: true);
        }

        Column(_details, T("النسبة", "Rate"), nameof(DetailRow.Percent), 70, number: true);
        Column(_details, T("نسبة الفني", "Commission"), nameof(DetailRow.Commission), 100, money: true);
        Column(_details, T("ملاحظات", "Notes"), nameof(DetailRow.Notes), 100, star: true);

        _summary.ItemsSource = report.Technicians.Select(x => new SummaryRow(x)).ToList();
        _details.ItemsSource = report.Rows.Select(x => new DetailRow(x)).ToList();
        _cards.Children.Clear();
        // Card totals come from the technician summaries, not the detail rows. In the parts cost
        // and profit cards a null technician value counts as 0.
        AddCard(T("الصيانات", "Repairs"), report.Technicians.Sum(x => x.Repairs).ToString(CultureInfo.InvariantCulture));
        AddCard(T("عادت بالضمان", "Back under warranty"), report.Technicians.Sum(x => x.ReturnsUnderWarranty).ToString(CultureInfo.InvariantCulture));
        AddCard(T("الإيراد", "Revenue"), report.Technicians.Sum(x => x.Revenue).ToString("N2", CultureInfo.InvariantCulture));
        if (byShop)
        {
            AddCard(T("تكلفة القطع", "Parts cost"), report.Technicians.Sum(x => x.PartsCost ?? 0).ToString("N2", CultureInfo.InvariantCulture));
            AddCard(T("الربح", "Profit"), report.Technicians.Sum(x => x.Profit ?? 0).ToString("N2", CultureInfo.InvariantCulture));
        }

        AddCard(T("نسب الفنيين", "Commissions"), report.Technicians.Sum(x => x.Commission).ToString("N2", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A static factory used by the field initializers. Columns are added only through Column, so
    /// auto-generation is off.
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
        MinRowHeight = 30,
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Money columns use "N2" with invariant culture and are right-aligned. Plain numbers are
    /// centred. Both are forced left-to-right so digits read correctly in the Arabic layout. Text
    /// columns are trimmed with an ellipsis. A star column fills the remaining width and ignores
    /// width. Every column keeps at least 60 pixels.
    /// </summary>
    private static void Column(DataGrid grid, string header, string path, double width = 100, bool star = false, bool number = false, bool money = false)
    {
        var binding = new System.Windows.Data.Binding(path)
        {
            StringFormat = money ? "N2" : null,
            ConverterCulture = CultureInfo.InvariantCulture,
        };
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(6, 0, 6, 0)));
        if (number || money)
        {
            style.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, money ? TextAlignment.Right : TextAlignment.Center));
        }
        else
        {
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        }

        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = binding,
            ElementStyle = style,
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            MinWidth = 60,
        });
    }

    /// <summary>
    /// Errors use the theme's error brush. Other messages use a fixed grey created on each call.
    /// </summary>
    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : new SolidColorBrush(Color.FromRgb(98, 113, 109));
    }

    /// <summary>
    /// Appends one label/value tile to the card strip. The value is forced left-to-right and
    /// left-aligned, so formatted figures such as "1,234.50" keep their order in a right-to-left
    /// window.
    /// </summary>
    private void AddCard(string label, string value)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 6),
            MinWidth = 130,
        };
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = label, FontSize = 12 },
                new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.Bold, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left },
            },
        };
        _cards.Children.Add(card);
    }

    /// <summary>
    /// A technician option in the filter. A null Id stands for all technicians.
    /// </summary>
    internal sealed record Choice(Guid? Id, string Name);

    /// <summary>
    /// A view wrapper over a technician summary. The grid binds to these property names through
    /// nameof, so renaming a property here keeps the columns in step.
    /// </summary>
    internal sealed record SummaryRow(RepairTechnicianSummary Line)
    {
        public string Technician => Name(Line.Technician);
        public int Repairs => Line.Repairs;
        public int Reworks => Line.Reworks;
        public int Returns => Line.ReturnsUnderWarranty;
        public decimal Revenue => Line.Revenue;
        public decimal? PartsCost => Line.PartsCost;
        public decimal? Profit => Line.Profit;
        public decimal Commission => Line.Commission;
        public decimal Cancelled => Line.CancelledCommission;
    }

    internal sealed record DetailRow(RepairReportRow Line)
    {
        public string Number => Line.Number;
        /// <summary>
        /// The delivery time is converted with BusinessPeriod.Local and then formatted as
        /// year/month/day in invariant culture, independent of the UI language.
        /// </summary>
        public string Delivered => BusinessPeriod.Local(Line.DeliveredAtUtc).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        public string Customer => Line.CustomerName;
        public string Device => Line.Device;
        public string Technician => Name(Line.Technician);
        public string Invoice => Line.SalesInvoiceNumber;
        public decimal Revenue => Line.Revenue;
        public decimal Labour => Line.Labour;
        public decimal? PartsCost => Line.PartsCost;
        public decimal? Profit => Line.Profit;
        /// <summary>
        /// Shows at most two decimals without trailing zeros: 12.50 becomes "12.5%" and 10 becomes
        /// "10%".
        /// </summary>
        public string Percent => Line.CommissionPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        public decimal Commission => Line.Commission;
        /// <summary>
        /// Only the notes that apply are joined, because null entries are filtered out. For
        /// example, a rework with two warranty returns shows "Rework of &lt;number&gt;  •  Back
        /// under warranty 2", and a row with no notes shows an empty cell.
        /// </summary>
        public string Notes => string.Join("  •  ", new[]
        {
            Line.Rework ? T("إعادة صيانة للأمر ", "Rework of ") + Line.ReworkOfNumber : null,
            Line.ReturnsUnderWarranty > 0 ? T($"عاد بالضمان {Line.ReturnsUnderWarranty}", $"Back under warranty {Line.ReturnsUnderWarranty}") : null,
            Line.CommissionCancelled ? T("النسبة ملغاة: ", "Commission cancelled: ") + Line.CommissionCancelReason : null,
        }.Where(x => x != null));
    }
}
