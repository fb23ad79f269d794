/*
 * Builds and drives the sales history window. The constructor reshapes the XAML layout in code,
 * adding employee, payment and sending-status filters, extra grid columns, a totals bar and a
 * preview dialog. Every filter change goes through RefreshSafely, which runs LoadAsync one at a
 * time behind a semaphore and a version counter. LoadAsync reads the fiscal mode, fetches up to
 * 300 documents, filters them by payment method on the client, loads discounts, arranges columns
 * and fills the grid and totals. Selecting a row fetches its receipt from the service that matches
 * its type, and the action buttons open return, debit, edit, exchange or print flows, reloading
 * the list when a dialog reports success.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class SalesHistoryWindow : Window
{
    /// <summary>
    /// Payment methods with the Arabic and English names used in payment summaries. ReadPayments
    /// accepts either name, and this order sets the order of methods in the summary text, the
    /// payment filter list and the totals bar.
    /// </summary>
    private static readonly (PaymentMethod Code, string Arabic, string English)[] Methods =
    [
        (PaymentMethod.Cash, "نقدي", "Cash"),
        (PaymentMethod.Card, "شبكة", "Card"),
        (PaymentMethod.Transfer, "تحويل", "Transfer"),
        (PaymentMethod.Credit, "آجل", "Credit"),
        (PaymentMethod.Installment, "تقسيط", "Installments")
    ];
    private readonly ISalesService _sales;
    private readonly IApplicationSettingsService _settings;
    private readonly ICurrentUser _user;
    /// <summary>
    /// Holds the pending search-box delay; each keystroke cancels the previous one and replaces it.
    /// </summary>
    private CancellationTokenSource? _delay;
    /// <summary>
    /// Receipt of the selected row. It is null until its fetch finishes and is cleared on every new
    /// selection or reload, and preview and print refuse to run while it is null.
    /// </summary>
    private SaleReceipt? _receipt;
    /// <summary>
    /// Bumped by every selection and every reload, so a receipt fetch that finishes late is
    /// discarded instead of overwriting the current details.
    /// </summary>
    private int _selectionVersion;
    /// <summary>
    /// True when the Fiscal.Mode setting equals "Phase2". It shows the sending-status filter and
    /// lines and raises the number column's minimum width.
    /// </summary>
    private bool _phaseTwo;
    /// <summary>
    /// Safe-delete button added beside the return button; LoadAsync collapses it again on every
    /// reload.
    /// </summary>
    private readonly Button _delete = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Discount column inserted into the history grid. It stays hidden until LoadDiscountsAsync
    /// finds a nonzero discount, and rows with no discount show a dash.
    /// </summary>
    private readonly DataGridTextColumn _discountColumn = new()
    {
        Header = UiLanguage.T("الخصم", "Discount"),
        Binding = new Binding("Discount") { StringFormat = "N2", TargetNullValue = "—" },
        Width = 70,
        MinWidth = 65,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Discount per document id from the last load; documents missing from it count as zero in the
    /// totals.
    /// </summary>
    private IReadOnlyDictionary<Guid, decimal> _discounts = new Dictionary<Guid, decimal>();
    /// <summary>
    /// Employee filter. Its first entry has a null id, meaning all employees.
    /// </summary>
    private readonly ComboBox _employees = new()
    {
        Name = "HistoryEmployeeFilter",
        DisplayMemberPath = "Name",
        SelectedValuePath = "Id"
    };
    /// <summary>
    /// Payment filter whose selected value is a PaymentChoice code: empty for all, "Mixed", or a
    /// PaymentMethod name.
    /// </summary>
    private readonly ComboBox _payments = new()
    {
        Name = "HistoryPaymentFilter",
        DisplayMemberPath = "Text",
        SelectedValuePath = "Code"
    };
    /// <summary>
    /// Starts disabled and is enabled only while a plain sale is selected.
    /// </summary>
    private readonly Button _exchange = new() { Name = "ExchangeButton", IsEnabled = false };
    private readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    /// <summary>
    /// Totals bar under the grid. It stays null until InstallHistoryTotals runs, and
    /// ShowHistoryTotals does nothing before then.
    /// </summary>
    private WrapPanel? _historyTotals;
    /// <summary>
    /// Branch and terminal selector. It is only created when the server supports history filters
    /// and the user holds a reporting permission, so it can stay null despite the initializer;
    /// every use therefore goes through ?. or a parent check.
    /// </summary>
    private OperationSourceSelector _source = null!;
    /// <summary>
    /// Set while the employee list is being filled, so the SelectionChanged raised by selecting its
    /// first entry does not start a nested refresh.
    /// </summary>
    private bool _employeeLoading;
    /// <summary>
    /// Allows only one LoadAsync to run at a time.
    /// </summary>
    private readonly SemaphoreSlim _reads = new(1, 1);
    /// <summary>
    /// Number of the latest refresh request. A queued refresh that is no longer the latest skips
    /// its load.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Rows last passed to ArrangeHistoryColumns, kept so a resize can re-check column visibility
    /// without reloading.
    /// </summary>
    private IReadOnlyList<SaleHistoryItem> _densityRows = [];
    /// <summary>
    /// Sending-status filter. Its panel is shown only in phase two, and its value is sent to the
    /// server only then.
    /// </summary>
    private readonly ComboBox _fiscalStates = FiscalStatusUi.Selector(true);
    private StackPanel _statusPanel = null!;
    private DataGridTemplateColumn _numberColumn = null!;
    private Border _details = null!;
    private StackPanel _receiptTotals = null!;
    /// <summary>
    /// Read once at construction. When false, the older unfiltered search is used and the employee
    /// and sending-status filters are disabled.
    /// </summary>
    private readonly bool _enhancedHistory = CentralClientRuntime.Supports("history-filters");
    /// <summary>
    /// Sets compact fixed widths on the known text columns by binding path and lets the payment
    /// column take the remaining star width up to 220. It also hooks grid resizes to
    /// ArrangeHistoryColumns. It must run after the constructor creates _numberColumn, because it
    /// sets that column's width.
    /// </summary>
    private void InstallHistoryDensity()
    {
        foreach (var column in InvoicesGrid.Columns.OfType<DataGridTextColumn>())
        {
            // Columns are recognised by binding path rather than position, because the constructor
            // inserts columns and shifts their indexes.
            var path = (column.Binding as Binding)?.Path?.Path;
            var width = path switch
            {
                "State" => 75,
                "EmployeeName" => 85,
                "DateText" => 110,
                "GrandTotal" => 80,
                "DueTotal" => 60,
                "OriginalNumber" => 80,
                _ => 0
            };
            // A width of zero means the column keeps its current width.
            if (width > 0)
                column.Width = width;
            if (path == "PaymentSummary")
            {
                column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                column.MaxWidth = 220;
            }
        }
        _numberColumn.Width = 95;
        // The handler reuses the last loaded rows, so resizing only toggles visibility and never
        // reloads.
        InvoicesGrid.SizeChanged += (_, _) => ArrangeHistoryColumns(_densityRows);
    }

    /// <summary>
    /// Shows or hides optional columns based on the available width and on what the rows contain.
    /// For example, with a grid 1050 wide the employee column shows (950 or more), the
    /// original-invoice column shows only if some row has a source invoice number (1000 or more),
    /// and the memo column stays hidden (below 1120).
    /// </summary>
    private void ArrangeHistoryColumns(IReadOnlyList<SaleHistoryItem> rows)
    {
        _densityRows = rows;
        // Before the first layout pass ActualWidth is zero, so the window width minus 40 is used
        // as an estimate instead.
        var tableWidth = InvoicesGrid.ActualWidth > 0 ? InvoicesGrid.ActualWidth : Width - 40;
        foreach (var column in InvoicesGrid.Columns.OfType<DataGridTextColumn>())
        {
            var path = (column.Binding as Binding)?.Path?.Path;
            if (path == "InternalMemo")
                column.Visibility = tableWidth >= 1120 && rows.Any(x => !string.IsNullOrWhiteSpace(x.InternalMemo))
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            if (path == "OriginalNumber")
                column.Visibility = tableWidth >= 1000 && rows.Any(x => !string.IsNullOrWhiteSpace(x.SourceInvoiceNumber))
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            if (path == "EmployeeName")
                column.Visibility = tableWidth >= 950 ? Visibility.Visible : Visibility.Collapsed;
        }
        // In phase two the number column also carries the sending status lines, so it needs a
        // larger minimum width.
        _numberColumn.MinWidth = _phaseTwo ? 140 : 85;
        // Columns remain user-resizable; a manual adjustment must not be
        // overwritten when the grid height or items change.
    }

    /// <summary>
    /// Fetches discounts for the given document ids only when the server supports
    /// document-presentation-v1. Otherwise the map is empty, and the discount column and total stay
    /// hidden.
    /// </summary>
    private async Task LoadDiscountsAsync(IReadOnlyList<SaleHistoryItem> rows, CancellationToken ct)
    {
        IReadOnlyDictionary<Guid, decimal> discounts = CentralClientRuntime.Supports("document-presentation-v1")
            ? await AppServices.Get<IDocumentPresentation>().DiscountsAsync(false, [.. rows.Select(x => x.Id)])
            : new Dictionary<Guid, decimal>();
        // A newer refresh may have cancelled this one during the call. Throwing here keeps stale
        // discounts from replacing the current ones.
        ct.ThrowIfCancellationRequested();
        _discounts = discounts;
        _discountColumn.Visibility = _discounts.Values.Any(x => x != 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reworks the layout after the filters have become a WrapPanel. The filters get a scroll
    /// viewer capped at 165 high, the branch selector moves into an expander, and the receipt
    /// details border leaves the layout so the preview dialog can host it. It must run after
    /// InstallHistoryTotals, because the grid's parent is then the totals DockPanel.
    /// </summary>
    private void InstallHistoryLayout(Panel filters)
    {
        var root = (Grid)filters.Parent;
        var filterRow = Grid.GetRow(filters);
        // A WPF element can have only one parent, so it is removed here before it becomes the
        // scroll viewer's content.
        root.Children.Remove(filters);
        var filterScroll = new ScrollViewer
        {
            Content = filters,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 4, 0, 8)
        };
        filters.Margin = new Thickness();
        Grid.SetRow(filterScroll, filterRow);
        root.Children.Add(filterScroll);
        // The terminal/branch scope is moved below the filters as an expander;
        // it follows the selector's own visibility.
        if (_source?.Parent == root)
        {
            // Reached only when the selector exists and sits directly in the root grid.
            var sourceRow = Grid.GetRow(_source);
            root.Children.Remove(_source);
            var expander = new Expander
            {
                Header = UiLanguage.T("الفرع والكاشير", "Branch and terminal"),
                Content = _source,
                Margin = new Thickness(0, 0, 0, 5)
            };
            // The expander hides whenever the selector itself is hidden, so an empty header is
            // never left behind.
            expander.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = _source });
            Grid.SetRow(expander, sourceRow);
            root.Children.Add(expander);
        }
        // The historical details table preserves its complete width. The
        // selected-invoice receipt preview is a dialog raised above the table.
        var detailPanel = InvoicesGrid.Parent as Grid ?? (Grid)((FrameworkElement)InvoicesGrid.Parent).Parent;
        // At this point the grid's parent is the totals DockPanel, so the detail grid is found one
        // level higher. Single expects exactly one Border there, which is the receipt details.
        _details = detailPanel.Children.OfType<Border>().Single();
        detailPanel.Children.Remove(_details);
        // Collapsing the second column to zero width gives the history table the full width.
        detailPanel.ColumnDefinitions[1].Width = new GridLength(0);
        _details.Margin = new Thickness();
        _details.BorderThickness = new Thickness();
        _details.Padding = new Thickness(4);
        // ReceiptTotalText is moved into a stack panel in its old row, so InvoiceTotalsFooter
        // receives both the panel and the text block.
        var totalsParent = (Panel)ReceiptTotalText.Parent;
        var totalsRow = Grid.GetRow(ReceiptTotalText);
        totalsParent.Children.Remove(ReceiptTotalText);
        _receiptTotals = new StackPanel { Name = "HistoryReceiptTotals" };
        Grid.SetRow(_receiptTotals, totalsRow);
        totalsParent.Children.Add(_receiptTotals);
        _receiptTotals.Children.Add(ReceiptTotalText);
        filterScroll.MaxHeight = 165;
        InvoicesGrid.MinColumnWidth = 70;
        LinesGrid.MinColumnWidth = 70;
        ScrollViewer.SetHorizontalScrollBarVisibility(LinesGrid, ScrollBarVisibility.Auto);
        // Star-sized line columns, such as the product name, keep a minimum width of 150. With
        // horizontal scrolling enabled above, a narrow dialog scrolls instead of squeezing them.
        foreach (DataGridColumn column in LinesGrid.Columns)
        {
            if (column.Width.IsStar)
                column.MinWidth = 150;
        }
    }

    /// <summary>
    /// Shows the detached details border in a modal dialog sized to at most 640 by 620 and to fit
    /// within the work area.
    /// </summary>
    private void PreviewInvoice_Click(object sender, RoutedEventArgs e)
    {
        // _details is null until InstallHistoryLayout runs. A null receipt means nothing is
        // selected or its fetch has not finished.
        if (_receipt is null || _details is null)
        {
            MessageBox.Show(this, UiLanguage.T("اختر فاتورة أو مرتجع أولًا.", "Select an invoice or return first."));
            return;
        }

        var root = new DockPanel { Margin = new Thickness(16) };
        var close = new Button
        {
            Content = UiLanguage.T("إغلاق", "Close"),
            IsCancel = true,
            IsDefault = true,
            MinWidth = 110,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        UiStyle.SetIcon(close, "close");
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        // The same details border is reused for every preview and has no parent between previews.
        root.Children.Add(_details);
        var dialog = new Window
        {
            Title = ReceiptNumberText.Text,
            Owner = this,
            Content = root,
            Width = Math.Min(640, SystemParameters.WorkArea.Width - 40),
            Height = Math.Min(620, SystemParameters.WorkArea.Height - 40),
            MinWidth = 420,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            FlowDirection = FlowDirection,
            Name = "InvoicePreviewWindow"
        };
        close.Click += (_, _) => dialog.Close();
        // Detaching the border on close lets the next preview add it to a new dialog. Without this
        // step, adding it again would fail because it would still have a parent.
        dialog.Closed += (_, _) => root.Children.Remove(_details);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Parses a history item's payment summary into signed per-method amounts and a display text.
    /// Parts are separated by " + ", and each is a method name in Arabic or English, then a space
    /// and an invariant-culture amount. Unknown names are ignored, a missing or unreadable amount
    /// counts as zero, and repeated methods are added together. Example: a sale with summary "Cash
    /// 50.00 + Card 30.00" and DueTotal 20 gives Cash 50, Card 30 and Credit 20.
    /// </summary>
    internal static PaymentParts ReadPayments(SaleHistoryItem item)
    {
        var amounts = new Dictionary<PaymentMethod, decimal>();
        // The amount is taken as absolute and then signed, so return amounts are always negative
        // whatever sign the summary text uses.
        var sign = item.IsReturn ? -1 : 1;
        foreach (var part in item.PaymentSummary.Split(" + ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var space = part.IndexOf(' ');
            var name = space < 0 ? part : part[..space];
            var method = Methods.FirstOrDefault(m => m.Arabic == name || m.English == name);
            if (method != default)
            {
                decimal.TryParse(space < 0 ? "0" : part[(space + 1)..],
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
                amounts[method.Code] = amounts.GetValueOrDefault(method.Code) + sign * Math.Abs(amount);
            }
        }
        // Sales due remains accounts receivable, while a fully credit sale may
        // contain no explicit payment settlement.
        if (!item.IsReturn && item.DueTotal > 0 && !amounts.ContainsKey(PaymentMethod.Credit))
            amounts[PaymentMethod.Credit] = item.DueTotal;
        // Example: a return with GrandTotal -100 and summary "Cash 60" gives Cash -60; the
        // residual 100 - 60 = 40 becomes Credit -40.
        if (item.IsReturn)
        {
            // Whatever part of a return was not refunded by a tender method is
            // booked against the customer's credit.
            var residual = Math.Max(0, Math.Abs(item.GrandTotal) - amounts.Values.Sum(Math.Abs));
            if (residual > 0)
                amounts[PaymentMethod.Credit] = -residual;
        }
        // The text follows the order of Methods rather than the order of the summary. A no-break
        // space joins each name to its amount so they do not wrap apart, and with no recognised
        // method the text is a dash.
        var text = string.Join(" + ", Methods.Where(m => amounts.ContainsKey(m.Code))
            .Select(m => $"{UiLanguage.T(m.Arabic, m.English)}\u00A0{amounts[m.Code]:N2}"));
        return new PaymentParts(amounts, text.Length > 0 ? text : "—");
    }
    /// <summary>
    /// Inserts the payment filter as a new third column of the filter grid, shifting later columns
    /// right, and fills it with All, each method, and Mixed. Its selection refreshes only once the
    /// window is loaded, so selecting the first entry here does not trigger a load.
    /// </summary>
    private void InstallPaymentFilter(Grid filters)
    {
        foreach (FrameworkElement child in filters.Children)
        {
            if (Grid.GetColumn(child) >= 2)
                Grid.SetColumn(child, Grid.GetColumn(child) + 1);
        }
        filters.ColumnDefinitions.Insert(2, new ColumnDefinition { Width = new GridLength(150) });
        // The empty code means all methods; FilterPayments treats it the same as a null value.
        _payments.ItemsSource = new[] { new PaymentChoice("", UiLanguage.T("كل طرق الدفع", "All payment methods")) }
            .Concat(Methods.Select(m => new PaymentChoice(m.Code.ToString(), UiLanguage.T(m.Arabic, m.English))))
            .Append(new PaymentChoice("Mixed", UiLanguage.T("مختلط (أكثر من طريقة)", "Mixed (several methods)")))
            .ToList();
        _payments.SelectedIndex = 0;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("طريقة الدفع", "Payment method") });
        panel.Children.Add(_payments);
        Grid.SetColumn(panel, 2);
        filters.Children.Add(panel);
        _payments.SelectionChanged += async (_, _) =>
        {
            if (IsLoaded)
                await RefreshSafely();
        };
        // The payment column is found by binding path and, when present, gets a new header and a
        // wider width.
        var payment = InvoicesGrid.Columns.OfType<DataGridTextColumn>().FirstOrDefault(c =>
            (c.Binding as Binding)?.Path?.Path == "PaymentSummary");
        if (payment is not null)
        {
            payment.Header = UiLanguage.T("طريقة الدفع", "Payment method");
            payment.Width = 220;
        }
    }
    /// <summary>
    /// Gives every filter input and button a height of 36 and bottom alignment, recursing into
    /// panels but skipping their TextBlock labels. Buttons then get extra bottom margin equal to
    /// the largest input bottom margin, so they line up with the input boxes rather than with the
    /// bottom of the labelled panels.
    /// </summary>
    private void AlignFilters(Panel filters)
    {
        var buttons = new List<Button>();
        double inputGap = 0;
        void Align(FrameworkElement field)
        {
            field.VerticalAlignment = VerticalAlignment.Bottom;
            switch (field)
            {
                case Button button:
                    button.Height = 36;
                    button.VerticalContentAlignment = VerticalAlignment.Center;
                    buttons.Add(button);
                    break;
                case Control control:
                    control.Height = 36;
                    control.VerticalContentAlignment = VerticalAlignment.Center;
                    inputGap = Math.Max(inputGap, control.Margin.Bottom);
                    break;
                case Panel panel:
                    foreach (var child in panel.Children.OfType<FrameworkElement>())
                    {
                        if (child is not TextBlock)
                            Align(child);
                    }
                    break;
            }
        }
        foreach (var field in filters.Children.OfType<FrameworkElement>())
            Align(field);
        // The input gap is only known once every field has been visited, so button margins are
        // adjusted in a second pass.
        foreach (var button in buttons)

            button.Margin = new Thickness(button.Margin.Left, button.Margin.Top, button.Margin.Right,
                button.Margin.Bottom + inputGap);
    }

    // A totals bar docked below the history table.
    private void InstallHistoryTotals()
    {
        // The bar starts collapsed; ShowHistoryTotals shows it only to users with the totals
        // permission.
        _historyTotals = new WrapPanel
        {
            Name = "HistoryTotalsBar",
            Margin = new Thickness(0, 6, 0, 4),
            Visibility = Visibility.Collapsed
        };
        // If the grid is not inside a panel, the bar is created but never placed.
        if (InvoicesGrid.Parent is not Panel parent)
            return;
        // The grid's child index and its attached Grid and DockPanel values are copied onto the
        // new host, so the host takes the grid's exact place in the layout.
        var index = parent.Children.IndexOf(InvoicesGrid);
        var row = Grid.GetRow(InvoicesGrid);
        var column = Grid.GetColumn(InvoicesGrid);
        var rowSpan = Grid.GetRowSpan(InvoicesGrid);
        var columnSpan = Grid.GetColumnSpan(InvoicesGrid);
        var dock = DockPanel.GetDock(InvoicesGrid);
        parent.Children.Remove(InvoicesGrid);
        var host = new DockPanel { LastChildFill = true };
        // The bar is added first and docked to the bottom, so the grid, added last, fills the
        // remaining space.
        DockPanel.SetDock(_historyTotals, Dock.Bottom);
        host.Children.Add(_historyTotals);
        host.Children.Add(InvoicesGrid);
        Grid.SetRow(host, row);
        Grid.SetColumn(host, column);
        Grid.SetRowSpan(host, rowSpan);
        Grid.SetColumnSpan(host, columnSpan);
        DockPanel.SetDock(host, dock);
        parent.Children.Insert(index, host);
    }

    // Counts, net total, discounts and per-method sums of the shown documents;
    // visible only to users allowed to see history totals.
    private void ShowHistoryTotals(IReadOnlyList<SaleHistoryItem> shown)
    {
        if (_historyTotals is null)
            return;
        // Cards are rebuilt from scratch on each call, so no old figures remain.
        _historyTotals.Children.Clear();
        _historyTotals.ToolTip = null;
        var allowed = _user.HasPermission("sales.history.totals");
        _historyTotals.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        if (!allowed)
            return;
        // Sales sums every non-return document, including value-increase notes. Returns are summed
        // as positive amounts, so the net is sales minus returns.
        var sales = shown.Where(x => !x.IsReturn).Sum(x => x.GrandTotal);
        var returns = shown.Where(x => x.IsReturn).Sum(x => Math.Abs(x.GrandTotal));

        // Adds one caption-and-value card; name gives the value text block a fixed element name.
        void Pair(string label, string value, string name)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 5, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var caption = new TextBlock
            {
                Text = label,
                Padding = new Thickness(8, 5, 8, 5),
                VerticalAlignment = VerticalAlignment.Center
            };
            var figure = new TextBlock
            {
                Name = name,
                Text = value,
                Padding = new Thickness(9, 5, 9, 5),
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center
            };
            caption.SetResourceReference(TextBlock.FontSizeProperty, "Ui.TableSize");
            figure.SetResourceReference(TextBlock.FontSizeProperty, "Ui.TableSize");
            Grid.SetColumn(figure, 1);
            grid.Children.Add(caption);
            grid.Children.Add(figure);
            var card = new Border
            {
                Child = grid,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            card.SetResourceReference(Border.BackgroundProperty, "GridHeaderBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            _historyTotals!.Children.Add(card);
        }

        // Method totals come from ReadPayments, where return amounts are negative, so returns
        // reduce them. Example: a cash sale of 100 and a cash return of 30 give Cash 70.
        var methodTotals = new Dictionary<PaymentMethod, decimal>();
        foreach (var item in shown)
        {
            foreach (var (method, amount) in ReadPayments(item).Amounts)
                methodTotals[method] = methodTotals.GetValueOrDefault(method) + amount;
        }
        // The invoice count excludes value-increase notes, which get their own card only when some
        // are shown.
        Pair(UiLanguage.T("الفواتير", "Invoices"),
            shown.Count(x => !x.IsReturn && !x.IsDebit).ToString("N0"), "HistoryInvoiceCount");
        Pair(UiLanguage.T("المرتجعات", "Returns"),
            shown.Count(x => x.IsReturn).ToString("N0"), "HistoryReturnCount");
        if (shown.Any(x => x.IsDebit && !x.IsReturn))
            Pair(UiLanguage.T("تصحيح زيادة", "Value increases"),
                shown.Count(x => x.IsDebit && !x.IsReturn).ToString("N0"), "HistoryDebitCount");
        Pair(UiLanguage.T("الإجمالي", "Total"), (sales - returns).ToString("N2"), "HistoryNetTotal");
        // The discount card appears only when some loaded discount is nonzero; shown documents
        // with no entry add zero.
        if (_discounts.Values.Any(x => x != 0))
            Pair(UiLanguage.T("الخصم", "Discount"),
                shown.Sum(x => _discounts.GetValueOrDefault(x.Id)).ToString("N2"), "HistoryDiscountTotal");
        // Every method gets a card, even when its total is zero, in the order of Methods.
        foreach (var method in Methods)
            Pair(UiLanguage.T(method.Arabic, method.English),
                methodTotals.GetValueOrDefault(method.Code).ToString("N2"), "HistoryTotal" + method.Code);
        _historyTotals.ToolTip = UiLanguage.T(
            $"المبيعات {sales:N2} − المرتجعات {returns:N2} = الصافي {sales - returns:N2}",
            $"Sales {sales:N2} − returns {returns:N2} = net {sales - returns:N2}");
    }

    /// <summary>Returns the rows after applying the grid's Mixed/specific-
    /// method filter, with the amount annotation for method filters.</summary>
    private (IReadOnlyList<SaleHistoryItem> Rows, string Note) FilterPayments(IReadOnlyList<SaleHistoryItem> rows)
    {
        // A null or empty selected value means all methods, so the rows pass through unchanged
        // with no note.
        if (_payments.SelectedValue is not string code || string.IsNullOrEmpty(code))
            return (rows, "");
        // Mixed means more than one method after ReadPayments, which counts an unpaid due as
        // credit. Example: a sale paid 50 in cash with 20 due counts as Mixed.
        if (code == "Mixed")
            return (rows.Where(r => ReadPayments(r).Amounts.Count > 1).ToList(), "");
        // Any other code is a PaymentMethod name taken from the choice list, so parsing it back
        // succeeds.
        var method = Enum.Parse<PaymentMethod>(code);
        var matched = rows.Where(r => ReadPayments(r).Amounts.ContainsKey(method)).ToList();
        // The method total is business data; grant the same reporting-value access the table uses.
        if (!_user.HasPermission("sales.history.totals"))
            return (matched, "");
        // The note sums that method's signed amounts, so returns refunded by that method lower it.
        var amount = matched.Sum(r => ReadPayments(r).Amounts[method]);
        var methodName = Methods.First(m => m.Code == method);
        return (matched, UiLanguage.T(
            $" — مجموع {methodName.Arabic}: {amount:N2} ⃁",
            $" — {methodName.English} total: {amount:N2} ⃁"));
    }
    /// <summary>
    /// Adds the exchange button after the return button for users allowed by ProductExchangeWindow.
    /// After a completed exchange it either hands the new item to the owning sale window and
    /// closes, or tells the user to sell the item and reloads the history.
    /// </summary>
    private void InstallExchangeButton()
    {
        if (!ProductExchangeWindow.Allowed(_user))
            return;
        _exchange.Visibility = Visibility.Collapsed;
        // Show the action only when a colour/size range of the product exists;
        // size-less products keep the existing return flow.
        Loaded += async (_, _) =>
        {
            // Any failure while checking for product models, other than running out of memory,
            // leaves the button collapsed.
            try
            {
                _exchange.Visibility = await AppServices.Get<IProductModelService>()
                    .AnyAsync() ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        };
        _exchange.Content = UiLanguage.T("استبدال مقاس/لون", "Exchange size/colour");
        UiStyle.SetIcon(_exchange, "transfer");
        var parent = (Panel)ReturnButton.Parent;
        parent.Children.Insert(parent.Children.IndexOf(ReturnButton) + 1, _exchange);
        // The enabled state follows the selection, because returns and value-increase notes cannot
        // be exchanged.
        InvoicesGrid.SelectionChanged += (_, _) => _exchange.IsEnabled =
            InvoicesGrid.SelectedItem is HistoryRow row && !row.Item.IsReturn && !row.Item.IsDebit;
        _exchange.Click += async (_, _) =>
        {
            if (InvoicesGrid.SelectedItem is not HistoryRow row)
                return;
            var dialog = new ProductExchangeWindow(row.Item.Id, row.Item.InvoiceNumber) { Owner = this };
            // A cancelled dialog, or one that gives no result, changes nothing.
            if (dialog.ShowDialog() != true || dialog.Result is null)
                return;
            // The cashier keeps the common daily workflow: after the credit note,
            // the new item re-enters a sale. Selling owns the next fiscal/pricing work.
            if (Owner is PosWindow sale)
            {
                // The window closes after the item is handed over, so the user continues the sale
                // on the sale screen.
                await sale.AddForExchangeAsync(dialog.Result.NewProductNumber, dialog.Quantity);
                Toast.Show(UiLanguage.T(
                    $"أُرجع الصنف بالإشعار {dialog.Result.CreditNoteNumber} (رُد {dialog.Result.Refund:N2}) وأضيف {dialog.Result.NewProductName} للسلة؛ أكمل البيع.",
                    $"Returned by credit note {dialog.Result.CreditNoteNumber} (refunded {dialog.Result.Refund:N2}); {dialog.Result.NewProductName} is in the cart — complete the sale."));
                Close();
                return;
            }
            // When the owner is not a sale window, the user is told to sell the new item, and the
            // list reloads to show the credit note.
            MessageBox.Show(this, UiLanguage.T(
                $"أُرجع الصنف بالإشعار {dialog.Result.CreditNoteNumber}. بع الصنف الجديد {dialog.Result.NewProductName} (رقم {dialog.Result.NewProductNumber}) من شاشة البيع.",
                $"Returned by credit note {dialog.Result.CreditNoteNumber}. Sell the new item {dialog.Result.NewProductName} (No. {dialog.Result.NewProductNumber}) from the sale screen."), Title);
            await RefreshSafely();
        };
    }
    /// <summary>
    /// Reshapes the XAML layout in a fixed order. Filter columns are added first, then all filters
    /// move into a WrapPanel, grid columns are replaced and added, and the totals bar is installed.
    /// InstallHistoryLayout runs last because it relies on the totals host and on the WrapPanel.
    /// The first load waits for the Loaded event.
    /// </summary>
    public SalesHistoryWindow(ISalesService sales, IApplicationSettingsService settings, ICurrentUser user)
    {
        InitializeComponent();
        _sales = sales;
        _settings = settings;
        _user = user;
        // The search box sits in a stack panel inside the filter grid, so its grandparent is that
        // grid.
        var filters = (Grid)((FrameworkElement)SearchBox.Parent).Parent;
        // The employee filter goes right after the search box; the two date
        // columns are narrowed to make room.
        foreach (FrameworkElement child in filters.Children)
        {
            // After this shift the from and to pickers sit in columns 2 and 3, which are the
            // columns resized below.
            if (Grid.GetColumn(child) >= 1)
                Grid.SetColumn(child, Grid.GetColumn(child) + 1);
        }
        filters.ColumnDefinitions.Insert(1, new ColumnDefinition { Width = new GridLength(180) });
        var transferred = filters.ColumnDefinitions[2];
        var pager = filters.ColumnDefinitions[3];
        transferred.Width = pager.Width = new GridLength(135);
        var employeePanel = new StackPanel();
        employeePanel.Children.Add(new TextBlock { Text = UiLanguage.T("موظف الفاتورة", "Invoice employee") });
        employeePanel.Children.Add(_employees);
        Grid.SetColumn(employeePanel, 1);
        filters.Children.Add(employeePanel);
        // The _employeeLoading check stops the refresh that would otherwise fire while LoadAsync
        // fills the list and selects its first entry.
        _employees.SelectionChanged += async (_, _) =>
        {
            if (IsLoaded && !_employeeLoading)
                await RefreshSafely();
        };
        InstallPaymentFilter(filters);
        // The branch and terminal selector is added only when the server supports history filters
        // and the user may view reports, manage accounts or see dashboard balances.
        if (_enhancedHistory && (user.HasPermission("reports.view")
                || user.HasPermission("accounts.manage")
                || user.HasPermission("dashboard.balances")))
        {
            var root = (Grid)filters.Parent;
            // Every child from row 2 down moves one row lower, freeing row 2 for the selector.
            foreach (UIElement child in root.Children)
            {
                if (Grid.GetRow(child) >= 2)
                    Grid.SetRow(child, Grid.GetRow(child) + 1);
            }
            root.RowDefinitions.Insert(2, new RowDefinition { Height = GridLength.Auto });
            _source = new OperationSourceSelector();
            Grid.SetRow(_source, 2);
            root.Children.Add(_source);
            // The refresh starts without being awaited; RefreshSafely reports its own errors.
            _source.Changed = () =>
            {
                if (IsLoaded)
                    _ = RefreshSafely();
            };
        }
        // The sending-status panel starts collapsed; LoadAsync shows it in phase two.
        var fiscalPanel = new StackPanel
        {
            Width = 195,
            Visibility = Visibility.Collapsed
        };
        _statusPanel = fiscalPanel;
        fiscalPanel.Children.Add(new TextBlock { Text = UiLanguage.T("حالة الإرسال", "Sending status") });
        fiscalPanel.Children.Add(_fiscalStates);
        _fiscalStates.Name = "HistoryFiscalStatusFilter";
        _fiscalStates.SelectionChanged += async (_, _) =>
        {
            if (IsLoaded)
                await RefreshSafely();
        };
        if (!_enhancedHistory)
        {
            // Older central servers do not understand the fiscal/cashier server
            // filters. Keep the control visible but inert instead of pretending
            // it has been applied.
            _employees.IsEnabled = _fiscalStates.IsEnabled = false;
            _employees.ToolTip = _fiscalStates.ToolTip = UiLanguage.T(
                "حدّث الرئيسي لتفعيل فلاتر الموظف والإرسال.",
                "Update the primary to enable employee and sending filters.");
        }
        var rootGrid = (Grid)filters.Parent;
        // Fields are captured in column order before the grid is emptied. With the inserted
        // columns, the order is search, employee, payment, from date, to date, refresh.
        var rows = filters.Children.Cast<FrameworkElement>().OrderBy(Grid.GetColumn).ToList();
        // Clearing the grid detaches the fields so they can be added to the WrapPanel and to the
        // date group.
        filters.Children.Clear();
        var wrap = new WrapPanel { Margin = filters.Margin };
        // The two dates stay side by side; every other filter may wrap onto
        // the next row without separating those controls.
        var dateGroup = new StackPanel { Orientation = Orientation.Horizontal, Width = 380, Margin = new Thickness(0, 0, 4, 6) };
        foreach (FrameworkElement picker in new FrameworkElement[] { FromPicker.Parent as FrameworkElement, ToPicker.Parent as FrameworkElement })
        {
            picker.Width = 184;
            picker.Margin = new Thickness(0, 0, 6, 0);
            dateGroup.Children.Add(picker);
        }
        // The resulting order is search, employee, sending status, the date pair, then the
        // remaining fields (payment and refresh). The date panels are left out of the remainder
        // because they already sit in the date group.
        foreach (var field in rows.Take(2).Concat(new FrameworkElement[] { fiscalPanel, dateGroup })
            .Concat(rows.Skip(2).Where(x => x != FromPicker.Parent && x != ToPicker.Parent)))
        {
            if (field != dateGroup)
            {
                // Fixed widths make the WrapPanel wrap predictably: 225 for search, 195 for
                // sending status, 110 for buttons and 170 for everything else.
                field.Width = field == SearchBox.Parent ? 225
                    : field == employeePanel ? 170
                    : field == fiscalPanel ? 195
                    : field is Button ? 110
                    : 170;
                field.Margin = new Thickness(0, 0, 8, 6);
            }
            wrap.Children.Add(field);
        }
        Grid.SetRow(wrap, Grid.GetRow(filters));
        rootGrid.Children.Remove(filters);
        rootGrid.Children.Add(wrap);
        AlignFilters(wrap);
        // The plain number column is replaced by a template column, which can show the sending
        // status and fiscal number under the invoice number.
        InvoicesGrid.Columns.RemoveAt(0);
        _numberColumn = new DataGridTemplateColumn
        {
            Header = UiLanguage.T("رقم الفاتورة", "Invoice number"),
            CellTemplate = (DataTemplate)FindResource("HistoryInvoiceNumber"),
            Width = new DataGridLength(120)
        };
        InvoicesGrid.Columns.Insert(0, _numberColumn);
        PreviewInvoiceButton.Content = UiLanguage.T("معاينة", "Preview");
        PreviewInvoiceButton.ToolTip = UiLanguage.T("عرض الفاتورة المحددة في نافذة (أو انقر عليها مرتين)", "Show the selected invoice in a window (or double-click it)");
        _delete.Content = UiLanguage.T("حذف آمن", "Safe delete");
        ((Panel)ReturnButton.Parent).Children.Add(_delete);
        // Safe delete applies only to plain sales and requires a reason from the user. The button
        // stays disabled until the delete and the reload finish, so a second click cannot start a
        // second delete.
        _delete.Click += async (_, _) =>
        {
            if (InvoicesGrid.SelectedItem is not HistoryRow row || row.Item.IsReturn || row.Item.IsDebit)
                return;
            var reason = CleanupConfirmation.Reason(this, row.Item.InvoiceNumber);
            if (reason is null)
                return;
            _delete.IsEnabled = false;
            try
            {
                await AppServices.Get<IDocumentService>().DeleteAsync(false, row.Item.Id, reason);
                await RefreshSafely();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, UiLanguage.Pick(ex.Message));
            }
            finally
            {
                _delete.IsEnabled = true;
            }
        };
        ReturnButton.Content = UiLanguage.T("إرجاع", "Return");
        InstallExchangeButton();
        DebitButton.Content = UiLanguage.T("تصحيح زيادة", "Value increase");
        EditNonTaxButton.Content = UiLanguage.T("تعديل بيع غير ضريبي", "Edit non-tax sale");
        // Period/employee/invoice are standard dimensions in a historical ledger.
        // The source of a historical return or debit must therefore remain clear.
        InvoicesGrid.Columns.Insert(0, new DataGridTextColumn
        {
            Header = UiLanguage.T("النوع / الحالة", "Type / status"),
            Binding = new Binding("State"),
            Width = new DataGridLength(95)
        });
        InvoicesGrid.Columns.Add(new DataGridTextColumn
        {
            Header = UiLanguage.T("الفاتورة الأصلية", "Original invoice"),
            Binding = new Binding("OriginalNumber"),
            Width = new DataGridLength(95)
        });

        InvoicesGrid.Columns.Add(new DataGridTextColumn
        {
            Header = UiLanguage.T("ملاحظات / بيان الفاتورة", "Notes / invoice description"),
            Binding = new Binding("InternalMemo"),
            Width = new DataGridLength(0.8, DataGridLengthUnitType.Star)
        });

        InvoicesGrid.Columns.Insert(2, new DataGridTextColumn
        {
            Header = UiLanguage.T("الموظف", "Employee"),
            Binding = new Binding("EmployeeName"),
            Width = new DataGridLength(95)
        });
        // After these inserts the columns run: type/status, number, employee, date, customer,
        // discount, total, due, payment, original invoice, notes.
        InvoicesGrid.Columns.Insert(5, _discountColumn);
        // Must follow the column inserts, because it sizes columns by binding path and sets the
        // number column's width.
        InstallHistoryDensity();
        ((Panel)ReturnButton.Parent).Children.Add(_count);
        InstallHistoryTotals();
        // Let the history grid scroll horizontally when its columns exceed the width.
        ScrollViewer.SetHorizontalScrollBarVisibility(InvoicesGrid, ScrollBarVisibility.Auto);
        // Rows size to their content so wrapped descriptions are shown whole.
        InvoicesGrid.RowHeight = double.NaN;
        LinesGrid.RowHeight = double.NaN;
        TableAlignment.Center(InvoicesGrid, "invoice-history-v5");
        TableAlignment.Center(LinesGrid, "invoice-preview");
        // The header style is based on any existing one and binds its font size to the grid's, so
        // headers follow the theme table size set below.
        var headerStyle = new Style(typeof(DataGridColumnHeader), InvoicesGrid.ColumnHeaderStyle);
        headerStyle.Setters.Add(new Setter(Control.FontSizeProperty, new Binding("FontSize") { Source = InvoicesGrid }));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 5, 4, 5)));
        headerStyle.Setters.Add(new Setter(MinHeightProperty, 30.0));
        InvoicesGrid.ColumnHeaderStyle = headerStyle;
        // Grid rows and cells inherit the table font size from the theme resource.
        InvoicesGrid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        LinesGrid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        // Keep the principal series readable even when many compact columns
        // share the desktop width; horizontal scrolling remains available.
        foreach (var column in InvoicesGrid.Columns)
            column.MinWidth = column.Width.IsStar ? 80 : Math.Min(75, column.Width.Value);
        // The loop above sets fixed columns' minimum to their width, capped at 75, so a 60-wide
        // due column gets 60. The date and payment columns then get larger minimums so their text
        // stays readable.
        InvoicesGrid.Columns.First(x => x is DataGridTextColumn t && (t.Binding as Binding)?.Path?.Path == "DateText").MinWidth = 110;
        InvoicesGrid.Columns.First(x => x is DataGridTextColumn t && (t.Binding as Binding)?.Path?.Path == "PaymentSummary").MinWidth = 145;

        // Money and time values should never wrap into illegible parts.
        foreach (var column in InvoicesGrid.Columns.OfType<DataGridTextColumn>().Where(c =>
            (c.Binding as Binding)?.Path?.Path is "DateText" or "GrandTotal" or "DueTotal"))
        {
            var style = new Style(typeof(TextBlock), column.ElementStyle);
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
            style.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
            column.ElementStyle = style;
        }
        // Double-clicking a row opens the preview. Clicks on headers or empty space do not resolve
        // to a row container and are ignored.
        InvoicesGrid.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is FrameworkElement source
                && ItemsControl.ContainerFromElement(InvoicesGrid, source) is DataGridRow)
                PreviewInvoice_Click(InvoicesGrid, new RoutedEventArgs());
        };
        // Runs after the other layout changes, because it needs the WrapPanel and the totals host
        // created above.
        InstallHistoryLayout(wrap);

        foreach (var column in InvoicesGrid.Columns.OfType<DataGridTextColumn>())
        {
            var path = (column.Binding as Binding)?.Path?.Path;
            if (path is "CustomerName" or "InternalMemo")
            {
                // Free-size columns keep a readable but proportionate table.
                column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                column.MinWidth = 80;
                column.MaxWidth = 180;
            }
        }

        // The first load runs once the window has loaded; the IsLoaded checks in the filter
        // handlers stop earlier selection changes from loading.
        Loaded += async (_, _) => await RefreshSafely();
    }

    /// <summary>
    /// Loads the history for one refresh. It reads the fiscal mode, fills the employee list on the
    /// first run, and queries at most 300 documents with the current filters. It then clears the
    /// selection and details, filters payments on the client, loads discounts, arranges columns and
    /// fills the grid, totals and count. Cancellation is checked after the awaits, so a superseded
    /// load stops before it fills the grid.
    /// </summary>
    private async Task LoadAsync(CancellationToken ct = default)
    {
        _phaseTwo = await _settings.GetAsync("Fiscal.Mode", ct) == "Phase2";
        _statusPanel.Visibility = _phaseTwo ? Visibility.Visible : Visibility.Collapsed;
        _numberColumn.Header = _phaseTwo
            ? UiLanguage.T("رقم الفاتورة / حالة الإرسال", "Invoice number / sending status")
            : UiLanguage.T("رقم الفاتورة", "Invoice number");
        // Employees are loaded only on the first refresh; later refreshes keep the chosen
        // employee.
        if (_employees.ItemsSource is null)
        {
            _employeeLoading = true;
            try
            {
                // Without server support the list holds only the All entry.
                var employees = _enhancedHistory
                    ? await _sales.GetHistoryEmployeesAsync(ct)
                    : [];
                _employees.ItemsSource = employees
                    .Select(x => new EmployeeChoice(x.Id, x.Name))
                    .Prepend(new EmployeeChoice(null, UiLanguage.T("كل الموظفين", "All employees")))
                    .ToArray();
                _employees.SelectedIndex = 0;
            }
            finally
            {
                _employeeLoading = false;
            }
        }
        // The enhanced search sends employee, branch scope and, only in phase two, sending status.
        // The older search takes only text and dates.
        var rows = _enhancedHistory
            ? await _sales.SearchHistoryFilteredAsync(new SaleHistoryFilter(
                SearchBox.Text, FromPicker.SelectedDate, ToPicker.SelectedDate,
                (_employees.SelectedItem as EmployeeChoice)?.Id,
                300, _source?.Filter)
            {
                FiscalState = _phaseTwo ? _fiscalStates.SelectedValue as string : null
            }, ct)
            : await _sales.SearchHistoryAsync(SearchBox.Text, FromPicker.SelectedDate, ToPicker.SelectedDate, 300, ct);
        ct.ThrowIfCancellationRequested();
        // Bumping the selection version makes any receipt fetch still running for the old rows
        // discard its result.
        _receipt = null;
        _selectionVersion++;
        LinesGrid.ItemsSource = null;
        ReceiptInfoText.Text = "";
        ReceiptTotalText.Text = "";
        ReceiptNumberText.Text = UiLanguage.T("اختر فاتورة أو مرتجع", "Select an invoice or return");
        var loaded = rows.Count;
        // The payment filter runs on the loaded rows (at most 300), so fewer rows may be shown
        // than were loaded.
        var (shown, paymentNote) = FilterPayments(rows);
        await LoadDiscountsAsync(shown, ct);
        ct.ThrowIfCancellationRequested();
        // The column set depends on the loaded rows; decide it (and recompute
        // the totals) against the rows that will actually be displayed.
        ArrangeHistoryColumns(shown);
        InvoicesGrid.ItemsSource = shown.Select(x => new HistoryRow(x)
        { ShowFiscal = _phaseTwo, Discount = _discounts.TryGetValue(x.Id, out var discount) ? discount : null }).ToList();
        ReturnButton.IsEnabled = false;
        PreviewInvoiceButton.IsEnabled = false;
        DebitButton.IsEnabled = false;
        EditNonTaxButton.Visibility = Visibility.Collapsed;
        ShowHistoryTotals(shown);
        // The limit note appears when the server returned exactly 300 rows, meaning more documents
        // may match.
        _count.Text = shown.Count + UiLanguage.T(" مستند", " documents")
            + paymentNote
            + (loaded == 300 ? UiLanguage.T(" — أول300؛ ضيّق الفترة للمزيد", " — first 300; narrow the period for more") : "");
        _delete.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs one load at a time. Each call takes a new version number, waits for the semaphore, and
    /// loads only if no newer call arrived meanwhile. Example: if calls 2, 3 and 4 queue behind
    /// running load 1, only call 4 loads, while 2 and 3 release without loading. Cancellation is
    /// silent, and other errors are shown in a message box.
    /// </summary>
    private async Task RefreshSafely(CancellationToken ct = default)
    {
        var version = ++_refreshVersion;
        try
        {
            // Passing the token lets a newer keystroke cancel a refresh that is still waiting
            // here.
            await _reads.WaitAsync(ct);
            try
            {
                if (version == _refreshVersion)
                    await LoadAsync(ct);
            }
            finally
            {
                // Released in finally so that a failed load never blocks later refreshes.
                _reads.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // A newer user action (or window shutdown) supersedes this load.
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
    }

    /// <summary>
    /// Debounces typing: each keystroke cancels the previous 200 ms wait, so a search starts only
    /// after a 200 ms pause. The same token goes into RefreshSafely, so further typing also cancels
    /// a search that is still waiting for or running its load.
    /// </summary>
    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
            return;
        _delay?.Cancel();
        var delay = _delay = new CancellationTokenSource();
        try
        {
            await Task.Delay(200, delay.Token);
            await RefreshSafely(delay.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void Date_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            await RefreshSafely();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshSafely();

    /// <summary>
    /// Clears the details and disables the actions, then fetches the receipt from the debit-note,
    /// credit-note or sales service, depending on the row type. The version check after the await
    /// drops results from earlier selections or from before a reload.
    /// </summary>
    private async void Invoice_Selected(object sender, SelectionChangedEventArgs e)
    {
        var version = ++_selectionVersion;
        _receipt = null;
        ReturnButton.IsEnabled = false;
        DebitButton.IsEnabled = false;
        PreviewInvoiceButton.IsEnabled = false;
        EditNonTaxButton.Visibility = Visibility.Collapsed;
        if (InvoicesGrid.SelectedItem is not HistoryRow row)
            return;
        try
        {
            var item = row.Item;
            // Debit is tested before return, so a row marked as both takes the debit-note path.
            var receipt = item.IsDebit
                ? await AppServices.Get<IDebitNoteService>().GetReceiptAsync(item.Id)
                : item.IsReturn
                    ? await AppServices.Get<ICreditNoteService>().GetReceiptAsync(item.Id)
                    : await _sales.GetReceiptAsync(item.Id);
            if (version != _selectionVersion)
                return;
            _receipt = receipt;
            if (!string.IsNullOrWhiteSpace(receipt.Notes))
                ReceiptInfoText.ToolTip = receipt.Notes;
            ReceiptNumberText.Text = (item.IsDebit ? UiLanguage.T("إشعار مدين ", "Debit note ")
                : item.IsReturn ? UiLanguage.T("مرتجع ", "Return ") : UiLanguage.T("فاتورة ", "Invoice ")) + receipt.InvoiceNumber;
            ReceiptInfoText.Text = $"{BusinessPeriod.Local(receipt.InvoiceDateUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}\n{UiLanguage.T("العميل", "Customer")}: {receipt.CustomerName ?? UiLanguage.T("عميل نقدي", "Cash customer")}\n{UiLanguage.T("الموظف", "Employee")}: {receipt.CashierName}\n{row.State}";
            if (!string.IsNullOrWhiteSpace(receipt.Notes))// Displaying only the abbreviated value would prevent cashier auditing and re-entry.
                ReceiptInfoText.Text += "\n" + UiLanguage.T("ملاحظات: ", "Notes: ") + receipt.Notes;
            if (item.IsReturn || item.IsDebit)// A return/debit displays its source invoice.
                ReceiptInfoText.Text += "\n" + UiLanguage.T("الفاتورة الأصلية: ", "Original invoice: ") + item.SourceInvoiceNumber;
            else if (item.ReturnCount > 0)
                ReceiptInfoText.Text += "\n" + UiLanguage.T("إجمالي المرتجع: ", "Returned total: ") + item.ReturnedTotal.ToString("N2") + " ⃁";
            LinesGrid.ItemsSource = receipt.Lines;
            // _receiptTotals is null until InstallHistoryLayout runs. When the receipt's discount
            // total is zero, the line discounts are summed instead, so per-line discounts still
            // appear.
            if (_receiptTotals is not null)
                InvoiceTotalsFooter.Set(_receiptTotals, receipt.Subtotal,
                    receipt.DiscountTotal != 0 ? receipt.DiscountTotal : receipt.Lines.Sum(x => x.Discount),
                    receipt.TaxTotal, receipt.GrandTotal, ReceiptTotalText);
            PreviewInvoiceButton.IsEnabled = true;
            // Returns cannot be returned again. Value-increase notes keep the button enabled and
            // are reversed through ReturnInvoice_Click.
            ReturnButton.IsEnabled = !item.IsReturn && _user.HasPermission("sales.return");
            EditNonTaxButton.Visibility = !item.IsReturn && !item.IsDebit && receipt.Fiscal is null
                && _user.HasPermission("sales.edit") ? Visibility.Visible : Visibility.Collapsed;
            // A value increase needs fiscal data on the receipt, a client that is not remote, a
            // plain sale and the debit permission.
            DebitButton.IsEnabled = !CentralClientRuntime.IsRemote && !item.IsReturn && !item.IsDebit
                && receipt.Fiscal is not null && _user.HasPermission("sales.debit");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
    }


    /// <summary>
    /// Both paths need the return permission. A value-increase note opens its reversal dialog, a
    /// plain sale opens the credit-note dialog, and a selected return prompts the user to pick the
    /// original sale instead. The list reloads only when the dialog reports success.
    /// </summary>
    private async void ReturnInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!_user.HasPermission("sales.return"))
            return;
        if (InvoicesGrid.SelectedItem is HistoryRow debitRow && debitRow.Item.IsDebit)
        {
            if (new DebitReversalWindow(debitRow.Item.Id) { Owner = this }.ShowDialog() == true)
                await RefreshSafely();
            return;
        }
        if (InvoicesGrid.SelectedItem is not HistoryRow { Item.IsReturn: false, Item.IsDebit: false } row)
        {
            MessageBox.Show(this, UiLanguage.T("اختر فاتورة البيع الأصلية أولًا.", "Select the original sales invoice first."));
            return;
        }

        if (new CreditNoteWindow(row.Item.Id) { Owner = this }.ShowDialog() == true)
            await RefreshSafely();
    }

    /// <summary>
    /// Editing is allowed only for a plain sale whose loaded receipt has no fiscal data, and only
    /// with the edit permission. A failed check returns without a message.
    /// </summary>
    private async void EditNonTax_Click(object sender, RoutedEventArgs e)
    {
        if (!_user.HasPermission("sales.edit") || _receipt?.Fiscal is not null
            || InvoicesGrid.SelectedItem is not HistoryRow { Item.IsReturn: false, Item.IsDebit: false } row)
            return;
        if (new NonTaxSaleEditWindow(row.Item.Id) { Owner = this }.ShowDialog() == true)
            await RefreshSafely();
    }

    /// <summary>
    /// Opens the debit-note dialog for a plain sale when the user has the debit permission, and
    /// reloads on success.
    /// </summary>
    private async void DebitInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!_user.HasPermission("sales.debit")
            || InvoicesGrid.SelectedItem is not HistoryRow { Item.IsReturn: false, Item.IsDebit: false } row)
            return;
        if (new DebitNoteWindow(row.Item.Id) { Owner = this }.ShowDialog() == true)
            await RefreshSafely();
    }

    /// <summary>
    /// Reprinting needs both the print and reprint permissions and the POS.AllowReprint setting,
    /// which is read with a default of true. The clicked button is disabled while printing and
    /// re-enabled in finally, even if printing fails.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_receipt is null)
        {
            MessageBox.Show(UiLanguage.T("اختر فاتورة أو مرتجع أولًا.", "Select an invoice or return first."));
            return;
        }
        if (!_user.HasPermission("sales.print") || !_user.HasPermission("sales.reprint")
            || !await UiSettings.Flag(_settings, "POS.AllowReprint", true))
        {
            MessageBox.Show(UiLanguage.T("ليست لديك صلاحية الطباعة.", "No printing permission."));
            return;
        }

        if (sender is Button printButton)
            printButton.IsEnabled = false;
        try
        {
            await InvoiceHistoryPrinting.SalesAsync(_receipt, _settings, this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title);
        }
        finally
        {
            if (sender is Button restored)
                restored.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the sales report as a modal child window, configured for sales before it is shown.
    /// </summary>
    private void SalesReport_Click(object sender, RoutedEventArgs e)
    {
        var details = AppServices.Get<ReportsWindow>();
        details.Configure(ReportKind.Sales);
        details.Owner = this;
        details.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Grid row wrapper over a history item. The column bindings and the invoice number template
    /// bind to these properties, and ShowFiscal and Discount are set once per load.
    /// </summary>
    private sealed record HistoryRow(SaleHistoryItem Item)
    {
        public bool ShowFiscal { get; init; }
        public decimal? Discount { get; init; }
        public string InvoiceNumber => Item.InvoiceNumber;
        public string DateText => BusinessPeriod.Local(Item.InvoiceDateUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        public string CustomerName => Item.CustomerName ?? UiLanguage.T("عميل نقدي", "Cash customer");
        public decimal GrandTotal => Item.GrandTotal;
        public decimal DueTotal => Item.DueTotal;
        /// <summary>
        /// Re-parsed on every read, so the grid shows the same text that ReadPayments produces for
        /// the totals and filters.
        /// </summary>
        public string PaymentSummary => ReadPayments(Item).Text;
        public string OriginalNumber => Item.SourceInvoiceNumber;
        public string InternalMemo => Item.InternalMemo;
        public string EmployeeName => Item.EmployeeName ?? "—";
        /// <summary>
        /// Empty outside phase two; in phase two a missing state reads as unavailable rather than
        /// blank.
        /// </summary>
        public string FiscalSendingText => ShowFiscal
            ? Item.FiscalState is null
                ? UiLanguage.T("حالة الإرسال غير متاحة", "Sending status unavailable")
                : FiscalStatusUi.Text(Item.FiscalState)
            : "";
        public Brush FiscalSendingBrush => FiscalStatusUi.Brush(Item.FiscalState);
        public string FiscalDocumentNumber => Item.FiscalDocumentNumber;
        /// <summary>
        /// Example: a sale of 100 with returns totalling 100 reads Fully returned, while one with
        /// 40 returned reads Has returns. A total of zero or less never counts as fully returned.
        /// </summary>
        public string State => !Item.IsDebit
            ? !Item.IsReturn
                ? Item.ReturnCount == 0
                    ? UiLanguage.T("بيع", "Sale")
                    : Item.GrandTotal > 0 && Item.ReturnedTotal >= Item.GrandTotal
                        ? UiLanguage.T("مرتجع بالكامل", "Fully returned")
                        : UiLanguage.T("يوجد إرجاع", "Has returns")
                : UiLanguage.T("مرتجع", "Return")
            : UiLanguage.T("تصحيح زيادة", "Value increase");
    }

    /// <summary>
    /// Signed amounts by payment method, plus the display text built from them.
    /// </summary>
    internal sealed record PaymentParts(IReadOnlyDictionary<PaymentMethod, decimal> Amounts, string Text);
    /// <summary>
    /// The null id is the All employees entry, which LoadAsync sends as no employee filter.
    /// </summary>
    private sealed record EmployeeChoice(Guid? Id, string Name);

    /// <summary>
    /// Code is empty for all methods, "Mixed", or a PaymentMethod name that FilterPayments parses
    /// back.
    /// </summary>
    private sealed record PaymentChoice(string Code, string Text);
}
