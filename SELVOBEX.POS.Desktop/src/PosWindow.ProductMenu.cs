/*
 * Drives the sales screen. It loads one page of product tiles for the chosen category or search
 * term, and it turns Enter in the search box into a serial, barcode or scale-barcode add. It saves
 * and restores the products/invoice split and the menu rows×columns grid in files, and it rebuilds
 * the tile-size resources when the grid or the panel size changes. Product queries share
 * _productLoadGate, so page loads and Enter searches never reach _products at the same time. The
 * flags _scanning, _paying, _holdingSale and _addingMissingProduct keep searches from overlapping
 * payment, hold or a missing-product add.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Media;
using System.Windows.Threading;
using System.Printing;
using System.IO;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using QRCoder;
using System.Globalization;
using System.Text.Json;

using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Desktop;
using SELVOBEX.POS.Zatca;
using SELVOBEX.POS.Application.Abstractions;
using Microsoft.Win32;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow : Window {
    /// <summary>
    /// Reads the split as "left|right" in invariant culture and uses the two numbers as star
    /// weights, so "600|400" gives a 60/40 split. A missing file, a read or parse error, a wrong
    /// part count or a non-positive value falls through to the default. That default changes the
    /// widths only in hybrid layout (1.3 to 1.0); otherwise the widths stay as they are.
    /// </summary>
    void LoadLayout() {
        try {
            var f = SalesSplitFile;
            if (File.Exists(f)) {
                var parts = File.ReadAllText(f).Split('|');
                // Both weights must be positive, and the early return stops the hybrid default
                // from overriding a saved split.
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var l) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) &&
                    l > 0 && r > 0) {
                    ProductsColumn.Width = new GridLength(l, GridUnitType.Star);
                    InvoiceColumn.Width = new GridLength(r, GridUnitType.Star);
                    return;
                }
            }
        } catch { }
        if (_hybridLayout) {
            ProductsColumn.Width = new GridLength(1.3, GridUnitType.Star);
            InvoiceColumn.Width = new GridLength(1.0, GridUnitType.Star);
        }
    }

    /// <summary>
    /// Saves the pixel widths after a splitter drag, and LoadLayout later reads them back as star
    /// weights. If either pane ended up too narrow (products under 250 or invoice under 280
    /// pixels), the split resets to 2.2:1 and nothing is written, so the last saved split stays on
    /// file.
    /// </summary>
    void Layout_DragCompleted(object? s, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
        var l = ProductsColumn.ActualWidth; var r = InvoiceColumn.ActualWidth;
        if (l < 250 || r < 280) {
            ProductsColumn.Width = new GridLength(2.2, GridUnitType.Star);
            InvoiceColumn.Width = new GridLength(1.0, GridUnitType.Star);
            return;
        }
        File.WriteAllText(SalesSplitFile, l.ToString(CultureInfo.InvariantCulture) + "|" + r.ToString(CultureInfo.InvariantCulture));
    }

    void Loyalty_Click(object? sender, RoutedEventArgs e) {
        // Redemption needs loyalty enabled and a selected customer, which here means
        // CustomerBox.SelectedValue holds a Guid.
        if (!_loyalty.Enabled || CustomerBox.SelectedValue is not Guid) {
            MessageBox.Show(UiLanguage.T("اختر عميلًا وفعل الولاء من الإعدادات", "Select a customer and enable loyalty in settings")); return;
        }
        var dialog = new Window { Owner = this, Title = UiLanguage.T("استبدال النقاط", "Redeem points"), Width = 420, Height = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(20) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = $"{_loyalty.Points} points — {_loyalty.PointValue:N2} per point (discount before VAT) / خصم قبل الضريبة", TextWrapping = TextWrapping.Wrap });
        // The box starts at the current _redeemPoints, so reopening the dialog shows the amount
        // already applied.
        var input = new TextBox { Text = _redeemPoints.ToString() }; NumericTouchInput.Mark(input, true);
        panel.Children.Add(input);
        var apply = new Button { Content = UiLanguage.T("تطبيق", "Apply"), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 130, Margin = new Thickness(4, 12, 4, 4) };
        panel.Children.Add(apply);
        apply.Click += (_, _) => {
            // Points must be an integer from 0 to the available balance, and their value must not
            // exceed the summed EligibleNet of the cart. For example, 500 points at 0.10 gives
            // 50.00, which is refused when the eligible net is 40.00. Entering 0 clears a
            // redemption.
            if (!int.TryParse(input.Text, out var p) || p < 0 || p > _loyalty.Points || p * _loyalty.PointValue > _cart.Sum(x => x.EligibleNet)) { MessageBox.Show(UiLanguage.T("نقاط غير صحيحة", "Invalid points")); return; }
            _redeemPoints = p; Recalculate(); dialog.Close();
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Checks the cashdrawer.open permission, then sends the EscPos drawer pulse for the route's
    /// pin. The route is the one whose role is "cashier", reached over the network at its address
    /// and port, or through a local printer otherwise. Single throws when there is no cashier route
    /// or more than one. Every failure, the permission check included, ends in the message box, and
    /// then no log line is written.
    /// </summary>
    async void Drawer_Click(object? sender, RoutedEventArgs e) {
        try {
            if (!_currentUser.HasPermission("cashdrawer.open")) throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية فتح الدرج", "No permission to open the drawer"));
            var routes = await PrinterRoutes.LoadAsync(_settings);
            var route = routes.Single(x => x.Role == "cashier");
            if (route.Connection == "network") await EscPos.SendNetworkAsync(route.Address, route.Port, EscPos.Drawer(route.DrawerPin));
            else ThermalHardware.Send(route.Printer, EscPos.Drawer(route.DrawerPin));
            // AppendAllText does not create folders, so the logs directory is created first. Each
            // line holds a UTC round-trip timestamp and the user id.
            Directory.CreateDirectory(Path.Combine(BackupManager.Root, "logs"));
            File.AppendAllText(Path.Combine(BackupManager.Root, "logs", "drawer.log"), $"{DateTime.UtcNow:O} user={_currentUser.UserId} manual drawer open\n");
        } catch (Exception x) { MessageBox.Show(x.Message); }
    }

    /// <summary>
    /// Before the window is loaded this does nothing. After that it rebuilds the tiles and the cart
    /// from data already in memory, with no new query.
    /// </summary>
    void ItemNamesChanged() {
        if (!IsLoaded) return;
        ApplyCategoryFilter();
        RefreshCart();
    }

    /// <summary>
    /// Flips the flow direction and reloads the categories into both the combo and the touch strip.
    /// It restores the selection by _selectedCategoryId and reloads the current product page, then
    /// refreshes the cart, totals, employee label, shift status and design.
    /// </summary>
    async void LanguageChanged() {
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var categories = await SaleCategoriesAsync();
        CategoryBox.ItemsSource = categories;
        TouchCategories.ItemsSource = categories;
        CategoryBox.SelectedValue = _selectedCategoryId;
        await LoadProductsAsync();
        RefreshCart(); Recalculate(); UpdateEmployeeLabel(); await RefreshShiftStatusAsync(); ApplySalesDesign();
        UiRelocalizer.Apply(this);
    }

    async Task LoadProductsAsync(CancellationToken ct = default) {
        await _productLoadGate.WaitAsync(ct);
        // While _loading is set, the page buttons ignore clicks; the finally clears it and
        // releases the gate even on cancellation.
        _loading = true;
        try {
            var term = SearchBox.Text.Trim();
            // A non-empty term searches every category, because Guid.Empty is passed on as a null
            // category.
            var category = term.Length == 0 ? _selectedCategoryId : Guid.Empty;
            async Task<IReadOnlyList<ProductListItem>> loadPage() {
                // One page fills the grid exactly, for example 4 rows × 6 columns asks for 24
                // products.
                var take = EffectiveMenuRows * EffectiveMenuColumns;
                return await _products.SearchAsync(
                    term, _page, take, ct, category == Guid.Empty ? null : category,
                    usage: "SALE", warehouseId: _saleWarehouse.WarehouseId);
            }
            _loadedProducts = await loadPage();
            // If a later page comes back empty, for example after Next on an exactly full last
            // page, it steps back one page and loads once more.
            if (_loadedProducts.Count == 0 && _page > 1) { _page--; _loadedProducts = await loadPage(); }
            ApplyCategoryFilter();
        }
        finally { _loading = false; _productLoadGate.Release(); }
    }

    void ApplyCategoryFilter() {
        // Tiles are built only for active products. Each tile carries the product's total cart
        // quantity and whether every cart line uses its unit, taken as the matched unit, else the
        // default sale unit, else the base unit. All() is true when the product is not in the
        // cart.
        ProductsItems.ItemsSource = _loadedProducts.Where(p => p.IsActive).Select(p => new ProductTile(p, _cart.Where(x => x.ProductId == p.Id).Sum(x => x.Quantity), _cart.Where(x => x.ProductId == p.Id).All(x => x.UnitId == (p.MatchedUnitId ?? p.DefaultSaleUnitId ?? p.BaseUnitId)))).ToList();
        PageText.Text = UiLanguage.T("صفحة ", "Page ") + _page;
        PreviousPageButton.IsEnabled = _page > 1;
        // Next is enabled only when the page came back full. A full last page therefore still
        // allows Next, and the step-back in LoadProductsAsync handles that case.
        NextPageButton.IsEnabled = _loadedProducts.Count == EffectiveMenuRows * EffectiveMenuColumns;
    }

    async void SearchBox_KeyDown(object sender, KeyEventArgs e) {
        if (_addingMissingProduct || _scanning || _paying || _holdingSale) return;
        // Suggestion-list keys are handled first, so Enter on a highlighted suggestion does not
        // also run a search.
        if (await HandleSuggestionKeyAsync(e)) return;
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SubmitProductSearchAsync();
    }

    /// <summary>
    /// Tries each step in order and stops at the first that succeeds: a serial scan, then an exact
    /// barcode among up to 200 matches, then a scale barcode. If none succeeds, it offers to add a
    /// missing product when nothing matched, or shows suggestions otherwise. _scanning and the
    /// read-only box stop a fast scanner's next Enter from starting a second run. The finally
    /// always unlocks the box and refocuses it.
    /// </summary>
    async Task SubmitProductSearchAsync() {
        if (_scanning || _paying || string.IsNullOrWhiteSpace(SearchBox.Text)) return;
        // Cancels the pending debounced search so it cannot replace the result of this submit.
        _scanning = true; _searchDelay?.Cancel(); CloseProductSearchPopups(); var term = SearchBox.Text.Trim();
        SearchBox.IsReadOnly = true;
        try {
            if (await TryAddSerialScanAsync(term)) {
                SearchBox.Clear();
                return;
            }
            await _productLoadGate.WaitAsync();
            IReadOnlyList<ProductListItem> matches;
            try {
                matches = await _products.SearchAsync(term, 1, 200, warehouseId: _saleWarehouse.WarehouseId);
            } finally {
                _productLoadGate.Release();
            }
            // Barcode matching is exact and case-sensitive. An active product wins, and any
            // product with that barcode is the fallback.
            var exactProduct = matches.FirstOrDefault(p => p.Barcode == term && p.IsActive)
                            ?? matches.FirstOrDefault(p => p.Barcode == term);
            if (exactProduct is not null) {
                await SelectProductAsync(exactProduct);
                SearchBox.Clear();
                return;
            }
            if (!await AddScaleBarcodeAsync(term)) {
                if (matches.Count == 0) {
                    ScanFeedback.Missing();
                    await OfferMissingProductAsync(term, true);
                    return;
                }
                await ShowSuggestionsAsync();
            }
        } catch (Exception x) { MessageBox.Show(this, x.Message, UiLanguage.T("تعذر إضافة الصنف", "Could not add item")); }
        finally { _scanning = false; SearchBox.IsReadOnly = false; FocusProductSearch(); }
    }

    /// <summary>
    /// Does nothing while a barcode entry is busy in barcode layout. Focus is queued at Input
    /// priority, so it is applied after the input and layout work already pending.
    /// </summary>
    void FocusProductSearch() {
        if (_barcodeLayout && _barcodeEntryBusy) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => {
            // Skip focus grabbing if the window is not loaded, hidden, disabled,
            // inactive, or one of its owned windows is visible.
            if (!IsLoaded || !IsVisible || !IsEnabled || !IsActive ||
                OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
                return;
            // Focus goes to the barcode row in barcode entry mode, or to the tile grid when the
            // search toolbar is hidden, which is why it is made focusable. Otherwise it goes to
            // the search box with the caret at the end.
            if (_barcodeLayout && _barcodeEntryMode) FocusBarcodeEntryRow();
            else if (SearchToolbar.Visibility != Visibility.Visible) {
                ProductsItems.Focusable = true;
                Keyboard.Focus(ProductsItems);
            }
            else {
                Keyboard.Focus(SearchBox);
                SearchBox.CaretIndex = SearchBox.Text.Length;
            }
        });
    }

    /// <summary>
    /// Debounces typing by 180 ms. Each keystroke cancels the previous token, so only the last
    /// pause loads anything: the current page when the text is empty, suggestions otherwise. Both
    /// start from page 1.
    /// </summary>
    async void SearchBox_TextChanged(object sender, TextChangedEventArgs e) {
        _searchDelay?.Cancel();
        var delay = new CancellationTokenSource();
        _searchDelay = delay;
        // The popups close on every change, even when the blocking flags then stop the search.
        CloseMissingProductHint();
        CloseBarcodeSuggestions();
        if (_addingMissingProduct || _paying || _holdingSale) return;
        try {
            await Task.Delay(180, delay.Token);
            _page = 1;
            if (string.IsNullOrWhiteSpace(SearchBox.Text)) await LoadProductsAsync(delay.Token);
            else await ShowSuggestionsAsync(delay.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception x) { if (!delay.IsCancellationRequested) MessageBox.Show(x.Message); }
    }

    /// <summary>
    /// UpdateTouchCategoryLayout runs on every selection change, before the guards.
    /// </summary>
    async void Category_Changed(object sender, SelectionChangedEventArgs e) {
        UpdateTouchCategoryLayout();
        if (_addingMissingProduct || CategoryBox.SelectedItem is not LookupItem category) return;
        _selectedCategoryId = category.Id; _page = 1;
        try { await LoadProductsAsync(); } catch (OperationCanceledException) { }
    }

    void TouchCategory_Click(object sender, RoutedEventArgs e) {
        // Touch buttons only set CategoryBox.SelectedValue, so the load always goes through
        // Category_Changed.
        if (sender is Button b && b.Tag is LookupItem item) CategoryBox.SelectedValue = item.Id;
    }

    /// <summary>
    /// Hides the category combo, shows the touch strip and sets a 2.2:1 split, which replaces any
    /// split set earlier.
    /// </summary>
    void ApplyPosMode(bool touch) {
        CategoryBox.Visibility = Visibility.Collapsed;
        TouchCategoriesScroll.Visibility = Visibility.Visible;
        ProductsColumn.Width = new GridLength(2.2, GridUnitType.Star);
        InvoiceColumn.Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Both handlers skip while a load runs. Next has no upper bound here, and an empty page is
    /// stepped back inside LoadProductsAsync.
    /// </summary>
    async void PreviousPage_Click(object sender, RoutedEventArgs e) { if (_page > 1 && !_loading) { _page--; await LoadProductsAsync(); } }
    async void NextPage_Click(object sender, RoutedEventArgs e)     { if (!_loading) { _page++; await LoadProductsAsync(); } }

    /// <summary>
    /// The file holds a JSON array [rows, columns], clamped to 1–6 rows and 2–8 columns, so [9, 1]
    /// becomes 6×2. A read error, a parse error or a wrong length keeps the current values, and the
    /// resources are rebuilt either way.
    /// </summary>
    void LoadMenuLayout() {
        LoadDisplaySize();
        try {
            var values = JsonSerializer.Deserialize<int[]>(File.ReadAllText(MenuArrangementFile));
            if (values is { Length: 2 }) {
                _menuRows = Math.Clamp(values[0], 1, 6);
                _menuColumns = Math.Clamp(values[1], 2, 8);
            }
        } catch { }
        UpdateMenuResources();
    }

    int EffectiveMenuRows => _menuRows;

    void UpdateMenuResources() {
        var rows = EffectiveMenuRows;
        var columns = EffectiveMenuColumns;
        // Before the first layout pass ActualWidth and ActualHeight are 0, so 700×650 is used
        // instead.
        var availableWidth = ProductsItems.ActualWidth > 0 ? ProductsItems.ActualWidth : 700;
        var availableHeight = ProductsItems.ActualHeight > 0 ? ProductsItems.ActualHeight : 650;
        // Square side = min(width/columns, height/rows) − 10, never below 48. For 700×650 with 4
        // rows × 6 columns: min(116.7, 162.5) − 10 = 106.7.
        var square = Math.Max(48, Math.Min(availableWidth / columns, availableHeight / rows) - 10);
        Resources["Pos.MenuRows"] = rows;
        Resources["Pos.MenuColumns"] = columns;
        // In square design the panel is fixed at (square + 10) per cell. Otherwise NaN lets it
        // stretch, and tile height becomes max(80, height/rows − 12), for example 650/4 − 12 =
        // 150.5.
        Resources["Pos.TilePanelWidth"] = _squareDesign ? (square + 10) * columns : double.NaN;
        Resources["Pos.TilePanelHeight"] = _squareDesign ? (square + 10) * rows : double.NaN;
        Resources["Pos.TilePanelHorizontalAlignment"] = _squareDesign ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        Resources["Pos.TileButtonHeight"] = _squareDesign ? square : double.NaN;
        Resources["Pos.TileAlignment"] = _squareDesign ? VerticalAlignment.Top : VerticalAlignment.Stretch;
        Resources["Pos.TileHeight"] = _squareDesign ? square - 2 : Math.Max(80, availableHeight / rows - 12);
        ApplyTileTypography(_squareDesign ? square : null);
        QueueHybridProducts();
    }

    void Products_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateMenuResources();

    void MenuLayout_Click(object? sender, RoutedEventArgs e) {
        if (!_currentUser.HasPermission("sales.screenLayout")) return;
        // Without the sales.screenLayout permission the click does nothing.
        var dialog = new Window { Owner = this, Title = UiLanguage.T("ترتيب المنيو", "Menu layout"), Width = 390, Height = 390, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(22) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("عدد الصفوف (1–6)", "Rows (1–6)") });
        var rows = new ComboBox { ItemsSource = Enumerable.Range(1, 6), SelectedItem = _menuRows };
        panel.Children.Add(rows);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("عدد الأعمدة (2–8)", "Columns (2–8)") });
        var columns = new ComboBox { ItemsSource = Enumerable.Range(2, 7), SelectedItem = _menuColumns };
        panel.Children.Add(columns);

        CheckBox? showSearch = null;

        // ── Wide dialog with fixed footer ──
        dialog.Width = 480;
        // The first small layout is replaced: the dialog is enlarged and the options panel is
        // moved into a scrolling body.
        dialog.Height = 560;
        var shell = new DockPanel { Margin = new Thickness(18) };
        panel.Margin = new Thickness(0);
        dialog.Content = shell;

        // Footer with buttons — fixed at bottom
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // The footer is docked and added before the ScrollViewer, so the last child fills the
        // space above it and the buttons stay visible.
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(footer);

        // Scrollable body with all options
        shell.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var design = AddSalesDesignOptions(panel);
        AddHybridOption(panel);
        rows.ToolTip = UiLanguage.T("عدد صفوف الأصناف في الصفحة", "Product rows per page");
        if (_currentUser.HasPermission("pos.searchVisibility")) {
            showSearch = new CheckBox { Content = UiLanguage.T("إظهار شريط بحث الأصناف", "Show product search"), IsChecked = SearchToolbar.Visibility == Visibility.Visible, Margin = new Thickness(4, 12, 4, 8) };
            panel.Children.Add(showSearch);
        }
        var save = new Button { Content = UiLanguage.T("حفظ الترتيب", "Save layout"), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
        // The save button is in the panel while AddDisplayOptions receives it, and it is then
        // moved into the footer.
        panel.Children.Add(save);
        AddDisplayOptions(panel, save);
        panel.Children.Remove(save);
        footer.Children.Add(save);
        var cancel = new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true, MinWidth = 80 };
        footer.Children.Add(cancel);

        save.Click += async (_, _) => {
            // Disabling the button stops a double save. On an error the dialog stays open so the
            // user can try again.
            save.IsEnabled = false;
            try {
                // The search-bar visibility is stored per user, only when the checkbox was shown
                // and the user has an id.
                if (showSearch is not null && _currentUser.UserId is Guid userId) { await _settings.SetAsync("POS.ShowProductSearch", (showSearch.IsChecked == true).ToString().ToLowerInvariant(), userId); SearchToolbar.Visibility = showSearch.IsChecked == true ? Visibility.Visible : Visibility.Collapsed; }
                // The combos are filled from integer ranges inside the clamp limits, so the casts
                // and the saved values always fall within the ranges LoadMenuLayout accepts.
                _menuRows = (int)rows.SelectedItem; _menuColumns = (int)columns.SelectedItem;
                File.WriteAllText(MenuArrangementFile, JsonSerializer.Serialize(new[] { _menuRows, _menuColumns }));
                await SetSalesDesignAsync(design.SelectedIndex == 1);
                dialog.Close();
            } catch (Exception x) { MessageBox.Show(dialog, x.Message, UiLanguage.T("تعذر حفظ الترتيب", "Could not save layout")); }
            finally { save.IsEnabled = true; }
        };
        dialog.ShowDialog();
        // Focus returns to the search only after the dialog closes, because FocusProductSearch
        // skips while an owned window is visible.
        FocusProductSearch();
    }

    void SelectCustomer_Click(object? sender, RoutedEventArgs e) {
        // When a customer popup exists, the button toggles it and defers the picker focus through
        // the dispatcher after opening. Otherwise it toggles the expander and focuses the picker
        // directly.
        if (_customerPopup is not null) {
            _customerPopup.IsOpen = !_customerPopup.IsOpen;
            if (_customerPopup.IsOpen) Dispatcher.BeginInvoke(new Action(() => _customerPicker?.FocusSearch()));
            return;
        }
        CustomerPanel.IsExpanded = !CustomerPanel.IsExpanded;
        if (CustomerPanel.IsExpanded) _customerPicker?.FocusSearch();
    }

    async Task RefreshCustomersAsync(string? query = null, CancellationToken ct = default) {
        // Reloads the picker with the query and does nothing when no picker exists.
        if (_customerPicker is not null) await _customerPicker.ReloadAsync(query);
    }
}
