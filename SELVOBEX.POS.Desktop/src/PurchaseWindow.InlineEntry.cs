/*
 * Adds three things to the purchase window: inline item entry in the last row of the lines grid, a
 * serial-number column, and a supplier search picker. The grid shows a mirror of _lines with a
 * trailing placeholder row. Typing in that row's text box runs a debounced search
 * (PurchaseInline_Changed, then LoadPurchaseInlineAsync, then SearchPurchaseProductsAsync) and
 * shows active matches in a popup. Enter, Tab or a click runs AcceptPurchaseInlineAsync, which
 * adds the chosen product or offers to register a missing one. It then moves focus to the changed
 * line's quantity cell or back to the entry row. The flags _purchaseEntryBusy, _purchaseEntryMode
 * and _savingPurchase are shared with the rest of the window and block re-entry and focus moves.
 */
using SELVOBEX.POS.Application.Catalog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
    /// <summary>
    /// Builds the serial column in code. Each cell is a button that shows the line's serial summary
    /// and carries the Line itself in Tag, which is how PurchaseSerials_Click finds its line. The
    /// button is hidden for lines that do not track serials.
    /// </summary>
    private void InstallPurchaseSerialColumn()
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ContentControl.ContentProperty, new Binding(nameof(Line.SerialSummary)));
        button.SetBinding(FrameworkElement.TagProperty, new Binding());
        button.SetBinding(
            UIElement.VisibilityProperty,
            new Binding(nameof(Line.TracksSerialNumbers)) { Converter = new BooleanToVisibilityConverter() });
        // The permission is read once when the column is built, so the enabled state does not
        // follow later permission changes.
        button.SetValue(UIElement.IsEnabledProperty, _user.HasPermission("products.serial.manage"));
        button.SetValue(FrameworkElement.MinWidthProperty, 0d);
        button.SetValue(Control.PaddingProperty, new Thickness(4, 2, 4, 2));
        button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PurchaseSerials_Click));
        _purchaseSerialColumn = new DataGridTemplateColumn
        {
            Header = UiLanguage.T("أرقام الأجهزة", "Device serials"),
            CellTemplate = new DataTemplate { VisualTree = button },
            Width = 105,
            Visibility = Visibility.Collapsed,
            SortMemberPath = nameof(Line.SerialNumbers)
        };
        // Index 2 is capped by the column count: with one existing column the new column goes at
        // index 1, at the end.
        LinesGrid.Columns.Insert(Math.Min(2, LinesGrid.Columns.Count), _purchaseSerialColumn);
    }

    private void PurchaseSerials_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Line line } || !line.TracksSerialNumbers) return;
        try
        {
            // Pending cell edits are committed first so BaseQuantity reflects what was just typed.
            CommitLineEdit();
            // The dialog takes an int count, so the base quantity must be positive, whole and
            // within int range. For example 0 or 3.5 is rejected, and the error is shown through
            // ShowAddError.
            if (line.BaseQuantity <= 0 || line.BaseQuantity != decimal.Truncate(line.BaseQuantity) || line.BaseQuantity > int.MaxValue)
                throw new ArgumentException(UiLanguage.T("كمية الأجهزة الأساسية يجب أن تكون عددًا صحيحًا", "Base device quantity must be a whole number"));
            var dialog = new SerialNumbersWindow(
                line.Name,
                (int)line.BaseQuantity,
                null,
                line.SerialNumbers,
                0,
                null,
                true,
                0) { Owner = this };
            // Serials are stored only when the dialog returns true; cancelling leaves the line's
            // existing numbers unchanged.
            if (dialog.ShowDialog() == true) line.SetSerialNumbers(dialog.Numbers);
        }
        catch (Exception ex) { ShowAddError(ex); }
    }

    /// <summary>
    /// Swaps SupplierBox out of its grid cell for a PartnerSearchPicker that wraps it, in the same
    /// row and column. The cast assumes SupplierBox sits directly in a Panel.
    /// </summary>
    private void InstallSupplierPicker()
    {
        var parent = (Panel)SupplierBox.Parent;
        var row = Grid.GetRow(SupplierBox);
        var column = Grid.GetColumn(SupplierBox);
        parent.Children.Remove(SupplierBox);
        var search = new TextBox { Name = "SupplierSearchBox" };
        search.SetResourceReference(StyleProperty, "PurchaseFieldText");
        // Registering the name makes the new box resolvable by name in this window's namescope.
        RegisterName(search.Name, search);
        // The picker searches suppliers, requesting page 1 with up to 100 results, and reports its
        // refresh state back through the _refreshingSuppliers callback.
        _supplierPicker = new PartnerSearchPicker(
            this,
            SupplierBox,
            search,
            new TextBlock(),
            new Button(),
            true,
            async (q, ct) => await _partners.SearchSuppliersAsync(q, 1, 100, ct),
            value => _refreshingSuppliers = value);
        Grid.SetRow(_supplierPicker, row);
        Grid.SetColumn(_supplierPicker, column);
        parent.Children.Add(_supplierPicker);
        SupplierField.Width = 285;
    }

    private void InstallPurchaseTableEntry()
    {
        // The grid is bound to _purchaseTableRows, not _lines: the real lines plus the
        // _purchaseEntry placeholder kept as the last row.
        _purchaseTableRows.Add(_purchaseEntry);
        LinesGrid.ItemsSource = _purchaseTableRows;
        // Sorting is turned off because a sort could move the placeholder away from the bottom.
        LinesGrid.CanUserSortColumns = false;
        // Keeps the mirror in step. It first removes lines that are gone from _lines, then inserts
        // missing ones at their _lines index. Inserts always land below _lines.Count, so the
        // placeholder stays last. Example: _lines [A,B] and mirror [A,placeholder] gives B
        // inserted at 1, making [A,B,placeholder].
        _lines.CollectionChanged += (_, _) =>
        {
            foreach (var removed in _purchaseTableRows.OfType<Line>().Where(x => !_lines.Contains(x)).ToArray())
                _purchaseTableRows.Remove(removed);
            for (var i = 0; i < _lines.Count; i++)
                if (!_purchaseTableRows.Contains(_lines[i])) _purchaseTableRows.Insert(i, _lines[i]);
        };
        LinesGrid.BeginningEdit += (_, e) =>
        {
            // The final row is the inline entry editor and never enters cell edit.
            if (e.Row.Item is PurchaseEntryPlaceholder) e.Cancel = true;
        };
        LinesGrid.PreviewKeyDown += PurchaseTable_KeyDown;
        // Focusing the main search box leaves inline entry mode and hides the inline popup.
        SearchBox.GotKeyboardFocus += (_, _) => { _purchaseEntryMode = false; ClosePurchaseInline(); };
        // Closing cancels any pending debounce so no search completes after the window is gone.
        Closed += (_, _) => { _purchaseInlineDelay?.Cancel(); ClosePurchaseInline(); };
    }

    /// <summary>
    /// Searches run one at a time through _purchaseProductGate. Further pages are fetched only when
    /// count is 200 and the term is not blank, stopping at the first short page. Example: 450
    /// matches gives pages of 200, 200 and 50, so 450 results are returned.
    /// </summary>
    private async Task<IReadOnlyList<ProductListItem>> SearchPurchaseProductsAsync(string term, int count, CancellationToken ct = default)
    {
        await _purchaseProductGate.WaitAsync(ct);
        try
        {
            var results = new List<ProductListItem>();
            for (var page = 1; ; page++)
            {
                var next = await _products.SearchAsync(term, page, count, ct, warehouseId: _purchaseWarehouse.WarehouseId, usage: "PURCHASE");
                results.AddRange(next);
                if (count != 200 || string.IsNullOrWhiteSpace(term) || next.Count < count) break;
                ct.ThrowIfCancellationRequested();
            }
            return results;
        }
        finally { _purchaseProductGate.Release(); }
    }

    /// <summary>
    /// Remembers the placeholder row's TextBox when its template loads and gives it help text and
    /// an accessible name; other rows are ignored.
    /// </summary>
    private void PurchaseInline_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box && box.DataContext is PurchaseEntryPlaceholder)
        {
            _purchaseInlineBox = box;
            box.ToolTip = UiLanguage.T("اكتب الصنف أو الباركود؛ الأسهم للاختيار، Enter للكمية ثم سعر الشراء ثم سطر جديد، Tab للصنف التالي.", "Enter an item or barcode; arrows select, Enter goes to quantity, then purchase price, then a new line; Tab starts the next item.");
            System.Windows.Automation.AutomationProperties.SetName(box, UiLanguage.T("إضافة صنف مشتريات داخل الجدول", "Add a purchase item in the table"));
        }
    }

    private void PurchaseInline_Focus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not PurchaseEntryPlaceholder) return;
        _purchaseEntryMode = true;
        _purchaseInlineBox = box;
        // Hides the main search suggestions so two match lists are never open at once.
        if (_suggestions is not null) _suggestions.IsOpen = false;
    }

    /// <summary>
    /// Debounces typing: each change cancels the previous wait and waits 160 ms, so only the last
    /// keystroke in a burst searches. Changes are ignored while an accept is running.
    /// </summary>
    private async void PurchaseInline_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not PurchaseEntryPlaceholder || !box.IsKeyboardFocusWithin || _purchaseEntryBusy) return;
        _purchaseInlineDelay?.Cancel();
        // The field is cleared afterwards only if it still holds this source, so a newer
        // keystroke's source is kept.
        var delay = _purchaseInlineDelay = new CancellationTokenSource();
        try { await Task.Delay(160, delay.Token); await LoadPurchaseInlineAsync(box.Text.Trim(), delay.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.Log(ex); ClosePurchaseInline(); box.ToolTip = UiLanguage.Pick(ex.Message); }
        finally { if (ReferenceEquals(delay, _purchaseInlineDelay)) _purchaseInlineDelay = null; delay.Dispose(); }
    }

    private async Task LoadPurchaseInlineAsync(string term, CancellationToken ct)
    {
        if (term.Length == 0) { ClosePurchaseInline(); return; }
        var results = await SearchPurchaseProductsAsync(term, 200, ct);
        ct.ThrowIfCancellationRequested();
        // Results are dropped if the box text changed while the search ran.
        if (_purchaseInlineBox?.Text.Trim() != term) return;
        // The popup and its list are created on first use and reused after that.
        if (_purchaseInlineMatches is null)
        {
            var (body, list) = PurchaseResultTable.Create(FlowDirection, "PurchaseInlineMatchList", true);
            _purchaseInlineMatches = list;
            _purchaseInlineMatches.MaxHeight = 260;
            _purchaseInlinePopup = new Popup { Child = body, Placement = PlacementMode.Top, StaysOpen = false };
            // Clicking a match accepts it like Enter, so focus goes to the new line's quantity.
            _purchaseInlineMatches.PreviewMouseLeftButtonUp += async (_, e) => { e.Handled = true; await AcceptPurchaseInlineAsync(false); };
        }
        // Records which term the current list belongs to, so AcceptPurchaseInlineAsync can tell
        // when the list is stale.
        _purchaseInlineTerm = term;
        _purchaseInlineMatches.ItemsSource = results.Where(x => x.IsActive).Select(x => new Suggestion(x)).ToArray();
        _purchaseInlineMatches.SelectedIndex = _purchaseInlineMatches.Items.Count > 0 ? 0 : -1;
        // The width is the larger of the box width and 460, clamped to between 200 and the window
        // width minus 48. Example: box 300 and window 500 gives 460, which is clamped to 452.
        _purchaseInlineMatches.Width = Math.Clamp(Math.Max(_purchaseInlineBox.ActualWidth, 460), 200, Math.Max(200, ActualWidth - 48));
        _purchaseInlinePopup!.PlacementTarget = _purchaseInlineBox;
        _purchaseInlinePopup.IsOpen = _purchaseInlineMatches.Items.Count > 0 && _purchaseInlineBox.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// While the popup is open, the arrow keys move the selection and stop at the ends. Up with no
    /// popup jumps to the last line's quantity. Enter accepts, and Tab accepts and returns to the
    /// entry row. Keys pressed with modifiers are passed on.
    /// </summary>
    private async void PurchaseInline_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        if ((e.Key == Key.Up || e.Key == Key.Down) && _purchaseInlinePopup?.IsOpen == true && _purchaseInlineMatches?.Items is { Count: > 0 })
        {
            e.Handled = true;
            _purchaseInlineMatches.SelectedIndex = Math.Clamp(_purchaseInlineMatches.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _purchaseInlineMatches.Items.Count - 1);
            _purchaseInlineMatches.ScrollIntoView(_purchaseInlineMatches.SelectedItem);
            return;
        }
        if (e.Key == Key.Escape) { e.Handled = true; ClosePurchaseInline(); return; }
        if (e.Key == Key.Up)
        {
            var lastLine = _lines.LastOrDefault();
            if (lastLine is not null) { e.Handled = true; FocusPurchaseCell(lastLine, QuantityColumn); return; }
        }
        // Enter and Tab are handled even when the text is empty, so focus does not leave the entry
        // row.
        if (e.Key is not Key.Enter and not Key.Tab) return;
        e.Handled = true;
        if (!string.IsNullOrWhiteSpace(_purchaseInlineBox?.Text)) await AcceptPurchaseInlineAsync(e.Key == Key.Tab);
    }

    private async Task AcceptPurchaseInlineAsync(bool nextEntry)
    {
        // Returns early during another accept or a save. It then locks the box and both save
        // buttons until the finally block.
        if (_purchaseEntryBusy || _savingPurchase || _purchaseInlineBox is not { } box || string.IsNullOrWhiteSpace(box.Text)) return;
        _purchaseEntryBusy = _purchaseEntryMode = true;
        box.IsReadOnly = true;
        _purchaseInlineDelay?.Cancel();
        _delay?.Cancel();
        SaveButton.IsEnabled = BarcodeSaveButton.IsEnabled = false;
        // A quantity snapshot lets the code find the affected line after AddAsync, whether a line
        // was appended or an existing line's quantity grew.
        var before = _lines.ToDictionary(x => x, x => x.Quantity);
        try
        {
            var term = box.Text.Trim();
            // If Enter beats the debounce, the search runs now without cancellation so the current
            // text decides the match.
            if (term != _purchaseInlineTerm) await LoadPurchaseInlineAsync(term, CancellationToken.None);
            if (_purchaseInlineMatches?.SelectedItem is not Suggestion suggestion)
            {
                // Only an empty match list leads to the missing-product offer; if matches exist
                // but none is selected, nothing is added.
                if (_purchaseInlineMatches?.Items.Count is null or 0)
                {
                    ClosePurchaseInline();
                    var beforeUnknown = _lines.Count;
                    // The line count confirms the offer really added a line before focus moves to
                    // that new last line.
                    if (await OfferMissingPurchaseProductAsync(term) && _lines.Count > beforeUnknown)
                    {
                        _purchaseEntry.SearchText = "";
                        if (nextEntry) FocusPurchaseEntryRow();
                        else FocusPurchaseCell(_lines[^1], QuantityColumn);
                    }
                }
                return;
            }
            ClosePurchaseInline();
            await AddAsync(suggestion.Product);
            // If no line was added or changed, the text and focus are left as they are.
            if (_lines.FirstOrDefault(x => !before.TryGetValue(x, out var old) || x.Quantity != old) is not { } line) return;
            _purchaseEntry.SearchText = "";
            if (nextEntry) FocusPurchaseEntryRow();
            else FocusPurchaseCell(line, QuantityColumn);
        }
        catch (Exception ex) { ShowAddError(ex); }
        finally
        {
            box.IsReadOnly = false;
            _purchaseEntryBusy = false;
            // The save buttons come back only if no save started meanwhile.
            SaveButton.IsEnabled = BarcodeSaveButton.IsEnabled = !_savingPurchase;
        }
    }

    private void ClosePurchaseInline()
    {
        if (_purchaseInlinePopup is not null) _purchaseInlinePopup.IsOpen = false;
    }

    /// <summary>
    /// Depth-first, recursive walk that yields every descendant of type T in visual order; the root
    /// itself is not yielded.
    /// </summary>
    private static IEnumerable<T> PurchaseVisuals<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T typed) yield return typed;
            foreach (var descendant in PurchaseVisuals<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Focuses the placeholder's text box in two dispatcher steps: scroll and layout at Loaded
    /// priority, then focus at Input priority. It does nothing when an owned window is visible, so
    /// an open dialog keeps focus.
    /// </summary>
    private void FocusPurchaseEntryRow()
    {
        if (!IsLoaded || !IsVisible || _savingPurchase) return;
        _purchaseEntryMode = true;
        LinesGrid.Focus();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (!IsLoaded || !IsVisible || !IsEnabled || OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) return;
            LinesGrid.ScrollIntoView(_purchaseEntry, NameColumn);
            LinesGrid.UpdateLayout();
            // The placeholder row materializes only after layout; focus its live TextBox.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                // The box is looked up by name each time, and _purchaseInlineBox is refreshed to
                // the instance currently shown.
                if (PurchaseVisuals<TextBox>(LinesGrid).FirstOrDefault(x => x.Name == "PurchaseInlineSearchBox" && x.IsVisible) is { } box)
                {
                    _purchaseInlineBox = box;
                    box.Focus();
                    box.SelectAll();
                }
            });
        });
    }

    /// <summary>
    /// Puts the given cell into edit mode, then focuses its editor and selects the text so typing
    /// replaces the value.
    /// </summary>
    private void FocusPurchaseCell(Line row, DataGridColumn column)
    {
        _purchaseEntryMode = true;
        LinesGrid.Focus();
        LinesGrid.ScrollIntoView(row, column);
        LinesGrid.UpdateLayout();
        LinesGrid.SelectedItem = row;
        LinesGrid.CurrentCell = new DataGridCellInfo(row, column);
        LinesGrid.BeginEdit();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (column.GetCellContent(row) is not { } content) return;
            // The editing content may itself be a TextBox or may contain one deeper in its tree.
            if ((content as TextBox ?? PurchaseVisuals<TextBox>(content).FirstOrDefault()) is { } edit)
            {
                edit.Focus();
                edit.SelectAll();
            }
        });
    }
}
