/*
 * Builds the sale request from the cashier screen's controls and keeps a debounced draft of the
 * cart in a local draft file so an unfinished sale can be restored on the next start. When a
 * payment is recorded, the draft is written with its tenders and held in _submittedCart, and no
 * further draft saves happen until that request is resolved or judged rejected.
 * ResolveCartPaymentAsync looks for the server receipt, can resend the same request, then runs the
 * table, warranty and repair follow-ups before clearing the draft. Central client completion
 * events re-enter that same path. The rest handles credit checks, the customer picker, menu tile
 * and cart row sizing stored as local JSON, earlier-dated sales and fitment lookup.
 */
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using System.IO.Compression;
using System.Net.Mail;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Infrastructure.Central;
using System.Windows.Documents;
using System.Windows.Markup;
using QRCoder;
using Microsoft.Win32;
using SELVOBEX.POS.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    /// <summary>
    /// Reads every value from the live controls, so the result reflects the screen at the moment of
    /// the call. Order type is sent only while OrderTypePanel is visible. The dining label is sent
    /// only for a visible dine-in label with non-blank text, and it is trimmed. InvoiceTypeBox
    /// index 1 maps to Simplified, and any other index, including -1 for no selection, maps to
    /// Standard. Example: panel visible and takeaway checked gives "TAKEAWAY" with a null dining
    /// label.
    /// </summary>
    CompleteSaleInput CaptureSale(
        IReadOnlyList<SalePaymentInput> payments, bool quick = false) => new(
        CustomerBox.SelectedValue as Guid?,
        CurrentSaleLines(),
        payments,
        NotesBox.Text,
        _redeemPoints,
        InvoiceTypeBox.SelectedIndex == 1 ? TaxInvoiceType.Simplified : TaxInvoiceType.Standard,
        _requestId,
        SupplyDateBox.SelectedDate,
        ExportInvoiceCheck.IsChecked == true,
        quick,
        _quoteId,
        OrderTypePanel.IsVisible
            ? (TakeawayButton.IsChecked == true ? "TAKEAWAY" : "DINE_IN")
            : null,
        OrderTypePanel.IsVisible && DiningLabelBox.IsVisible
            && DineInButton.IsChecked == true
            && !string.IsNullOrWhiteSpace(DiningLabelBox.Text)
            ? DiningLabelBox.Text.Trim()
            : null)
    {
        SalesEmployeeId = _saleEmployee?.Id,
        InternalMemo = RetainedPrivateMemo
    };

    /// <summary>
    /// Pairs the sale input with screen state the input does not carry: the selected customer item,
    /// the ScaleIncludesTax flag of each cart row in _cart order, the earlier-sale choice, table,
    /// guest count, pending repair and warranty choices.
    /// </summary>
    CartDraft CaptureDraft(CompleteSaleInput input, string table) => new(
        input,
        CustomerBox.SelectedItem as PartnerListItem,
        _cart.Select(x => x.ScaleIncludesTax).ToArray(), _earlierSale, table,
        _currentGuests, _pendingRepair, WarrantyChoices());

    /// <summary>
    /// Stopping and then starting restarts the interval, so a burst of edits produces a single save
    /// when the timer fires. Nothing is scheduled while draft saving is blocked after a failed
    /// load, or while a submitted payment is still awaiting resolution.
    /// </summary>
    void ScheduleCartSave()
    {
        if (_cartSaveTimer is null || _cartDraftBlocked || _submittedCart is not null) return;
        _cartSaveTimer.Stop();
        _cartSaveTimer.Start();
    }

    /// <summary>
    /// An empty cart stores null, which clears the saved draft. The update callback keeps any
    /// stored draft already marked Submitted, so a pending payment on disk is never replaced by an
    /// ordinary cart snapshot.
    /// </summary>
    void SaveCartDraft()
    {
        // Stops any queued debounce, so an explicit save is not followed by a second, identical
        // one.
        _cartSaveTimer?.Stop();
        if (_cartDraftBlocked || _submittedCart is not null) return;
        var snapshot = _cart.Count == 0 ? null : CaptureDraft(
            CaptureSale([]), _currentTable);
        _cartDraftFile?.Update(old => old?.Submitted == true ? old : snapshot);
    }

    /// <summary>
    /// Returns true only when a stored draft was found and restored. Any load failure sets
    /// _cartDraftBlocked, which stops ScheduleCartSave and SaveCartDraft from writing over the
    /// stored file for the rest of the session.
    /// </summary>
    async Task<bool> OpenCartRecoveryAsync(bool switchingLayout)
    {
        CartDraftFile.Recovery recovery;
        // Without a draft file an empty Recovery is used, which means there is no draft to
        // restore.
        try { recovery = _cartDraftFile?.Load() ?? new(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            // JSON and invalid-operation failures get the unlock message. Other failures block
            // saving without showing a message.
            _cartDraftBlocked = true;
            MessageBox.Show(
                UiLanguage.T(
                    "القاعدة محمية بتشفير إضافي. أعد تشغيل النظام واكتب عبارة المرور لاستعادة البيع المحفوظ والتحقق منه.",
                    "The database uses a separate secondary-password lock. Restart the application and unlock it before restoring the protected sale draft."),
                Title);
            return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _cartDraftBlocked = true;
            return false;
        }
        if (recovery.Draft is not null)
            await RestoreCartDraftAsync(recovery.Draft, recovery.ActorUserId);
        return recovery.Draft is not null;
    }

    /// <summary>
    /// The order of steps matters. The customer is set before its layout and balance are refreshed,
    /// and the table list is refreshed before guests and cart rows are restored. The order-type
    /// buttons are set before ApplyTableOrderMode, Recalculate runs after every field is back, and
    /// the final SaveCartDraft writes the restored state back to disk.
    /// </summary>
    async Task RestoreCartDraftAsync(CartDraft draft, Guid actor)
    {
        // A restored customer takes priority over any phone number typed before the restore.
        if (draft.Customer is not null) _customerPhone = string.Empty;
        // Later central completion events resolve the payment as the user who recorded the draft,
        // not whoever is signed in.
        _paymentRecoveryActor = actor;
        _pendingRepair = draft.Repair;
        CustomerBox.SelectedItem = draft.Customer;
        if (draft.Customer is not null)
        {
            SelectCustomerLayout();
            CustomerBox.IsDropDownOpen = false;
            RefreshCustomerBalanceVisibility();
        }
        SetEarlierSale(draft.Earlier);
        _currentTable = draft.Table;
        // The area is the first one whose Tables contains the draft's table, or null when no area
        // lists it.
        _currentTableAreaId = _tableAreas.FirstOrDefault(x => x.Tables.Contains(draft.Table))?.Id;
        await RefreshTablesPreservingSelectionAsync();
        _currentGuests = draft.Guests;
        ReplaceCart(draft.Input.Lines, draft.QuoteId, draft.ScaleIncludesTax);
        NotesBox.Text = draft.Input.Notes;
        _redeemPoints = draft.Input.RedeemPoints;
        InvoiceTypeBox.SelectedIndex = draft.Input.InvoiceType == TaxInvoiceType.Simplified ? 1 : 0;
        ExportInvoiceCheck.IsChecked = draft.Input.Export;
        // A draft without a RequestId gets a fresh id here.
        _requestId = draft.Input.RequestId ?? Guid.NewGuid();
        _quoteId = draft.Input.QuoteId;
        // Any order type other than "TAKEAWAY" selects dine-in.
        OrderTypePanel.Visibility = draft.Input.OrderType is null ? Visibility.Collapsed : Visibility.Visible;
        if (draft.Input.OrderType == "TAKEAWAY") TakeawayButton.IsChecked = true;
        else if (draft.Input.OrderType is not null) DineInButton.IsChecked = true;
        DiningLabelBox.Text = draft.Input.DiningLabel ?? ""; ApplyTableOrderMode();
        _lastAutomaticSerialPrompt = null;
        UpdateQuoteBanner();
        if (draft.Installment is not null) SelectInstallmentTender(draft.Installment);
        ApplyTableOrderMode();
        UpdateCarryOverState();
        Recalculate();
        await UpdateSerialPromptAsync();
        // If the stored draft is a submitted payment, the Update callback inside SaveCartDraft
        // keeps it unchanged.
        SaveCartDraft();
    }

    /// <summary>
    /// Writes the draft, tenders included, before submission, so a crash after this point still
    /// leaves the payment recoverable. It throws when a different submitted request is already
    /// stored, so at most one payment awaits recovery; the same RequestId simply replaces it.
    /// _submittedCart is set only after the write succeeds, so a throw leaves draft saving active.
    /// </summary>
    void RecordCartPayment(CartDraft draft)
    {
        _cartSaveTimer?.Stop();
        _cartDraftFile?.Update(old =>
        {
            if (old?.Submitted == true && old.Input.RequestId != draft.Input.RequestId)
                throw new InvalidOperationException("Another sale is awaiting recovery.");
            return draft;
        });
        _submittedCart = draft;
    }

    /// <summary>
    /// Chooses the service by the draft's contents. An installment plan wins over an earlier date,
    /// and an earlier-dated sale drops the order type and dining label. Every other draft goes
    /// through the regular sale service.
    /// </summary>
    Task<CompletedSale> SubmitCartPaymentAsync(CartDraft draft, Guid actor)
    {
        if (draft.Installment is { } plan)
            return _services.GetRequiredService<IInstallmentSales>().CompleteInstallmentAsync(
                draft.Input, plan, actor);
        if (draft.Earlier is { } earlier)
            return _services.GetRequiredService<IEarlierSaleService>().CompleteEarlierAsync(
                draft.Input with { OrderType = null, DiningLabel = null },
                earlier.Date, earlier.Reason, actor);
        return _sales.CompleteAsync(draft.Input, actor);
    }

    /// <summary>
    /// Clears the stored draft only when it is a submitted draft for this request; any other stored
    /// draft stays. The in-memory pending draft is cleared under the same condition.
    /// </summary>
    void ForgetCompletedCart(Guid request)
    {
        _cartDraftFile?.Update(old =>
            old?.Submitted == true && old.Input.RequestId == request
            ? null
            : old);
        if (_submittedCart?.Input.RequestId == request) _submittedCart = null;
    }

    void ShowRecoveredInvoice(SaleReceipt receipt)
    {
        _recoveredReceipt = receipt;
        // Records which user was signed in, so the open button works only for that same user.
        _recoveredActor = _currentUser.UserId;
        RecoveredInvoiceText.Text = UiLanguage.T("تم التحقق من تسجيل الفاتورة ", "Invoice confirmed: ") + receipt.InvoiceNumber;
        RecoveredInvoiceOpen.Content = UiLanguage.T("فتح الفاتورة", "Open invoice");
        RecoveredInvoiceDismiss.Content = UiLanguage.T("إخفاء", "Dismiss");
        RecoveredInvoicePanel.Visibility = Visibility.Visible;
    }

    void RecoveredInvoiceDismiss_Click(object sender, RoutedEventArgs e)
    {
        _recoveredReceipt = null;
        RecoveredInvoicePanel.Visibility = Visibility.Collapsed;
    }

    async void RecoveredInvoiceOpen_Click(object sender, RoutedEventArgs e)
    {
        // Requires the same signed-in user as when the panel was shown, and the sales.create
        // permission.
        if (_recoveredReceipt is not { } receipt
            || _currentUser.UserId != _recoveredActor
            || !_currentUser.HasPermission("sales.create")) return;
        try
        {
            var options = await ReceiptPrintOptions.LoadAsync(_settings);
            await PrinterRoutes.PrintAsync(receipt, options, _settings, false, false, false,
                r => r.Role == "cashier", this);
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title); }
    }

    /// <summary>
    /// Drops the pending record for the current _requestId, which lifts the block on draft saves,
    /// then schedules a save so the current cart is written again.
    /// </summary>
    void ResetRejectedCartPayment()
    {
        ForgetCompletedCart(_requestId);
        ScheduleCartSave();
    }

    /// <summary>
    /// Returns true only when the request surely did not produce an invoice, which allows the
    /// pending payment to be cleared. In remote mode that means a central "notApplied" error while
    /// the client holds no pending operation. Locally it means an argument, invalid-operation or
    /// unauthorized error and no SalesInvoices row with this id. Any other error type, or a failed
    /// lookup, returns false, so the payment stays pending.
    /// </summary>
    async Task<bool> CartPaymentWasRejectedAsync(Exception error, Guid id)
    {
        if (CentralClientRuntime.IsRemote)
            return error is CentralConnectionException { Code: "notApplied" }
                && CentralClientRuntime.Client?.Pending is null;
        if (error is not (ArgumentException or InvalidOperationException or UnauthorizedAccessException))
            return false;
        try
        {
            using var scope = _services.CreateScope();
            return !await scope.ServiceProvider.GetRequiredService<PosDbContext>()
                .SalesInvoices.AsNoTracking().AnyAsync(x => x.Id == id);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
            return false;
        }
    }

    /// <summary>
    /// Returns true when nothing is pending or the payment was confirmed and finished, and false
    /// otherwise. _resolvingCart keeps concurrent calls from running twice. A failed receipt lookup
    /// is logged and treated as not found. A resend reuses the same RequestId and is offered only
    /// when allowRetry is set, with No as the default answer.
    /// </summary>
    async Task<bool> ResolveCartPaymentAsync(Guid actor, bool allowRetry)
    {
        if (_submittedCart is not { } draft) return true;
        if (_resolvingCart) return false;
        _resolvingCart = true;
        // CaptureSale always passes _requestId, so a recorded draft carries an id.
        Guid id = draft.Input.RequestId!.Value;
        SaleReceipt? receipt = null;
        try { receipt = await _sales.GetReceiptAsync(id); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
        try
        {
            if (receipt is null)
            {
                if (!allowRetry || MessageBox.Show(
                        this,
                        UiLanguage.T(
                            "بانتظار التحقق من تسجيل الفاتورة. هل تريد إعادة إرسال تسجيل الدفع نفسه؟ استخدم نفس التحصيل الذي تأكدت منه، ولا تحصل المبلغ مرة أخرى.",
                            "Awaiting confirmation that the invoice was recorded. Resend the same payment record? Use the tender already confirmed. Do not collect it again."),
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                    return false;
                await SubmitCartPaymentAsync(draft, actor);
                receipt = await _sales.GetReceiptAsync(id);
                if (receipt is null) return false;
            }
            else if (CentralClientRuntime.Client is { Pending.Actor: var pendingActor } client
                     && pendingActor == actor
                     && client.Pending.Request.RequestId == id)
                await client.ResolvePendingAsync();
            // If another user is signed in or the window is no longer loaded, the draft stays
            // pending for a later attempt.
            if (_currentUser.UserId != actor || !IsLoaded) return false;
            _pendingRepair = draft.Repair;
            await ApplyWarrantyChoicesAsync(id, draft.Warranties);
            await CloseTableAfterSaleAsync(draft.Table, id);
            await DeliverRepairAfterSaleAsync(id);
            // Runs after the follow-ups, so a failure in any of them keeps the draft pending and a
            // later attempt repeats them.
            ForgetCompletedCart(id);
            NewInvoice();
            _lastReceipt = receipt;
            ShowRecoveredInvoice(receipt);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
            // Visual check mode only logs the error and shows no dialog.
            if (!App.IsVisualCheck) MessageBox.Show(this,
                UiLanguage.T(
                    "بانتظار التحقق من تسجيل الفاتورة. احتفظ بمرجع الدفع الحالي.\n",
                    "Awaiting invoice confirmation. Keep the current payment reference.\n") +
                UiLanguage.Pick(ex.Message), Title);
            return false;
        }
        finally { _resolvingCart = false; }
    }

    /// <summary>
    /// Resolves a pending payment when the central client reports that operation finished. Events
    /// for other operations, or those arriving after the window has unloaded, are ignored. A resend
    /// is offered only for an AmbiguousWrite outcome. The handler is removed on Closed, so the
    /// client stops calling into a closed window.
    /// </summary>
    void InstallCentralRecovery()
    {
        var client = CentralClientRuntime.Client;
        if (client is null) return;
        Action<CentralCompletedOperation> completed = async outcome =>
        {
            if (_submittedCart?.Input.RequestId != outcome.OperationId
                || !IsLoaded) return;
            await Dispatcher.InvokeAsync(() => ResolveCartPaymentAsync(
                _paymentRecoveryActor, outcome.Status == CentralPendingOutcome.AmbiguousWrite));
        };
        client.OperationCompleted += completed;
        Closed += (_, _) => client.OperationCompleted -= completed;
    }

    void UpdateClearCartHeader()
    {
        var label = UiLanguage.T("حذف", "Delete");
        // Replace the header only when its label changes.
        if (TableDeleteColumn.Header is not TextBlock { Text: var current } || current != label)
            TableDeleteColumn.Header = new TextBlock
            {
                Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
            };
    }

    /// <summary>
    /// All three must hold: the payment policy allows account credit, a real customer other than
    /// the system cash customer is selected, and the user has sales.credit.
    /// </summary>
    bool CanSellOnCredit =>
        SalePaymentPolicy.Allows(
            _salePaymentAccess, PaymentMethod.Credit)
        && CustomerBox.SelectedItem is PartnerListItem { IsSystemCash: false }
        && _currentUser.HasPermission("sales.credit");
    /// <summary>
    /// Shows the name alone at a zero balance; otherwise the name is followed by the balance with
    /// two decimals, for example "Name • 1,250.50".
    /// </summary>
    internal static string CustomerCaption(PartnerListItem customer) =>
        customer.CurrentBalance == 0 ? customer.Name
            : $"{customer.Name} • {customer.CurrentBalance:N2} ⃁";
    /// <summary>
    /// The limit and available-credit part appears only when CreditLimit is above zero; at zero or
    /// below, no limit is shown.
    /// </summary>
    internal static string CreditSummary(PartnerListItem customer) =>
        BalanceExplanation.PartyText(customer.CurrentBalance, false, UiLanguage.English) +
        (customer.CreditLimit > 0
            ? UiLanguage.T(" — الحد: ", " — limit: ") + $"{customer.CreditLimit:N2} ⃁" +
              UiLanguage.T(" — المتاح: ", " — available: ") + $"{customer.AvailableCredit:N2} ⃁"
            : string.Empty);
    void UpdateCreditPayOptions()
    {
        _customerPicker?.UpdateHint();
    }
    /// <summary>
    /// Blocks the sale when there is no customer or no permission, or when the balance plus this
    /// total would exceed a positive limit. Reaching the limit exactly is allowed: with balance 800
    /// and limit 1000, a total of 200 passes while 201 is refused. Otherwise the user must confirm
    /// with OK.
    /// </summary>
    bool ConfirmCreditPayment(PartnerListItem? customer, decimal total)
    {
        if (customer is null || !_currentUser.HasPermission("sales.credit"))
        {
            MessageBox.Show(UiLanguage.T("البيع بالآجل يتطلب اختيار عميل وصلاحية «البيع بالآجل للعملاء».", "Credit sale needs a customer and the credit sales permission."));
            return false;
        }
        if (customer.CreditLimit > 0 && customer.CurrentBalance + total > customer.CreditLimit)
        {
            MessageBox.Show(
                UiLanguage.T("لا يمكن إصدار الفاتورة بالآجل: تتجاوز الحد الائتماني للعميل.",
                    "The credit invoice exceeds the customer's credit limit.") +
                "\n" + CreditSummary(customer) + "\n" +
                UiLanguage.T("قيمة الفاتورة: ", "Invoice: ") + $"{total:N2} ⃁",
                UiLanguage.T("الحد الائتماني", "Credit limit"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return MessageBox.Show(
            UiLanguage.T("تسجيل الفاتورة آجلًا على ", "Record the invoice on credit to ") + customer.Name + "\n" +
            CreditSummary(customer) + "\n" +
            UiLanguage.T("بعد الفاتورة: ", "After invoice: ") +
            BalanceExplanation.PartyText(customer.CurrentBalance + total, false, UiLanguage.English),
            UiLanguage.T("بيع آجل", "Credit sale"), MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Takes the search box and hint out of their container and places a PartnerSearchPicker at the
    /// container's former index. It assumes the search box sits in a Panel that is itself inside a
    /// Panel. Each search asks for page 1 with up to 100 customers.
    /// </summary>
    void InstallCustomerPicker()
    {
        var searchBorder = (Panel)CustomerSearchBox.Parent;
        var panel = (Panel)searchBorder.Parent;
        var index = panel.Children.IndexOf(searchBorder);
        searchBorder.Children.Remove(CustomerSearchBox);
        searchBorder.Children.Remove(CustomerSearchHint);
        panel.Children.Remove(searchBorder);
        panel.Children.Remove(CustomerBox);
        _customerPicker = new PartnerSearchPicker(
            this, CustomerBox, CustomerSearchBox, CustomerSearchHint, _clearCustomerButton,
            false, async (q, ct) => await _partners.SearchCustomersAsync(q, 1, 100, ct),
            v => _refreshingCustomers = v);
        panel.Children.Insert(index, _customerPicker);
        // Once a customer is applied, an open customer popup closes and focus returns to product
        // search.
        _customerPicker.Applied = () =>
        {
            if (_customerPopup is { IsOpen: true })
            {
                _customerPopup.IsOpen = false;
                FocusProductSearch();
            }
        };
        CustomerSearchBox.PreviewKeyDown += (_, e) => ShortcutFromList(CustomerSearchBox, e);
    }

    /// <summary>
    /// The exact comparison works because loaded values are limited to the RowHeights values.
    /// </summary>
    bool VeryCompactCart => _rowScale == 0.65;
    string DisplaySizeFile => PresentationProfile.PersonalFile(
        "pos-display.json",
        Path.Combine(SELVOBEX.POS.Desktop.BackupManager.Root, "pos-display.json"));

    /// <summary>
    /// A missing file or unreadable JSON keeps the current sizes. Values not among the offered
    /// choices fall back to 15 and 1. ApplyDisplaySize runs in every case.
    /// </summary>
    void LoadDisplaySize()
    {
        try
        {
            if (File.Exists(DisplaySizeFile) && System.Text.Json.JsonSerializer
                    .Deserialize<DisplaySize>(File.ReadAllText(DisplaySizeFile)) is { } size)
            {
                _tileNameSize = TileNameSizes.Select(x => x.Value).Contains(size.NameSize)
                    ? size.NameSize : 15d;
                _rowScale = RowHeights.Select(x => x.Value).Contains(size.RowScale)
                    ? size.RowScale : 1d;
            }
        }
        catch { /* Keep the current sizes if this local display file is invalid. */ }
        ApplyDisplaySize();
    }

    void ApplyDisplaySize()
    {
        ApplyTileTypography();
        // With screen sizing on, the icon is 40 times the factor, rounded; a factor of 1.25 gives
        // 50.
        Resources["Pos.TileIconSize"] = _screenSizingEnabled
            ? Math.Round(40 * _screenSizingFactor)
            : 40;
        // Cart metrics and menu resources are applied only after the window has loaded.
        if (IsLoaded)
        {
            ApplyCartTableMetrics();
            if (_squareDesign) UpdateMenuResources();
        }
    }

    /// <summary>
    /// Without cardEdge the full name size, two lines and the offer are used. With an edge the name
    /// shrinks to fit. Example with a scaled name size of 15 and edge 90: the name stays 15, price
    /// is round(16.05)=16, line height is ceil(21)=21, and the offer is hidden because 90 &lt; 110.
    /// Lines are (90-30-23)/21 = 1, so the name height is 21. At edge 60 the name becomes 11 and
    /// the badges switch to the tiny padding.
    /// </summary>
    void ApplyTileTypography(double? cardEdge = null)
    {
        var name = ScaleScreenFont(_tileNameSize);
        if (cardEdge is { } edge)
            name = Math.Min(name, Math.Max(11, edge / 6));
        var price = Math.Round(name * 1.07);
        var lineHeight = Math.Ceiling(name * 1.40);
        var showOffer = cardEdge is not { } value || value >= 110;
        var maximumLines = cardEdge is not { } edgeValue
            ? 2
            : Math.Clamp((int)((edgeValue - 30 - Math.Ceiling(price * 1.40) - (showOffer ? 16 : 0)) / lineHeight), 1, 2);
        Resources["Pos.TileNameSize"] = name;
        Resources["Pos.TilePriceSize"] = price;
        Resources["Pos.TileNameLineHeight"] = lineHeight;
        Resources["Pos.TileNameMaxHeight"] = lineHeight * maximumLines;
        Resources["Pos.TileOfferVisibility"] = showOffer ? Visibility.Visible : Visibility.Collapsed;
        var tiny = cardEdge is { } tinyEdge && tinyEdge < 70;
        Resources["Pos.TileBadgePadding"] = new Thickness(tiny ? 3 : 7, 3, tiny ? 3 : 7, 3);
        Resources["Pos.TileBadgeMargin"] = new Thickness(tiny ? 3 : 7);
        Resources["Pos.TileBadgeFontSize"] = tiny ? 10d : ScaleScreenFont(14);
    }

    /// <summary>
    /// The save handler writes the file first and applies the new sizes only if the write succeeds;
    /// on failure it shows a toast and changes nothing.
    /// </summary>
    void AddDisplayOptions(Panel panel, Button save)
    {
        var name = AddOption("حجم خط اسم الصنف في المنيو", "Item name size on the menu",
            TileNameSizes.Select(x => (x.En, x.Ar, x.Value)), _tileNameSize);
        var rows = AddOption("ارتفاع صفوف جدول الأصناف", "Item table row height",
            RowHeights.Select(x => (x.En, x.Ar, x.Value)), _rowScale);
        save.Click += (_, _) =>
        {
            // The selected values come from the Tag doubles set in AddOption.
            var size = new DisplaySize((double)name.SelectedValue!, (double)rows.SelectedValue!);
            try { File.WriteAllText(DisplaySizeFile, System.Text.Json.JsonSerializer.Serialize(size)); PresentationProfile.Protect(DisplaySizeFile); }
            catch { _toast.Show(UiLanguage.T("تعذر حفظ المقاس محليًا.", "Could not save the local display size.")); return; }
            _tileNameSize = size.NameSize;
            _rowScale = size.RowScale;
            ApplyDisplaySize();
        };

        ComboBox AddOption(
            string arLabel, string enLabel,
            IEnumerable<(string En, string Ar, double Value)> choices, double current)
        {
            panel.Children.Add(new TextBlock
            {
                Text = UiLanguage.T(arLabel, enLabel), Margin = new(0, 4, 0, 2)
            });
            var box = new ComboBox { IsEditable = false, MinHeight = 36, Margin = new(0, 0, 0, 8), SelectedValuePath = "Tag" };
            foreach (var (en, ar, value) in choices)
                box.Items.Add(new ComboBoxItem
                {
                    Tag = value,
                    Content = UiLanguage.T(ar, en)
                });
            // First throws unless the current value equals one of the choices exactly.
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().First(x => Equals(x.Tag, current));
            panel.Children.Add(box);
            return box;
        }
    }

    /// <summary>
    /// Resets to false first, so an early return or a failed check denies earlier-dated sales.
    /// Remote mode never allows them.
    /// </summary>
    async Task RefreshEarlierSaleAccessAsync()
    {
        _canRecordEarlier = false;
        if (CentralClientRuntime.IsRemote || !_currentUser.HasPermission("sales.recordEarlier")
            || _currentUser.UserId is not { } user) return;
        try
        {
            _canRecordEarlier = await _services.GetRequiredService<IEarlierSaleService>().CanRecordAsync(user);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
    }

    /// <summary>
    /// An earlier-dated sale is allowed only for a plain cart with no quote, table, repair order,
    /// export or points redemption; otherwise the user is told why.
    /// </summary>
    bool CanUseEarlierCart()
    {
        if (_quoteId is null && CurrentTable is null && _pendingRepair is null && _redeemPoints == 0
            && ExportInvoiceCheck.IsChecked != true)
            return true;
        MessageBox.Show(this, UiLanguage.T(
            "سجّل البيع السابق بفاتورة عادية دون عرض سعر أو طاولة أو أمر صيانة أو تصدير أو استبدال نقاط.",
            "Record the earlier sale in a regular invoice without a quote, table, repair order, export, or points redemption."));
        return false;
    }

    /// <summary>
    /// A null choice hides the banner and returns to today's date.
    /// </summary>
    void SetEarlierSale(EarlierSaleChoice? choice)
    {
        _earlierSale = choice;
        EarlierSaleBanner.Visibility = choice is null ? Visibility.Collapsed : Visibility.Visible;
        if (choice is null) return;
        EarlierSaleBannerText.Text = UiLanguage.T(
            $"بيع بتاريخ سابق · {choice.Date:yyyy-MM-dd}",
            $"Earlier sale · {choice.Date:yyyy-MM-dd}");
        ClearEarlierSaleButton.Content = UiLanguage.T("العودة لتاريخ اليوم", "Use today's date");
    }

    void ClearEarlierSale_Click(object sender, RoutedEventArgs e) => SetEarlierSale(null);

    /// <summary>
    /// Always false in remote mode. On failure the previous value stays, because the assignment
    /// never runs.
    /// </summary>
    async Task LoadFitmentFlagAsync()
    {
        try
        {
            _hasFitments = !CentralClientRuntime.IsRemote
                && await AppServices.Get<IFitmentService>().AnyAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Opens a modal window; each chosen match adds its product number with quantity 1.
    /// </summary>
    internal void OpenFitmentSearch() =>
        new FitmentSearchWindow(match => AddForExchangeAsync(match.ProductNumber, 1m))
        {
            Owner = this
        }.ShowDialog();

    /// <summary>
    /// Adds through the normal product search. The quantity is applied only when the search added a
    /// new row, so a search that changes an existing row leaves its quantity alone. Activate brings
    /// the cashier window back to the front after the dialog.
    /// </summary>
    internal async Task AddForExchangeAsync(string productNumber, decimal quantity)
    {
        var before = _cart.Count;
        SearchBox.Text = productNumber;
        await SubmitProductSearchAsync();
        if (quantity > 1 && _cart.Count > before && _lastAddedRow is { } row)
        {
            row.Quantity = quantity;
            Recalculate();
        }
        Activate();
    }
}
