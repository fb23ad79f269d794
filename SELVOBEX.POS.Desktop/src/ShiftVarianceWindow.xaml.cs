/*
 * Lists the pending cash, card and bank differences from closed shifts and the settled history,
 * narrowed by an optional employee, and lets a manager settle one pending difference. Window load,
 * employee change, refresh and approval all run through LoadDataAsync. It holds a one-slot gate
 * while it fills the employee and account lists, fetches the review, caches the rows and calls
 * UpdateTabCounts and ApplyCurrentFilter. Selecting a pending row fills the detail panel and picks
 * an account. Approve_Click then validates, asks for confirmation, settles and reloads.
 * History_Click moves the XAML history grid into one owned window and puts it back when that
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Shifts;

namespace SELVOBEX.POS.Desktop;

public partial class ShiftVarianceWindow : Window
{
    /// <summary>
    /// Pending rows from the last load. Tabs and the employee filter narrow this cache in memory
    /// and never call the service.
    /// </summary>
    private List<ShiftVarianceRow> _allPending = new();
    /// <summary>
    /// Settled rows from the last load, projected by RefreshHistoryRows into the history grid.
    /// </summary>
    private List<ShiftVarianceSettlementDto> _allHistory = new();
    /// <summary>
    /// Set while the history window is open, so a second click activates that window instead of
    /// opening another.
    /// </summary>
    private Window? _historyWindow;
    /// <summary>
    /// Count label inside the history window. It is null while that window is closed, and
    /// RefreshHistoryRows then skips it.
    /// </summary>
    private TextBlock? _historyCount;
    /// <summary>
    /// One-slot gate so only one LoadDataAsync runs at a time. Loads requested meanwhile wait and
    /// run afterwards, one after another.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _loadGate = new(1, 1);
    
    private readonly IShiftVarianceService _varianceService;
    private readonly IFinanceService _financeService;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Picks which pending tab is checked when the window opens.
    /// </summary>
    private readonly bool _showShortageFirst;
    
    /// <summary>
    /// The pending row under review that Approve_Click settles. It is cleared on every refilter and
    /// whenever the grid selection is empty.
    /// </summary>
    private ShiftVarianceRow? _selectedRow;
    /// <summary>
    /// True while the employee list is being filled. The SelectionChanged this raises then does not
    /// queue a second load behind the gate this load already holds.
    /// </summary>
    private bool _loadingEmployees;

    public ShiftVarianceWindow(IShiftVarianceService varianceService, IFinanceService financeService, ICurrentUser currentUser, bool showShortageFirst = true)
    {
        InitializeComponent();
        // NaN row height lets each row size to its content.
        PendingGrid.RowHeight = HistoryGrid.RowHeight = double.NaN;
        ScrollViewer.SetHorizontalScrollBarVisibility(PendingGrid, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(HistoryGrid, ScrollBarVisibility.Auto);
        _varianceService = varianceService;
        _financeService = financeService;
        _currentUser = currentUser;
        _showShortageFirst = showShortageFirst;

        // Checking a tab raises Tab_Checked, but IsLoaded is still false here, so the first filter
        // comes from the first LoadDataAsync.
        if (_showShortageFirst) ShortageTab.IsChecked = true;
        else SurplusTab.IsChecked = true;

        // LoadDataAsync catches its own exceptions, so this async handler does not surface them.
        Loaded += async (_, _) => await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        // Waits asynchronously, so a queued load never blocks the UI thread.
        await _loadGate.WaitAsync();
        try
        {
            // Load the employee list once
            if (EmployeeFilter.ItemsSource == null)
            {
                _loadingEmployees = true;
                try
                {
                    var employees = await _varianceService.GetEmployeesAsync();
                    // An entry with a null Id is placed first and stands for all employees.
                    EmployeeFilter.ItemsSource = employees
                        .Select(x => new EmployeeChoice(x.Id, x.Name))
                        .Prepend(new EmployeeChoice(null, UiLanguage.T("كل الموظفين", "All employees")))
                        .ToArray();
                    EmployeeFilter.SelectedIndex = 0;
                }
                finally { _loadingEmployees = false; }
            }

            // Populate account list dynamically
            var accounts = await _financeService.GetAccountsAsync(false);
            // Only Cash, Bank and Card accounts are offered. The list is rebuilt on every load.
            AccountBox.ItemsSource = accounts.Where(x => x.Type is Domain.Finance.AccountType.Cash or Domain.Finance.AccountType.Bank or Domain.Finance.AccountType.Card).ToList();
            // Picks the first account only when none is selected.
            if (AccountBox.SelectedIndex < 0 && AccountBox.Items.Count > 0) AccountBox.SelectedIndex = 0;
            // Captured before the await so the stale-result check below can compare against it.
            var selectedEmployeeId = (EmployeeFilter.SelectedItem as EmployeeChoice)?.Id;
            var review = await _varianceService.GetReviewAsync(selectedEmployeeId);

            // Ignore the result if the employee changed while the request was in flight.
            if (!Equals((EmployeeFilter.SelectedItem as EmployeeChoice)?.Id, selectedEmployeeId)) return;
            // The early return above still releases the gate in finally. The load queued by the
            // newer selection then fills the data.
            _allPending = review.Pending.ToList();
            _allHistory = review.Settled.ToList();
            UpdateTabCounts();
            ApplyCurrentFilter();
        }
        catch (Exception ex)
        {
            // On failure the cached lists and grids keep their previous contents.
            MessageBox.Show(ex.Message, "تعذر تحميل الفروقات", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _loadGate.Release();
        }
    }

    private async void EmployeeFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored before the window has loaded and while LoadDataAsync is filling the list itself.
        if (IsLoaded && !_loadingEmployees) await LoadDataAsync();
    }

    private void UpdateTabCounts()
    {
        var employeeId = (EmployeeFilter.SelectedItem as EmployeeChoice)?.Id;
        // Counts use the whole cache for the chosen employee, not the current tab. A difference of
        // exactly zero is counted in neither tab.
        var shortages = _allPending.Count(x => x.Difference < 0 && (!employeeId.HasValue || x.EmployeeId == employeeId));
        var surpluses = _allPending.Count(x => x.Difference > 0 && (!employeeId.HasValue || x.EmployeeId == employeeId));
        ShortageTab.Content = $"العجز المعلّق ({shortages})";
        SurplusTab.Content = $"الفائض المعلّق ({surpluses})";
        HistoryTab.Content = $"سجل التسويات ({_allHistory.Count})";
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        if (_historyWindow is not null)
        {
            _historyWindow.Activate();
            return;
        }

        // A WPF element can have only one logical parent. The grid is therefore detached from its
        // XAML panel here and reattached when the dialog closes.
        var original = (Panel)HistoryGrid.Parent;
        original.Children.Remove(HistoryGrid);
        HistoryGrid.Visibility = Visibility.Visible;
        HistoryGrid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");

        // Star-weighted columns with minimum widths scaled to the available screen width.
        var weights = new[] { (1.1, 100.0), (1.0, 90.0), (0.6, 55.0), (0.8, 75.0), (1.2, 100.0), (1.0, 85.0), (0.7, 65.0), (1.0, 85.0), (1.2, 125.0), (1.4, 100.0) };
        // The minimum widths sum to 880. An available width of 700 gives (700-80)/880 ≈ 0.70. A
        // width of 1200 is capped at 1, and 500 is floored at 0.6.
        var ratio = Math.Min(1, Math.Max(0.6, (WindowBoundsPolicy.AvailableArea(this).Width - 80) / weights.Sum(x => x.Item2)));
        // Weights are matched to columns by position, so a column added to the XAML grid needs its
        // own entry here.
        for (var i = 0; i < HistoryGrid.Columns.Count; i++)
        {
            HistoryGrid.Columns[i].Width = new DataGridLength(weights[i].Item1, DataGridLengthUnitType.Star);
            // The third column keeps at least 60. At ratio 0.6 its 55 would become 33, so 60 is
            // used.
            HistoryGrid.Columns[i].MinWidth = i == 2 ? Math.Max(60, weights[i].Item2 * ratio) : weights[i].Item2 * ratio;
        }
        TableAlignment.Center(HistoryGrid, "variance-history-window-v1", true);

        // Finds the approval-time column by its binding path. Single throws unless exactly one
        // column binds ApprovedText.
        var approvalTime = HistoryGrid.Columns.OfType<DataGridTextColumn>().Single(c => (c.Binding as Binding)?.Path?.Path == "ApprovedText");
        // Based on the existing element style so its setters carry over. Left-to-right keeps the
        // date and time in order inside the right-to-left window.
        var timeStyle = new Style(typeof(TextBlock), approvalTime.ElementStyle);
        timeStyle.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
        approvalTime.ElementStyle = timeStyle;

        var root = new DockPanel { Margin = new Thickness(14) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("سجل تسويات فروق المناوبات", "Shift settlement history"),
            FontWeight = FontWeights.Bold,
            FontSize = 18
        });

        var controls = new WrapPanel();
        header.Children.Add(controls);
        var employeeFilter = new ComboBox
        {
            Name = "SettlementHistoryEmployee",
            DisplayMemberPath = "Name",
            SelectedValuePath = "Id",
            Width = 220
        };
        employeeFilter.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ItemsSource") { Source = EmployeeFilter });
        // Shares the main filter's items and selected index two-way. Picking an employee here
        // changes the main filter, which reloads both views.
        employeeFilter.SetBinding(Selector.SelectedIndexProperty, new Binding("SelectedIndex") { Source = EmployeeFilter, Mode = BindingMode.TwoWay });
        controls.Children.Add(employeeFilter);
        var refresh = new Button { Content = UiLanguage.T("تحديث", "Refresh"), MinWidth = 100 };
        controls.Children.Add(refresh);
        // A reload ends in ApplyCurrentFilter, which also refreshes this window's grid and count.
        refresh.Click += async (_, _) => await LoadDataAsync();
        _historyCount = new TextBlock { Margin = new Thickness(0, 4, 0, 0), FontSize = 12 };
        header.Children.Add(_historyCount);

        var close = new Button
        {
            Content = UiLanguage.T("إغلاق", "Close"),
            IsCancel = true,
            MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(HistoryGrid);

        // Sizes the dialog to the work area minus a 24-unit margin, up to 1380 by 760.
        var bounds = WindowBoundsPolicy.AvailableArea(this);
        var dialog = new Window
        {
            Name = "ShiftSettlementHistoryWindow",
            Owner = this,
            Title = UiLanguage.T("سجل التسويات", "Settlement history"),
            Content = root,
            Width = Math.Min(1380, bounds.Width - 24),
            Height = Math.Min(760, bounds.Height - 24),
            MinWidth = Math.Min(800, bounds.Width),
            MinHeight = Math.Min(450, bounds.Height),
            FlowDirection = FlowDirection,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        close.Click += (_, _) => dialog.Close();
        _historyWindow = dialog;
        // Reverses the reparenting. Clearing the count label stops RefreshHistoryRows writing to a
        // discarded element.
        dialog.Closed += (_, _) =>
        {
            root.Children.Remove(HistoryGrid);
            HistoryGrid.Visibility = Visibility.Collapsed;
            original.Children.Add(HistoryGrid);
            _historyWindow = null;
            _historyCount = null;
        };
        // Fills the rows and count before the window first shows.
        RefreshHistoryRows();
        dialog.Show();
    }

    private void RefreshHistoryRows()
    {
        // A missing voucher number is shown as a dash. Approval times are formatted with the
        // invariant culture.
        var rows = _allHistory.Select(x => new VarianceHistoryViewItem(x, Domain.Shifts.ShiftNumberDisplay.Short(x.ShiftNumber), ChannelName(x.Channel), x.Difference, FormatDifference(x.Difference), TreatmentName(x.Treatment), x.AccountName, x.VoucherNumber ?? "—", x.ApprovedByName, RiyadhTime.InRiyadh(x.ApprovedAtUtc).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), x.Reason)).ToList();
        HistoryGrid.ItemsSource = rows;
        foreach (var column in HistoryGrid.Columns.OfType<DataGridBoundColumn>())
        {
            // Shows the account, voucher and approver columns only when at least one row has a
            // real value. For example, if every voucher is null, every cell is a dash and that
            // column collapses.
            if (column.Binding is Binding binding && binding.Path?.Path is "AccountName" or "ApprovedByName" or "VoucherNumber")
            {
                var path = binding.Path.Path;
                column.Visibility = rows.Any(x => !string.IsNullOrWhiteSpace(path == "AccountName" ? x.AccountName : path == "ApprovedByName" ? x.ApprovedByName : x.VoucherNumber) && (path == "AccountName" ? x.AccountName : path == "ApprovedByName" ? x.ApprovedByName : x.VoucherNumber) != "—") ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        if (_historyCount is not null) _historyCount.Text = UiLanguage.T($"{rows.Count} تسوية — أحدث 200 تسوية للموظف المختار", $"{rows.Count} settlements — latest 200 for the selected employee");
    }

    private void ApplyCurrentFilter()
    {

        // Any refilter drops the selection and disables approval, so a hidden row can never be
        // approved.
        _selectedRow = null;
        ApprovalPanel.IsEnabled = false;
        ClearDetailFields();
        
        RefreshHistoryRows();
        PendingGrid.Visibility = Visibility.Visible;
        var isShortage = ShortageTab.IsChecked == true;
        var employeeId = (EmployeeFilter.SelectedItem as EmployeeChoice)?.Id;
        // A zero difference fails the < 0 test, so it is listed under the surplus tab.
        var rows = _allPending.Where(x => (x.Difference < 0) == isShortage && (!employeeId.HasValue || x.EmployeeId == employeeId))
            .Select(x => new PendingVarianceViewItem(x, Domain.Shifts.ShiftNumberDisplay.Short(x.ShiftNumber), ChannelName(x.Channel), x.Expected, x.Actual, x.Difference, FormatDifference(x.Difference), RiyadhTime.InRiyadh(x.ClosedAtUtc).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))).ToList();
        PendingGrid.ItemsSource = rows;
        // The empty message shows when the current tab and employee match no rows.
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unknown channel codes are shown unchanged.
    /// </summary>
    private static string ChannelName(string channel) => channel switch
    {
        "CASH" => "نقدي",
        "CARD" => "شبكة",
        "BANK" => "تحويل/بنك",
        _ => channel
    };

    /// <summary>
    /// Unknown treatment codes are shown unchanged.
    /// </summary>
    private static string TreatmentName(string treatment) => treatment switch
    {
        "ADJUST_BALANCE" => "اعتماد الفرق وتعديل الرصيد",
        "COUNT_ERROR" => "تصحيح خطأ عد ومطابقة",
        "RECOVERED" => "تأكيد استلام تعويض العجز",
        _ => treatment
    };

    /// <summary>
    /// A shortage shows its absolute value; zero and positive amounts show as surplus with a plus
    /// sign. For example, -12.5 shows 12.50 with the shortage label, and 0 shows +0.00.
    /// </summary>
    private static string FormatDifference(decimal diff) => diff < 0 ? $"عجز: {Math.Abs(diff):N2} ⃁" : $"فائض: +{diff:N2} ⃁";

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires only for the newly checked tab. Before load this is skipped because
        // LoadDataAsync applies the filter.
        if (IsLoaded) ApplyCurrentFilter();
    }

    private void PendingGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedItem = PendingGrid.SelectedItem;
        if (selectedItem is PendingVarianceViewItem row)
        {
            _selectedRow = row.Row;
            ApprovalPanel.IsEnabled = true;
            
            DetailShiftText.Text = row.ShiftNumber + "\n" + row.EmployeeName + "\n" + row.TerminalName + " • " + row.BranchName;
            DetailChannelText.Text = row.ChannelText;
            DetailExpectedText.Text = $"{row.Expected:N2} ⃁";
            DetailActualText.Text = $"{row.Actual:N2} ⃁";
            DetailDifferenceText.Text = row.DifferenceDisplay;
            // Shortages use a fixed hex brush. Surpluses use the PrimaryBrush resource.
            DetailDifferenceText.Foreground = row.Difference < 0 
                ? (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#B54708")! 
                : (System.Windows.Media.Brush)FindResource("PrimaryBrush");

            // Smart account matching
            if (AccountBox.Items.Count > 0)
            {
                // Prefers the account stored on the row. Otherwise it takes the first account of
                // the channel's type, with any channel other than CASH or CARD mapped to Bank. If
                // neither matches, the previous choice stays.
                var matched = AccountBox.Items.OfType<AccountItem>().FirstOrDefault(a => a.Id == row.Row.AccountId);
                if (matched is not null) AccountBox.SelectedItem = matched;
                else
                {
                    var channelType = row.Row.Channel == "CASH" ? Domain.Finance.AccountType.Cash : row.Row.Channel == "CARD" ? Domain.Finance.AccountType.Card : Domain.Finance.AccountType.Bank;
                    var matchedChannel = AccountBox.Items.OfType<AccountItem>().FirstOrDefault(a => a.Type == channelType);
                    if (matchedChannel is not null) AccountBox.SelectedItem = matchedChannel;
                }
            }

            var isShortage = row.Difference < 0;
            AdjustHelpText.Text = isShortage
                ? "يُنقص رصيد الحساب المختار بمبلغ العجز ويسجله كمصروف تسوية."
                : "يزيد رصيد الحساب المختار بمبلغ الفائض ويسجله كإيراد تسوية.";
            
            // The recovered option appears only for cash shortages. Adjust is checked again just
            // below, so a recovered choice left from an earlier row is not submitted while hidden.
            RecoveredBorder.Visibility = row.Row.Channel == "CASH" && isShortage ? Visibility.Visible : Visibility.Collapsed;
            
            // Reset options
            AdjustOption.IsChecked = true;
            ReasonBox.Clear();
        }
        else
        {
            _selectedRow = null;
            ApprovalPanel.IsEnabled = false;
            ClearDetailFields();
        }
    }

    /// <summary>
    /// Resets only the text fields. The account choice and difference colour stay as they were.
    /// </summary>
    private void ClearDetailFields()
    {
        DetailShiftText.Text = "—";
        DetailChannelText.Text = "—";
        DetailExpectedText.Text = "0.00 ⃁";
        DetailActualText.Text = "0.00 ⃁";
        DetailDifferenceText.Text = "0.00 ⃁";
        ReasonBox?.Clear();
    }

    private void Treatment_Checked(object sender, RoutedEventArgs e) { }

    /// <summary>
    /// Clearing the selection raises SelectionChanged with no item, which disables the panel and
    /// clears the details.
    /// </summary>
    private void CancelSelection_Click(object sender, RoutedEventArgs e) => PendingGrid.SelectedItem = null;

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        // Settling also needs a signed-in user id, recorded as the approver.
        if (_selectedRow is null || _currentUser.UserId is not { } approverId)
        {
            MessageBox.Show("اختر فرقاً معلّقاً للمراجعة والاعتماد أولاً.");
            return;
        }

        // SelectedValue is the account Id through the combo's SelectedValuePath.
        if (AccountBox.SelectedValue is not Guid accountId)
        {
            MessageBox.Show("اختر الحساب المالي المرتبط بالعملية.");
            return;
        }

        var reason = ReasonBox.Text.Trim();
        // Trimmed first, so whitespace alone fails the three-character minimum.
        if (reason.Length < 3)
        {
            MessageBox.Show("اكتب سبب التسوية ونتيجة المراجعة (3 أحرف على الأقل).");
            ReasonBox.Focus();
            return;
        }

        // RECOVERED is used when neither of the other two options is checked.
        var treatment = AdjustOption.IsChecked == true ? "ADJUST_BALANCE" : CountErrorOption.IsChecked == true ? "COUNT_ERROR" : "RECOVERED";
        var treatmentName = TreatmentName(treatment);

        var confirmResult = MessageBox.Show(
            $"تأكيد اعتماد التسوية:\n\n" +
            $"• المناوبة: {_selectedRow.ShiftNumber}\n" +
            $"• القناة: {ChannelName(_selectedRow.Channel)}\n" +
            $"• الفرق: {FormatDifference(_selectedRow.Difference)}\n" +
            $"• طريقة المعالجة: {treatmentName}\n" +
            $"• الحساب المالي: {((AccountItem)AccountBox.SelectedItem).Name}\n" +
            $"• السبب: {reason}\n\n" +
            "هل تود المتابعة وتطبيق الإجراء؟",
            "تأكيد اعتماد التسوية",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes leaves everything unchanged.
        if (confirmResult != MessageBoxResult.Yes) return;

        try
        {
            // Disabled during the call so a second click cannot submit the same settlement twice.
            ApproveButton.IsEnabled = false;
            await _varianceService.SettleAsync(_selectedRow.ShiftId, _selectedRow.Channel, treatment, accountId, reason, approverId);
            MessageBox.Show("تم اعتماد التسوية وإغلاق الفرق بنجاح.", "تمت المعالجة", MessageBoxButton.OK, MessageBoxImage.Information);
            // The reload removes the settled row and clears the selection. LoadDataAsync reports
            // its own failures, so this catch sees settlement errors.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "تعذر اعتماد التسوية", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ApproveButton.IsEnabled = true;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDataAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A null Id means all employees.
    /// </summary>
    private sealed record EmployeeChoice(Guid? Id, string Name);
}
