/*
 * Supplies three parts of the sales screen: the category list for the product menu, a per-session
 * queue of held orders, and the switch between card and table views of the cart. Holding an order
 * copies the cart, customer, invoice options and total into a HeldSaleState keyed by the current
 * request id, then starts a new invoice. Resuming an order first looks up the customer and loyalty
 * data again, and only then loads the stored state back into the controls. The flags _paying,
 * _holdingSale and _addingMissingProduct are checked by every entry point, so a hold or resume
 * cannot overlap a payment or another resume. The cart view and the menu reload respond to size
 * changes, and the menu reload waits a short time and cancels any earlier reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    // ---- sales categories

    private async Task<List<LookupItem>> SaleCategoriesAsync()
    {
        var source = await _lookups.GetCategoriesAsync();
        // Drops categories whose Usage is "PURCHASE" and replaces each name with the one for the
        // current UI language.
        var categories = source.Where(x => x.Usage != "PURCHASE")
            .Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) })
            .ToList();
        // The Favorites entry appears only while at least one favourite product exists. If none is
        // left and Favorites was the selected category, the selection falls back to Guid.Empty,
        // which is the id of "All".
        if (await _products.AnyFavoriteAsync()) categories.Insert(0, new LookupItem(FavoritesCategoryId, UiLanguage.T("★ المفضلة", "★ Favorites"), null, null, null, "BOTH"));
        else if (_selectedCategoryId == FavoritesCategoryId) _selectedCategoryId = Guid.Empty;
        // Inserted after Favorites, also at index 0, so the final order is All, then Favorites,
        // then the real categories.
        categories.Insert(0, new LookupItem(Guid.Empty, UiLanguage.T("الكل", "All"), null, null, null, "BOTH"));
        return categories;
    }

    // ---- walk-in queue

    internal Func<bool>? ConfirmHoldCurrentForCheck { get; set; }
    /// <summary>
    /// Both permissions are required, the same pair that UiAccess.SetPermission attaches to the
    /// hold button below.
    /// </summary>
    private bool CanHoldSale => _currentUser.HasPermission("sales.create") && _currentUser.HasPermission("sales.hold");

    /// <summary>
    /// Builds the hold button with its count badge once, and hooks the window events that keep the
    /// button current and end the session queue.
    /// </summary>
    private void InstallHeldSales()
    {
        _holdTools = new Grid { Margin = new(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
        _holdTools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _holdTools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var hold = new Button { Name = "HoldSaleButton", MinWidth = 0, MinHeight = 0, Padding = new(7, 3, 7, 3), Margin = new(0) };
        hold.SetResourceReference(HeightProperty, "Pos.FooterTarget");
        var holdContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        holdContent.Children.Add(new VisualIcon { Kind = "pause", Width = 15, Height = 15, Stroke = (Brush)FindResource("PrimaryBrush"), Margin = new(0, 0, 4, 0) });
        _holdCaption = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        holdContent.Children.Add(_holdCaption);
        hold.Content = holdContent;
        // If the cart is empty or any order is waiting, the click opens the list. Otherwise it
        // holds at once. For example, a cart with three lines and no waiting orders is held
        // immediately.
        hold.Click += (_, _) => { if (_cart.Count == 0 || _heldSales.Orders.Any(x => !x.Active)) ShowHeldSales(); else HoldCurrentSale(); };
        _heldCount = new TextBlock { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center };
        _heldBadge = new() { Child = _heldCount, CornerRadius = new(8), Padding = new(4, 0, 4, 0), MinWidth = 17, Margin = new(4, 0, 0, 0) };
        _heldBadge.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
        holdContent.Children.Add(_heldBadge);
        UiAccess.SetPermission(hold, "sales.hold&sales.create");
        _holdTools.Children.Add(hold);
        HoldOrderHost.Content = _holdTools;
        Loaded += (_, _) => UpdateHeldSaleButtons();
        SizeChanged += (_, _) => UpdateHeldSaleButtons();
        Deactivated += (_, _) => { if (_heldOrdersPopup != null) _heldOrdersPopup.IsOpen = false; };
        // On close the queue is cleared unless _reopen is set, which is why held orders last only
        // for this window.
        Closed += (_, _) => { if (!_reopen) _heldSales.Clear(); if (_heldOrdersPopup != null) _heldOrdersPopup.IsOpen = false; };
    }

    /// <summary>
    /// Refreshes visibility, caption, badge count, enabled state and tooltips. It runs on load, on
    /// resize, after each hold and after each resume.
    /// </summary>
    private void UpdateHeldSaleButtons()
    {
        if (_holdTools is null || _holdCaption is null) return;
        _holdTools.Visibility = CanHoldSale ? Visibility.Visible : Visibility.Collapsed;
        var count = _heldSales.Orders.Count(x => !x.Active);
        // A footer narrower than 370 gets the short caption, so 300 shows "Hold". A width of 0
        // means layout has not happened yet, so the long caption is kept.
        _holdCaption.Text = SalesFooter.ActualWidth is > 0 and < 370 ? UiLanguage.T("تعليق", "Hold") : UiLanguage.T("تعليق الفاتورة", "Hold invoice");
        _heldCount.Text = count.ToString();
        _heldBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var button in _holdTools.Children.OfType<Button>())
        {
            // Buttons stay disabled while a payment, a hold or resume, or a missing-product
            // addition is in progress.
            button.IsEnabled = !_paying && !_holdingSale && !_addingMissingProduct;
            button.ToolTip = button.Name == "HeldSalesButton"
                ? UiLanguage.T($"الطلبات المعلقة ({count}) — مؤقتة لهذه الجلسة", $"Held orders ({count}) — this session only")
                : _cart.Count > 0 ? UiLanguage.T("تعليق الطلب الحالي وبدء طلب جديد", "Hold current order and start another") : UiLanguage.T("عرض الطلبات المعلقة", "Show held orders");
        }
    }
    /// <summary>
    /// Returns false without changing anything when a hold is not allowed. RestoreHeldSaleAsync
    /// relies on that result so it never replaces a cart that was not held.
    /// </summary>
    private bool HoldCurrentSale()
    {
        if (!CanHoldSale || _cart.Count == 0 || _paying || _holdingSale || _scanning || _addingMissingProduct || _submittedCart != null) return false;
        // A quantity/discount edit may still be pending in WPF input state; and pressing Hold immediately after
        // that edit must not discard it.
        if (Keyboard.FocusedElement is TextBox editor && editor.Tag is CartRow) editor.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, Environment.TickCount, editor, null) { RoutedEvent = LostKeyboardFocusEvent });
        // A visible table must commit the open cell and then the row. If either commit is refused,
        // the hold stops so that no half-edited value is stored.
        if (CartTable.IsVisible && !(CartTable.CommitEdit(DataGridEditingUnit.Cell, true) && CartTable.CommitEdit(DataGridEditingUnit.Row, true))) return false;
        // A line with zero or negative quantity blocks the hold.
        if (_cart.Any(x => x.Quantity <= 0)) return false;
        var calculation = Recalculate();
        // The cart is copied into an array. GrandTotal comes from a fresh Recalculate so the list
        // can show the total without recomputing it.
        var state = new HeldSaleState(_cart.ToArray(), CustomerBox.SelectedItem as PartnerListItem, NotesBox.Text, _redeemPoints, InvoiceTypeBox.SelectedIndex, SupplyDateBox.SelectedDate, ExportInvoiceCheck.IsChecked == true, TakeawayButton.IsChecked == true, DiningLabelBox.Text, _saleEmployee, _saleWarehouse.WarehouseId, _quoteId, calculation.GrandTotal, RetainedPrivateMemo, _earlierSale);
        // The order is stored under the current request id, and that id is what a later resume
        // looks up.
        _heldSales.Hold(_requestId, state);
        NewInvoice();
        UpdateHeldSaleButtons();
        Toast.Show(UiLanguage.T("تم تعليق الطلب مؤقتًا لهذه الجلسة.", "Order held for this session."), false);
        return true;
    }
    /// <summary>
    /// Builds the list popup again on every call, so counts and Active flags are current whenever
    /// it opens.
    /// </summary>
    private void ShowHeldSales(FrameworkElement? anchor = null)
    {
        if (!CanHoldSale || _paying || _holdingSale || _addingMissingProduct || _submittedCart != null) return;
        // A second call while the popup is open just closes it, so the button works as a toggle.
        if (_heldOrdersPopup is { IsOpen: true }) { _heldOrdersPopup.IsOpen = false; return; }
        var panel = new StackPanel();
        if (_cart.Count > 0)
        {
            var hold = new Button { Content = UiLanguage.T("تعليق الفاتورة الحالية", "Hold current invoice"), MinHeight = 44, Margin = new(0, 0, 0, 6) };
            hold.Click += (_, _) => { _heldOrdersPopup.IsOpen = false; HoldCurrentSale(); };
            panel.Children.Add(hold);
        }
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("الطلبات المعلقة", "Held orders"), FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("مؤقتة: تُمسح عند إغلاق شاشة البيع.", "Temporary: cleared when the sales screen closes."), TextWrapping = TextWrapping.Wrap, Opacity = .7, FontSize = 12, Margin = new(0, 0, 0, 8) });
        var list = new StackPanel();
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        foreach (var order in _heldSales.Orders)
        {
            var row = new DockPanel { Margin = new(0, 3, 0, 3), LastChildFill = true };
            var button = new Button { Content = order.Active ? UiLanguage.T("قيد العمل", "In progress") : UiLanguage.T("استرجاع", "Resume"), IsEnabled = !order.Active, MinWidth = 75, MinHeight = 34, Padding = new(6, 3, 6, 3) };
            DockPanel.SetDock(button, Dock.Left);
            row.Children.Add(button);
            row.Children.Add(new TextBlock
            {
                Text = $"#{order.Number} — {order.State.Customer?.Name ?? UiLanguage.T("عميل نقدي", "Cash customer")}\n{order.State.Lines.Sum(x => x.Quantity):0.###} · {order.State.Total:N2} ⃁",
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 6, 0)
            });
            list.Children.Add(row);
            // Any exception from the resume, such as the inactive-customer error, is shown in a
            // message box and the order stays in the queue.
            button.Click += async (_, _) => { _heldOrdersPopup.IsOpen = false; try { await RestoreHeldSaleAsync(order.RequestId); } catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); } };
        }
        if (_heldSales.Orders.Count == 0) list.Children.Add(new TextBlock { Text = UiLanguage.T("لا توجد طلبات معلقة.", "No held orders.") });
        // Anchors to the given element, or else the hold tools if they are visible, or else the
        // sales tools button. Width is clamped to 280–380: a 350 window gives 310, and a 1000
        // window gives 380.
        _heldOrdersPopup = new()
        {
            PlacementTarget = anchor ?? (_holdTools?.IsVisible == true ? _holdTools : _salesToolsButton),
            Placement = PlacementMode.Bottom, StaysOpen = false,
            Child = new Border { Child = panel, Background = Brushes.White, BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new(1), CornerRadius = new(6), Padding = new(12), Width = Math.Min(380, Math.Max(280, ActualWidth - 40)), FlowDirection = FlowDirection }
        };
        _heldOrdersPopup.IsOpen = true;
    }
    /// <summary>
    /// Loads a waiting order into the cart, holding the current cart first if it has items. Nothing
    /// in the queue changes until the customer and loyalty lookups have succeeded.
    /// </summary>
    private async Task RestoreHeldSaleAsync(Guid requestId)
    {
        if (!CanHoldSale || _paying || _holdingSale || _addingMissingProduct) return;
        var order = _heldSales.Orders.SingleOrDefault(x => x.RequestId == requestId);
        if (order is null || order.Active) return;
        if (_cart.Count > 0)
        {
            // The ConfirmHoldCurrentForCheck hook, when set, replaces the message box, whose
            // default answer is No. A refusal, or a hold that fails, stops the resume, so the
            // current cart is never discarded.
            if (!(ConfirmHoldCurrentForCheck?.Invoke() ?? MessageBox.Show(this, UiLanguage.T("السلة الحالية تحتوي أصنافًا. هل تريد تعليقها ثم استرجاع الطلب المحدد؟", "The current cart has items. Hold it and resume the selected order?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                || !HoldCurrentSale()) return;
        }
        // _holdingSale and a disabled window block re-entry, because every entry point checks
        // _holdingSale. Pending product and customer searches are cancelled so their results
        // cannot land in the restored cart.
        _holdingSale = true; IsEnabled = false; _searchDelay?.Cancel(); _customerPicker?.CancelSearch(); CloseProductSearchPopups();
        try
        {
            var state = order.State;
            PartnerListItem? customer = null;
            LoyaltyBalance loyalty;
            // Uses the same gate as product loading, so these lookups never run at the same time
            // as a product load.
            await _productLoadGate.WaitAsync();
            try
            {
                if (state.Customer is { } heldCustomer)
                {
                    var matches = await _partners.SearchCustomersAsync(heldCustomer.Number, 1, 20);
                    // The customer is searched for again by number and must match the stored id
                    // and still be active. Otherwise the resume throws before the queue or the
                    // cart is touched.
                    customer = matches.SingleOrDefault(x => x.Id == heldCustomer.Id && x.IsActive)
                        ?? throw new InvalidOperationException(UiLanguage.T("العميل لم يعد فعالًا. الطلب ما زال معلقًا.", "The customer is no longer active. The order remains held."));
                }
                loyalty = await AppServices.Get<IMarketingService>().GetLoyaltyAsync(customer?.Id); // preserve the old order if this fails
            }
            finally { _productLoadGate.Release(); }
            // The queue only switches orders here, after every lookup has succeeded, so a failure
            // above leaves the previous order active.
            _heldSales.CompleteActive();
            _heldSales.Activate(requestId);
            // _refreshingCustomers stays set while the ItemsSource and selection change, and is
            // cleared in finally.
            _refreshingCustomers = true; _loyaltyGeneration++;
            try
            {
                // Removes any earlier copy of the customer and appends the freshly loaded one, so
                // SelectedValue finds exactly one matching item.
                var combined = CustomerBox.Items.OfType<PartnerListItem>().Where(x => customer is null || x.Id != customer.Id).ToList();
                if (customer is not null) combined.Add(customer);
                CustomerBox.ItemsSource = combined; CustomerBox.SelectedValue = customer?.Id;
            }
            finally { _refreshingCustomers = false; }
            // The cart is cleared and filled again in place, not replaced, so anything bound to
            // _cart keeps working.
            _cart.Clear();
            foreach (var line in state.Lines) _cart.Add(line);
            _requestId = requestId; _quoteId = state.QuoteId; _loyalty = loyalty; _redeemPoints = state.Points;
            SetEarlierSale(state.EarlierSale);
            RestoreInvoiceNotes(state.Notes, state.InternalMemo); SupplyDateBox.SelectedDate = state.SupplyDate;
            InvoiceTypeBox.SelectedIndex = state.InvoiceType; ExportInvoiceCheck.IsChecked = state.Export; TakeawayButton.IsChecked = state.Takeaway; DineInButton.IsChecked = !state.Takeaway; DiningLabelBox.IsEnabled = !state.Takeaway; DiningLabelBox.Text = state.DiningLabel; _saleEmployee = state.Employee; UpdateEmployeeLabel();
            if (state.Warehouse is { } warehouseId) _saleWarehouse.Select(warehouseId);
            _clearCustomerButton.Visibility = customer is null ? Visibility.Collapsed : Visibility.Visible;
            CustomerBalanceText.Text = customer is null ? UiLanguage.T("عميل نقدي", "Cash customer") : CreditSummary(customer);
            UpdateCustomerAction();
            UpdateCreditPayOptions(); UpdateInvoiceOptionsBadge(); RefreshCart(); Recalculate();
            // The menu reloads last, after the warehouse and other options have been restored.
            await LoadProductsAsync();
            Toast.Show(UiLanguage.T("تم استرجاع الطلب؛ تُراجع الكميات والصلاحيات والضريبة عند الدفع كالمعتاد.", "Order resumed; stock, permissions and tax are validated at payment as usual."), false);
        }
        finally { _holdingSale = false; IsEnabled = true; UpdateHeldSaleButtons(); FocusProductSearch(); }
    }

    // ---- layout and menu display

    private int EffectiveMenuColumns => _barcodeLayout || ProductsItems.ActualWidth <= 0 ? _menuColumns
        : Math.Clamp((int)(ProductsItems.ActualWidth / (_squareDesign ? 58 : 110)), 2, _menuColumns);

    /// <summary>
    /// The preference is stored per user, and the fallback path inside the backup root is named
    /// after the user id.
    /// </summary>
    private string HybridLayoutFile => PresentationProfile.PersonalFile("pos-hybrid.txt", Path.Combine(BackupManager.Root, "prefs", $"pos-hybrid-{_currentUser.UserId:N}.txt"));
    private void LoadHybridLayout()
    {
        // A missing or unreadable file, or any text other than a boolean, leaves the table view
        // off.
        try { _hybridLayout = bool.TryParse(File.ReadAllText(HybridLayoutFile), out var value) && value; } catch { _hybridLayout = false; }
        PosWorkspace.SizeChanged += (_, _) => ApplyHybridCart();
        InvoiceContainer.SizeChanged += (_, _) => ApplyHybridCart();
        ColumnSplitter.DragCompleted += (_, _) => ApplyHybridCart();
        StateChanged += (_, _) => ApplyCartTableMetrics();
        // Cancels a pending menu reload when the window closes.
        Closed += (_, _) => _hybridReload?.Cancel();
    }
    /// <summary>
    /// Picks the table or the card grid for the cart. It runs again whenever the workspace, invoice
    /// area or splitter changes size.
    /// </summary>
    private void ApplyHybridCart()
    {
        if (_barcodeLayout || !IsLoaded) return;
        // InvoiceContainer is used when it has been measured, otherwise the column width.
        var width = InvoiceContainer.ActualWidth > 0 ? InvoiceContainer.ActualWidth : InvoiceColumn.ActualWidth;
        // The table needs the saved preference and a width of at least 470. At 460 the card grid
        // is shown even with the preference on.
        var active = _hybridLayout && width >= 470;
        var wasActive = CartTable.Visibility == Visibility.Visible;
        CartTable.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        CartGrid.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        ApplyCartTableMetrics();
        // Column defaults are applied only when switching from cards to the table, so the table's
        // column settings are not reset on every resize.
        if (active && !wasActive)
        {
            LoadTableOptions();
            RestoreAutoHiddenColumns();
            // Code, tax and amount start hidden, and the name column takes the remaining width.
            foreach (var column in new System.Windows.Controls.DataGridColumn[] { TableCodeColumn, TableTaxColumn, TableAmountColumn }) column.Visibility = Visibility.Collapsed;
            TableNameColumn.Width = new(1, DataGridLengthUnitType.Star); TableNameColumn.MinWidth = 150;
            TableQuantityColumn.MinWidth = 76; TablePriceColumn.MinWidth = 85; TableTotalColumn.MinWidth = 100; TableDiscountColumn.MinWidth = 75;
        }
        UpdateMenuResources();
        // In table mode the empty-cart text stays hidden.
        if (active) EmptyCartText.Visibility = Visibility.Collapsed;
        FitCartColumns();
    }
    /// <summary>
    /// Reloads the menu when the number of visible slots, columns times rows, changes.
    /// </summary>
    private async void QueueHybridProducts()
    {
        var columns = EffectiveMenuColumns * EffectiveMenuRows;
        // If the slot count is unchanged, nothing reloads. Resizing within the same grid does not
        // reload the menu.
        if (!IsLoaded || _barcodeLayout || _hybridColumns == columns) return;
        _hybridColumns = columns; _hybridReload?.Cancel();
        // Each call cancels the previous token, so only the last resize within 200 ms actually
        // reloads.
        var cancellation = new CancellationTokenSource(); _hybridReload = cancellation;
        // The page resets to 1 because the old page number may not exist under the new page size.
        try { await Task.Delay(200, cancellation.Token); _page = 1; await LoadProductsAsync(cancellation.Token); }
        catch (OperationCanceledException) { } catch (Exception) { }
        finally { if (ReferenceEquals(_hybridReload, cancellation)) _hybridReload = null; cancellation.Dispose(); }
    }
}
