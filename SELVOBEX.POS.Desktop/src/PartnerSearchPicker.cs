/*
 * Wraps a hidden ComboBox that stores the current partner selection, and puts a text editor and a
 * drop-down result table in front of it. Typing, the arrow button, F4 or Alt+Down all run
 * LoadAsync. LoadAsync calls the injected search delegate, rebuilds the ComboBox items and fills
 * the table. Enter or a mouse click then commits a row back into the ComboBox. The counter
 * _version and the flag _sync are shared by every path: the counter discards stale results, and
 * the flag silences this control's own event handlers while it changes text or selection itself.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Partners;

namespace SELVOBEX.POS.Desktop;

internal sealed class PartnerSearchPicker : StackPanel
{
    /// <summary>
    /// Holds the committed selection; the editor text is always rebuilt from its SelectedItem by
    /// RestoreText.
    /// </summary>
    private readonly ComboBox _model;
    private readonly TextBox _editor;
    private readonly TextBlock _hint;
    private readonly Button _clear, _arrow;
    private readonly Popup _popup;
    private readonly DataGrid _results = new()
    {
        Name = "PartnerSearchResults", AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
        CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column,
        MinHeight = 45
    };
    private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
    /// <summary>
    /// Called with the query (null when browsing without typed text) and a token that is cancelled
    /// when a newer load, a commit or a cancel supersedes it.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<PartnerListItem>>> _search;
    /// <summary>
    /// Invoked with true before and false after the ComboBox items are swapped, so the owner can
    /// tell a refresh from a user change.
    /// </summary>
    private readonly Action<bool> _refreshing;
    private readonly bool _supplier;
    /// <summary>
    /// Token source of the most recent load; cancelling it aborts that load's debounce, its wait
    /// for the semaphore and its search.
    /// </summary>
    private CancellationTokenSource? _delay;
    /// <summary>
    /// Lets only one search call run at a time, even when loads overlap.
    /// </summary>
    private readonly SemaphoreSlim _reads = new(1, 1);
    /// <summary>
    /// The latest load task; Enter awaits it so that it acts on fresh results.
    /// </summary>
    private Task _pending = Task.CompletedTask;
    /// <summary>
    /// Raised by every load, commit and cancel; a load applies its results only if the value it
    /// took is still current.
    /// </summary>
    private int _version;
    /// <summary>
    /// _sync marks programmatic updates, _editing marks typed text not yet committed, and _closed
    /// is set once the owner window closes.
    /// </summary>
    private bool _sync, _editing, _enterPending, _closed, _compact;
    /// <summary>
    /// Active search results only, so keyboard navigation never lands on an inactive partner.
    /// </summary>
    private IReadOnlyList<PartnerListItem> _rows = Array.Empty<PartnerListItem>();
    internal Action? Applied;
    internal bool ContainsFocus => _editor.IsKeyboardFocusWithin || _results.IsKeyboardFocusWithin;

    internal PartnerSearchPicker(Window owner, ComboBox model, TextBox editor, TextBlock hint, Button clear, bool supplier,
        Func<string, CancellationToken, Task<IReadOnlyList<PartnerListItem>>> search, Action<bool> refreshing)
    {
        _model = model; _editor = editor; _hint = hint; _clear = clear; _supplier = supplier;
        _search = search; _refreshing = refreshing; Name = supplier ? "SupplierSearchPicker" : "CustomerSearchPicker";
        var field = new Grid();
        var layout = new DockPanel();
        Children.Add(layout);
        // The ComboBox stays in the tree but is collapsed and out of the tab order, so that users
        // interact only with the editor.
        field.Children.Add(model); model.Visibility = Visibility.Collapsed; model.IsTabStop = false;
        // The left padding leaves room for the arrow button, which is overlaid at the left edge of
        // the same grid cell.
        editor.Padding = new Thickness(34, 7, 10, 7); field.Children.Add(editor);
        // Hit testing is turned off so clicks on the hint text reach the editor underneath it.
        hint.IsHitTestVisible = false; hint.VerticalAlignment = VerticalAlignment.Center;
        hint.Margin = new Thickness(38, 0, 12, 0); hint.FontSize = 12;
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush"); field.Children.Add(hint);
        _arrow = new Button
        {
            Name = "PartnerPickerArrow", Width = 30, MinWidth = 0, MinHeight = 0, Padding = new Thickness(3),
            Margin = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch,
            IsTabStop = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            ToolTip = UiLanguage.T(supplier ? "اختيار المورد" : "اختيار العميل", supplier ? "Choose supplier" : "Choose customer"),
            Content = new TextBlock { Text = "⌄", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center }
        };
        field.Children.Add(_arrow);
        clear.Name = supplier ? "ClearSupplierButton" : "ClearCustomerButton";
        clear.Content = UiLanguage.T(supplier ? "إلغاء المورد" : "إلغاء العميل", supplier ? "Clear supplier" : "Clear customer");
        clear.VerticalAlignment = VerticalAlignment.Center; clear.MinWidth = 0; clear.FontSize = 12;
        clear.Padding = new Thickness(8, 3, 8, 3); clear.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(clear, Dock.Left); layout.Children.Add(clear); layout.Children.Add(field);
        var resultPanel = new DockPanel();
        DockPanel.SetDock(_status, Dock.Bottom);
        resultPanel.Children.Add(_status); resultPanel.Children.Add(_results);
        var border = new Border
        {
            Child = resultPanel, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(3), MaxHeight = 290
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // StaysOpen false closes the popup on an outside click, and the Closed handler below then
        // reverts any uncommitted typing.
        _popup = new Popup
        {
            Child = border, PlacementTarget = editor, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true
        };
        // The Name column takes the remaining width through star sizing; Number and Mobile get
        // fixed widths.
        foreach (var (header, path, width) in new[] { (UiLanguage.T("الرقم", "Number"), "Number", 80d),
            (UiLanguage.T("الاسم", "Name"), "Name", double.NaN), (UiLanguage.T("الجوال", "Mobile"), "Mobile", 120d) })
            _results.Columns.Add(new DataGridTextColumn
            {
                Header = header, Binding = new Binding(path), Width = double.IsNaN(width)
                    ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
                MinWidth = path == "Name" ? 140 : 70, IsReadOnly = true
            });
        _results.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        ReturnTablePresentation.Apply(_results);
        // Width rule: at least 450 or the editor width, capped at the available area minus 32
        // (never below 320). With an editor of 300 and an area of 1000 the width is 450; with an
        // area of 400 it is 368.
        _popup.Opened += (_, _) => border.Width = Math.Min(Math.Max(editor.ActualWidth, 450), Math.Max(320, WindowBoundsPolicy.AvailableArea(owner).Width - 32));
        _popup.Closed += (_, _) => { if (!_sync) RestoreText(); };
        editor.TextChanged += (_, _) =>
        {
            // Skips programmatic text changes and any change after the owner window closes.
            if (_sync || _closed) return;
            _editing = true;
            ShowHint();
            // Typing starts a debounced load that also opens the popup.
            _pending = LoadAsync(editor.Text, true, true);
        };
        editor.PreviewKeyDown += EditorKey;
        _results.PreviewKeyDown += EditorKey;
        _results.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Resolves the row that contains the clicked element, so clicks on headers or empty
            // space commit nothing.
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(_results, source) is DataGridRow { Item: PartnerListItem item })
            {
                Commit(item);
                e.Handled = true;
            }
        };
        _arrow.Click += async (_, _) =>
        {
            if (_popup.IsOpen) CancelSearch(); else await OpenAsync();
        };
        _clear.Click += async (_, _) => await ClearAsync();
        // Reacts only to selection changes made outside this control; only a real partner
        // selection raises Applied.
        model.SelectionChanged += (_, _) =>
        {
            if (_sync) return;
            CancelSearch(); RestoreText();
            if (model.SelectedItem is PartnerListItem) Applied?.Invoke();
        };
        // Afterwards TextChanged is ignored and any load still in flight discards its results.
        owner.Closed += (_, _) => { _closed = true; CancelSearch(); };
        UpdateHint();
        RestoreText();
    }

    /// <summary>
    /// Reapplies every language-dependent text, header and flow direction; the constructor calls
    /// it, and it should be called again after the language changes.
    /// </summary>
    internal void UpdateHint()
    {
        _hint.Text = UiLanguage.T(_supplier ? "ابحث باسم المورد أو جواله أو رقمه" : "ابحث باسم العميل أو جواله أو رقمه",
            _supplier ? "Search supplier name, mobile or number" : "Search customer name, mobile or number");
        var action = UiLanguage.T(_supplier ? "إلغاء المورد" : "إلغاء العميل", _supplier ? "Clear supplier" : "Clear customer");
        // Compact mode shows only "×", but the tooltip and automation name keep the full action
        // text.
        _clear.Content = _compact ? "×" : action;
        _clear.ToolTip = action;
        AutomationProperties.SetName(_clear, action);
        ShowHint();
        _arrow.ToolTip = UiLanguage.T(_supplier ? "اختيار المورد" : "اختيار العميل", _supplier ? "Choose supplier" : "Choose customer");
        // The first column header differs for suppliers.
        _results.Columns[0].Header = _supplier ? UiLanguage.T("كود المورد", "Supplier code") : UiLanguage.T("الرقم", "Number");
        _results.Columns[1].Header = UiLanguage.T("الاسم", "Name");
        _results.Columns[2].Header = UiLanguage.T("الجوال", "Mobile");
        _results.FlowDirection = _popup.FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
    }

    /// <summary>
    /// Shrinks the buttons, padding and hint margin together so the hint still lines up with the
    /// editor text.
    /// </summary>
    internal void UseCompactSupplierField()
    {
        _compact = true;
        _clear.Width = 24; _clear.MinHeight = 0; _clear.Padding = new Thickness(2);
        _clear.Margin = new Thickness(0, 0, 3, 0);
        _arrow.Width = 22; _arrow.Margin = new Thickness(2);
        _editor.Padding = new Thickness(25, 3, 4, 3);
        _hint.Margin = new Thickness(27, 0, 4, 0);
        UpdateHint();
    }

    private void ShowHint() => _hint.Visibility = string.IsNullOrEmpty(_editor.Text) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Rebuilds the editor from the committed selection under _sync, so TextChanged does not start
    /// a search. An empty selection gives empty text and brings back the hint.
    /// </summary>
    private void RestoreText()
    {
        var selected = _model.SelectedItem as PartnerListItem;
        _sync = true;
        try
        {
            _editor.Text = _supplier ? selected?.Name ?? "" : selected?.DisplayName ?? "";
            _editor.ToolTip = _supplier ? selected?.Name : null;
            // The clear button shows only when a partner other than the system cash entry is
            // selected.
            _clear.Visibility = selected is { IsSystemCash: false } ? Visibility.Visible : Visibility.Collapsed;
            ShowHint();
        }
        finally { _sync = false; }
        _editing = false;
    }

    internal void FocusSearch()
    {
        _editor.Focus();
        _editor.SelectAll();
    }

    internal async Task OpenAsync()
    {
        FocusSearch();
        // Without typed text the query is null, not the displayed name of the current selection.
        _pending = LoadAsync(_editing ? _editor.Text : null, true, false);
        await _pending;
    }

    internal Task ReloadAsync(string? query)
    {
        _pending = LoadAsync(query, false, false);
        return _pending;
    }

    /// <summary>
    /// Bumping the version and cancelling the token together drop any load in flight, including one
    /// already past its search.
    /// </summary>
    internal void CancelSearch()
    {
        _version++;
        _delay?.Cancel();
        _popup.IsOpen = false;
        RestoreText();
    }

    // A per-query cancellation source makes the short debounce genuinely cancellable for overlapping searches.
    private async Task LoadAsync(string? query, bool open, bool debounce)
    {
        _delay?.Cancel();
        using var delay = new CancellationTokenSource();
        _delay = delay;
        var version = ++_version;
        // Old rows are cleared at once, so Enter or the arrow keys can never act on results from a
        // previous query.
        _rows = Array.Empty<PartnerListItem>();
        _results.ItemsSource = null;
        _status.Text = UiLanguage.T("جارٍ البحث…", "Searching…");
        if (open) _popup.IsOpen = true;
        try
        {
            // Only typing is debounced: 160 ms with no further keystroke before the search runs.
            if (debounce) await Task.Delay(160, delay.Token);
            await _reads.WaitAsync(delay.Token);
            IReadOnlyList<PartnerListItem> items;
            try { items = await _search(query!, delay.Token); }
            finally { _reads.Release(); }
            // A search that ignored the token is still treated as cancelled here.
            delay.Token.ThrowIfCancellationRequested();
            if (version != _version || _closed) return;
            _rows = items.Where(x => x.IsActive).ToArray();
            var selected = _model.SelectedItem as PartnerListItem;
            var rows = _rows.ToList();
            // The current selection and, for suppliers, the cash entry are added back if the
            // search missed them. Otherwise the swap of ItemsSource below would drop the
            // selection.
            if (selected is not null && rows.All(x => x.Id != selected.Id)) rows.Add(selected);
            if (_supplier && _model.Items.OfType<PartnerListItem>().FirstOrDefault(x => x.IsSystemCash) is { } cash
                && rows.All(x => x.Id != cash.Id)) rows.Add(cash);
            _sync = true;
            _refreshing(true);
            try
            {
                _model.ItemsSource = rows;
                // Restores the previous selection by its Id after the swap of ItemsSource.
                if (selected is not null) _model.SelectedValue = selected.Id;
            }
            finally
            {
                _refreshing(false);
                _sync = false;
            }
            _results.ItemsSource = _rows;
            // Preselects the first match so Enter commits it; with no matches nothing is selected.
            _results.SelectedIndex = _rows.Count > 0 ? 0 : -1;
            _status.Text = _rows.Count == 0 ? UiLanguage.T("لا توجد نتائج مطابقة", "No matching results")
                : UiLanguage.T("↑ ↓ للتنقل، Enter للاختيار", "↑ ↓ to navigate, Enter to select");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are shown only if this load is still current; cancellations are swallowed
            // above.
            if (version == _version && !_closed)
            {
                _rows = Array.Empty<PartnerListItem>();
                _results.ItemsSource = null;
                _status.Text = UiLanguage.Pick(ex.Message);
            }
        }
        finally
        {
            // Clears the field only if no newer load has replaced it.
            if (ReferenceEquals(_delay, delay)) _delay = null;
        }
    }

    private async void EditorKey(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelSearch();
            return;
        }
        if (e.Key == Key.F4 || ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Down && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)))
        {
            e.Handled = true;
            await OpenAsync();
            return;
        }
        if (e.Key is Key.Down or Key.Up)
        {
            e.Handled = true;
            // The first Up or Down press opens the popup; later presses move the selection. The
            // move is clamped, so Up on row 0 stays on row 0.
            if (!_popup.IsOpen) await OpenAsync();
            else if (_rows.Count > 0)
            {
                _results.SelectedIndex = Math.Clamp(_results.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _rows.Count - 1);
                _results.ScrollIntoView(_results.SelectedItem);
            }
            return;
        }
        if (e.Key != Key.Return) return;
        e.Handled = true;
        // A repeated Enter is ignored while an earlier one is still waiting.
        if (_enterPending) return;
        _enterPending = true;
        try
        {
            var pendingVersion = _version;
            // Waits for the pending load, so Enter pressed during the debounce commits the first
            // fresh match. Nothing is committed if another load or a cancel changed the version
            // meanwhile.
            await _pending;
            if (!_closed && pendingVersion == _version && _popup.IsOpen && _results.SelectedItem is PartnerListItem item) Commit(item);
        }
        finally { _enterPending = false; }
    }

    private void Commit(PartnerListItem item)
    {
        _version++;
        _delay?.Cancel();
        _sync = true;
        try
        {
            // For customers, choosing the system cash entry clears the selection instead of
            // selecting it.
            if (_supplier || !item.IsSystemCash) _model.SelectedValue = item.Id;
            else _model.SelectedIndex = -1;
            _popup.IsOpen = false;
        }
        finally { _sync = false; }
        RestoreText();
        Applied?.Invoke();
    }

    private async Task ClearAsync()
    {
        // The supplier field never stays empty: it reloads without a query and commits the cash
        // supplier. If the cash supplier is missing from the active rows, the popup shows a retry
        // message instead.
        CancelSearch();
        if (_supplier)
        {
            await ReloadAsync(null);
            if (_rows.FirstOrDefault(x => x.IsSystemCash) is { } cash) Commit(cash);
            else
            {
                _status.Text = UiLanguage.T("تعذر اختيار المورد النقدي؛ أعد المحاولة.", "Unable to select the cash supplier; retry.");
                _popup.IsOpen = true;
            }
            return;
        }
        _model.SelectedIndex = -1;
        RestoreText();
        Applied?.Invoke();
    }
}
