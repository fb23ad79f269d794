/*
 * Runs the cashier screen's checkout paths. It offers to create a product that the sale search
 * could not find, then works out which payment methods the shift and bank settings allow before
 * opening the payment chooser. It also attaches edit and movement actions to cart rows, moves the
 * one search toolbar between the barcode and normal layouts, saves and opens quotes, and loads
 * repair orders into the cart. The busy flags `_paying`, `_holdingSale`, `_choosingPayment`,
 * `_barcodeEntryBusy` and `_addingMissingProduct` are shared across these paths and stop them from
 * overlapping. A repair is handled in two steps: `LoadRepairAsync` sets `_pendingRepair`, and
 * `DeliverRepairAfterSaleAsync` uses it up once the sale has an invoice id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// The cashier screen.
/// </summary>
public partial class PosWindow : Window
{
    private async Task OfferMissingProductAsync(string term, bool confirm)
    {
        // A call for a term that no longer matches the trimmed search text does nothing, so a
        // delayed call for an old search cannot open a dialog; it also does nothing while another
        // offer or a payment is running.
        if (_addingMissingProduct || _paying || term != SearchBox.Text.Trim()) return;
        _addingMissingProduct = true;
        // The pending search delay is cancelled and the popups closed so suggestions do not reopen
        // behind the dialogs. The box is made read-only until the finally block puts back the
        // read-only state it had before.
        _searchDelay?.Cancel();
        CloseProductSearchPopups();
        var wasReadOnly = SearchBox.IsReadOnly;
        SearchBox.IsReadOnly = true;
        try
        {
            // A match in the global catalog shows a hint instead of creating a product; the hint
            // is shown with true here and with false when the user lacks create permission.
            if (await HasGlobalCatalogMatchAsync(term))
            {
                ShowMissingProductHint(term, true);
                return;
            }
            if (!ProductAccess.CanCreate(_currentUser))
            {
                ShowMissingProductHint(term, false);
                return;
            }
            // When confirmation is requested, the `ConfirmMissingProductForCheck` hook decides if
            // it is set; otherwise a Yes/No box that defaults to No decides, and anything but Yes
            // ends the offer.
            if (confirm &&
                !((ConfirmMissingProductForCheck?.Invoke(term)) ?? MessageBox.Show(this,
                    UiLanguage.T($"الصنف غير موجود: {term}\nهل ترغب في إضافة هذا الصنف؟", $"Item not found: {term}\nWould you like to add it?"),
                    UiLanguage.T("إضافة صنف جديد", "Add new item"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes))
                return;
            // Both checks run again after the prompt, because the cashier can answer long after
            // the first check.
            if (!ProductAccess.CanCreate(_currentUser) || await HasGlobalCatalogMatchAsync(term)) return;
            var dialog = _services.GetRequiredService<ProductDialog>();
            dialog.Owner = this;
            dialog.ConfigureFromSaleSearch(term, _saleWarehouse.WarehouseId);
            // When `PresentProductForCheck` is set, it replaces `ShowDialog`. The code goes on
            // only if the result is true and a saved id exists.
            var saved = (PresentProductForCheck != null ? PresentProductForCheck(dialog) : dialog.ShowDialog()) == true;
            var savedId = dialog.SavedProductId;
            if (!saved || savedId == null) return;

            // Categories are reloaded into both the combo box and the touch strip, and the
            // previously selected category is applied again.
            var categories = await SaleCategoriesAsync();
            CategoryBox.ItemsSource = categories;
            TouchCategories.ItemsSource = categories;
            CategoryBox.SelectedValue = _selectedCategoryId;
            _page = 1;
            // The gate keeps this search from running alongside other product loads, and the
            // finally block releases it even if the search throws.
            await _productLoadGate.WaitAsync();
            IReadOnlyList<ProductListItem> items;
            // Runs a one-row search by the saved id in the sale warehouse. Its product number
            // replaces the typed term; if no row comes back, the term stays.
            try { items = await _products.SearchAsync(null, 1, 1, default, null, savedId, "SALE", null, _saleWarehouse.WarehouseId, null, false, false); }
            finally { _productLoadGate.Release(); }
            SearchBox.Text = items.SingleOrDefault()?.ProductNumber ?? term;
            await ShowSuggestionsAsync();
            Toast.Show(UiLanguage.T("تم حفظ الصنف؛ اختره لإضافته للسلة. السلة الحالية محفوظة.", "Item saved; select it to add to the cart. Your existing cart is unchanged."), false);
        }
        finally
        {
            // The finally block runs on every early return as well, so the flag, the read-only
            // state and the focus are always restored.
            _addingMissingProduct = false;
            SearchBox.IsReadOnly = wasReadOnly;
            FocusProductSearch();
        }
    }
    private async Task<SalePaymentAccess> ReadSalePaymentAccessAsync()
    {
        var sharedContext = await EmployeeAccountUiState.ReadAsync();
        // The shift counts as open only when employee accounts are enabled, a shift is required,
        // the user has an id and the shift service returns a current shift.
        var shiftOpen = sharedContext.Enabled && sharedContext.RequiresShift &&
            _currentUser.UserId is { } actor && await _shifts.GetCurrentAsync(actor) is not null;
        return SalePaymentAccessForShift(sharedContext, shiftOpen);
    }

    /// <summary>
    /// With employee accounts enabled, cash is removed unless a shift is required and open, and
    /// bank is removed when no bank is set. For example, with Enabled true and RequiresShift false,
    /// cash is removed even though no shift is needed. With accounts disabled, the configured
    /// access is returned unchanged.
    /// </summary>
    private static SalePaymentAccess SalePaymentAccessForShift(EmployeeAccountUiState context, bool shiftOpen)
    {
        var access = context.PaymentAccess;
        if (context.Enabled && (!context.RequiresShift || !shiftOpen)) access &= ~SalePaymentAccess.Cash;
        if (context.Enabled && !context.Bank.HasValue) access &= ~SalePaymentAccess.Bank;
        return access;
    }
    private async void ShowPaymentMenu()
    {
        if (_paying || _choosingPayment || _holdingSale || _barcodeEntryBusy) return;
        // A cart that has already been submitted skips the chooser and goes straight to payment.
        if (_submittedCart is not null)
        {
            await PayAsync();
            return;
        }
        if (_cart.Count == 0) return;
        // `_choosingPayment` blocks a second menu and is cleared in finally before `PayAsync`
        // runs, so payment itself is not blocked by it.
        _choosingPayment = true;
        PaymentMethodChoiceWindow? dialog = null;
        var accepted = false;
        try
        {
            NumericTouchInput.Close();
            var access = await ReadSalePaymentAccessAsync();
            var installmentChoices = await ReadInstallmentChoicesAsync();
            // The chooser receives the recalculated grand total, whether credit sales are allowed,
            // the access mask, and whether any installment choices exist.
            dialog = new PaymentMethodChoiceWindow(Recalculate().GrandTotal, CanSellOnCredit, access,
                installmentChoices.Count > 0) { Owner = this };
            accepted = PaymentMethodChoiceWindow.Present.Invoke(dialog) == true;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            MessageBox.Show(this, UiLanguage.T("تعذر عرض طرق الدفع: ", "Unable to display payment methods: ") + UiLanguage.Pick(ex.Message));
        }
        finally { _choosingPayment = false; }
        // Only an accepted dialog passes its method and cash-calculator confirmation on to
        // payment; a cancel or a failure returns focus to the search.
        if (accepted && dialog is not null)
        {
            _preferredPayment = dialog.Method;
            _cashCalculatorConfirmed = dialog.CashCalculatorConfirmed;
            await PayAsync();
        }
        else FocusProductSearch();
    }
    private void InstallProductLineActions()
    {
        // The same actions are installed on both cart views. Rows that are not `CartRow` yield no
        // product id, and line actions are blocked while paying or holding.
        foreach (var source in new FrameworkElement[] { CartGrid, CartTable })
            ProductLineActions.Install(source, _currentUser,
                value => value is CartRow row ? row.ProductId : null,
                () => _paying || _holdingSale,
                EditLineProductAsync,
                id => new ProductMovementWindow(id, _saleWarehouse.WarehouseId) { Owner = this }.ShowDialog());
    }
    private async Task EditLineProductAsync(Guid id)
    {
        // Editing needs both product permissions; without either one it returns without a message.
        if (_paying || _holdingSale || !_currentUser.HasPermission("products.documentCard") ||
            !_currentUser.HasPermission("products.manage")) return;
        try
        {
            var dialog = ActivatorUtilities.CreateInstance<ProductDialog>(_services);
            dialog.ConfigureForEdit(id);
            dialog.Owner = this;
            var saved = (PresentLineProductForCheck != null ? PresentLineProductForCheck(dialog) : dialog.ShowDialog()) == true;
            // Products are reloaded only after a successful save.
            if (saved) await LoadProductsAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    /// <summary>
    /// A WPF element can have only one parent, so the toolbar is taken out of whichever panel or
    /// content control holds it before it is placed again.
    /// </summary>
    private void DetachProductSearch()
    {
        // The quick-sale and barcode surfaces keep one live toolbar, but never keep it inside both at once.
        if (SearchToolbar.Parent is Panel panel) { if (panel is DockPanel dock) dock.LastChildFill = false; panel.Children.Remove(SearchToolbar); }
        else if (SearchToolbar.Parent is ContentControl host && host.Content == SearchToolbar) host.Content = null;
    }

    private void PlaceProductSearch()
    {
        EnsureSalesToolbar();
        SearchToolbar.MaxWidth = double.PositiveInfinity;
        SearchToolbar.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Barcode mode is a header inside the compact cashier panel; normal sales is a native toolbar.
        if (_barcodeLayout)
        {
            SearchToolbar.MaxHeight = double.PositiveInfinity;
            // In barcode mode the height follows the `Pos.FooterTarget` resource; in normal mode
            // it is fixed at 40 inside a toolbar capped at 44.
            SearchBox.SetResourceReference(HeightProperty, "Pos.FooterTarget");
            SearchBox.Margin = new Thickness(2, 0, 2, 0);
        }
        else
        {
            SearchToolbar.MaxHeight = 44;
            SearchBox.Height = 40;
            SearchBox.Margin = new Thickness(2, 1, 2, 1);
        }
        SearchBox.FontSize = 13;
        if (SearchBox.Parent is FrameworkElement searchCell) searchCell.MaxWidth = double.PositiveInfinity;
        if (!_barcodeLayout)
        {
            // The handlers are attached only once, because this method runs on every layout switch
            // and would otherwise subscribe again each time.
            if (!_categorySearchLayoutWired)
            {
                CategoryToolbar.SizeChanged += (_, _) => UpdateTouchCategoryLayout();
                TouchCategoriesScroll.PreviewMouseWheel += (_, event_) =>
                {
                    // The wheel scrolls the strip sideways only when the strip is wider than its
                    // viewport. A delta of 120 moves the offset 120 to the left, and the event is
                    // then marked handled.
                    if (TouchCategoriesScroll.ExtentWidth <= TouchCategoriesScroll.ViewportWidth) return;
                    TouchCategoriesScroll.ScrollToHorizontalOffset(TouchCategoriesScroll.HorizontalOffset - event_.Delta);
                    event_.Handled = true;
                };
                _categorySearchLayoutWired = true;
            }
            UpdateTouchCategoryLayout();
        }
        ContentControl host = _barcodeLayout ? BarcodeSearchHost : _salesSearchHost;
        // The toolbar is moved only when the target host does not already hold it.
        if (!ReferenceEquals(host.Content, SearchToolbar))
        {
            DetachProductSearch();
            host.Content = SearchToolbar;
        }
        // The local visibility values are cleared and then set again, so only one search host
        // shows for the current layout.
        _salesSearchHost.ClearValue(UIElement.VisibilityProperty);
        _salesSearchHost.Visibility = _barcodeLayout ? Visibility.Collapsed : Visibility.Visible;
        TouchProductSearchHost.ClearValue(UIElement.VisibilityProperty);
        TouchProductSearchHost.Visibility = Visibility.Collapsed;
        BarcodeSearchLabel.Visibility = _barcodeLayout ? Visibility.Visible : Visibility.Collapsed;
    }
    private void UpdateTouchCategoryLayout()
    {
        if (_barcodeLayout) return;
        // The ComboBox stays hidden; the visible category picker is the touch strip.
        CategoryBox.Visibility = Visibility.Collapsed;
        TouchCategoriesScroll.Visibility = Visibility.Visible;
    }
    private static void ApplyCartQuantityFormat(TextBox box)
    {
        // Quantity knows whether a product is sold by whole units or by a decimal fraction.
        if (box.DataContext is not CartRow row) return;
        // The binding is one-way and uses the row's own format, so whole-unit and fractional
        // quantities display differently.
        box.SetBinding(TextBox.TextProperty, new Binding("Quantity") { Mode = BindingMode.OneWay, StringFormat = row.QuantityFormat });
    }

    private static void CartQuantityContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // This runs whenever the box's DataContext changes, so the format always follows the row
        // that is now bound.
        if (sender is TextBox box) ApplyCartQuantityFormat(box);
    }

    // ---- Quotes (non-financial drafts) ----------------------------------
    private async void SaveQuote_Click(object sender, RoutedEventArgs e)
    {
        if (_barcodeEntryBusy) return;
        // Saving a quote needs both the general create permission and the quote create permission.
        if (!_currentUser.HasPermission("sales.create") || !_currentUser.HasPermission("sales.quotes.create"))
        {
            MessageBox.Show(this, UiLanguage.T("ليست لديك صلاحية إنشاء عرض سعر.", "No permission to create quotations.")); return;
        }
        if (_cart.Count == 0)
        {
            MessageBox.Show(this, UiLanguage.T("أضف صنفًا واحدًا على الأقل.", "Add at least one item.")); return;
        }
        // An opened quote keeps its own id, so saving again would silently create a copy.
        if (_quoteId is not null)
        {
            MessageBox.Show(this, UiLanguage.T("هذا عرض سعر محفوظ؛ أكمل الدفع لنقله إلى المبيعات أو ابدأ فاتورة جديدة.", "This is a saved quote; pay to move it to sales or start a new invoice."));
            return;
        }
        try
        {
            // Each line stores its unit price without the option price and sends the option ids
            // alongside; the quote expires 14 days after the current UTC time.
            var input = new DraftInput(CustomerBox.SelectedValue is Guid customerId ? customerId : null,
                _cart.Select(x => new DraftLineInput(x.ProductId, x.Quantity, x.UnitPrice - x.OptionPrice, x.Discount, x.LineNote, x.OptionIds)
                { UnitId = x.UnitId, ExpectedUnitFactor = x.ExpectedUnitFactor, SerialNumbers = x.SerialNumbers }).ToList(),
                NotesBox.Text, DateTime.UtcNow.AddDays(14));
            var quote = await AppServices.Get<IDraftDocumentService>().SaveQuoteAsync(input, _currentUser.UserId!.Value);
            // Printing happens only with print permission. Afterwards the cart is reset to a new
            // invoice.
            if (_currentUser.HasPermission("sales.print")) await PrintDraftAsync(quote, quote: true);
            NewInvoice();
            Toast.Show(UiLanguage.T($"حُفظ عرض السعر {quote.Number}؛ لا أثر له على المخزون أو الحسابات.",
                $"Quote {quote.Number} saved; no stock or accounting effect."), false);
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    private void OpenQuotes_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("sales.quotes.view"))
        {
            MessageBox.Show(this, UiLanguage.T("ليست لديك صلاحية عرض عروض الأسعار.", "No permission to view quotations.")); return;
        }
        var window = new DraftsWindow(quotes: true) { Owner = this };
        // Only a confirmed selection is loaded into the cart.
        if (window.ShowDialog() == true && window.Selected is { } quote) LoadQuoteAsync(quote);
    }

    /// <summary>Shows the printable document for a saved quote or held sale.</summary>
    internal static async Task PrintDraftAsync(DraftSummary draft, bool quote)
    {
        // The document is shown with no owner window.
        var (document, name) = await DraftDocumentAsync(draft, quote);
        DocumentOutput.Show(document, draft.Number, null, name);
    }

    /// <summary>Render or directly print one saved quote/hold.</summary>
    internal static async Task OutputDraftAsync(DraftSummary draft, bool quote, Window? owner, bool preview)
    {
        var (document, name) = await DraftDocumentAsync(draft, quote);
        // `preview` chooses between showing the document and sending it straight to the printer.
        if (preview) DocumentOutput.Show(document, draft.Number, owner, name);
        else DocumentOutput.Print(document, draft.Number, name);
    }

    // ---- Repair orders billed through the cashier ----------------------
    internal Guid? DeliveredRepairInvoice { get; private set; }

    internal static async Task OpenForRepairAsync(Window owner, RepairBilling billing)
    {
        // The window comes from the service container and its layout is prepared before it opens.
        // The repair is loaded in `Loaded` because `ShowDialog` blocks until the window closes.
        var pos = AppServices.Get<PosWindow>();
        pos.Owner = owner;
        pos.PrepareLayout(await BarcodeLayoutAsync());
        pos.Loaded += async (_, _) => await pos.LoadRepairAsync(billing);
        pos.ShowDialog();
    }

    internal async Task LoadRepairAsync(RepairBilling billing)
    {
        try
        {
            // If the cart has lines and the cashier declines to clear it, nothing is loaded and
            // the pending repair stays as it was.
            if (_cart.Count > 0 && !ConfirmClearCart()) return;
            NewInvoice();
            _pendingRepair = billing;
            DeliveredRepairInvoice = null;
            foreach (var line in billing.Lines)
            {
                var before = _cart.Count;
                await AddForExchangeAsync(line.ProductNumber, line.Quantity);
                // A line that neither grew the cart nor produced a last-added row throws, and the
                // catch below drops the pending repair.
                if (_cart.Count == before || _lastAddedRow is not { } row)
                    throw new InvalidOperationException(UiLanguage.T($"تعذر إضافة {line.ProductNumber} للسلة.",
                        $"Could not add {line.ProductNumber} to the cart."));
                // The order's quantity and unit price overwrite whatever the add step put on the
                // row.
                row.Quantity = line.Quantity;
                row.UnitPrice = line.UnitPrice;
            }
            Recalculate();
            if (billing.CustomerId is { } customer)
            {
                CustomerSearchBox.Text = billing.CustomerName;
                await RefreshCustomersAsync(billing.CustomerName);
                CustomerBox.SelectedValue = customer;
            }
            Toast.Show(UiLanguage.T($"أمر الصيانة {billing.Number} في السلة؛ أكمل الدفع ليُسلَّم الجهاز.",
                $"Repair order {billing.Number} is in the cart; complete the payment to deliver the device."), false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Clearing the pending repair means a failed load is never delivered by a later sale;
            // lines already added stay in the cart.
            _pendingRepair = null;
            MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title);
        }
    }

    private async Task DeliverRepairAfterSaleAsync(Guid invoiceId)
    {
        // The pending repair is cleared before delivery, so a failure is not retried on the next
        // sale; the message tells the cashier to deliver it from the repairs screen instead.
        if (_pendingRepair is not { } billing || _currentUser.UserId is not { } actor) return;
        _pendingRepair = null;
        try
        {
            var order = await AppServices.Get<IRepairOrderService>().DeliverBilledAsync(billing.OrderId, invoiceId, actor);
            // `DeliveredRepairInvoice` is set only after delivery succeeds.
            DeliveredRepairInvoice = invoiceId;
            Toast.Show(UiLanguage.T($"سُلّم الجهاز بأمر {order.Number}.", $"Device delivered with order {order.Number}."), false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(this, UiLanguage.T("حُفظت الفاتورة وتعذر تسليم أمر الصيانة؛ سلّمه من شاشة الصيانة برقم الفاتورة: ",
                "The invoice was saved but the repair order was not delivered; deliver it from the repairs screen with the invoice number: ")
                + UiLanguage.Pick(ex.Message), Title);
        }
    }

    // ---- Sales design preference: Tiles or Squares --------
    private string SalesDesignFile => PresentationProfile.PersonalFile("pos-design.txt",
        Path.Combine(BackupManager.Root, "prefs", $"pos-design-{_currentUser.UserId:N}.txt"));
    /// <summary>
    /// Only a file whose trimmed text is exactly "Squares" selects the square design; a missing
    /// file or any other text means tiles.
    /// </summary>
    private void LoadSalesDesign()
    {
        // Preference-only I/O: an unreadable file must not block the cashier from selling.
        try { _squareDesign = File.Exists(SalesDesignFile) && File.ReadAllText(SalesDesignFile).Trim() == "Squares"; }
        catch (IOException) { _squareDesign = false; }
        catch (UnauthorizedAccessException) { _squareDesign = false; }
    }
    /// <summary>
    /// Used where an element must be taken from its current parent before it is placed elsewhere.
    /// </summary>
    private static void RemoveFromPanel(FrameworkElement element)
    {
        // Detach the element from its panel, or from the content control that holds it.
        if (element.Parent is Panel panel) panel.Children.Remove(element);
        else if (element.Parent is ContentControl host && host.Content == element) host.Content = null;
    }
}
