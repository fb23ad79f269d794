/*
 * Runs the till's sales screen. Choosing a customer sets the credit text, the invoice type and the
 * loyalty balance. A product click may first ask for a unit or for modifier options, then merges
 * the item into `_cart` or adds a new row. `Recalculate` spreads redeemed loyalty points over the
 * lines, totals the invoice and refreshes the labels. The bill discount dialog spreads a
 * whole-invoice discount across the rows. `NewInvoice` resets all per-sale state, and `PayAsync`
 * locks the window while payment runs. Any change to `_cart`, `_redeemPoints` or `_loyalty` is
 * followed by `Recalculate` so the totals stay current.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Desktop;
using SELVOBEX.POS.Licensing;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow : Window
{
    /// <summary>
    /// Each selection increments `_loyaltyGeneration`. After every await, results are applied only
    /// if no newer selection has happened, so a slow lookup for an earlier customer cannot
    /// overwrite the invoice type or loyalty of the current one.
    /// </summary>
    private async void CustomerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while `_refreshingCustomers` is set are ignored, so none of the
        // side effects below run for them.
        if (_refreshingCustomers)
            return;

        _clearCustomerButton.Visibility = CustomerBox.SelectedItem is PartnerListItem
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateBarcodeInfo();
        UpdateCreditPayOptions();
        if (CustomerBox.SelectedItem is PartnerListItem selectedCustomer)
            CustomerBalanceText.Text = CreditSummary(selectedCustomer);
        else
        {
            CustomerBalanceText.Text = UiLanguage.T("عميل نقدي", "Cash customer");
            // With no customer the invoice type falls back to index 0, but only when the box is
            // editable.
            if (InvoiceTypeBox.IsEnabled) InvoiceTypeBox.SelectedIndex = 0;
        }
        UpdateCustomerAction();
        // Points chosen for the previous customer are dropped, so the `Recalculate` below clears
        // every line's point discount before the new balance arrives.
        _redeemPoints = 0;
        int generation = ++_loyaltyGeneration;
        Recalculate();
        Guid? id = CustomerBox.SelectedValue as Guid?;
        // Partner details decide the invoice type. It is index 0 when there is no tax number and
        // the street or city is blank, and 1 otherwise. For example, no tax number with a street
        // but no city gives 0, and any tax number gives 1.
        if (id is not null && InvoiceTypeBox.IsEnabled)
        {
            PartnerInput? details = null;
            // A failed lookup is logged and leaves the invoice type unchanged.
            try { details = await _partners.GetAsync(true, id.Value); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
            if (generation == _loyaltyGeneration && details is not null)
                InvoiceTypeBox.SelectedIndex = string.IsNullOrWhiteSpace(details.TaxNumber)
                    && (string.IsNullOrWhiteSpace(details.Street) || string.IsNullOrWhiteSpace(details.City)) ? 0 : 1;
        }
        try
        {
            var marketing = AppServices.Get<IMarketingService>();
            // The loyalty lookup also runs with a null id when no customer is selected. Its result is
            // discarded if the selection changed while it was awaited.
            var balance = await marketing.GetLoyaltyAsync(CustomerBox.SelectedValue as Guid?);
            if (generation != _loyaltyGeneration)
                return;
            _loyalty = balance;
            string loyaltyText = _loyalty.Points > 0
                ? $"{UiLanguage.T("الولاء: ", "Loyalty: ")}{_loyalty.Points}"
                : UiLanguage.T("نقاط الولاء", "Loyalty");
            LoyaltyButton.Content = loyaltyText;
            LoyaltyButton.Visibility = _showNotesAndLoyalty && _loyalty.Enabled ? Visibility.Visible : Visibility.Collapsed;
            // Totals are recalculated again so they use the fresh `_loyalty` balance and point value.
            Recalculate();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
    }

    /// <summary>
    /// Needs the `customers.manage` permission. After a save, the search is cleared and the
    /// unfiltered list reloaded so the new partner is present, then the partner is selected, which
    /// raises the selection handler above.
    /// </summary>
    private async void AddCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("customers.manage"))
        {
            MessageBox.Show("ليست لديك صلاحية إضافة عميل.");
            return;
        }
        var window = _services.GetRequiredService<PartnerDialog>();
        window.Configure(true);
        window.Owner = this;
        if (window.ShowDialog() == true)
        {
            CustomerSearchBox.Clear();
            await RefreshCustomersAsync(null);
            if (window.SavedPartnerId is Guid id)
                CustomerBox.SelectedValue = id;
        }
    }

    private async void Product_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose `Tag` holds a `ProductListItem` are handled.
        if (sender is not Button { Tag: ProductListItem button })
            return;
        try
        {
            // The unit picker appears only in the touch layout, only with the `sales.unitPicker`
            // permission, and only when the product has more than one active unit.
            if (!_barcodeLayout && _currentUser.HasPermission("sales.unitPicker")
                && button.UnitChoices.Count(u => u.IsActive) > 1)
            {
                // Further clicks are ignored while a unit choice is in progress. The `finally`
                // resets the flag even when the chooser is cancelled or throws.
                if (_choosingTouchUnit)
                    return;
                _choosingTouchUnit = true;
                try
                {
                    var unit = ChooseTouchProductUnit(button);
                    if (unit is null)
                        return;
                    // The `with` expression makes a copy carrying the chosen unit, and only that
                    // copy is sent on. The button's `Tag` keeps the original item.
                    button = button with { MatchedUnitId = unit.UnitId };
                }
                finally
                {
                    _choosingTouchUnit = false;
                }
            }
            await SelectProductAsync(button);
        }
        catch (Exception ex)
        {
            App.Log(ex);
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
    }

    private async Task SelectProductAsync(ProductListItem product)
    {
        try
        {
            // Serial-tracked products take their own path and skip modifier selection.
            if (product.TracksSerialNumbers)
            {
                await SelectSerializedProductAsync(product);
                return;
            }
            var groups = await AppServices.Get<IModifierService>().GetAsync(product.Id);
            // With no modifier groups the product is added directly. Otherwise the dialog shows
            // the selected unit's sale price, falling back to the product price, and a cancelled
            // dialog adds nothing.
            if (groups.Count == 0)
                AddProduct(product, []);
            else
            {
                var dialog = new ModifierChoiceWindow(groups,
                    UiLanguage.Name(product.NameAr, product.NameEn),
                    ProductUnitSelection.ForSale(product)?.SalePrice ?? product.SalePrice)
                { Owner = this };
                if (dialog.ShowDialog() == true)
                    AddProduct(product, dialog.Selected, true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private void AddProduct(ProductListItem product,
        IReadOnlyList<ModifierOption> options, bool hasModifiers = false)
    {
        ProductUnitView? selected = ProductUnitSelection.ForSale(product);
        // Option ids are sorted before joining, so the same options picked in any order give the
        // same key and merge into one row.
        string key = string.Join(",", options.Select(x => x.Id).Order());
        // A click raises the quantity of an existing row only if the row has the same unit, the
        // same base factor and the same option key. The row must also have no scale barcode, no
        // locked unit and no line note. Otherwise a new row is added.
        CartRow? existing = _cart.FirstOrDefault(x => x.ProductId == product.Id
            && x.UnitId == selected?.UnitId
            && x.ExpectedUnitFactor == selected?.BaseFactor
            && x.OptionKey == key
            && x.ScaleBarcode is null
            && !x.UnitLocked
            && string.IsNullOrWhiteSpace(x.LineNote));
        if (existing is null)
        {
            existing = new CartRow(product, _defaultTax, _taxEnabled, options, hasModifiers);
            _cart.Add(existing);
        }
        else
            existing.Quantity += 1;
        // `_lastAddedRow` points at the row just merged into or created.
        _lastAddedRow = existing;
        Recalculate();
        ScanFeedback.Added();
    }

    private InvoiceCalculation Recalculate()
    {
        ScheduleCartSave();
        UpdateHeldSaleButtons();
        if (_serialCartColumn is not null)
            _serialCartColumn.Visibility = _cart.Any(x => x.TracksSerialNumbers)
                ? Visibility.Visible : Visibility.Collapsed;
        // Rows are renumbered 1..n on every pass, so removing a row closes the gap in the
        // numbering.
        for (int i = 0; i < _cart.Count; i++) _cart[i].Number = i + 1;
        try
        {
            // The point amount is points times point value, rounded to 2 places away from zero.
            // For example, 150 points at 0.05 give 7.50.
            decimal pointAmount = decimal.Round(_redeemPoints * _loyalty.PointValue, 2, MidpointRounding.AwayFromZero);
            decimal eligible = _cart.Sum(x => x.EligibleNet);
            // Redeeming more than the eligible net throws. The throw lands in the catch below,
            // which shows the amount warning, returns an all-zero calculation and leaves the total
            // labels unchanged. Any other exception in this block takes the same path.
            if (pointAmount > eligible)
                throw new ArgumentException(UiLanguage.T("النقاط تتجاوز قيمة السلة", "Points exceed cart value"));
            decimal left = pointAmount;
            for (int i = 0; i < _cart.Count; i++)
            {
                var line = _cart[i];
                // Each line's share is proportional to its eligible net, rounded and capped at
                // what is left, and the last line takes the remainder so the shares add up
                // exactly. For example, 10.00 over three lines of 10 each gives 3.33, 3.33 and
                // 3.34.
                line.PointDiscount = i == _cart.Count - 1 ? left : Math.Min(left,
                    eligible == 0 ? 0 : decimal.Round(pointAmount * line.EligibleNet / eligible, 2, MidpointRounding.AwayFromZero));
                left -= line.PointDiscount;
            }
            // Each row recalculates itself before the invoice totals are computed from the rows.
            var invoice = InvoiceCalculator.CalculateInvoice(_cart
                .Select(x => x.Recalculate()).ToList());
            UpdateInvoiceAmountWarning(invoice.GrandTotal, false);
            EmptyCartText.Visibility = _cart.Count == 0 && !_barcodeLayout
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateBarcodeInfo();
            UpdateUnitQuantitySummary();
            ApplyCategoryFilter();
            // The subtotal is shown after discounts, so the subtotal plus the tax shown next to it
            // add up to the grand total.
            SubtotalText.Text = $"{invoice.Subtotal - invoice.DiscountTotal:N2} ⃁";
            DiscountText.Text = $"{invoice.DiscountTotal:N2} ⃁";
            TaxText.Text = $"{invoice.TaxTotal:N2} ⃁";
            GrandTotalText.Text = $"{invoice.GrandTotal:N2} ⃁";
            return invoice;
        }
        catch
        {
            UpdateInvoiceAmountWarning(0, true);
            return new InvoiceCalculation(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Builds the invoice discount dialog in code. It needs the `sales.discount` permission and
    /// does nothing on an empty cart.
    /// </summary>
    private void Discount_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("sales.discount"))
        {
            MessageBox.Show(UiLanguage.T("ليست لديك صلاحية الخصم.", "Discount permission required."));
            return;
        }
        if (_cart.Count == 0)
            return;
        // `maximum` is the sum of the current line discounts. When it is above zero, the dialog
        // opens in amount mode, prefilled with that sum, and shows the remove button.
        var maximum = _cart.Sum(x => x.Discount);
        if (maximum > 0) _billDiscountPercent = false;
        var window = new Window
        {
            Name = "BillDiscountWindow",
            Title = UiLanguage.T("خصم الفاتورة", "Invoice discount"), Width = 440, Height = 360,
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection
        };
        var panel = new DockPanel { Margin = new Thickness(20) };
        window.Content = panel;
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        var apply = new Button
        {
            Name = "ApplyBillDiscountButton", Content = UiLanguage.T("تطبيق الخصم", "Apply discount"),
            IsDefault = true, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0)
        };
        buttons.Children.Add(apply);
        buttons.Children.Add(new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true });
        var removeDiscount = new Button
        {
            Name = "RemoveBillDiscountButton", Content = UiLanguage.T("إلغاء الخصم", "Remove discount"),
            Visibility = maximum > 0 ? Visibility.Visible : Visibility.Collapsed
        };
        // Inserting at index 1 places the remove button between apply and cancel.
        buttons.Children.Insert(1, removeDiscount);
        var body = new StackPanel();
        panel.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var choice = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        body.Children.Add(choice);
        var absolute = new RadioButton
        {
            Name = "BillDiscountAmountOption", GroupName = "BillDiscountKind",
            Content = UiLanguage.T("مبلغ ⃁", "Amount ⃁"), IsChecked = !_billDiscountPercent,
            Margin = new Thickness(0, 0, 18, 0), Padding = new Thickness(6, 4, 6, 4)
        };
        var percentage = new RadioButton
        {
            Name = "BillDiscountPercentOption", GroupName = "BillDiscountKind",
            Content = UiLanguage.T("نسبة مئوية %", "Percentage %"), IsChecked = _billDiscountPercent,
            Padding = new Thickness(6, 4, 6, 4)
        };
        choice.Children.Add(absolute);
        choice.Children.Add(percentage);
        string hintText = _pricesIncludeTax
            ? UiLanguage.T("قيمة الخصم تشمل الضريبة مثل الأسعار المعروضة", "Discount includes VAT, like the displayed prices")
            : UiLanguage.T("قيمة الخصم الإجمالي قبل الضريبة", "Total discount before VAT");
        body.Children.Add(new TextBlock
        {
            Name = "BillDiscountHint",
            Text = hintText,
            TextWrapping = TextWrapping.Wrap
        });
        var value = new TextBox
        {
            Name = "BillDiscountValueBox",
            Text = maximum > 0 ? maximum.ToString("0.00") : string.Empty
        };
        NumericTouchInput.Mark(value, false);
        body.Children.Add(value);
        window.Loaded += (_, _) =>
        {
            value.Focus();
            value.SelectAll();
        };
        var preview = new TextBlock
        {
            Name = "BillDiscountPreview",
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        };
        body.Children.Add(preview);
        // Each line's capacity is its rounded quantity times unit price, minus offer and point
        // discounts, floored at 0. The sum of the capacities, `gross`, caps the bill discount.
        // Both are fixed when the dialog opens.
        var capacities = _cart.Select(x => Math.Max(0,
            decimal.Round(x.Quantity * x.UnitPrice, 2, MidpointRounding.AwayFromZero)
            - x.OfferDiscount - x.PointDiscount)).ToList();
        decimal gross = capacities.Sum();
        // The preview is recomputed on every edit. A percentage is taken of `gross` and rounded,
        // so 10% of 245.50 shows 24.55. Out-of-range values only change the preview text.
        value.TextChanged += (_, _) =>
        {
            if (!decimal.TryParse(value.Text, out decimal entered))
                preview.Text = UiLanguage.T("أدخل قيمة الخصم.", "Enter the discount value.");
            else if (percentage.IsChecked == true && entered is < 0 or > 100)
                preview.Text = UiLanguage.T("النسبة يجب أن تكون بين 0 و100%.", "Percentage must be between 0% and 100%.");
            else
            {
                decimal invoice = percentage.IsChecked == true
                    ? decimal.Round(gross * entered / 100m, 2, MidpointRounding.AwayFromZero) : entered;
                preview.Text = invoice < 0 || invoice > gross
                    ? UiLanguage.T("الخصم لا يمكن أن يكون سالباً أو أكبر من قيمة الفاتورة.", "The discount cannot be negative or exceed the invoice value.")
                    : $"{UiLanguage.T("الخصم قبل الضريبة: ", "Discount before VAT: ")}{Math.Abs(invoice):N2} ⃁";
            }
        };
        // Switching between amount and percentage clears the box, so a value typed for one kind is
        // not read as the other.
        void toggled(object? sender, RoutedEventArgs _) => value.Text = string.Empty;
        absolute.Checked += toggled;
        percentage.Checked += toggled;
        apply.Click += (_, _) =>
        {
            if (!decimal.TryParse(value.Text, out decimal entered)
                || percentage.IsChecked == true && entered is < 0 or > 100)
            {
                MessageBox.Show(window, UiLanguage.T("قيمة الخصم غير صحيحة.", "Invalid discount value."));
                return;
            }
            decimal invoice = percentage.IsChecked == true
                ? decimal.Round(gross * entered / 100m, 2, MidpointRounding.AwayFromZero) : entered;
            if (invoice < 0)
            {
                MessageBox.Show(window, UiLanguage.T("الخصم لا يمكن أن يكون سالباً.", "The discount cannot be negative."));
                return;
            }
            // On apply, an amount above `gross` is clamped to `gross` instead of being rejected.
            // The target is split by capacity share, and the last row takes the remainder.
            decimal target = Math.Min(invoice, gross);
            decimal allocated = 0;
            for (int i = 0; i < _cart.Count; i++)
            {
                decimal discount = i == _cart.Count - 1 ? target - allocated
                    : gross == 0 ? 0 : decimal.Round(target * capacities[i] / gross, 2, MidpointRounding.AwayFromZero);
                allocated += discount;
                _cart[i].DiscountType = DiscountType.Amount;
                // The line share is stored per unit, rounded to 2 places, so a share of 10.00 on a
                // quantity of 3 is stored as 3.33. Rows with zero capacity get 0.
                _cart[i].DiscountValue = capacities[i] == 0 ? 0 : decimal.Round(discount / _cart[i].Quantity, 2, MidpointRounding.AwayFromZero);
            }
            _billDiscountPercent = percentage.IsChecked == true;
            window.DialogResult = true;
        };
        removeDiscount.Click += (_, _) =>
        {
            // Removing clears the discount only on rows without an offer discount. Rows carrying
            // an offer keep their discount.
            foreach (var row in _cart.Where(x => x.OfferDiscount == 0))
            {
                row.DiscountType = DiscountType.None;
                row.DiscountValue = 0;
            }
            window.DialogResult = true;
        };
        if (window.ShowDialog() == true)
            Recalculate();
    }

    private void NewInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (ConfirmClearCart())
            NewInvoice();
    }

    /// <summary>
    /// Always returns false while `_submittedCart` is set. Otherwise an empty cart is cleared
    /// without asking, and a non-empty cart only after the user answers Yes.
    /// </summary>
    private bool ConfirmClearCart()
    {
        return _submittedCart is null && (_cart.Count == 0 || MessageBox.Show(this,
            UiLanguage.T("هل تريد حذف السلة وكل أصنافها؟", "Clear the cart and all its items?"),
            UiLanguage.T("حذف السلة", "Clear cart"), MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes);
    }

    private void ResetOrderType()
    {
        DineInButton.IsChecked = true;
        TakeawayButton.IsChecked = false;
        DiningLabelBox.IsEnabled = true;
        DiningLabelBox.Clear();
        DineInButton.Content = UiLanguage.T("محلي", "Dine-in");
        TakeawayButton.Content = UiLanguage.T("سفري", "Takeaway");
        DiningLabelBox.ToolTip = UiLanguage.T("الطاولة / الغرفة", "Table / room");
    }

    private void OrderType_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button decides the order type. Takeaway disables and clears the table/room
        // box.
        bool takeaway = sender == TakeawayButton;
        TakeawayButton.IsChecked = takeaway;
        DineInButton.IsChecked = !takeaway;
        DiningLabelBox.IsEnabled = !takeaway;
        if (takeaway) DiningLabelBox.Clear();
    }

    private void NewInvoice()
    {
        // Does nothing while barcode entry is busy. Each new invoice gets a fresh `_requestId`.
        if (_barcodeEntryBusy)
            return;
        ClearCurrentTable();
        _pendingRepair = null;
        ResetBarcodeTableEntry();
        _heldSales.CompleteActive();
        _legacyInternalMemo = null;
        SetEarlierSale(null);
        _requestId = Guid.NewGuid();
        _quoteId = null;
        _redeemPoints = 0;
        _cart.Clear();
        SearchBox.Clear();
        // Clearing the customer raises the selection handler, which resets the points and the
        // loyalty display. The `Recalculate` below then totals the empty cart.
        CustomerBox.SelectedIndex = -1;
        CustomerSearchBox.Clear();
        NotesBox.Clear();
        ResetOrderType();
        // The supply date defaults to today's date in the local business period.
        SupplyDateBox.SelectedDate = BusinessPeriod.Local(DateTime.UtcNow).Date;
        ExportInvoiceCheck.IsChecked = false;
        UpdateInvoiceOptionsBadge();
        Recalculate();
        FocusProductSearch();
    }

    private void InvoiceOptions_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives the current option values plus callbacks for saving a quote and for
        // loyalty. The loyalty callback is passed only when the loyalty button would be visible.
        var window = new InvoiceOptionsDialog(InvoiceTypeBox.SelectedIndex,
            ExportInvoiceCheck.IsChecked == true, SupplyDateBox.SelectedDate,
            TakeawayButton.IsChecked == true, DiningLabelBox.Text, NotesBox.Text,
            InvoiceTypeBox.IsEnabled, OrderTypePanel.Visibility == Visibility.Visible,
            () => SaveQuote_Click(sender, e),
            _showNotesAndLoyalty && _loyalty.Enabled ? () => Loyalty_Click(sender, e) : null) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // The invoice type is written back only when its box is editable. The other options
            // are always copied back from the dialog.
            if (InvoiceTypeBox.IsEnabled)
                InvoiceTypeBox.SelectedIndex = window.SelectedInvoiceType;
            ExportInvoiceCheck.IsChecked = window.IsExportInvoice;
            SupplyDateBox.SelectedDate = window.SupplyDate;
            TakeawayButton.IsChecked = window.IsTakeaway;
            DineInButton.IsChecked = !window.IsTakeaway;
            DiningLabelBox.IsEnabled = !window.IsTakeaway;
            DiningLabelBox.Text = window.DiningLabel;
            NotesBox.Text = window.Notes;
            UpdateInvoiceOptionsBadge();
        }
    }

    /// <summary>
    /// The null-conditional checks let the badge update run even when some of these controls are
    /// not yet available.
    /// </summary>
    private void UpdateInvoiceOptionsBadge()
    {
        ScheduleCartSave();
        bool notes = !string.IsNullOrWhiteSpace(NotesBox?.Text);
        // A table/room label counts only for dine-in orders. The badge marks the options as
        // changed when notes, a label, the B2B type or the export flag is set.
        bool diningLabel = DineInButton?.IsChecked == true && !string.IsNullOrWhiteSpace(DiningLabelBox?.Text);
        bool b2bSelected = InvoiceTypeBox?.SelectedIndex == 1;
        bool exportInvoice = ExportInvoiceCheck?.IsChecked == true;
        if (InvoiceOptionsBadge is not null)
            InvoiceOptionsBadge.Text = notes || diningLabel || b2bSelected || exportInvoice
                ? " (مُعدلة ✓)" : string.Empty;
    }

    private async Task PayAsync()
    {
        // Returns early while a payment, a hold or a barcode entry is already running, so a second
        // trigger cannot start a second payment.
        if (_paying || _holdingSale || _barcodeEntryBusy) return;
        NumericTouchInput.Close();
        // A cart row's text box that still has focus gets a manually raised `LostKeyboardFocus`
        // event, so its lost-focus handlers run before payment reads the cart.
        if (Keyboard.FocusedElement is TextBox { Tag: CartRow } focused)
            focused.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, Environment.TickCount,
                focused, null) { RoutedEvent = UIElement.LostKeyboardFocusEvent });
        // The preferred payment is captured before the window is disabled.
        var preferred = _preferredPayment;
        _paying = true;
        IsEnabled = false;
        try
        {
            await PayCoreAsync(preferred);
        }
        finally
        {
            _paying = false;
            IsEnabled = true;
            UpdateHeldSaleButtons();
            _cashCalculatorConfirmed = false;
            if (_serialCartColumn != null)
                _serialCartColumn.Visibility = _cart.Any(x => x.TracksSerialNumbers) ? Visibility.Visible : Visibility.Collapsed;
            TrialPresentation.Refresh();
            if (TrialPresentation.ReadOnly) TrialPresentation.OpenReadOnly(); else FocusProductSearch();
        }
    }
}
