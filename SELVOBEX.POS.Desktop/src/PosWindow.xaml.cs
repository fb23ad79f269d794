/*
 * Runs the barcode-layout entry row at the bottom of the cart table and sets which dining controls
 * are shown. The cart table's items become the cart plus one placeholder row that holds the inline
 * search box. Typing in that box is debounced, then searched through the shared product-load gate,
 * and the results fill a popup list. Tab, Enter or a click then adds the chosen product and moves
 * focus to the new row or to a fresh entry row. _barcodeEntryMode, _barcodeEntryBusy and _scanning
 * keep accepts from overlapping with each other and with other sale operations.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Application.Settings;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Service;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing;
using ApplicationSettings = SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    // Barcode mode uses the inline search field inside the bottom table.
    private System.Windows.Data.CompositeCollection? _barcodeTableItems;
    private System.Windows.Controls.TextBox? _barcodeInlineSearch;
    private System.Windows.Controls.Primitives.Popup? _barcodeInlinePopup;
    private System.Windows.Controls.ListBox? _barcodeInlineMatches;
    private CancellationTokenSource? _barcodeInlineDelay;
    private bool _barcodeEntryMode;
    private bool _barcodeEntryBusy;

    /// <summary>
    /// Each check runs only when the one before it passed. Order types need an activity type that
    /// allows dining, the POS.OrderTypes flag (default off) and the sales.orderType permission.
    /// Dining labels need all of that plus POS.DiningLabels and sales.diningLabel.
    /// </summary>
    private async Task RefreshDiningOptionsAsync()
    {
        var dining = BusinessActivity.AllowsDining(
            await _settings.GetAsync("Company.ActivityType", CancellationToken.None));
        if (dining) dining = await UiSettings.Flag(_settings, "POS.OrderTypes", false);
        var orderTypes = dining && _currentUser.HasPermission("sales.orderType");
        OrderTypePanel.Visibility = orderTypes ? Visibility.Visible : Visibility.Collapsed;
        var labels = orderTypes;
        if (labels) labels = await UiSettings.Flag(_settings, "POS.DiningLabels", false);
        DiningLabelBox.Visibility = labels && _currentUser.HasPermission("sales.diningLabel")
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ConfigureBarcodeTableEntry()
    {
        // One-time setup, guarded by the null check, so the handlers below are attached only once.
        // Later calls only swap ItemsSource and sorting.
        if (_barcodeTableItems is null)
        {
            _barcodeTableItems = new System.Windows.Data.CompositeCollection
            {
                new System.Windows.Data.CollectionContainer { Collection = _cart },
                _barcodeEntryPlaceholder
            };
            // Moving focus to the main search box leaves inline entry mode and hides the inline
            // match list.
            SearchBox.GotKeyboardFocus += (_, _) =>
            {
                _barcodeEntryMode = false;
                CloseBarcodeInlineSuggestions();
            };
            Closed += (_, _) =>
            {
                // Cancels a pending debounced lookup when the window closes.
                _barcodeInlineDelay?.Cancel();
                CloseBarcodeInlineSuggestions();
            };
            // Every column except TableNameColumn and the first column gets a derived style that
            // hides its cells on the placeholder row. That row therefore shows only those two
            // columns.
            foreach (var column in CartTable.Columns.Where(x => x != TableNameColumn && x != CartTable.Columns[0]))
            {
                // Keep explicit column colors and hide cells on the placeholder row.
                // Do not clear CellStyle: that lets WPF fall back to black text.
                var style = new Style(typeof(DataGridCell), column.CellStyle ?? CartTable.CellStyle
                            ?? (Style)CartTable.FindResource(typeof(DataGridCell)));
                var trigger = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding("IsEntryPlaceholder"),
                    Value = true
                };
                trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Hidden));
                style.Triggers.Add(trigger);
                column.CellStyle = style;
            }
        }
        // Outside barcode layout the table binds straight to the cart, and any inline entry state
        // is dropped.
        CartTable.ItemsSource = _barcodeLayout ? _barcodeTableItems : _cart;
        CartTable.CanUserSortColumns = !_barcodeLayout;
        if (!_barcodeLayout)
        {
            _barcodeEntryMode = false;
            _barcodeInlineDelay?.Cancel();
            CloseBarcodeInlineSuggestions();
        }
    }

    private void BarcodeInlineSearch_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box) return;
        _barcodeInlineSearch = box;
        System.Windows.Automation.AutomationProperties.SetName(
            box, UiLanguage.T("إضافة صنف داخل الجدول", "Add an item in the table"));
        box.ToolTip = UiLanguage.T(
            "اكتب الصنف أو الباركود؛ الأسهم للاختيار، Enter للكمية، Tab لإضافة الصنف وتجهيز السطر التالي.",
            "Enter an item or barcode; arrows select, Enter edits quantity, Tab adds the item and prepares the next row.");
    }

    private void BarcodeInlineSearch_Focus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _barcodeEntryMode = true;
        CloseProductSearchPopups();
        // Selecting all the text lets the next keystroke or scan replace the previous term.
        if (sender is TextBox box) { _barcodeInlineSearch = box; box.SelectAll(); }
    }

    private async void BarcodeInlineSearch_Changed(
        object sender, TextChangedEventArgs e)
    {
        // Ignores text changes made while the box is unfocused, such as a programmatic reset, and
        // changes made while an accept is running.
        if (sender is not TextBox box || !_barcodeLayout || !box.IsKeyboardFocusWithin
            || _barcodeEntryBusy) return;
        // Debounce: each change cancels the previous wait. If keys arrive 100 ms apart, only the
        // last one survives the 160 ms delay and starts a search.
        _barcodeInlineDelay?.Cancel();
        var delay = new CancellationTokenSource();
        _barcodeInlineDelay = delay;
        try
        {
            await Task.Delay(160, delay.Token);
            var term = box.Text.Trim();
            if (term.Length == 0)
            {
                CloseBarcodeInlineSuggestions();
                return;
            }
            await LoadBarcodeInlineMatchesAsync(term, delay.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke owns the inline lookup.
        }
        catch (Exception ex)
        {
            App.Log(ex);
            CloseBarcodeInlineSuggestions();
            box.ToolTip = UiLanguage.Pick(ex.Message);
        }
        finally
        {
            // Clears the field only if it still holds this call's source. A newer keystroke may
            // already have replaced it.
            if (ReferenceEquals(_barcodeInlineDelay, delay)) _barcodeInlineDelay = null;
            delay.Dispose();
        }
    }

    private async Task LoadBarcodeInlineMatchesAsync(string term, CancellationToken ct)
    {
        // Product searches run one at a time through the shared gate. If the wait is cancelled it
        // throws before entering the try, so no release is owed.
        await _productLoadGate.WaitAsync(ct);
        IReadOnlyList<ProductListItem> found;
        try { found = await SearchSaleProductsAsync(term, ct); }
        finally { _productLoadGate.Release(); }
        ct.ThrowIfCancellationRequested();
        // Drops results when the box text changed while the search ran, so the list never shows
        // matches for an older term.
        if (_barcodeInlineSearch?.Text.Trim() != term) return;

        if (_barcodeInlineMatches is null)
        {
            var (table, list) = PurchaseResultTable.Create(
                FlowDirection, "BarcodeInlineMatchList", CanSeeStock);
            _barcodeInlineMatches = list;
            _barcodeInlineMatches.MaxHeight = 260;
            // A click in the list accepts the highlighted product without moving on to the next
            // entry row.
            _barcodeInlineMatches.PreviewMouseLeftButtonUp += async (_, args) =>
            {
                args.Handled = true;
                await AcceptBarcodeInlineAsync();
            };
            _barcodeInlinePopup = new Popup
            {
                Child = table,
                Placement = PlacementMode.Top,
                StaysOpen = false
            };
        }
        // Remembers which term the list belongs to, so an accept can tell whether the list is
        // stale.
        _barcodeInlineTerm = term;
        // Inactive products are left out. The first match is preselected so that Enter takes the
        // top result.
        _barcodeInlineMatches.ItemsSource = found
            .Where(x => x.IsActive)
            .Select(x => new Suggestion(x, CanSeeStock)).ToList();
        _barcodeInlineMatches.SelectedIndex =
            _barcodeInlineMatches.Items.Count > 0 ? 0 : -1;
        // Width is at least 460, kept between 220 and the window width minus 48. With a 300-wide
        // box in a 600-wide window this gives 460; in a 400-wide window it gives 352.
        _barcodeInlineMatches.Width = Math.Clamp(
            Math.Max(_barcodeInlineSearch!.ActualWidth, 460),
            220, Math.Max(220, ActualWidth - 48));
        _barcodeInlinePopup!.PlacementTarget = _barcodeInlineSearch;
        _barcodeInlinePopup.IsOpen = _barcodeInlineMatches.Items.Count > 0
                                     && _barcodeInlineSearch.IsKeyboardFocusWithin;
    }

    private async void BarcodeInlineSearch_KeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // Only plain keys and Shift combinations are handled; Ctrl and Alt pass through.
        if (modifiers != ModifierKeys.None && modifiers != ModifierKeys.Shift) return;

        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            e.Handled = true;
            CloseBarcodeInlineSuggestions();
            // Shift+Tab walks the cart from the end and focuses the last editable field of the
            // nearest row that has one. With no such row, focus returns to the main search box.
            foreach (var candidate in _cart.Reverse())
            {
                var fields = BarcodeEditableFields(candidate);
                if (fields.Length == 0) continue;
                FocusCartField(candidate, fields[^1]);
                return;
            }
            _barcodeEntryMode = false;
            FocusProductSearch();
            return;
        }

        if (e.Key is Key.Down or Key.Up && _barcodeInlinePopup is { IsOpen: true } &&
            _barcodeInlineMatches?.Items is {Count: > 0} list)
        {
            e.Handled = true;
            // Arrow keys move the highlight within the list's bounds and do not wrap.
            _barcodeInlineMatches!.SelectedIndex = Math.Clamp(
                _barcodeInlineMatches.SelectedIndex + (e.Key == Key.Down ? 1 : -1),
                0, list.Count - 1);
            _barcodeInlineMatches.ScrollIntoView(_barcodeInlineMatches.SelectedItem);
            return;
        }

        // With no match list open, Up-Arrow moves into the last row's first
        // editable field.
        if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)
        {
            // When the cart has rows, Up returns here even if the last row has no editable field.
            // The key is then left unhandled.
            if (_cart.LastOrDefault() is { } original)
            {
                var fields = BarcodeEditableFields(original);
                if (fields.Length > 0)
                {
                    e.Handled = true;
                    FocusCartField(original, fields[0]);
                }
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            CloseBarcodeInlineSuggestions();
            e.Handled = true;
            return;
        }

        // Tab on an empty box only prepares the entry row and adds nothing.
        if (e.Key == Key.Tab && string.IsNullOrWhiteSpace(_barcodeInlineSearch?.Text))
        {
            e.Handled = true;
            FocusBarcodeEntryRow();
            return;
        }
        if (e.Key is Key.Tab or Key.Enter &&
            !string.IsNullOrWhiteSpace(_barcodeInlineSearch?.Text))
        {
            e.Handled = true;
            // Tab continues to a new entry row; Enter moves focus into the added row's quantity
            // fields.
            await AcceptBarcodeInlineWithNavigationAsync(nextEntry: e.Key == Key.Tab);
        }
    }

    private Task AcceptBarcodeInlineAsync() => AcceptBarcodeInlineWithNavigationAsync(false);

    private async Task AcceptBarcodeInlineWithNavigationAsync(bool nextEntry)
    {
        // Refuses to start while another accept, scan, payment, hold or missing-product add is in
        // progress, or when the box is empty.
        if (_barcodeEntryBusy || _scanning || _paying || _holdingSale || _addingMissingProduct ||
            _barcodeInlineSearch is not { } box || string.IsNullOrWhiteSpace(box.Text)) return;
        _barcodeEntryBusy = true;
        _barcodeEntryMode = true;
        _scanning = true;
        _barcodeInlineDelay?.Cancel();
        box.IsReadOnly = true;
        // Quantities before the add let the code below tell whether a row was really added or
        // incremented.
        var before = _cart.ToDictionary(x => x, x => x.Quantity);
        var term = box.Text.Trim();
        try
        {
            // If the list is stale or was never loaded for this exact term, it is reloaded without
            // cancellation before a selection is read.
            if (_barcodeInlineTerm != term)
                await LoadBarcodeInlineMatchesAsync(term, CancellationToken.None);
            var selection = _barcodeInlineMatches?.SelectedItem as Suggestion;
            CloseBarcodeInlineSuggestions();
            if (selection is not null)
                await SelectProductAsync(selection.Product);
            else
            {
                // An exact barcode or a lone product may still be accepted
                // without an explicit highlighted row.
                SearchBox.Text = term;
                _searchDelay?.Cancel();
                _scanning = false;
                await SubmitProductSearchAsync();
            }
            // The product added/incremented is the row the cashier should see.
            if (_lastAddedRow is { } added && _cart.Contains(added) &&
                (!before.TryGetValue(added, out var beforeQty) || beforeQty != added.Quantity))
            {
                _barcodeEntryPlaceholder.SearchText = "";
                box.Clear();
                SearchBox.Clear();
                var fields = BarcodeEditableFields(added);
                if (!nextEntry && fields.Length > 0)
                    FocusCartField(added, fields[0]);
                else
                    FocusBarcodeEntryRow();
            }
        }
        catch (Exception ex)
        {
            App.Log(ex);
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
        finally
        {
            // Always restores the box and the flags, even when the add failed.
            box.IsReadOnly = false;
            _scanning = false;
            _barcodeEntryBusy = false;
        }
    }

    private void CloseBarcodeInlineSuggestions()
    {
        if (_barcodeInlinePopup is not null) _barcodeInlinePopup.IsOpen = false;
    }

    /// <summary>
    /// Clearing the cached term forces the next accept to reload matches.
    /// </summary>
    private void ResetBarcodeTableEntry()
    {
        _barcodeInlineDelay?.Cancel();
        CloseBarcodeInlineSuggestions();
        _barcodeInlineTerm = "";
        _barcodeEntryPlaceholder.SearchText = "";
        // SetCurrentValue writes the text while the box is not focused, so the Changed handler
        // ignores it and no lookup starts.
        _barcodeInlineSearch?.SetCurrentValue(TextBox.TextProperty, "");
        _barcodeEntryMode = false;
    }
}
