/*
 * Runs a shift list window. The constructor arranges, sizes, relabels and hides grid columns by
 * their binding paths, then defers loading to the Loaded event. LoadAsync gathers the user's own
 * shift, recent shifts, optional row labels and provider-variance ids, and merges them into
 * _shiftRows. ApplyShiftFilter then picks the visible subset, restores the selection and writes
 * counts and expected totals. Selecting a row rebuilds the detail panel and decides which action
 * buttons show, and every action that changes data ends in another LoadAsync. The Blind property
 * gates every amount and is re-read from permissions on each use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Shifts;

namespace SELVOBEX.POS.Desktop;

public partial class ShiftWindow : Window
{
    private readonly IShiftService _shifts;
    private readonly IFinanceService _finance;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// The signed-in user's own open shift, or null. Only LoadAsync sets it, and it drives the open
    /// and my-shift buttons, row reselection, and skipping a refresh for that shift.
    /// </summary>
    private ShiftSummary? _current;
    /// <summary>
    /// Unfiltered rows from the last load: open rows first, newest opening first, then closed rows
    /// in service order. ApplyShiftFilter filters this list without reloading.
    /// </summary>
    private IReadOnlyList<ShiftHistoryItem> _shiftRows = Array.Empty<ShiftHistoryItem>();
    /// <summary>
    /// Records whether the open-only column layout is applied, so ApplyShiftFilter changes column
    /// visibility only when the filter moves into or out of the Open choice.
    /// </summary>
    private bool _openOnlyColumns;

    public ShiftWindow(IShiftService shifts, IFinanceService finance, ICurrentUser currentUser)
    {
        // Must run first, because every later step touches controls named in the XAML.
        InitializeComponent();
        _shifts = shifts;
        _finance = finance;
        _currentUser = currentUser;
        // A resource reference rather than a fixed size, so changing the table-size resource later
        // resizes this grid too.
        HistoryGrid.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "Ui.TableSize");
        HistoryGrid.CanUserResizeColumns = true;
        HistoryGrid.CanUserReorderColumns = true;
        // The seven listed paths take display indexes 0 to 6 in this order, and the other columns
        // keep their relative order after them. For example, OpenedText moves from 4 to 2, pushing
        // TerminalName and BranchName to 3 and 4.
        var order = new[] { "Number", "EmployeeName", "OpenedText", "StatusText",
            "CashDifferenceDisplay", "CardDifferenceDisplay", "TransferDifferenceDisplay" };
        // Columns are keyed by binding path. ToDictionary throws on two columns with the same
        // path, and the cast throws on a column without a plain Binding, so each XAML column needs
        // a distinct Binding.
        var columns = HistoryGrid.Columns.OfType<DataGridBoundColumn>()
            .ToDictionary(c => ((System.Windows.Data.Binding)c.Binding!).Path.Path);
        // Indexing throws KeyNotFoundException if a listed path has no column, so this array must
        // match the XAML bindings.
        for (var i = 0; i < order.Length; i++)
            columns[order[i]].DisplayIndex = i;
        // The opened and closed time columns get a 110 floor so timestamps stay readable; all
        // others get 48.
        foreach (var (path, column) in columns)
        {
            // No static MaxWidth: operators may widen or narrow the
            // displayed columns.
            column.MinWidth = path is "OpenedText" or "ClosedText" ? 110 : 48;
            column.CanUserResize = true;
        }
        // English headers are chosen by binding path, and any path not listed keeps its XAML
        // header.
        if (UiLanguage.English)
            foreach (var c in HistoryGrid.Columns.OfType<DataGridBoundColumn>())
            {
                var x = ((c.Binding as System.Windows.Data.Binding)?.Path.Path);
                c.Header = x switch
                {
                    "Number" => "Shift", "EmployeeName" => "Employee", "StatusText" => "Status",
                    "TerminalName" => "Device / cashier", "BranchName" => "Branch",
                    "OpenedText" => "Opened", "ClosedText" => "Closed", "SalesDisplay" => "Sales",
                    "CashActualDisplay" => "Actual cash", "CashDifferenceDisplay" => "Cash difference",
                    "CardActualDisplay" => "Actual card", "CardDifferenceDisplay" => "Card difference",
                    "TransferActualDisplay" => "Actual transfer", "TransferDifferenceDisplay" => "Transfer difference",
                    "ReconcileText" => "Reconciliation", "ApprovalText" => "Closing approval",
                    "Notes" => "Notes", _ => c.Header
                };
            }
        // Reconciliation is a local action for users who manage shifts
        // and may see closing balances.
        if (CentralClientRuntime.IsRemote || Blind ||
            !_currentUser.HasPermission("shifts.manage"))
            ReconcileButton.Visibility = Visibility.Collapsed;
        PreviewClosingButton.Content = UiLanguage.T("معاينة الإقفال / طباعة", "Preview closing / print");
        // Without the closing-balances privilege the amount, sales and
        // reconciliation columns remain hidden.
        if (Blind)
            foreach (var ar in HistoryGrid.Columns.OfType<DataGridTextColumn>().Where(c =>
                     {
                         // Hiding matches substrings, so every path containing Display, Sales or
                         // Reconcile is hidden: all actual and difference columns, SalesDisplay
                         // and ReconcileText. ClosedText and ApprovalText stay visible.
                         var x = ((c as DataGridBoundColumn)?.Binding as System.Windows.Data.Binding)?.Path.Path;
                         return x?.Contains("Display") == true || x?.Contains("Sales") == true || x?.Contains("Reconcile") == true;
                     }))
                ar.Visibility = Visibility.Collapsed;
        TableAlignment.Center(HistoryGrid, "shift-history");
        OpenOwnShiftButton.Content = UiLanguage.T("فتح مناوبة", "Open shift");
        PreviewOpenShiftButton.Content = UiLanguage.T("عرض وإقفال المناوبة", "View and close shift");
        // The filter positions are fixed: 0 all, 1 open, 2 closed. ApplyShiftFilter and
        // MyShift_Click test these indexes directly.
        ShiftStatusFilter.ItemsSource = new[] { UiLanguage.T("كل المناوبات", "All shifts"), UiLanguage.T("المفتوحة", "Open"), UiLanguage.T("المقفلة", "Closed") };
        // Raises SelectionChanged right away, so ApplyShiftFilter first runs against the empty
        // initial row array.
        ShiftStatusFilter.SelectedIndex = 0;
        // Loading waits until the window is shown; an exception from LoadAsync in this async
        // lambda is not caught here.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // With no user id, no current shift is looked up and _current becomes null.
        _current = _currentUser.UserId is { } uid ? await _shifts.GetCurrentAsync(uid) : null;
        bool canOpenShift = _currentUser.HasPermission("shifts.manage");
        OpenOwnShiftButton.Visibility = canOpenShift && _current is null ? Visibility.Visible : Visibility.Collapsed;
        MyCurrentShiftButton.Visibility = canOpenShift && _current is not null ? Visibility.Visible : Visibility.Collapsed;
        // Set even while the button is hidden; with no current shift the number part is empty.
        MyCurrentShiftButton.Content = UiLanguage.T("مناوبتي " + _current?.Number, "My shift " + _current?.Number);
        // Locally the concrete service supplies only closed shifts. Otherwise the general recent
        // list is used, and its open entries are dropped at the merge below.
        var local = CentralClientRuntime.IsRemote ? null : _shifts as SELVOBEX.POS.Persistence.Services.ShiftService;
        var recent = local is null ? await _shifts.GetRecentAsync(50) : await local.GetRecentClosedAsync(50);
        // Labels stay empty unless the runtime supports history labels and the user manages
        // shifts. The local request covers the recent ids plus the current shift's id.
        IReadOnlyDictionary<Guid, string[]> labels = new Dictionary<Guid, string[]>();
        if (CentralClientRuntime.Supports("shift-history-labels") && _currentUser.HasPermission("shifts.manage"))
            if (_currentUser.UserId is { } labelUserId)
                labels = local is null
                    ? await _shifts.GetHistoryLabelsAsync(labelUserId, 50)
                    : await local.GetRegisterLabelsAsync(labelUserId, recent.Select(x => x.Id).Concat(_current is null ? Array.Empty<Guid>() : new[] { _current.Id }).ToArray());
        // Stays empty for blind users, when closing channels are unsupported, or with no user id.
        // Only recent ids are sent, so open rows never carry a provider variance.
        Guid[] providerVariances = Blind || !CentralClientRuntime.Supports("shift-closing-channels-v1") || _currentUser.UserId is not { } varianceUserId
            ? Array.Empty<Guid>()
            : await _shifts.GetProviderVarianceShiftsAsync(varianceUserId, recent.Select(x => x.Id).ToArray());

        // Open shifts are listed separately from the closed-shift limit;
        // rows that fail to load remain visible as orphans.
        var rows = await LoadOpenRowsAsync(labels);
        // Open rows come from LoadOpenRowsAsync; closed rows are built here from the recent list,
        // each flagged when its id is in providerVariances.
        _shiftRows = rows.OrderByDescending(x => x.Summary.OpenedAtUtc)
            .Concat(recent.Where(s => !s.IsOpen).Select(s => new ShiftHistoryItem(s, Blind, labels.GetValueOrDefault(s.Id), true, providerVariances.Contains(s.Id))))
            .ToList();
        // Reapplies the current filter and selection to the fresh rows.
        ApplyShiftFilter();
    }

    private async Task<IReadOnlyList<ShiftHistoryItem>> LoadOpenRowsAsync(IReadOnlyDictionary<Guid, string[]> labels)
    {
        // Remote, blind or non-managing users see at most their own open shift. Its labels fall
        // back to the display name, or a dash when that is null.
        if (CentralClientRuntime.IsRemote || Blind || !_currentUser.HasPermission("shifts.manage"))
            return _current is null ? Array.Empty<ShiftHistoryItem>()
                : new[] { new ShiftHistoryItem(_current, Blind, labels.GetValueOrDefault(_current.Id) ?? new[] { _currentUser.DisplayName ?? "—" }, true) };

        var rows = new List<ShiftHistoryItem>();
        // Open shifts of every user come straight from the local database, with employee, terminal
        // and branch names for each row.
        var db = AppServices.Get<SELVOBEX.POS.Persistence.PosDbContext>();
        foreach (var open in await SELVOBEX.POS.Persistence.Services.OpenShiftsQuery.ListAsync(db))
        {
            string[] names = { open.Employee, open.Terminal, open.Branch };
            try
            {
                // The user's own shift reuses _current instead of a second refresh.
                var current = _current?.Id == open.Id ? _current : await _shifts.RefreshAsync(open.Id);
                // A shift that closed between the query and the refresh is left out.
                if (current.IsOpen) rows.Add(new ShiftHistoryItem(current, false, names, true));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed refresh keeps the shift listed instead of hiding it.
                // OutOfMemoryException is excluded by the filter and propagates.
                App.Log(ex);
                // The zero-filled summary keeps id, number, opening time and IsOpen true, so the
                // orphan still appears under the Open filter.
                var orphan = new ShiftSummary(open.Id, open.Number, open.OpenedAtUtc, null, true,
                    0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, false, null, null);
                // False marks the row as having no loaded amounts, which keeps it out of the
                // expected totals.
                rows.Add(new ShiftHistoryItem(orphan, false, names, false));
            }
        }
        return rows;
    }

    private void ShiftFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyShiftFilter();

    private void ApplyShiftFilter()
    {
        // Captured before ItemsSource is replaced, which would otherwise lose the selection.
        var selected = SelectedShift?.Id;
        bool openOnly = ShiftStatusFilter.SelectedIndex == 1;
        // Reconciliation, closing balances and differences are only
        // meaningful for closed shifts, so those columns are hidden
        // while only open shifts are listed.
        if (openOnly != _openOnlyColumns)
        {
            _openOnlyColumns = openOnly;
            foreach (var c in HistoryGrid.Columns.OfType<DataGridBoundColumn>())
            {
                if (c.Binding is not System.Windows.Data.Binding b) continue;
                var p = b.Path.Path;
                bool detail = p is "ReconcileText" or "CashActualDisplay" or "CardActualDisplay" or "CashDifferenceDisplay" or "CardDifferenceDisplay" or "TransferActualDisplay" or "TransferDifferenceDisplay";
                // Closed and approval columns toggle for everyone. Amount columns toggle only for
                // users who see balances, so columns hidden in the constructor never reappear when
                // leaving the Open filter.
                if (p is "ClosedText" or "ApprovalText" || (detail && !Blind)) c.Visibility = openOnly ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        // Index 0, or any other index, shows all rows.
        IReadOnlyList<ShiftHistoryItem> rows = ShiftStatusFilter.SelectedIndex switch
        { 1 => _shiftRows.Where(x => x.Summary.IsOpen).ToList(), 2 => _shiftRows.Where(x => !x.Summary.IsOpen).ToList(), _ => _shiftRows };
        HistoryGrid.ItemsSource = rows;
        // Reselects the previous shift, else the user's current shift, else nothing.
        HistoryGrid.SelectedItem = rows.FirstOrDefault(x => x.Summary.Id == selected) ?? rows.FirstOrDefault(x => x.Summary.Id == _current?.Id);
        // Counts come from all rows, not the filtered ones, so the label reads the same under
        // every filter.
        int open = _shiftRows.Count(x => x.Summary.IsOpen);
        ShiftListCount.Text = UiLanguage.T($"المفتوحة {open} · المقفلة في السجل {_shiftRows.Count - open}",
            $"Open {open} · Closed in history {_shiftRows.Count - open}");
        // Expected totals are shown only for the open-shift view and only
        // to users who may see balances; orphan rows are left out of the sum.
        if (ShiftStatusFilter.SelectedIndex != 1 || Blind || open == 0) return;
        // Only the Open view reaches here, so rows are open rows. With three open rows and one
        // orphan, the sums cover two rows and the text adds "Partial total (2 of 3)".
        var available = rows.Where(x => x.AmountsAvailable).Select(x => x.Summary).ToList();
        if (available.Count == 0) ShiftListCount.Text += UiLanguage.T(" · المبالغ غير متاحة", " · Amounts unavailable");
        else
        {
            string cash = Money(available.Sum(s => s.ExpectedCash));
            string card = Money(available.Sum(s => s.ExpectedCard));
            string bank = Money(available.Sum(s => s.ExpectedTransfer));
            ShiftListCount.Text += UiLanguage.T($" · المتوقع: نقد {cash} / شبكة {card} / تحويل {bank}", $" · Expected: cash {cash} / card {card} / transfer {bank}");
            if (available.Count != open) ShiftListCount.Text += UiLanguage.T($" · مجموع جزئي ({available.Count} من {open})", $" · Partial total ({available.Count} of {open})");
        }
    }

    /// <summary>
    /// A shift manager may act on their own open shift anywhere. Other users' open shifts need
    /// balance visibility, a local runtime and the concrete persistence service.
    /// </summary>
    private bool CanOpenShift(ShiftSummary shift) => shift.IsOpen &&
        _currentUser.HasPermission("shifts.manage") &&
        (_current?.Id == shift.Id ||
         (!Blind && !CentralClientRuntime.IsRemote && _shifts is SELVOBEX.POS.Persistence.Services.ShiftService));

    /// <summary>
    /// Shared by Open_Click and ShowOpenShiftAsync so only one shift dialog runs at a time; both
    /// reset it in finally.
    /// </summary>
    private bool _editingShift;
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_editingShift || _current is not null ||
            !_currentUser.HasPermission("shifts.manage")) return;
        _editingShift = true;
        // Reloads only when the dialog reports success; errors become a message box.
        try { if (await QuickShiftWindow.OpenAsync(this)) await LoadAsync(); }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title); }
        finally { _editingShift = false; }
    }

    private async void MyShift_Click(object sender, RoutedEventArgs e)
    {
        var current = _current;
        if (current is null) return;
        // Leaves the Closed filter so the open row can be listed. This synchronously reruns
        // ApplyShiftFilter through SelectionChanged.
        if (ShiftStatusFilter.SelectedIndex == 2) ShiftStatusFilter.SelectedIndex = 0;
        var item = _shiftRows.FirstOrDefault(x => x.Summary.Id == current.Id);
        if (item is not null) HistoryGrid.SelectedItem = item;
        // The dialog still opens when no grid row matches; the row argument is then null.
        await ShowOpenShiftAsync(current, item);
    }

    private async void PreviewOpenShift_Click(object sender, RoutedEventArgs e)
    {
        var shift = SelectedShift;
        if (shift is null) return;
        if (shift.IsOpen)
            await ShowOpenShiftAsync(shift, HistoryGrid.SelectedItem as ShiftHistoryItem);
        else if (!Blind && _currentUser.UserId is { } userId)
            try
            {
                // This closed-shift review path checks only balance visibility and a user id.
                await QuickShiftWindow.ReviewClosedAsync(this, shift.Id, userId);
            }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    private async void HistoryDifference_Click(object sender, MouseButtonEventArgs e)
    {
        // Runs on every mouse-up over the grid, so non-qualifying users exit before any tree walk.
        if (Blind || !_currentUser.HasPermission("shifts.manage") ||
            !CentralClientRuntime.Supports("shift-closing-channels-v1") || _currentUser.UserId is not { } userId) return;
        // A click on a difference cell of a closed shift opens the review
        // for that payment channel.
        if (e.OriginalSource is not DependencyObject source) return;
        // Walks up from the clicked element to its cell. A non-Visual source, such as a text run,
        // ends the walk and the click is ignored.
        while (source is System.Windows.Media.Visual && source is not DataGridCell)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        if (source is not DataGridCell cell || cell.DataContext is not ShiftHistoryItem item ||
            cell.Column is not DataGridBoundColumn bound || item.Summary.IsOpen) return;
        // Only the three difference columns map to a channel; clicks elsewhere pass to the grid
        // untouched.
        string? channel = ((bound.Binding as System.Windows.Data.Binding)?.Path.Path) switch
        {
            "CashDifferenceDisplay" => "Cash",
            "CardDifferenceDisplay" => "Card",
            "TransferDifferenceDisplay" => "Bank",
            _ => null
        };
        if (channel is null) return;
        // Marks the mouse-up as handled and selects the row explicitly before opening the review
        // for that channel.
        e.Handled = true;
        HistoryGrid.SelectedItem = item;
        try
        {
            await QuickShiftWindow.ReviewClosedAsync(this, item.Summary.Id, userId, channel);
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    private async void History_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // Finds the row holding the clicked element. Double clicks on headers or empty space have
        // no row and are ignored.
        if (ItemsControl.ContainerFromElement(HistoryGrid, source) is not DataGridRow row ||
            row.Item is not ShiftHistoryItem item) return;
        if (item.Summary.IsOpen) await ShowOpenShiftAsync(item.Summary, item);
        else if (!Blind && _currentUser.UserId is { } userId && CentralClientRuntime.Supports("shift-closing-channels-v1"))
            try { await QuickShiftWindow.ReviewClosedAsync(this, item.Summary.Id, userId); }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    private async Task ShowOpenShiftAsync(ShiftSummary shift, ShiftHistoryItem? row)
    {
        if (_editingShift || !CanOpenShift(shift)) return;
        _editingShift = true;
        try
        {
            // No user id is passed for the user's own shift; for another user's open shift the
            // signed-in user's id is passed.
            var userId = _current?.Id == shift.Id ? null : _currentUser.UserId;
            // Reloads only when the dialog reports success.
            if (await QuickShiftWindow.CloseAsync(this, shift, row, userId)) await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title); }
        finally { _editingShift = false; }
    }

    /// <summary>
    /// Reloads shifts, labels and variances from scratch; the filter and selection are reapplied
    /// afterwards.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    // `DataGrid.SelectedItem` is the shift history row, not the shift. Keep
    // `ShiftSummary` as the command target so action buttons retain their
    // enabled state after clicking a shift (which uses `ShiftHistoryItem`).
    private ShiftSummary? SelectedShift => (HistoryGrid.SelectedItem as ShiftHistoryItem)?.Summary ?? HistoryGrid.SelectedItem as ShiftSummary;

    private void History_Selected(object sender, SelectionChangedEventArgs e)
    {
        var shift = SelectedShift;
        bool canManage = !CentralClientRuntime.IsRemote && !Blind && _currentUser.HasPermission("shifts.manage");
        // Do not leave an old closed-shift difference's approval path active
        // when the reconciler selects another open or pending shift.
        ReconcileButton.IsEnabled = false;
        ReconcileButton.Visibility = Visibility.Collapsed;
        ReconcileNotesPanel.Visibility = Visibility.Collapsed;
        ReconcileNotesBox.Clear();
        // A selected closed shift makes the primary action quiet; open
        // shifts keep the primary styling.
        bool closedSelection = shift is not null && !shift.IsOpen;
        // Resource references keep the brushes theme-driven; open selections get a fixed white
        // foreground on the primary brush.
        PreviewOpenShiftButton.SetResourceReference(System.Windows.Controls.Primitives.ButtonBase.BackgroundProperty, closedSelection ? "SurfaceBrush" : "PrimaryBrush");
        if (closedSelection) PreviewOpenShiftButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextBrush");
        else PreviewOpenShiftButton.Foreground = System.Windows.Media.Brushes.White;
        bool canReviewClosed = closedSelection && !Blind && _currentUser.HasPermission("shifts.manage") && CentralClientRuntime.Supports("shift-closing-channels-v1");
        PreviewOpenShiftButton.Content = closedSelection
            ? UiLanguage.T("تفاصيل المطابقة", "Reconciliation details")
            : UiLanguage.T("عرض وإقفال المناوبة", "View and close shift");
        // Visible when a closed shift can be reviewed or an open shift can be acted on.
        PreviewOpenShiftButton.Visibility = canReviewClosed ||
            (shift is not null && CanOpenShift(shift))
            ? Visibility.Visible : Visibility.Collapsed;
        // Closed-shift reports may be printed independently of reconciling.
        PreviewClosingButton.Visibility = closedSelection ? Visibility.Visible : Visibility.Collapsed;
        // Printing depends only on a closed selection, not on balance visibility or
        // reconciliation.
        PreviewClosingButton.IsEnabled = closedSelection;
        // Rebuild the amount details; blind users and rows without
        // available amounts get none.
        SelectedShiftDetails.Children.Clear();
        // Orphan rows and blind users get no amount grid.
        if (HistoryGrid.SelectedItem is ShiftHistoryItem item &&
            item.AmountsAvailable && !Blind)
            ShowSelectedAmounts(item.Summary);

        if (shift is null)
        {
            ReconcileStatusText.Text = UiLanguage.T("اختر مناوبة لعرض تفاصيلها.", "Select a shift to see its details.");
            return;
        }
        if (shift.IsOpen)
        {
            ReconcileStatusText.Text = UiLanguage.T("المناوبة " + shift.Number + " مفتوحة", "Shift " + shift.Number + " is open");
            return;
        }
        if (Blind)
        {
            ReconcileStatusText.Text = UiLanguage.T("المناوبة " + shift.Number + " مقفلة", "Shift " + shift.Number + " is closed");
            return;
        }
        // A closed row can still be unreconciled while all three channel
        // differences are zero. The final status must never imply that
        // closing approval is complete without recording an approval.
        bool hasDifferences = (HistoryGrid.SelectedItem as ShiftHistoryItem)?.ProviderVariance == true ||
            shift.Difference != 0m || shift.CardDifference != 0m || shift.TransferDifference != 0m;
        // A reconciled shift with any difference, for example a cash difference of 5, is still
        // reported as a mismatch, never as matched.
        if (shift.IsReconciled)
        {
            ReconcileStatusText.Text = hasDifferences
                ? UiLanguage.T("غير مطابقة: توجد فروق محفوظة رغم اعتماد الإقفال. راجع تفاصيل المطابقة لكل وسيلة وسجل تسوية الفروق.", "Mismatch: recorded differences remain even though closing is approved. Review reconciliation by payment method and variance settlements.")
                : UiLanguage.T("مطابقة دون فروق — الإقفال معتمد.", "Matched without differences — closing approved.");
            return;
        }
        // Unreconciled but with no differences: nothing to approve, so the button stays hidden.
        if (!hasDifferences)
        {
            ReconcileStatusText.Text = UiLanguage.T("المناوبة مطابقة دون فروق ✓", "Shift matches without differences ✓");
            return;
        }

        // The only path that enables approval: closed, not reconciled, with differences. It also
        // needs a local runtime, balance visibility and shifts.manage.
        ReconcileStatusText.Text = UiLanguage.T("توجد فروق تحتاج تسوية واعتماد.", "Differences are pending review and approval.");
        ReconcileButton.IsEnabled = canManage;
        ReconcileButton.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        ReconcileNotesPanel.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowSelectedAmounts(ShiftSummary shift)
    {
        var channels = new System.Windows.Controls.Grid { Margin = new Thickness(4) };
        // Open shifts show two columns, method and expected. Row reads only the first two values,
        // so actual and difference are passed but not displayed.
        int columns = shift.IsOpen ? 2 : 4;
        for (int i = 0; i < columns; i++)
            channels.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        // Appends one grid row; values must hold at least `columns` entries.
        void Row(bool heading, params string[] values)
        {
            int y = channels.RowDefinitions.Count;
            channels.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            for (int x = 0; x < columns; x++)
            {
                // Headings are semibold; the first column holds the method label and keeps the
                // window's direction.
                var text = new TextBlock { Text = values[x], Margin = new Thickness(6, 1, 6, 1), FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal };
                // Amounts stay left-to-right inside a right-to-left layout.
                if (!heading && x > 0)
                    text.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                System.Windows.Controls.Grid.SetRow(text, y); System.Windows.Controls.Grid.SetColumn(text, x);
                channels.Children.Add(text);
            }
        }
        Row(true, UiLanguage.T("الوسيلة", "Method"), UiLanguage.T("المتوقع", "Expected"), UiLanguage.T("الفعلي", "Actual"), UiLanguage.T("الفرق", "Difference"));
        Row(false, UiLanguage.T("نقد", "Cash"), Money(shift.ExpectedCash), Money(shift.ActualCash), Money(shift.Difference));
        Row(false, UiLanguage.T("شبكة", "Card"), Money(shift.ExpectedCard), Money(shift.ActualCard), Money(shift.CardDifference));
        Row(false, UiLanguage.T("تحويل", "Transfer"), Money(shift.ExpectedTransfer), Money(shift.ActualTransfer), Money(shift.TransferDifference));
        // The channel grid is added first, so the single-value panels wrap after it.
        SelectedShiftDetails.Children.Add(channels);

        // Each value becomes a label-over-amount panel appended to the wrap panel.
        void Value(string label, string value)
        {
            var p = new StackPanel { Margin = new Thickness(5, 2, 5, 2) };
            p.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
            p.Children.Add(new TextBlock { Text = value, FlowDirection = System.Windows.FlowDirection.LeftToRight });
            SelectedShiftDetails.Children.Add(p);
        }
        Value(UiLanguage.T("رصيد البداية", "Opening"), Money(shift.OpeningCash));
        Value(UiLanguage.T("المقبوضات", "Receipts"), Money(shift.Receipts));
        Value(UiLanguage.T("المدفوعات", "Payments"), Money(shift.Payments));
        Value(UiLanguage.T("المصروفات", "Expenses"), Money(shift.Expenses));
        Value(UiLanguage.T("مشتريات نقدية", "Cash purchases"), Money(shift.CashPurchases));
    }

    private async void Reconcile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var shift = SelectedShift;
            // Rechecks IsEnabled, so only a state History_Selected enabled can submit.
            if (shift is null || !ReconcileButton.IsEnabled || _currentUser.UserId is not { } userId) return;
            // Notes are sent exactly as typed, possibly empty.
            var result = await _shifts.ReconcileAsync(shift.Id, userId, ReconcileNotesBox.Text);
            MessageBox.Show("تم اعتماد المطابقة بنجاح وتسجيل قيد تسوية بقيمة " + Money(result.Difference) + ".",
                "المطابقة المحاسبية", MessageBoxButton.OK, MessageBoxImage.Information);
            ReconcileNotesBox.Clear();
            // Reloads so the reconciled state shows; ApplyShiftFilter reselects the same shift by
            // id.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Every failure, service errors included, becomes a warning dialog and nothing is
            // rethrown.
            MessageBox.Show(ex.Message, "تعذر اعتماد المطابقة", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ShiftReport_Click(object sender, RoutedEventArgs e)
    {
        // The shift history report opens in the reports window.
        var reports = AppServices.Get<ReportsWindow>();
        // Configure must come before ShowDialog; the dialog is modal and owned by this window.
        reports.Configure(ReportKind.ShiftHistory);
        reports.Owner = this;
        reports.ShowDialog();
    }

    /// <summary>
    /// Re-read on every access, so it always reflects current permissions instead of a cached
    /// value.
    /// </summary>
    private bool Blind => !_currentUser.HasPermission("shifts.closingBalances");

    private async void PrintClosing_Click(object sender, RoutedEventArgs e)
    {
        var shift = SelectedShift;
        // Repeats the guard behind the button's visibility, in case the selection changed.
        if (shift is null || shift.IsOpen) { MessageBox.Show(UiLanguage.T("اختر مناوبة مغلقة من السجل.", "Select a closed shift.")); return; }
        // The last argument is true only for users with the closing-balances privilege.
        try { await ClosingReport.PreviewAsync(this, shift.Id, shift.Number, true, !Blind); }
        catch (Exception ex) { MessageBox.Show(UiLanguage.T("تعذرت الطباعة: ", "Printing failed: ") + ex.Message); }
    }

    /// <summary>
    /// Two decimals with culture grouping, then a fixed sign. In an en-US culture, 1234.5 gives
    /// "1,234.50" before the sign.
    /// </summary>
    private static string Money(decimal value) => $"{value:N2} ⃁";
}
