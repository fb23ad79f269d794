/*
 * Runs the purchase entry window's compact layout, invoice discount, missing-item creation, notes
 * popup and pay-then-save flow, all working on the shared `_lines` list and window fields.
 * `ApplyInvoiceDiscount` overwrites every line's discount, and `CurrentPurchaseDraftLines` turns
 * the same lines into tax-adjusted draft inputs using the options loaded by
 * `LoadPurchaseEntryOptionsAsync`. The payment rows are hidden behind a Pay button. `Save_Click`
 * collects a `PurchasePaymentChoice`, writes it back into those hidden controls and then calls
 * `SavePurchaseAsync`. `_savingPurchase` and `_purchaseEntryBusy` are checked before opening
 * notes, saving or offering a new item, so these actions are ignored while a save or entry step is
 * in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Catalog;

using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;


namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
#if PURCHASE_PAYMENT_CHOICE_V1
    // Another version of PurchasePaymentChoice (PurchaseWindow.LineModel.cs holds the built one);
    // kept for reference.
    /// <summary>
    /// Result of the payment dialog. Method may be null. `Save_Click` copies all three values into
    /// the hidden method, account and paid controls.
    /// </summary>
    internal sealed record PurchasePaymentChoice(SELVOBEX.POS.Domain.Sales.PaymentMethod? Method, System.Guid AccountId, decimal Paid);
#endif

    /// <summary>
    /// Switches between full and compact layout on size changes. Captions and docking are rewired
    /// only when the compact state flips, but the sizing refresh runs on every call.
    /// </summary>
    private void AdaptCompactPurchaseLayout()
    {
        // Changing resources, captions and docking inside this method can raise layout and size
        // events again, so a nested call returns at once instead of recursing.
        if (_adaptingPurchase)
            return;
        _adaptingPurchase = true;
        try
        {
            // Either dimension below the limit makes the window compact. For example, 1024×600 is
            // compact because 600 < 680, while 1000×700 is not.
            bool compact = ActualHeight < 680d || ActualWidth < 950d;
            if (compact != _compactPurchase)
            {
                _compactPurchase = compact;
                if (!compact)
                {
                    // Removes the window-level values of these keys before `ScreenLayoutSettings`
                    // refreshes the window on the way back to the full layout.
                    foreach (string key in new[] { "ControlHeight", "AppFontSize", "Ui.TitleSize" })
                        Resources.Remove(key);
                    ScreenLayoutSettings.RefreshWindow(this);
                }
                // Compact mode shows short captions. The full captions stay available as tooltips
                // in both modes.
                HistoryButton.Content = compact ? UiLanguage.T("الفواتير", "Invoices") : _purchaseHistoryCaption;
                ReportButton.Content = compact ? UiLanguage.T("التقارير", "Reports") : _purchaseReportCaption;
                HistoryButton.ToolTip = _purchaseHistoryCaption;
                ReportButton.ToolTip = _purchaseReportCaption;
                // The touch-tiles caption reflects `TilesPanel` visibility at the moment the mode
                // flips.
                ToggleTilesButton.Content = compact ? UiLanguage.T("الأصناف", "Items") : UiLanguage.T(TilesPanel.IsVisible ? "إخفاء لوحة اللمس" : "إظهار لوحة اللمس", TilesPanel.IsVisible ? "Hide touch tiles" : "Show touch tiles");
                var layout = (DockPanel)ClassicActions.Parent;
                // In compact mode the action buttons dock below the content instead of at its
                // right, and `LastChildFill` follows the mode.
                DockPanel.SetDock(ClassicActions, compact ? Dock.Bottom : Dock.Right);
                layout.LastChildFill = compact;
            }
            RefreshCompactPurchaseSizing();
        }
        finally { _adaptingPurchase = false; }
    }

    private void ShowPurchaseCompletion(CompletedPurchase result,
        IReadOnlyList<(System.Guid ProductId, decimal Quantity)> labels)
    {
        // The result panel is built only once and then reused. In the non-barcode layout `TopBar`
        // is moved out of its `Grid` into a new `StackPanel`. A second move would fail, because
        // the cast to `Grid` no longer holds once `TopBar` has been re-parented.
        if (_purchaseCompletion == null)
        {
            _purchaseCompletion = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(234, 245, 242)),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10),
                Margin = new Thickness(0, 6, 0, 6)
            };
            if (_barcode)
                BarcodePurchaseTop.Children.Add(_purchaseCompletion);
            else
            {
                var parent = (Grid)TopBar.Parent;
                parent.Children.Remove(TopBar);
                parent.Children.Add(new StackPanel { Children = { TopBar, _purchaseCompletion } });
            }
        }
        // Each save replaces the panel's content, so earlier results and buttons are discarded.
        _purchaseCompletion.Visibility = Visibility.Visible;
        var stack = new StackPanel();
        _purchaseCompletion.Child = stack;
        stack.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("حُفظت فاتورة المشتريات ", "Purchase invoice saved: ") + result.InvoiceNumber
                 + UiLanguage.T(" — الإجمالي: ", " — Total: ") + result.GrandTotal.ToString("N2")
                 + UiLanguage.T(" — المتبقي: ", " — Due: ") + result.DueTotal.ToString("N2"),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Bold
        });
        var actions = new WrapPanel();
        stack.Children.Add(actions);
        // Reprint needs `purchases.view`. It fetches the saved invoice by id and prints nothing if
        // no copy comes back.
        AddActionAsync(actions, "إعادة طباعة الفاتورة", "Reprint invoice", "print",
            _user.HasPermission("purchases.view"), async () =>
            {
                var copy = await AppServices.Get<IDocumentService>().GetAsync(true, result.InvoiceId);
                if (copy != null) await PurchaseReceiptPrinting.PrintAsync(copy, this, false);
            });
        // Label printing needs all three permissions. It receives the product and quantity pairs
        // passed in by the caller.
        AddActionAsync(actions, "طباعة ملصقات الأصناف", "Print product labels", "print",
            _user.HasPermission("products.view") && _user.HasPermission("sales.print")
            && _user.HasPermission("sales.reprint"), () => PrintPurchaseLabelsAsync(labels));
        AddExpiryActionAsync(actions, result);
        // Starting a new invoice is always offered, whatever the permissions.
        AddActionAsync(actions, "فاتورة جديدة", "New invoice", "add", true,
            BeginNewPurchase);
    }

    /// <summary>
    /// Replaces every line discount with a share of `amount`. `Allocate` gets one quantity × price
    /// value per line, and its result is assigned by index, so it must return one entry per line.
    /// </summary>
    private void ApplyInvoiceDiscount(decimal amount)
    {
        if (!_user.HasPermission("purchases.manage"))
            throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية تعديل المشتريات.",
                "Purchase editing permission required."));
        // Commits any open grid edit first, so the allocation sees the latest quantity and price.
        CommitLineEdit();
        if (_lines.Count == 0)
            throw new InvalidOperationException(UiLanguage.T("أضف أصنافًا أولًا.", "Add products first."));
        // The dialog wording describes a proportional split. Under that reading, lines worth 100
        // and 300 with a discount of 40 would receive 10 and 30. The Remove button passes 0.
        var allocated = PurchaseInvoiceDiscount.Allocate(_lines.Select(x => x.Quantity * x.Price).ToArray(), amount);
        for (int i = 0; i < _lines.Count; i++) _lines[i].Discount = allocated[i];
        Refresh();
    }
    /// <summary>
    /// Builds the discount dialog in code. It does nothing when the invoice has no lines, whereas
    /// `ApplyInvoiceDiscount` throws in that case.
    /// </summary>
    private void InvoiceDiscount_Click(object sender, RoutedEventArgs e)
    {
        if (_lines.Count == 0) return;
        try
        {
            CommitLineEdit();
            var dialog = new Window
            {
                Title = UiLanguage.T("خصم إجمالي للفاتورة", "Invoice discount"),
                Owner = this, Width = 440, Height = 360, MinWidth = 380, MinHeight = 320,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = FlowDirection
            };
            var window = new DockPanel { Margin = new Thickness(18) };
            dialog.Content = window;
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(actions, Dock.Bottom);
            window.Children.Add(actions);
            var apply = new Button { Name = "ApplyPurchaseDiscountButton", Content = UiLanguage.T("تطبيق الخصم", "Apply discount"), IsDefault = true };
            actions.Children.Add(apply);
            var remove = new Button
            {
                Name = "RemovePurchaseDiscountButton",
                Content = UiLanguage.T("إلغاء الخصم", "Remove discount"),
                Visibility = _lines.Any(x => x.Discount > 0m) ? Visibility.Visible : Visibility.Collapsed
            };
            actions.Children.Add(remove);
            actions.Children.Add(new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true });
            var content = new StackPanel();

            window.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            content.Children.Add(new TextBlock
            {
                Text = _purchaseEntryInclusive
                    ? UiLanguage.T("الخصم من المبلغ الشامل للضريبة ويوزع على الأصناف.",
                        "Discount includes VAT and is allocated across items.")
                    : UiLanguage.T("قيمة الخصم قبل الضريبة. تستبدل خصومات الأصناف الحالية وتوزع على الفاتورة حسب قيمة كل صنف.",
                        "Discount amount before VAT. Replaces current line discounts and distributes across products in proportion to their value."),
                TextWrapping = TextWrapping.Wrap
            });
            // Prefilled with the current sum of line discounts, so reopening the dialog shows the
            // amount already applied.
            var amount = new TextBox { Name = "PurchaseDiscountAmountBox", Text = _lines.Sum(x => x.Discount).ToString("0.00") };
            NumericTouchInput.SetMode(amount, "Decimal");
            content.Children.Add(amount);
            var error = new TextBlock { Foreground = ThemeBrushes.Error, TextWrapping = TextWrapping.Wrap };
            content.Children.Add(error);
            remove.Click += (_, _) =>
            {
                // `DialogResult` is set only after a successful apply, so a failure keeps the
                // dialog open and shows the message in the error text.
                try { ApplyInvoiceDiscount(0m); dialog.DialogResult = true; }
                catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
            };
            apply.Click += (_, _) =>
            {
                try
                {
                    // Parses with the current culture, unlike the invariant parsing used for
                    // settings.
                    if (!decimal.TryParse(amount.Text, out var total))
                        throw new ArgumentException(UiLanguage.T("اكتب مبلغ خصم صحيحًا.", "Enter a valid discount amount."));
                    ApplyInvoiceDiscount(total); dialog.DialogResult = true;
                }
                catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
            };
            // Selecting the prefilled amount lets typing replace it directly.
            dialog.Loaded += (_, _) => { amount.Focus();  amount.SelectAll(); };
            dialog.ShowDialog();
        }
        catch (Exception ex) { ShowAddError(ex); }
    }

    /// <summary>
    /// Loads the tax entry mode and the input VAT recovery percent, then relabels the columns to
    /// match.
    /// </summary>
    private async Task LoadPurchaseEntryOptionsAsync(IApplicationSettingsService settings)
    {
        string value = await settings.GetAsync("Purchases.PricesIncludeTax");
        // A missing or unparseable value means prices exclude tax.
        _purchaseEntryInclusive = bool.TryParse(value, out var inclusive) && inclusive;
        value = await settings.GetAsync("Purchases.InputVatRecoveryPercent");
        // Parsed with the invariant culture, so "12.5" reads the same under any UI locale. A
        // missing or bad value falls back to 100.
        _purchaseRecoveryPercent = decimal.TryParse(value, NumberStyles.Number,
            CultureInfo.InvariantCulture, out var recovery) ? recovery : 100m;
        LabelPurchaseColumns();
    }

    /// <summary>
    /// Runs each line through `PurchasePricing` with the loaded tax mode and recovery percent. The
    /// draft therefore uses the calculated unit price and discount rather than the typed ones,
    /// while unit, unit factor and serials pass through unchanged.
    /// </summary>
    private IReadOnlyList<DraftLineInput> CurrentPurchaseDraftLines()
        => _lines.Select(x =>
        {
            var result = PurchasePricing.Calculate(x.Quantity, x.Price, x.Discount, x.TaxRate,
                _purchaseEntryInclusive, _purchaseRecoveryPercent);
            return new DraftLineInput(x.ProductId, x.Quantity, result.UnitPrice, result.Calculation.Discount)
            {
                UnitId = x.UnitId,
                ExpectedUnitFactor = x.ExpectedUnitFactor,
                SerialNumbers = x.SerialNumbers
            };
        }).ToArray();

    private void UpdateMissingPurchaseProduct()
    {
        NewPurchaseProductButton.ToolTip = UiLanguage.T("إضافة صنف جديد إلى المشتريات",
            "Add a new purchase item");
        MissingPurchaseProductButton.Content = UiLanguage.T("الصنف غير موجود — إضافة صنف جديد",
            "No matching item — add a new item");
        // Shown only for a non-blank search with no results, and only when the user may create
        // products.
        MissingPurchaseProductButton.Visibility = SearchBox.Text.Trim().Length > 0
            && _found.Count == 0 && ProductAccess.CanCreate(_user)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Exceptions are caught here because an async void handler must not let them escape.
    /// </summary>
    private async void NewPurchaseProduct_Click(object sender, RoutedEventArgs e)
    {
        try { await CreateNewPurchaseProductAsync(); }
        catch (Exception ex) { ShowAddError(ex); }
    }

    /// <summary>
    /// Returns true only when an item was created and added. An empty term or a save in progress
    /// returns false at once.
    /// </summary>
    private async Task<bool> OfferMissingPurchaseProductAsync(string term)
    {
        if (term.Length == 0 || _savingPurchase) return false;
        // A catalog match that the current results filter out is reported instead of offering a
        // duplicate.
        if (await _products.HasCatalogMatchAsync(term))
        {
            System.Windows.MessageBox.Show(this, UiLanguage.T("الصنف موجود في الدليل لكنه لا يظهر ضمن النتائج الحالية. راجع حالة الصنف أو وحدته أو المستودع بدل إضافته مرة أخرى.",
                "An item matches in the catalog but is not in these results. Check its status, unit or warehouse instead of adding it again."),
                UiLanguage.T("الصنف موجود", "Item exists"), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (!ProductAccess.CanCreate(_user))
        {
            System.Windows.MessageBox.Show(this, UiLanguage.T("الصنف غير موجود: " + term,
                "Item not found: " + term), UiLanguage.T("المشتريات", "Purchases"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // When `ConfirmMissingPurchaseProductForCheck` is set, it replaces the message box. The
        // message box defaults to No.
        bool confirmed = ConfirmMissingPurchaseProductForCheck?.Invoke(term)
            ?? System.Windows.MessageBox.Show(this, UiLanguage.T("الصنف غير موجود: " + term
                + "\nهل ترغب في إضافة هذا الصنف؟", "Item not found: " + term
                + "\nWould you like to add it?"), UiLanguage.T("إضافة صنف جديد", "Add new item"),
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        // Creation runs only after confirmation, because `&&` short-circuits.
        return confirmed && await CreateNewPurchaseProductAsync(term);
    }

    internal Task<bool> CreateNewPurchaseProductAsync()
        => CreateNewPurchaseProductAsync(SearchBox.Text.Trim());

    /// <summary>
    /// Returns false if the editor is cancelled. Simple and advanced results are saved through
    /// different services, but both yield the new product id.
    /// </summary>
    private async Task<bool> CreateNewPurchaseProductAsync(string term)
    {
        var service = AppServices.Provider.GetRequiredService<IProductService>();
        var window = new ProductEditWindow(service, new ProductCreateRequest(term)) { Owner = this };
        if (window.ShowDialog() != true)
            return false;
        var result = window.Result!;
        System.Guid productId;
        if (result is ProductEditor.SimpleCreationResult simple)
        {
            var creator = new SimpleProductCreator(
                service,
                AppServices.Provider.GetRequiredService<ICurrentUser>());
            try
            {
                productId = (await creator.CreateSimpleWithPurchaseQuantityAsync(simple.Creation)).ProductId;
            }
            catch (SecurityException ex)
            {
                // The permission failure is rethrown as `UnauthorizedAccessException`, keeping the
                // localized message or a fallback text.
                throw new UnauthorizedAccessException(
                    UiLanguage.Pick(ex.Message) ?? UiLanguage.T("ليست لديك صلاحية المتابعة.", "You do not have permission to continue."), ex);
            }
        }
        else
        {
            var saved = ActivatorUtilities.CreateInstance<ProductEditor>(AppServices.Provider!);
            productId = await saved.SaveAndReturnIdAsync((ProductEditor.AdvancedResult)result);
        }
        // Replaces `_found` with a fresh search for the same term. The product is added only if
        // that search returns exactly the new id. Otherwise it stays saved but is not placed on
        // the invoice.
        _found = await service.SearchAsync(null, 1, 1, productId: productId, usage: "PURCHASE",
            warehouseId: _purchaseWarehouse.WarehouseId);
        if (_found.Count != 1 || _found[0].Id != productId)
            throw new InvalidOperationException(UiLanguage.T(
                "تعذر العثور على الصنف الجديد في المشتريات.",
                "The new product could not be found for the purchase."));
        await AddAsync(_found[0]);
        // In barcode mode, focus returns to the scan box for the next item.
        if (_barcode)
            BarcodeBox.Focus();
        return true;
    }

    /// <summary>
    /// Keeps the notes button caption in step with the text, closes the popup on Escape or when the
    /// window closes, and sets the initial caption.
    /// </summary>
    private void InstallPurchaseNotes()
    {
        NotesBox.TextChanged += (_, _) => LabelPurchaseNotes();
        NotesBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            ClosePurchaseNotes_Click(NotesBox, e);
        };
        Closed += (_, _) => PurchaseNotesPopup.IsOpen = false;
        LabelPurchaseNotes();
    }

    private void LabelPurchaseNotes()
    {
        // A trailing bullet marks notes that hold non-whitespace text.
        string title = UiLanguage.T("ملاحظات", "Notes"); if (!string.IsNullOrWhiteSpace(NotesBox.Text)) title += " •";
        PurchaseNotesButton.Content = TouchPurchaseNotesButton.Content = title;
        PurchaseNotesButton.ToolTip = TouchPurchaseNotesButton.ToolTip = UiLanguage.T(
            "ملاحظات فاتورة المشتريات", "Purchase invoice notes");
        ClosePurchaseNotesButton.Content = UiLanguage.T("تم", "Done");
    }

    private void PurchaseNotes_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during a save or entry step.
        if (sender is not Button button || _savingPurchase || _purchaseEntryBusy) return;
        PurchaseNotesPopup.PlacementTarget = button;
        ((FrameworkElement)PurchaseNotesPopup.Child).Width = Math.Clamp(ActualWidth - 48d, 200d, 380d);
        PurchaseNotesPopup.IsOpen = true;
        NotesBox.Focus();
    }

    private void ClosePurchaseNotes_Click(object sender, RoutedEventArgs e)
    {
        PurchaseNotesPopup.IsOpen = false;
        // Returns focus to whichever notes button opened the popup.
        PurchaseNotesPopup.PlacementTarget?.Focus();
    }

    /// <summary>
    /// When set, this replaces the modal payment dialog and supplies the choice directly.
    /// </summary>
    internal Func<PurchasePaymentDialog, PurchasePaymentChoice?>? PresentPurchasePaymentForCheck { get; set; }

    private void InstallPurchasePayButton()
    {
        // Hides the method, account and paid rows. Their controls stay in use as the place where
        // `Save_Click` stores the chosen payment.
        foreach (var row in new FrameworkElement[] { (FrameworkElement)_paymentMethod.Parent, (FrameworkElement)PaymentAccountBox.Parent, (FrameworkElement)PaidBox.Parent })
            row.Visibility = Visibility.Collapsed;
        SaveButton.Content = BarcodeSaveButton.Content = UiLanguage.T("دفع", "Pay");
        SaveButton.ToolTip = BarcodeSaveButton.ToolTip = UiLanguage.T(
            "اختيار طريقة الدفع ثم حفظ فاتورة المشتريات",
            "Choose how it is paid, then save the purchase invoice");
    }

    /// <summary>
    /// Checks the guards, permission and request-edit state, validates lines and supplier, asks for
    /// payment, then saves. Cancelling the payment saves nothing.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_savingPurchase || _purchaseEntryBusy) return;
        if (!_user.HasPermission("purchases.manage"))
        {
            System.Windows.MessageBox.Show(this, UiLanguage.T("ليست لديك صلاحية إنشاء المشتريات.",
                "You do not have permission to create purchases."));
            return;
        }
        PartnerListItem supplier;
        // A purchase request being edited cannot be saved as an invoice from this button.
        if (_editingRequestId is not null)
        {
            System.Windows.MessageBox.Show(this, UiLanguage.T(
                "هذا تعديل لطلب شراء؛ احفظ تعديل الطلب أولًا، ثم انقله إلى المشتريات من «طلبات الشراء السابقة».",
                "You are editing a purchase request; save the request first, then move it to purchases from «Previous purchase requests»."));
            return;
        }
        try
        {
            CommitLineEdit();
            if (_lines.Count == 0)
                throw new InvalidOperationException(UiLanguage.T("أضف صنفًا واحدًا على الأقل.", "Add at least one item."));
            // With no supplier chosen, falls back to the system cash partner, then to the first
            // listed partner. It fails only when the list is empty.
            if (SupplierBox.SelectedItem is not PartnerListItem)
            {
                var cash = (SupplierBox.ItemsSource as IEnumerable<PartnerListItem>)?.FirstOrDefault(x => x.IsSystemCash)
                    ?? (SupplierBox.ItemsSource as IEnumerable<PartnerListItem>)?.FirstOrDefault();
                if (cash is null)
                    throw new InvalidOperationException(UiLanguage.T("اختر المورد.", "Select the supplier."));
                SupplierBox.SelectedValue = cash.Id;
            }
        }
        catch (Exception ex) { ShowAddError(ex); return; }
        supplier = (PartnerListItem)SupplierBox.SelectedItem;
        // The dialog gets the sum of line totals, the credit permission and the current method as
        // a starting point.
        var payment = new PurchasePaymentDialog(_lines.Sum(x => x.Total), supplier, _paymentAccounts,
            _user.HasPermission("purchases.credit"), _paymentMethod.SelectedValue as PaymentMethod?, PartialRequestNote()) { Owner = this };
        var choice = PresentPurchasePaymentForCheck != null
            ? PresentPurchasePaymentForCheck(payment)
            : (payment.ShowModal() == true ? payment.Choice : null);
        if (choice is null) return;
        _paymentMethod.SelectedValue = choice.Method;
        PaymentAccountBox.SelectedValue = choice.AccountId;
        _suggestedPaid = decimal.MinusOne;
        // Written with the invariant "0.00" format, so 125.5 becomes "125.50".
        PaidBox.Text = choice.Paid.ToString("0.00", CultureInfo.InvariantCulture);
        // `SavePurchaseAsync` runs only after the chosen method, account and paid amount have been
        // written into the hidden controls.
        await SavePurchaseAsync();
    }
}
