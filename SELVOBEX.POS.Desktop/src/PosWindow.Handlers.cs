/*
 * Runs the sales window's helper behaviours: it assigns the sales employee, maps keyboard
 * shortcuts to payment, printing and navigation, applies or clears a whole-bill discount, drives a
 * one-second date and time display, and prints receipts after payment. Most members are factories
 * that return handlers closing over a single employee, shortcut or receipt, and they share window
 * state such as `_cart`, `_currentUser`, `_tableOptions` and `_lastReceipt`. Each action checks
 * `_currentUser.HasPermission` before it changes anything. When cart rows change, each row is
 * recalculated, then `RefreshCart` and `Recalculate` run, in that order.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow : Window
{
    private async void OnEditEarlierSale(object sender, RoutedEventArgs e)
    {
        // Because this is an async void event handler, passing true resumes on the UI context, so
        // anything after the await could safely touch controls.
        await EditEarlierSaleAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Returns a click handler bound to one employee option. `_selectingEmployee` ignores repeat
    /// clicks while an earlier selection is still awaiting, and the finally block clears it even
    /// when the selection fails.
    /// </summary>
    private RoutedEventHandler CreateEmployeeSelectionHandler(SalesEmployeeOption employee) => async (_, _) =>
    {
        if (_selectingEmployee) { return; }
        _selectingEmployee = true;
        try
        {
            _employeePicker.IsOpen = false;
            if (!_currentUser.HasPermission("sales.assignEmployee") || !ConfirmTouchEmployee(employee)) { return; }
            // If `UserId` is null, `.Value` throws `InvalidOperationException`; the catch below
            // logs it and shows it like any other failure.
            var employees = await _sales.GetEmployeesAsync(_currentUser.UserId!.Value);
            // The permission is checked again after the await, so a permission lost while the list
            // loads still stops the assignment.
            if (!_currentUser.HasPermission("sales.assignEmployee")) { return; }
            // The employee is looked up again in the freshly loaded list, so `_saleEmployee` holds
            // the current record rather than the option captured when the picker was built. An id
            // that is no longer listed throws into the catch.
            _saleEmployee = employees.SingleOrDefault(x => x.Id == employee.Id)
                ?? throw new InvalidOperationException(UiLanguage.T("الموظف لم يعد متاحًا للبيع.", "Employee is no longer available for sales."));
            UpdateEmployeeLabel();
        }
        catch (Exception ex)
        {
            App.Log(ex);
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
        finally
        {
            _selectingEmployee = false;
        }
    };

    private static SalesEmployeeOption? FindEmployee(IEnumerable<SalesEmployeeOption> employees, Guid employee)
        => employees.FirstOrDefault(x => x.Id == employee);

    /// <summary>
    /// Expects `normalized` to be normalized already and compares it with the normalized form of
    /// every cart serial. Rows whose `SerialNumbers` is null count as having no serials.
    /// </summary>
    private bool SerialAlreadyInCart(string normalized)
        => _cart.SelectMany(row => row.SerialNumbers ?? []).Any(x => SerialNumber.Normalize(x) == normalized);

    /// <summary>
    /// A row still needs serials while its base quantity exceeds the serials recorded. For example,
    /// a `BaseQuantity` of 3 with 1 serial still needs 2. The first such row for the product wins.
    /// </summary>
    private CartRow? FindRowAwaitingSerial(SerialLookup serial)
        => _cart.FirstOrDefault(x => x.ProductId == serial.ProductId && x.BaseQuantity > (x.SerialNumbers?.Count ?? 0));

    /// <summary>
    /// Barcode or product number must match exactly, ignoring case. Inactive products are skipped
    /// even when the code matches, and the first match in list order is returned.
    /// </summary>
    private static ProductListItem? FindActiveProductByCode(IEnumerable<ProductListItem> products, string term)
        => products.FirstOrDefault(x => x.IsActive &&
            (string.Equals(x.Barcode, term, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(x.ProductNumber, term, StringComparison.OrdinalIgnoreCase)));

    private static ProductListItem? FindActiveProduct(IEnumerable<ProductListItem> products, SaleLineInput line)
        => products.FirstOrDefault(x => x.Id == line.ProductId && x.IsActive);

    /// <summary>
    /// A negative quantity marks a cancelled item: the name gets a cancel prefix and the quantity
    /// is printed as its absolute value, so -2 prints as "Cancel: name" with quantity 2. All price
    /// fields are zero, and the category is null when the product id is not in `categories`.
    /// </summary>
    private static ReceiptLine[] ToKitchenReceiptLines(IEnumerable<TableOrderLine> lines, Dictionary<Guid, Guid?> categories)
        => lines.Select(x => new ReceiptLine(
            (x.Quantity < 0 ? UiLanguage.T("إلغاء: ", "Cancel: ") : "") + x.Name,
            Math.Abs(x.Quantity),
            0,
            0,
            0,
            0,
            null,
            categories.GetValueOrDefault(x.ProductId),
            null,
            0,
            x.Note,
            null,
            null,
            null,
            null)).ToArray();

    private void AttachBarcodeClock(TextBlock title)
    {
        StackPanel AddClockField(string ar, string en, out TextBlock value)
        {
            var panel = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = UiLanguage.T(ar, en), FontSize = 11, Opacity = 0.65 });
            value = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = UiLanguage.English ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            };
            panel.Children.Add(value);
            // Fields are appended to `_barcodeTitle` in call order, so Date appears before Time.
            _barcodeTitle.Children.Add(panel);
            return panel;
        }

        void UpdateClock()
        {
            var now = BusinessPeriod.Local(DateTime.UtcNow);
            // Invariant culture keeps a fixed slash-separated format whatever the UI culture is.
            _barcodeDate.Text = now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            _barcodeTime.Text = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        var date = AddClockField("التاريخ", "Date", out _barcodeDate);
        var time = AddClockField("الوقت", "Time", out _barcodeTime);
        // A `DispatcherTimer` ticks on the UI thread, so `UpdateClock` can set the text directly.
        // The timer is stopped on `Closed` so it stops firing once the window has closed.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => UpdateClock();
        Closed += (_, _) => clock.Stop();
        // The title is refitted on both load and resize, so the clock fields are sized for the
        // actual width.
        _barcodeTitle.SizeChanged += (_, _) => FitBarcodeTitle(date, time, title);
        _barcodeTitle.Loaded += (_, _) => FitBarcodeTitle(date, time, title);
        // Fills the fields at once instead of leaving them empty until the first tick.
        UpdateClock();
        clock.Start();
    }

    /// <summary>
    /// `gross` is the invoice total, and `capacities` has one entry per cart row in `_cart` order,
    /// because `allocated[i]` is written to `_cart[i]`.
    /// </summary>
    private void AttachBillDiscountHandlers(
        Window window,
        TextBox amount,
        RadioButton byAmount,
        RadioButton byPercent,
        TextBlock preview,
        Button clear,
        Button apply,
        decimal gross,
        List<decimal> capacities)
    {
        decimal? ReadDiscount()
        {
            // Text that cannot be parsed, or a negative value, yields null, which means invalid.
            // Parsing uses the current culture.
            if (!decimal.TryParse(amount.Text, out var value) || value < 0) { return null; }
            if (byPercent.IsChecked != true)
            {
                // In amount mode only values with at most two decimals are accepted: 12.30 passes
                // and 12.345 returns null.
                return decimal.Round(value, 2) == value ? value : null;
            }
            if (value > 100) { return null; }
            // In percent mode the percentage becomes an amount, rounded to cents away from zero.
            // For example, a gross of 0.25 at 10% gives 0.025, which becomes 0.03.
            return Math.Round(gross * value / 100, 2, MidpointRounding.AwayFromZero);
        }

        void UpdatePreview()
        {
            if (string.IsNullOrWhiteSpace(amount.Text))
            {
                preview.Text = "";
                return;
            }
            // A valid discount no larger than the gross shows the discount and the remaining
            // total. Otherwise the message depends on the mode, so a percentage over 100 shows the
            // range hint.
            preview.Text = ReadDiscount() is { } discount && discount <= gross
                ? UiLanguage.T($"الخصم: {discount:N2} ⃁ — بعد الخصم: {gross - discount:N2} ⃁", $"Discount: {discount:N2} ⃁ — after discount: {gross - discount:N2} ⃁")
                : byPercent.IsChecked != true
                    ? UiLanguage.T("المبلغ أكبر من قيمة الفاتورة", "Amount exceeds the invoice")
                    : UiLanguage.T("النسبة بين 0 و100", "Percentage between 0 and 100");
        }

        clear.Click += (_, _) =>
        {
            // Clearing sets every row's discount to zero, not only discounts set through this
            // dialog.
            if (!_currentUser.HasPermission("sales.discount")) { return; }
            foreach (var row in _cart)
            {
                row.Discount = 0;
                row.Recalculate();
            }
            RefreshCart();
            Recalculate();
            window.Close();
        };
        window.Loaded += (_, _) =>
        {
            amount.Focus();
            amount.SelectAll();
        };
        amount.TextChanged += (_, _) => UpdatePreview();
        byAmount.Checked += (_, _) =>
        {
            _billDiscountPercent = false;
            UpdatePreview();
            amount.Focus();
        };
        byPercent.Checked += (_, _) =>
        {
            _billDiscountPercent = true;
            UpdatePreview();
            amount.Focus();
        };
        apply.Click += (_, _) =>
        {
            // A gross of zero or less rejects even a zero discount.
            if (ReadDiscount() is not { } discount || discount > gross || gross <= 0)
            {
                MessageBox.Show(window, byPercent.IsChecked == true
                    ? UiLanguage.T("النسبة يجب أن تكون بين صفر و100.", "The percentage must be between zero and 100.")
                    : UiLanguage.T("الخصم يجب أن يكون بين صفر وقيمة الفاتورة.", "Discount must be between zero and the invoice amount."));
                return;
            }
            // Discounts are saved before allocation so that an allocation or assignment failure
            // restores the earlier values.
            var previous = _cart.Select(x => x.Discount).ToArray();
            try
            {
                // `Allocate` splits the discount across rows by their capacities. Only
                // `ArgumentException` and `InvalidOperationException` are caught; any other
                // exception propagates.
                var allocated = InvoiceDiscountAllocation.Allocate(capacities, discount);
                for (var i = 0; i < _cart.Count; i++)
                {
                    _cart[i].Discount = allocated[i];
                }
                foreach (var row in _cart)
                {
                    row.Recalculate();
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                for (var i = 0; i < _cart.Count; i++)
                {
                    _cart[i].Discount = previous[i];
                }
                MessageBox.Show(window, UiLanguage.Pick(ex.Message));
                return;
            }
            RefreshCart();
            Recalculate();
            window.Close();
        };
    }

    /// <summary>
    /// `_lastReceipt` is set first because `PrintReceiptAsync` prints that receipt. Automatic
    /// printing after payment requires `sales.reprint` and otherwise throws to the caller. Only
    /// automatic prints are logged as reprints.
    /// </summary>
    private Func<bool, Task> CreateReceiptPrinter(SaleReceipt savedReceipt) => async automatic =>
    {
        _lastReceipt = savedReceipt;
        if (automatic && !_currentUser.HasPermission("sales.reprint"))
        {
            throw new UnauthorizedAccessException();
        }
        await PrintReceiptAsync(automatic, false);
        if (automatic)
        {
            EmployeeActivityLog.Reprint(savedReceipt.InvoiceNumber, UiLanguage.T("بعد الدفع", "After payment"));
        }
    };

    private ExecutedRoutedEventHandler CreateCartFieldShortcutHandler(ShortcutItem item) => (_, _) =>
    {
        if (KeyboardNavigationPolicy.Enabled && !_paying)
        {
            // The edit-price action focuses the unit price; every other action bound here focuses
            // the quantity. It is ignored while a payment is in progress.
            FocusLastCartField(item.ActionCode == "POS.EditPrice" ? "UnitPrice" : "Quantity");
        }
    };

    private ExecutedRoutedEventHandler CreateShortcutHandler(ShortcutItem item) => async (_, _) =>
    {
        if (!KeyboardNavigationPolicy.Enabled) { return; }
        // Each case checks its own permission. The payment cases set `_preferredPayment` before
        // `PayAsync` so the payment starts with that method. Unknown action codes do nothing.
        switch (item.ActionCode)
        {
            case "POS.CashPayment":
                if (!_currentUser.HasPermission("ui.keyboardConfirm")) { return; }
                _preferredPayment = PaymentMethod.Cash;
                await PayAsync();
                break;
            case "POS.CardPayment":
                if (!_currentUser.HasPermission("ui.keyboardConfirm")) { return; }
                _preferredPayment = PaymentMethod.Card;
                await PayAsync();
                break;
            case "POS.TransferPayment":
                if (!_currentUser.HasPermission("ui.keyboardConfirm")) { return; }
                _preferredPayment = PaymentMethod.Transfer;
                await PayAsync();
                break;
            case "POS.Payment":
            case "POS.PaymentMenu":
                if (!_currentUser.HasPermission("ui.keyboardConfirm")) { return; }
                ShowPaymentMenu();
                break;
            case "POS.Print":
                // Reprinting needs both the permission and the `POS.AllowReprint` setting, which
                // defaults to true.
                if (_currentUser.HasPermission("sales.reprint") && await UiSettings.Flag(_settings, "POS.AllowReprint", true))
                {
                    await PrintReceiptAsync(false, false);
                }
                break;
            case "POS.Cancel":
                Close();
                break;
            case "POS.NewInvoice":
                if (ConfirmClearCart())
                {
                    NewInvoice();
                }
                break;
            case "POS.ProductSearch":
                FocusProductSearch();
                break;
            case "POS.SelectCustomer":
                CustomerPanel.IsExpanded = true;
                if (_customerPopup is not null)
                {
                    _customerPopup.IsOpen = true;
                }
                // `OpenAsync` is not awaited, and it is skipped when no picker exists.
                _customerPicker?.OpenAsync();
                break;
            case "POS.SelectUnit":
                SelectCartUnitShortcut();
                break;
        }
    };

    private void OnMoreClick(object sender, MouseButtonEventArgs e)
    {
        // Marks the click as handled so it goes no further.
        e.Handled = true;
        var menu = new ContextMenu();
        void AddItem(string ar, string en, Func<TableOptions, bool> get, Func<TableOptions, bool, TableOptions> set)
        {
            var item = new MenuItem { Header = UiLanguage.T(ar, en), IsCheckable = true, IsChecked = get(_tableOptions) };
            // A checkable item toggles `IsChecked` before `Click` runs, so `item.IsChecked` is the
            // new value. The option record is replaced through `with`, then applied and saved.
            item.Click += (_, _) => { _tableOptions = set(_tableOptions, item.IsChecked); ApplyTableOptions(); SaveTableOptions(); };
            menu.Items.Add(item);
        }
        AddItem("إظهار الباركود", "Show barcode", x => x.ShowBarcode, (x, value) => x with { ShowBarcode = value });
        AddItem("إظهار رقم الكتالوج", "Show catalog number", x => x.ShowCatalogNumber, (x, value) => x with { ShowCatalogNumber = value });
        menu.Items.Add(new Separator());
        AddItem("إظهار الخصم", "Show discount", x => x.ShowDiscount, (x, value) => x with { ShowDiscount = value });
        AddItem("إظهار الإجمالي", "Show total", x => x.ShowTotal, (x, value) => x with { ShowTotal = value });
        AddItem("عرض الإجماليات بعد الخصم", "Show totals after discount", x => x.ShowTotalsAfterDiscount, (x, value) => x with { ShowTotalsAfterDiscount = value });
        menu.Items.Add(new Separator());
        AddItem("إظهار الضريبة", "Show tax", x => x.ShowTax, (x, value) => x with { ShowTax = value });
        AddItem("شمول الضريبة", "Prices include tax", x => x.PricesIncludeTax, (x, value) => x with { PricesIncludeTax = value });
        menu.Items.Add(new Separator());
        AddItem("إظهار الكمية", "Show quantity", x => x.ShowQuantity, (x, value) => x with { ShowQuantity = value });
        AddItem("إظهار السعر (الوحدة)", "Show unit price", x => x.ShowUnitPrice, (x, value) => x with { ShowUnitPrice = value });
        menu.IsOpen = true;
    }
}
