/*
 * Runs the barcode layout of the sales window. Keyboard focus moves between the inline barcode
 * entry row, the editable cart cells and the product search box. Shared buttons, payment metric
 * cards and a dated toolbar title are moved or built for this layout. A product search fills both
 * the product menu and a suggestion popup, and choosing a suggestion adds the product through
 * SelectProductAsync. Flags shared across methods, such as _barcodeLayout, _barcodeEntryMode,
 * _scanning and _suggestionTerm, keep these paths in step: popup keys and clicks are ignored once
 * the search text no longer equals the term the popup was built for.
 */
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    /// <summary>
    /// Puts keyboard focus in the inline barcode text box of the cart's placeholder row. That box
    /// only exists once the placeholder row has been scrolled into view and its cells generated, so
    /// the search runs in a nested Input-priority callback after the Loaded pass. Each pass checks
    /// the window state again because it can change between passes.
    /// </summary>
    private void FocusBarcodeEntryRow()
    {
        if (!_barcodeLayout || !IsLoaded || !IsVisible) return;
        _barcodeEntryMode = true;
        CartTable.Focus();
        // Wait for a later dispatcher pass so new cart rows remain visible
        // and the ready barcode field keeps its place.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
        {
            // Gives up while any owned window such as a dialog is visible, so that dialog keeps
            // its focus.
            if (!_barcodeLayout || !IsLoaded || !IsVisible || !IsEnabled ||
                OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) return;
            CartTable.ScrollIntoView(_barcodeEntryPlaceholder);
            CartTable.UpdateLayout();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
            {
                if (!_barcodeLayout || !IsLoaded || !IsVisible || !IsEnabled) return;
                // Looks for the box by name in the DataGrid's visual tree; if the row is
                // virtualized or hidden, nothing is found and focus stays on the grid.
                var box = CartVisuals<TextBox>(CartTable)
                    .FirstOrDefault(x => x.Name == "BarcodeInlineSearchBox" && x.IsVisible);
                if (box == null) return;
                _barcodeInlineSearch = box;
                box.Focus();
                box.SelectAll();
            }));
        }));
    }
    /// <summary>
    /// Returns the binding path names of the cells the keyboard may visit in a row, sorted by each
    /// column's current DisplayIndex so that reordered columns are followed. Hidden columns are
    /// dropped. Rows with a ScaleBarcode lose Quantity, UnitPrice and GrossAmount. Price cells need
    /// sales.changePrice and Discount needs sales.discount. Example: on a scale row, a user with
    /// both permissions gets only Discount and LineNote when those columns are visible. The result
    /// can be empty.
    /// </summary>
    private string[] BarcodeEditableFields(CartRow row) => new[]
    {
        ("Quantity", TableQuantityColumn),
        ("UnitPrice", TablePriceColumn),
        ("GrossAmount", TableAmountColumn),
        ("Discount", TableDiscountColumn),
        ("LineNote", TableNoteColumn)
    }.Where(x => x.Item2.Visibility == Visibility.Visible
        && (row.ScaleBarcode == null || x.Item1 is not ("Quantity" or "UnitPrice" or "GrossAmount"))
        && (x.Item1 is not ("UnitPrice" or "GrossAmount") || _currentUser.HasPermission("sales.changePrice"))
        && (x.Item1 != "Discount" || _currentUser.HasPermission("sales.discount")))
        .OrderBy(x => x.Item2.DisplayIndex).Select(x => x.Item1).ToArray();

    /// <summary>
    /// Returns true when it has consumed the key. It acts only in the barcode layout, for Tab or an
    /// arrow key with no modifier or with Shift, in a cart text box whose Tag is a CartRow. Arrow
    /// keys additionally need no modifier and a single-line box.
    /// </summary>
    private async Task<bool> NavigateBarcodeTabAsync(TextBox box, KeyEventArgs e)
    {
        if (_barcodeLayout && e.Key is Key.Tab or Key.Left or Key.Right or Key.Down or Key.Up
            && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift
            && box.Tag is CartRow row && CartTable.IsAncestorOf(box)
            && (e.Key == Key.Tab || Keyboard.Modifiers == ModifierKeys.None && !box.AcceptsReturn))
        {
            // The binding path of the focused box, in the same naming that BarcodeEditableFields
            // returns.
            var field = box.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path?.Path;
            // In the note cell, Left and Right still move the caret while it can move and the text
            // is not fully selected; the cell is left only from the text edge. Example: Left with
            // the caret at 0 leaves the cell.
            if (field == "LineNote" && e.Key is Key.Left or Key.Right &&
                box.SelectionLength != box.Text.Length && (e.Key == Key.Left && box.CaretIndex > 0 ||
                e.Key == Key.Right && box.CaretIndex < box.Text.Length)) return false;
            e.Handled = true;
            _barcodeEntryMode = true;
            // Quantity must commit before focus leaves it; if the commit fails, focus returns to
            // the same cell and the key stays consumed.
            if (field == "Quantity" && !await CommitCartQuantityAsync(box))
            {
                FocusCartField(row, field);
                return true;
            }
            // Plain Tab jumps straight to the barcode entry row; Shift+Tab goes on to the cell
            // walk further down.
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
            {
                FocusBarcodeEntryRow();
                return true;
            }
            if (e.Key is Key.Up or Key.Down)
            {
                // Down from the last row gives an index equal to _cart.Count, which means the
                // entry row. Up from the first row gives -1, so nothing moves, but the key is
                // still consumed.
                var moved = _cart.IndexOf(row) + (e.Key == Key.Down ? 1 : -1);
                if (moved == _cart.Count) FocusBarcodeEntryRow();
                else if (moved >= 0 && moved < _cart.Count)
                {
                    var target = _cart[moved];
                    // Keeps the same column when the target row can edit it; otherwise uses that
                    // row's first editable cell. A row with no editable cells leaves focus where
                    // it is.
                    var fields = BarcodeEditableFields(target);
                    if (fields.Length > 0)
                        FocusCartField(target, fields.Contains(field) ? field! : fields[0]);
                }
                return true;
            }
            if (e.Key is Key.Left or Key.Right)
            {
                var fields = BarcodeEditableFields(row);
                var step = e.Key == Key.Right ? 1 : -1;
                // WPF DataGrid cells are one visual row in RTL too, with
                // Left/Right controlling cell movement rather than text
                // direction. Reversing the logical cell sequence would move
                // opposite to the physical columns.
                if (FlowDirection == FlowDirection.RightToLeft) step = -step;
                // A field missing from the list has index -1, so a step of +1 (after any RTL
                // reversal) lands on the first field and a step of -1 gives -2, which is ignored.
                var index = Array.IndexOf(fields, field) + step;
                // At either end of the row nothing moves, but the key is still handled so focus
                // does not leave the grid.
                if (index >= 0 && index < fields.Length) FocusCartField(row, fields[index]);
                return true;
            }
            // Only Shift+Tab reaches this point, so direction is -1: focus moves to the previous
            // cell, then to the last editable cell of an earlier row, skipping rows that have
            // none.
            var cells = BarcodeEditableFields(row);
            var direction = Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1;
            var current = Array.IndexOf(cells, field);
            var next = current + direction;
            if (next >= 0 && next < cells.Length)
            {
                FocusCartField(row, cells[next]);
                return true;
            }
            var rowIndex = _cart.IndexOf(row) + direction;
            while (rowIndex >= 0 && rowIndex < _cart.Count)
            {
                var targetRow = _cart[rowIndex];
                var targetCells = BarcodeEditableFields(targetRow);
                if (targetCells.Length > 0)
                {
                    FocusCartField(targetRow, direction > 0 ? targetCells[0] : targetCells[^1]);
                    return true;
                }
                rowIndex += direction;
            }
            // Going back past the first row leaves entry mode and returns focus to the product
            // search box.
            if (direction < 0)
            {
                _barcodeEntryMode = false;
                FocusProductSearch();
            }
            else FocusBarcodeEntryRow();
            return true;
        }
        return false;
    }


    /// <summary>
    /// Moves the shared buttons between containers for the barcode layout or the standard layout,
    /// using Reparent. It shows either the header and footer or the barcode payment strip, tags the
    /// cart for its barcode look, and swaps the grid columns of the employee and fiscal bell
    /// buttons.
    /// </summary>
    private void ArrangeSalesActions()
    {
        OrderHeader.Visibility = _barcodeLayout ? Visibility.Collapsed : Visibility.Visible;
        SalesFooter.Visibility = OrderHeader.Visibility;
        BarcodePaymentStrip.Visibility = _barcodeLayout ? Visibility.Visible : Visibility.Collapsed;
        CartTable.Tag = _barcodeLayout ? "StandaloneBarcode" : null;
        System.Windows.Controls.Grid.SetColumn(SalesEmployeeButton, _barcodeLayout ? 8 : 7);
        System.Windows.Controls.Grid.SetColumn(FiscalBellButton, _barcodeLayout ? 7 : 8);
        if (_barcodeLayout)
        {
            foreach (var element in new FrameworkElement[] { ShortcutHelpButton, HoldOrderHost,
                ClearOrderButton, InvoiceOptionsButton, DrawerButton })
                Reparent(element, BarcodeOrderTools, 0, 0);
            Reparent(CustomerActionButton, BarcodeActionRow, 1, 0);
            Reparent(DiscountActionButton, BarcodeActionRow, 2, 0);
            Reparent(QuoteActionButton, BarcodeActionRow, 3, 0);
            Reparent(SalePayButton, BarcodeActionRow, 4, 0);
            SalePayButton.Margin = new Thickness(2, 2, 0, 2);
            CustomerActionButton.MaxWidth = 168;
            // Builds the metric cards before anything uses _barcodeFinalCard or the caption fields
            // that EnsureBarcodeMetrics sets.
            EnsureBarcodeMetrics();
            // Ties the pay button's width to the final total card so the two line up.
            SalePayButton.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = _barcodeFinalCard });
            BarcodeNotesLabel.Text = UiLanguage.T("ملاحظات الفاتورة", "Invoice notes");
            _barcodeQuantityCaption.Text = UiLanguage.T("الكمية", "Quantity");
            _barcodeFinalCaption.Text = UiLanguage.T("الإجمالي النهائي", "Final total");
        }
        else
        {
            Reparent(DrawerButton, OrderHeader, 1, 0);
            Reparent(HoldOrderHost, OrderHeader, 2, 0);
            foreach (var element in new FrameworkElement[] { InvoiceOptionsButton, ClearOrderButton, ShortcutHelpButton })
                Reparent(element, MenuOrderActions, 0, 0);
            Reparent(SalePayButton, PaymentButtons, 0, 0);
            Reparent(DiscountActionButton, PaymentButtons, 1, 0);
            Reparent(CustomerActionButton, PaymentButtons, 0, 1);
            Reparent(QuoteActionButton, PaymentButtons, 1, 1);
            // Clears the width binding, margin and max width set by the barcode branch, so
            // switching back restores the standard sizes.
            SalePayButton.ClearValue(FrameworkElement.WidthProperty);
            SalePayButton.ClearValue(FrameworkElement.MarginProperty);
            CustomerActionButton.ClearValue(FrameworkElement.MaxWidthProperty);
        }
    }

    /// <summary>
    /// Builds the five payment metric cards once; the check on existing children makes later calls
    /// do nothing. Columns are weighted 1* each, 0.8* for the quantity card (index 3) and 1.35* for
    /// the final total.
    /// </summary>
    private void EnsureBarcodeMetrics()
    {
        if (BarcodePaymentMetrics.Children.Count > 0) return;
        // Each card's value mirrors the Text of an existing total block through a binding, and so
        // does its tooltip, so the cards follow the standard totals without their own updates.
        var values = new[] { SubtotalText, DiscountText, TaxText, SaleQuantityText, GrandTotalText };
        var captions = new[] { "Pos.Net", "Ui.Label105", "Ui.Label129" };
        for (var i = 0; i < values.Length; i++)
        {
            var final = i == values.Length - 1;
            BarcodePaymentMetrics.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(final ? 1.35 : i == 3 ? .8 : 1, GridUnitType.Star) });
            var card = new Border
            {
                BorderThickness = new Thickness(final ? 0 : 1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, final ? 0 : 6, 0), MinHeight = 43
            };
            card.SetResourceReference(Border.BackgroundProperty, final ? "Pos.BarcodeHeaderBrush" : "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var caption = new TextBlock { FontSize = 12.5, TextAlignment = TextAlignment.Center, Opacity = final ? 1 : .9 };
            // The first three captions come from resource keys. Index 3 and the final card keep
            // their caption blocks in fields so that ArrangeSalesActions can set their localized
            // text.
            if (i < captions.Length) caption.SetResourceReference(TextBlock.TextProperty, captions[i]);
            else if (final) { _barcodeFinalCaption = caption; _barcodeFinalCard = card; }
            else _barcodeQuantityCaption = caption;
            var value = new TextBlock { FontSize = final ? 22 : 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            value.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = values[i] });
            value.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = values[i] });
            // The final card sits on the header brush with no border, so its text is forced to
            // white.
            if (final) caption.Foreground = value.Foreground = Brushes.White;
            card.Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { caption, value } };
            System.Windows.Controls.Grid.SetColumn(card, i);
            BarcodePaymentMetrics.Children.Add(card);
        }
    }

    /// <summary>
    /// Sets localized captions on the moved action buttons for the barcode layout. The notes label
    /// is hidden only for a measured width below 850: a width of 0, not yet measured, keeps it
    /// visible. Example: 700 collapses it.
    /// </summary>
    private void FitBarcodeActions(double width)
    {
        if (!_barcodeLayout) return;
        ShortcutHelpButton.Content = UiLanguage.T("الاختصارات", "Shortcuts");
        ClearOrderCaption.Text = UiLanguage.T("إفراغ السلة", "Clear cart");
        ClearOrderCaption.Foreground = ThemeBrushes.Error;
        InvoiceOptionsCaption.Visibility = ClearOrderCaption.Visibility = Visibility.Visible;
        BarcodeNotesLabel.Visibility = width > 0 && width < 850 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builds the toolbar title once; later calls only show it again. Nothing is built while
    /// _salesToolbar is null.
    /// </summary>
    private void InstallBarcodeTitle()
    {
        if (_barcodeTitle != null)
        {
            _barcodeTitle.Visibility = Visibility.Visible;
            return;
        }
        if (_salesToolbar is null) return;
        _barcodeTitle = new StackPanel
        {
            Name = "BarcodeSaleTitle", Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
            FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            ClipToBounds = true
        };
        // Registers the name in the window's name scope. The null check above prevents a second
        // registration, which WPF rejects.
        RegisterName(_barcodeTitle.Name, _barcodeTitle);
        var icon = new VisualIcon { Kind = "cart", Width = 20, Height = 20,
            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(VisualIcon.StrokeProperty, "PrimaryBrush");
        var title = new TextBlock { Text = UiLanguage.T("مبيعات الباركود",
            "Barcode sales"), FontSize = 17, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        title.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryDarkBrush");
        _barcodeTitle.Children.Add(icon);
        _barcodeTitle.Children.Add(title);
        // Follow the machine date/time rather than a point-in-time string,
        // also update when the window is already open.
        FrameworkElement Metric(string arabic, string english, out TextBlock value)
        {
            var labelText = new TextBlock { FontSize = 10.5, Opacity = .78,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Text = UiLanguage.T(arabic, english) };
            labelText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            value = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis };
            value.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryDarkBrush");
            return new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { labelText, value } };
        }
        // The value blocks of the date and time stacks are kept in _barcodeDate and _barcodeTime
        // for UpdateBarcodeClock to fill.
        var date = Metric("التاريخ", "Date", out _barcodeDate);
        var time = Metric("الوقت", "Time", out _barcodeTime);
        _barcodeTitle.Children.Add(date);
        _barcodeTitle.Children.Add(time);
        // Column 3 is the toolbar column whose width FitBarcodeTitle reads.
        System.Windows.Controls.Grid.SetColumn(_barcodeTitle, 3);
        _salesToolbar.Children.Add(_barcodeTitle);
        UpdateBarcodeClock();
        // Refreshes the clock every 20 seconds and stops the timer when the window closes.
        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        clock.Tick += (_, _) => UpdateBarcodeClock();
        clock.Start();
        Closed += (_, _) => clock.Stop();
        // Fits the title again on every toolbar resize and when the title first loads.
        _salesToolbar.SizeChanged += (_, _) => FitBarcodeTitle(date, time, title);
        _barcodeTitle.Loaded += (_, _) => FitBarcodeTitle(date, time, title);
    }

    /// <summary>
    /// Fits the title to toolbar column 3 minus 16 for the 8+8 side margins. Date and time need
    /// 360, the caption needs 170 and the whole title needs 40. Example: a width of 200 hides date
    /// and time but keeps the cart icon and caption. Outside the barcode layout the title is simply
    /// hidden.
    /// </summary>
    private void FitBarcodeTitle(FrameworkElement date, FrameworkElement time, FrameworkElement title)
    {
        if (_barcodeTitle is null || _salesToolbar is null) return;
        if (!_barcodeLayout)
        {
            _barcodeTitle.Visibility = Visibility.Collapsed;
            return;
        }
        var width = _salesToolbar.ColumnDefinitions[3].ActualWidth - 16;
        // Collapse trailing content first and keep the caption.
        date.Visibility = time.Visibility = width >= 360 ? Visibility.Visible : Visibility.Collapsed;
        title.Visibility = width >= 170 ? Visibility.Visible : Visibility.Collapsed;
        _barcodeTitle.Visibility = width >= 40 ? Visibility.Visible : Visibility.Collapsed;
        _barcodeTitle.MaxWidth = Math.Max(0, width);
    }

    /// <summary>
    /// Clearing _suggestionTerm also makes HandleSuggestionKeyAsync and AddSuggestionAsync ignore
    /// any list that is left.
    /// </summary>
    private void CloseBarcodeSuggestions()
    {
        if (_suggestions != null) _suggestions.IsOpen = false;
        _suggestionTerm = null;
    }

    private bool CanSeeStock => _currentUser.HasPermission("sales.showStock");
    /// <summary>
    /// Searches with the SALE availability purpose, limited to the sale warehouse; the one result
    /// list feeds both the product menu and the suggestion popup.
    /// </summary>
    private Task<IReadOnlyList<ProductListItem>> SearchSaleProductsAsync(string term, CancellationToken ct)
        => _products.SearchAsync(term, 1, 200, ct, usage: "SALE",
            warehouseId: _saleWarehouse.WarehouseId);

    /// <summary>
    /// Runs the search for the trimmed search text, refreshes the product menu and opens or
    /// refreshes the suggestion popup. Empty text only closes the popup.
    /// </summary>
    private async Task ShowSuggestionsAsync(CancellationToken ct = default)
    {
        var term = SearchBox.Text.Trim() is { Length: > 0 } value ? value : null;
        if (term != null)
        {
            // _productLoadGate makes this wait for other product loads; the finally releases it
            // even on cancellation or a stale early return.
            await _productLoadGate.WaitAsync(ct);
            IReadOnlyList<ProductListItem> products;
            try
            {
                products = await SearchSaleProductsAsync(term, ct);
                ct.ThrowIfCancellationRequested();
                // Category search and awaiting the gate can outlive changes to
                // the actual text box. Discard stale matches instead of making
                // the product menu reflect an older term.
                if (SearchBox.Text.Trim() != term) return;
                _page = 1;
                // The menu keeps only one page of results: rows times columns, with _page reset to
                // 1. Example: 4 rows and 5 columns keep the first 20 results.
                var limit = EffectiveMenuRows * EffectiveMenuColumns;
                _loadedProducts = products.Take(limit).ToArray();
                ApplyCategoryFilter();
            }
            finally { _productLoadGate.Release(); }
            // The term is recorded only after the text check above, so the popup always matches
            // the current text. Inactive products never become suggestions.
            _suggestionTerm = term;
            List<Suggestion> suggestions = products
                .Where(x => x.IsActive)
                .Select(x => new Suggestion(x, CanSeeStock)).ToList();
            // With no active match the popup closes and the missing-product hint is updated
            // instead.
            if (suggestions.Count == 0) {
                CloseBarcodeSuggestions();
                await UpdateMissingProductHintAsync(term, ct);
                return;
            }
            CloseMissingProductHint();
            // The popup is built once and reused; releasing the mouse on the list adds the
            // selected suggestion.
            if (_suggestions == null)
            {
                var (suggestionPanel, suggestionList) = PurchaseResultTable.Create(
                    FlowDirection, "SalesSuggestionList", CanSeeStock);
                _suggestionList = suggestionList;
                _suggestionList.PreviewMouseLeftButtonUp += async (_, _) => await AddSuggestionAsync();
                _suggestions = new Popup { Child = suggestionPanel, PlacementTarget = SearchBox, StaysOpen = false };
            }
            _suggestionList.ItemsSource = suggestions;
            // The width is the larger of 460 and the search box width, clamped between 300 and the
            // window width minus 48, never below 300. Example: a 500-wide window caps it at 452.
            _suggestionList.Width = Math.Clamp(Math.Max(460, SearchBox.ActualWidth), 300, Math.Max(300, ActualWidth - 48));
            _suggestionList.SelectedIndex = 0;
            // In the barcode layout the popup opens above the search box instead of below it.
            _suggestions.Placement = _barcodeLayout ? PlacementMode.Top : PlacementMode.Bottom;
            // The popup opens only while the search box holds keyboard focus.
            _suggestions.IsOpen = SearchBox.IsKeyboardFocusWithin;
        }
        else CloseBarcodeSuggestions();
    }

    /// <summary>
    /// Returns true when the open suggestion popup consumed the key. A popup built for older text
    /// is closed and the key passes on.
    /// </summary>
    private async Task<bool> HandleSuggestionKeyAsync(KeyEventArgs e)
    {
        if (_suggestions == null || !_suggestions.IsOpen || _suggestionList == null) return false;
        if (_suggestionTerm != SearchBox.Text.Trim())
        {
            CloseBarcodeSuggestions();
            return false;
        }
        switch (e.Key)
        {
            case Key.Down: case Key.Up:
                // Moves the selection one step and clamps it to the list, so Up on the first item
                // stays on it.
                _suggestionList.SelectedIndex = Math.Clamp(_suggestionList.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _suggestionList.Items.Count - 1);
                _suggestionList.ScrollIntoView(_suggestionList.SelectedItem);
                e.Handled = true;
                return true;
            case Key.Escape:
                _suggestions.IsOpen = false;
                e.Handled = true;
                return true;
            case Key.Enter:
                var term = SearchBox.Text.Trim();
                // Enter with an exact match, where a loaded or suggested product has a matched
                // unit id or the same barcode or product number ignoring case, closes the popup
                // and leaves the key unhandled for other Enter handling. Otherwise Enter adds the
                // selected suggestion.
                var exact = _loadedProducts.Concat(_suggestionList.Items.OfType<Suggestion>().Select(x => x.Product)).Where(x =>
                    x.MatchedUnitId.HasValue ||
                    string.Equals(x.Barcode, term, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(x.ProductNumber, term, StringComparison.OrdinalIgnoreCase));
                if (exact.Any()) { _suggestions.IsOpen = false; return false; }
                e.Handled = true;
                await AddSuggestionAsync();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the selected suggestion unless a scan, payment, hold or missing-product add is already
    /// running, or the popup is stale. _scanning guards against running twice while the add is
    /// awaited.
    /// </summary>
    private async Task AddSuggestionAsync()
    {
        if (_scanning||_paying||_holdingSale||_addingMissingProduct||_suggestionTerm!=SearchBox.Text.Trim()||
            _suggestionList?.SelectedItem is not Suggestion suggestion) return;
        _scanning = true;
        // Cancels the pending _searchDelay before the popup closes and the text is cleared.
        _searchDelay?.Cancel();
        _suggestions!.IsOpen = false;
        try
        {
            // The search box is cleared only after a successful add; on failure the error is
            // logged and shown, and the text stays. Either way _scanning is reset and focus
            // returns to search.
            await SelectProductAsync(suggestion.Product);
            SearchBox.Clear();
        }
        catch (Exception ex)
        {
            App.Log(ex);
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
        finally { _scanning = false; FocusProductSearch(); }
    }

    /// <summary>
    /// Hands the table options file name, and a path under the prefs folder of BackupManager.Root,
    /// to PresentationProfile.PersonalFile.
    /// </summary>
    private static string TableOptionsPath => PresentationProfile.PersonalFile(
        "pos-table.json", System.IO.Path.Combine(BackupManager.Root, "prefs", "pos-table.json"));
}
