/*
 * Partial of the sales window that handles keyboard-wedge scans, keyboard shortcuts, footer
 * layout, cart purchase details and the restaurant Tables button. Scan text ending in a carriage
 * return goes into the barcode box and the scan queue. The shortcut help popup and the F-key
 * forwarding both read the window's live KeyBindings, so they match whatever bindings are
 * installed. Footer and barcode-row layout are recalculated from size and visibility events wired
 * in InstallSalesFooter, and the results depend on _barcodeLayout. The Tables button exists only
 * in restaurant mode for users with tables.view. Its menu depends on whether _currentTable is set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using QRCoder;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow : Window
{
    // Serial/USB scanners emulate a keyboard and enter quickly as a sequence.
    // Capture that sequence globally without classifying every fast typing
    // sequence as barcode input. Single-user POS has one active sale window.
    private async Task<bool> TryAddSerialScanAsync(string text)
    {
        // Only text that ends in a carriage return counts as a finished scan; anything else
        // returns false so the caller can treat it as ordinary typing.
        if (!text.EndsWith("\r", StringComparison.Ordinal))
            return false;
        // Removes exactly one trailing "\r" and then trims whitespace, so "12345\r" becomes
        // "12345".
        var code = text[..^"\r".Length].Trim();
        // Very short input is rejected: "7\r" trims to "7", which has length 1 and returns false.
        if (code.Length < 3)
            return false;
        // The scan is refused without sales.create, while the barcode box is hidden, or while an
        // editable control has focus, so Enter typed into a text or combo box stays with that
        // control.
        if (!_currentUser.HasPermission("sales.create")
            || BarcodeEntry.Visibility != Visibility.Visible
            || Keyboard.FocusedElement is TextBox or ComboBox or PasswordBox or RichTextBox)
            return false;
        // The code is mirrored into the barcode box with the caret at the end, so the cashier sees
        // what was read.
        BarcodeEntry.Text = code;
        BarcodeEntry.CaretIndex = code.Length;
        // The scan is only queued here; processing happens through EnqueuePosScan and is not
        // awaited by this method.
        EnqueuePosScan(new PosScan(code, false));
        // Keyboard-wedge barcode readers commonly retain Enter suffix state after
        // focus changes.  The scan has already been captured above; consume the
        // matching suffix here so it cannot become a second sale activation.
        _ = await HardwareEventGovernor.ConsumeSerialTerminatorAsync(
            () => Keyboard.Modifiers);
        // True tells the caller the input was consumed as a scan.
        return true;
    }

    private void ShortcutHelp_Click(object sender, RoutedEventArgs e)
    {
        // A second click while the popup is open closes it instead of building another.
        if (_shortcutHelpPopup is { IsOpen: true })
        {
            _shortcutHelpPopup.IsOpen = false;
            return;
        }
        // The panel is rebuilt on every open, so changes to permissions, bindings or language show
        // up the next time it opens.
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("اختصارات البيع", "Sales shortcuts"),
            FontWeight = FontWeights.Bold,
            FontSize = 17,
            Margin = new Thickness(4, 2, 4, 8)
        });
        // The warning is added above the rows, and the rows are still listed when navigation is
        // disabled.
        if (!KeyboardNavigationPolicy.Enabled)
            panel.Children.Add(new TextBlock
            {
                Text = UiLanguage.T("التنقل بلوحة المفاتيح معطل في الإعدادات.",
                    "Keyboard navigation is disabled in settings."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.Warning,
                FontSize = 12
            });
        // One row per action.
        var rows = new[]
        {
            ("POS.EditPrice", "تعديل سعر آخر صنف", "Edit last item price", "sales.changePrice"),
            ("POS.EditQuantity", "تعديل كمية آخر صنف", "Edit last item quantity", "sales.create"),
            ("POS.SelectUnit", "اختيار وحدة الصنف", "Select item unit", "sales.create"),
            ("POS.ProductSearch", "البحث عن صنف", "Product search", "sales.create"),
            ("POS.SelectCustomer", "اختيار العميل", "Select customer", "sales.create"),
            ("POS.CashPayment", "الدفع النقدي", "Cash payment", "ui.keyboardConfirm"),
            ("POS.CardPayment", "الدفع بالشبكة", "Card payment", "ui.keyboardConfirm"),
            ("POS.TransferPayment", "الدفع بالتحويل", "Transfer payment", "ui.keyboardConfirm"),
            ("POS.PaymentMenu", "خيارات الدفع", "Payment options", "ui.keyboardConfirm"),
            ("POS.Payment", "الدفع المختلط", "Mixed payment", "ui.keyboardConfirm"),
            ("POS.Print", "إعادة طباعة الفاتورة", "Reprint invoice", "sales.reprint"),
            ("POS.NewInvoice", "طلب جديد", "New order", "sales.create")
        };
        // The converter formats each gesture in its invariant text form, independent of the UI
        // culture, for the key badge.
        var converter = new KeyGestureConverter();
        // Each tuple holds the command name, the Arabic label, the English label and the
        // permission needed to see the row.
        foreach (var (action, arabic, english, permission) in rows)
        {
            // Rows for actions the user cannot perform are left out, so the list never advertises
            // a refused command.
            if (!_currentUser.HasPermission(permission))
                continue;
            // Show the binding this window actually listens to (respects custom
            // shortcut settings), not a hardcoded guess.
            if (InputBindings.OfType<KeyBinding>()
                    .FirstOrDefault(x => x.Command is RoutedCommand c && c.Name == action)
                    ?.Gesture is not KeyGesture gesture)
                continue;
            // Each row has a fixed 90-pixel key badge column and a star-sized label column that
            // wraps long wording.
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var keys = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(243, 243, 243)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(209, 209, 209)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 3, 5, 3),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = converter.ConvertToInvariantString(gesture),
                    FlowDirection = FlowDirection.LeftToRight,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center
                }
            };
            row.Children.Add(keys);
            var label = new TextBlock
            {
                Text = UiLanguage.T(arabic, english),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // The label goes in column 1, beside the badge in column 0.
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            panel.Children.Add(row);
        }
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "الأسهم: التنقل بين خانات السلة. تُعدّل الاختصارات من الإعدادات؛ الظاهر هنا هو المفعّل لهذه الشاشة.",
                "Arrow keys navigate cart fields. Customize shortcuts in settings; this list reflects bindings active in this window."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(4, 8, 4, 2)
        });
        // Width is clamped between 240 and 350. A 300-wide window gives 260, a 1000-wide window
        // gives 350, and a 200-wide window gives 240.
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("PrimaryBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Width = Math.Min(350, Math.Max(240, ActualWidth - 40)),
            FlowDirection = FlowDirection,
            Child = new ScrollViewer
            {
                Content = panel,
                MaxHeight = 330,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };
        // The popup anchors to the clicked element when it is visible; otherwise it anchors to the
        // sales tools button. With StaysOpen false, a click outside closes it.
        _shortcutHelpPopup = new Popup
        {
            PlacementTarget = sender is FrameworkElement { IsVisible: true } f
                ? f
                : (UIElement)_salesToolsButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = border
        };
        _shortcutHelpPopup.IsOpen = true;
        // Escape closes the popup while focus is inside it and is marked handled, so it does not
        // reach the window.
        border.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                _shortcutHelpPopup.IsOpen = false;
                args.Handled = true;
            }
        };
        // Closing the window also closes the popup, so it never outlives its owner.
        Closed += (_, _) => _shortcutHelpPopup.IsOpen = false;
    }

    private void InstallShortcutsFromLists()
    {
        // The flag makes installation run once, so repeated calls never subscribe the handler
        // twice.
        if (_shortcutsFromLists)
            return;
        _shortcutsFromLists = true;
        // Operate from the list itself. PreviewKeyDown on the window sees the key
        // while the list has focus; once focus is inside it, Window-level key
        // bindings are no longer the reliable entry point and the popup may remain
        // open while the sale command never executes.
        PreviewKeyDown += ShortcutFromList;
        // CustomerBox also gets the handler for keys delivered to it directly. The e.Handled check
        // at the top stops a second run when both routes see the same key.
        CustomerBox.PreviewKeyDown += ShortcutFromList;
    }

    private void ShortcutFromList(object sender, KeyEventArgs e)
    {
        if (e.Handled)
            return;
        // With Alt held, or for F10, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only F1–F24 are forwarded; letters and other keys stay with the focused list, for
        // example while typing a search.
        if (key is < Key.F1 or > Key.F24)
            return;
        // This acts only when focus is inside a ComboBox (searching ancestors) or the customer
        // picker holds focus; otherwise the window's own bindings handle the key.
        if (Keyboard.FocusedElement is not DependencyObject node
            || (!Lists(node).Any() && _customerPicker?.ContainsFocus != true))
            return;
        // A command binding on the same key handles it normally.
        foreach (var binding in InputBindings.OfType<KeyBinding>())
        {
            // The first binding whose gesture matches and whose command can run wins. When none
            // match, the key passes through untouched.
            if (binding.Command is not RoutedCommand command
                || !binding.Gesture.Matches(this, e)
                || !command.CanExecute(binding.CommandParameter, this))
                continue;
            // Every open drop-down on the focus path is closed and the customer search is
            // cancelled before the command runs.
            foreach (var combo in Lists(node))
                combo.IsDropDownOpen = false;
            _customerPicker?.CancelSearch();
            // The parameter is captured now because the command runs later, from the dispatcher.
            var parameter = binding.CommandParameter;
            e.Handled = true;
            // Mouse capture held by an open drop-down is released so the deferred command is not
            // blocked by it.
            if (Mouse.Captured != null)
                Mouse.Capture(null);
            // Run after the popup has closed; otherwise virtualized pickers can keep
            // the key event from reaching the deferred command and the sale stalls
            // until focus changes elsewhere.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Both the state and the window may change before ContextIdle, so IsLoaded and
                // CanExecute are checked again right before executing.
                if (IsLoaded && command.CanExecute(parameter, this))
                    command.Execute(parameter, this);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            return;
        }
    }

    /// <summary>
    /// Walks from the focused node up to the root and yields every ComboBox found, including the
    /// node itself. Visual and Visual3D nodes use their visual parent and fall back to the logical
    /// parent when there is none; other nodes use the logical parent only. Results are produced
    /// lazily.
    /// </summary>
    private static IEnumerable<ComboBox> Lists(DependencyObject node)
    {
        for (var current = node; current != null;
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current))
            if (current is ComboBox combo)
                yield return combo;
    }

    private void InstallSalesFooter()
    {
        // Summary styling is applied before the size handlers are attached, so the first layout
        // pass already uses it.
        ApplySummaryPresentation();
        // An invoice note is part of the next sale. Show that it exists without
        // leaving the barcode workflow or duplicating the sale note key.
        NotesBox.TextChanged += (_, _) => UpdateInvoiceOptionsBadge();
        // Width changes of one pixel or less are ignored, so height-only resizes and rounding
        // jitter do not re-run the footer layout.
        SalesFooter.SizeChanged += (_, e) =>
        {
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
                FitSalesFooter(e.NewSize.Width);
        };
        // Whether Discount or Quote is visible decides whether the Pay and Customer buttons span
        // one column or two, so a visibility change refits the footer.
        DiscountActionButton.IsVisibleChanged += (_, _) => FitSalesFooter(SalesFooter.ActualWidth);
        QuoteActionButton.IsVisibleChanged += (_, _) => FitSalesFooter(SalesFooter.ActualWidth);
        BarcodeEntryRow.SizeChanged += (_, e) => FitBarcodeActions(e.NewSize.Width);
        // ??= reuses an existing customer popup instead of creating a second one for the same
        // panel.
        _customerPopup ??= PopupFor(CustomerPanel, CustomerActionButton);
        _customerPopup.Placement = PlacementMode.Top;
    }

    private void ApplySalesFooter()
    {
        // The shortcut is already shown on the button face. Full Arabic/English
        // wording remains in the tooltip to avoid crowding the cashier screen.
        var paymentKey = _currentUser.HasPermission("ui.keyboardConfirm")
            && KeyboardNavigationPolicy.Enabled
            ? _paymentMenuGesture
            : null;
        // The gesture is added to the button face only in barcode layout; the tooltip shows it in
        // parentheses whenever it is available.
        SalePayButton.Content = UiLanguage.T("الدفع ▾", "Pay ▾")
            + (_barcodeLayout && !string.IsNullOrWhiteSpace(paymentKey) ? "  " + paymentKey : "");
        SalePayButton.ToolTip = UiLanguage.T("طرق الدفع", "Payment methods")
            + (string.IsNullOrWhiteSpace(paymentKey) ? "" : " (" + paymentKey + ")");
        DiscountActionButton.Content = _barcodeLayout
            ? UiLanguage.T("خصم", "Discount") : UiLanguage.T("خصم الفاتورة", "Invoice discount");
        QuoteActionButton.Content = UiLanguage.T("عرض سعر", "Quotation");
        InvoiceOptionsCaption.Text = _showNotesAndLoyalty
            ? UiLanguage.T("ملاحظات وولاء", "Notes & loyalty")
            : UiLanguage.T("خيارات الفاتورة", "Invoice options");
        InvoiceOptionsButton.ToolTip = InvoiceOptionsCaption.Text;
        DrawerButton.ToolTip = UiLanguage.T("فتح درج النقد", "Open cash drawer");
        System.Windows.Automation.AutomationProperties.SetName(DrawerButton, DrawerButton.ToolTip as string);
        ShortcutHelpButton.ToolTip = UiLanguage.T("اختصارات لوحة المفاتيح", "Keyboard shortcuts");
        BarcodeSearchLabel.Text = UiLanguage.T("الباركود أو اسم الصنف أو رقمه", "Barcode, item name or number");
        SaleGrandTotalLabel.Text = UiLanguage.T("الإجمالي الشامل", "Grand total");
        ClearOrderCaption.Text = UiLanguage.T("مسح الطلب الحالي", "Clear current order");
        // Clearing the local Foreground lets the caption take its colour from the style again.
        ClearOrderCaption.ClearValue(TextBlock.ForegroundProperty);
        UpdateCustomerAction();
        // Barcode layout fits the barcode row; the other layout fits the footer. FitSalesFooter
        // returns early in barcode layout anyway.
        if (_barcodeLayout)
            FitBarcodeActions(BarcodeEntryRow.ActualWidth);
        else
            FitSalesFooter(SalesFooter.ActualWidth);
    }

    private void UpdateCustomerAction()
    {
        // With a customer selected, the button shows that customer and its tooltip shows the
        // credit summary.
        if (CustomerBox.SelectedItem is PartnerListItem selected)
        {
            CustomerActionButton.Content = CustomerCaption(selected);
            CustomerActionButton.ToolTip = CreditSummary(selected);
            return;
        }
        // Without a selection, barcode layout shows the cash-customer caption; otherwise the
        // wording depends on customers.manage.
        CustomerActionButton.Content = _barcodeLayout
            ? UiLanguage.T("عميل نقدي ▾", "Cash customer ▾")
            : _currentUser.HasPermission("customers.manage")
                ? UiLanguage.T("إضافة عميل", "Add customer")
                : UiLanguage.T("اختيار عميل", "Choose customer");
        CustomerActionButton.ToolTip = CustomerActionButton.Content;
    }

    private void FitSalesFooter(double width)
    {
        // Barcode layout has its own arrangement in FitBarcodeActions, so this method leaves it
        // alone.
        if (_barcodeLayout)
            return;
        // Keep the details visible and put the extra controls below when the
        // sales pane is narrower than a practical two-column footer.
        var compact = width > 0 && width < 450;
        // In compact mode the summary and payment buttons each span both columns, and the buttons
        // move to row 1 below the summary.
        Grid.SetColumnSpan(SummaryBorder, compact ? 2 : 1);
        Grid.SetColumnSpan(PaymentButtons, compact ? 2 : 1);
        Grid.SetColumn(PaymentButtons, compact ? 0 : 1);
        Grid.SetRow(PaymentButtons, compact ? 1 : 0);
        PaymentButtons.Margin = compact ? new Thickness(0, 3, 0, 0) : new Thickness(6, 0, 0, 0);
        // Pay spans two columns when Discount is hidden, and Customer does the same when Quote is
        // hidden, so no empty cell is left.
        Grid.SetColumnSpan(SalePayButton,
            DiscountActionButton.Visibility == Visibility.Visible ? 1 : 2);
        Grid.SetColumnSpan(CustomerActionButton,
            QuoteActionButton.Visibility == Visibility.Visible ? 1 : 2);
        // Captions drop out at different widths. At 480: not compact, the order caption is hidden
        // (<500), the options caption shows (≥450), the clear caption is hidden (<620) and the
        // shortcut text is empty (<650).
        CurrentOrderCaption.Visibility = width > 0 && width < 500
            ? Visibility.Collapsed : Visibility.Visible;
        InvoiceOptionsCaption.Visibility = width > 0 && width < 450 ? Visibility.Collapsed : Visibility.Visible;
        ClearOrderCaption.Visibility = width > 0 && width < 620
            ? Visibility.Collapsed : Visibility.Visible;
        ShortcutHelpButton.Content = width > 0 && width < 650 ? "" : UiLanguage.T("الاختصارات", "Shortcuts");
        UpdateHeldSaleButtons();
    }

    private void SalePay_Click(object sender, RoutedEventArgs e)
    {
        ShowPaymentMenu();
    }

    /// <summary>
    /// The permission is read on every access, so a rights change is picked up by later checks.
    /// </summary>
    private bool CanSeeLastPurchase => _currentUser.HasPermission("sales.showLastPurchase");

    private void InstallCartStockDetails()
    {
        // Stock and last-purchase columns are hidden entirely for users without the matching
        // rights.
        TableStockColumn.Visibility = CanSeeStock ? Visibility.Visible : Visibility.Collapsed;
        TableLastPurchaseColumn.Visibility = CanSeeLastPurchase
            ? Visibility.Visible : Visibility.Collapsed;
        _cart.CollectionChanged += CartStockDetailsChanged;
        // Unsubscribing on close stops the cart collection from calling into a closed window.
        Closed += (_, _) => _cart.CollectionChanged -= CartStockDetailsChanged;
    }

    // Loaded as a cart detail only when rights allow it. A missing cost or a
    // lookup failure leaves the value absent.
    private async void CartStockDetailsChanged(
        object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added rows are looked up; removals and resets are ignored, and nothing is loaded
        // without a user id.
        if (!CanSeeLastPurchase || e.NewItems is null
            || _currentUser.UserId is not Guid actor)
            return;
        try
        {
            // One service scope serves the whole batch, and the rows are queried one after
            // another.
            using var scope = _services.CreateScope();
            var purchases = scope.ServiceProvider.GetRequiredService<IPurchaseService>();
            foreach (var row in e.NewItems.OfType<CartRow>())
            {
                var price = await purchases.GetLastPurchaseBasePriceAsync(
                    row.ProductId, actor);
                // The row may have been edited or removed while the lookup was
                // in flight.
                if (CanSeeLastPurchase && _cart.Contains(row))
                    row.SetLastPurchase(price);
            }
        }
        catch (Exception)
        {
        }
    }

    private void ApplySummaryPresentation()
    {
        // The frame is placed first. It is a Border, so the TextBlock loop below skips it.
        FrameTotal(CartSummaryGrid, GrandTotalText, "CartTotalFrame");
        foreach (var text in CartSummaryGrid.Children.OfType<TextBlock>())
        {
            var isGrand = Grid.GetRow(text) == Grid.GetRow(GrandTotalText);
            // Sizes: the grand-total value gets 22, other grand-row text 14, other column-1 values
            // 14, and labels 13.
            text.FontSize = text == GrandTotalText ? 22 : isGrand ? 14
                : Grid.GetColumn(text) == 1 ? 14 : 13;
            // The two grand-total labels sit at different vertical offsets in
            // their cells. Use a fixed line band so both baselines meet exactly.
            text.LineHeight = isGrand ? 28 : 18;
            text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            text.Margin = isGrand ? new Thickness(5, 1, 5, 1) : new Thickness(0);
            // Only column-1 values change weight: bold in the grand row, semibold elsewhere.
            if (Grid.GetColumn(text) == 1)
                text.FontWeight = isGrand ? FontWeights.Bold : FontWeights.SemiBold;
        }
    }

    private void FrameTotal(Grid grid, TextBlock value, string name)
    {
        // The frame is registered by name, so repeat calls find and reuse it instead of adding
        // another border.
        var frame = FindName(name) as Border;
        if (frame is null)
        {
            frame = new Border
            {
                Name = name,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(6),
                IsHitTestVisible = false,
                Focusable = false,
                SnapsToDevicePixels = true
            };
            // A resource reference keeps the background following theme resource changes.
            frame.SetResourceReference(Border.BackgroundProperty, "Pos.TotalSurfaceBrush");
            RegisterName(name, frame);
        }
        // In the running invoice the total is elevated, in the quotation dialog
        // it must be inline. The marker comes from the active XAML, so no second
        // layout has to be recalculated in code.
        var elevated = Equals(grid.Tag, "TotalSurface");
        // The grid's Tag marks the elevated layout, where the frame covers rows 0–1 in one column.
        // Otherwise it covers the value's row across two columns.
        if (elevated)
        {
            Grid.SetRow(frame, 0);
            Grid.SetRowSpan(frame, 2);
        }
        else
        {
            Grid.SetRowSpan(frame, 1);
            // The row is bound to the value's Grid.Row, so the frame follows the value if that row
            // changes.
            frame.SetBinding(Grid.RowProperty,
                new Binding("(0)") { Source = value, Path = new PropertyPath(Grid.RowProperty) });
        }
        Grid.SetColumnSpan(frame, elevated ? 1 : 2);
        // An element can have only one parent, so the frame is detached from any old panel. It is
        // inserted at index 0 so it draws beneath the totals.
        if (!ReferenceEquals(frame.Parent, grid))
        {
            RemoveFromPanel(frame);
            grid.Children.Insert(0, frame);
        }
    }

    /// <summary>
    /// Exposes the active table so other code can read it without changing it.
    /// </summary>
    internal string? CurrentTable => _currentTable;

    private async Task InstallTablesAsync()
    {
        using var scope = _services.CreateScope();
        var setup = scope.ServiceProvider.GetRequiredService<PosSetupService>();
        // The button appears only when the setting is exactly "true" and the user has tables.view;
        // any other value, including null, leaves restaurant controls out.
        if (await setup.GetSettingAsync(PosSettingKeys.RestaurantModeEnabled) != "true" || !_currentUser.HasPermission("tables.view"))
            return;
        _tablesButton = new Button
        {
            Content = UiLanguage.T("الطاولات", "Tables"),
            FontSize = 14,
            Padding = new Thickness(12, 6, 12, 6),
            MinHeight = 34,
            Margin = new Thickness(1)
        };
        _tablesButton.Click += async (_, _) => await TablesButtonAsync();
        // Placement is split out so it can be repeated after toolbar changes.
        PlaceTablesButton();
    }

    // Sales header layouts differ: a Grid or a DockPanel. Keep the button beside
    // History in both and re-home it after local toolbar edits.
    private void PlaceTablesButton()
    {
        if (_tablesButton is null)
            return;
        // With a Grid toolbar, the button counts as placed only when that grid is its parent.
        // Without one, any parent counts as placed.
        if (_salesToolbar is not null
                ? ReferenceEquals(_tablesButton.Parent, _salesToolbar)
                : _tablesButton.Parent is not null)
            return;
        // The button is detached from its old panel before it is re-homed.
        if (_tablesButton.Parent is Panel oldPanel)
            oldPanel.Children.Remove(_tablesButton);
        // If History is in column 3, a new Auto column is inserted at 4. Every child at column 4
        // or beyond shifts right by one, and Tables takes column 4.
        if (_salesToolbar is { } grid && ReferenceEquals(HistoryButton.Parent, grid))
        {
            // Adding a column avoids narrowing History.
            var after = Grid.GetColumn(HistoryButton) + 1;
            grid.ColumnDefinitions.Insert(after, new ColumnDefinition { Width = GridLength.Auto });
            foreach (UIElement element in grid.Children)
                if (Grid.GetColumn(element) >= after)
                    Grid.SetColumn(element, Grid.GetColumn(element) + 1);
            Grid.SetColumn(_tablesButton, after);
            grid.Children.Add(_tablesButton);
        }
        else if (HistoryButton.Parent is DockPanel dockPanel)
        {
            // In a DockPanel the button docks right, takes its height from the Pos.T34 resource,
            // and is inserted immediately after History in child order.
            DockPanel.SetDock(_tablesButton, Dock.Right);
            _tablesButton.Height = double.NaN;
            _tablesButton.SetResourceReference(HeightProperty, "Pos.T34");
            _tablesButton.MinHeight = 0;
            dockPanel.Children.Insert(dockPanel.Children.IndexOf(HistoryButton) + 1, _tablesButton);
        }
    }

    private async Task TablesButtonAsync()
    {
        // Without an active table, or before the button exists, a click opens the tables view
        // directly instead of a menu.
        if (_currentTable is null || _tablesButton is null)
        {
            await OpenTablesAsync();
            return;
        }
        var menu = new ContextMenu
        {
            PlacementTarget = _tablesButton,
            // Context menus do not always inherit the host window's reading order;
            // keep Arabic labels visibly right aligned in the active language.
            FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft
        };
        foreach (var (name, label, action) in TableMenuItems())
        {
            // Each menu item runs its own async action when clicked.
            var item = new MenuItem { Name = name, Header = label, Padding = new Thickness(10, 7, 10, 7) };
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }
}
