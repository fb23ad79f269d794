/*
 * Recovers a cashier's unpaid cart, prints kitchen tickets and adds scanned serial-numbered
 * devices, all inside the sales window. Recovery runs during setup. It opens a per-user protected
 * draft file, then either resumes payment for a submitted draft or offers to restore an
 * unsubmitted one. It also wires a 250 ms save timer, text-change triggers and a Closed handler
 * that keeps or removes the draft. These steps share _cartDraftFile, _submittedCart, _requestId
 * and _cartDraftBlocked, which later decide what closing the window may write.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow : Window
{
    /// <summary>
    /// Returns false when selling must not continue, either because a submitted sale's payment was
    /// not resolved or because recovery failed to open; both paths set _cartDraftBlocked.
    /// </summary>
    private async Task<bool> InitializeCartRecoveryAsync(bool switchingLayout)
    {
        // Users without an ID or the sales.create permission get true with no draft file, timer or
        // handlers attached.
        if (_currentUser.UserId is not Guid actor || !_currentUser.HasPermission("sales.create")) return true;
        try
        {
            // Remote clients keep drafts under the central connection's data root when a profile
            // can be read; otherwise the local root is used.
            string root = AppPaths.Root;
            if (CentralClientRuntime.IsRemote && CentralConnectionFiles.Read() is { } profile)
                root = CentralConnectionFiles.DataRoot(profile);
            // Both the file name and the purpose string carry the user ID in "N" form, so each
            // cashier's draft is separate.
            _cartDraftFile = new CartDraftFile(new CentralProtectedFile<CartDraft>(
                Path.Combine(root, "cart-recovery", actor.ToString("N") + ".dpapi"),
                "SELVOBEX.pos.cart.v1|" + actor.ToString("N")), actor);
            var draft = _cartDraftFile.Read();
            // A layout switch leaves any existing draft untouched and only sets up the file and
            // handlers.
            if (!switchingLayout && draft is not null)
            {
                // A missing or empty request ID counts as corrupt data, and the catch below blocks
                // the screen while keeping the file.
                if (draft.Input.RequestId is not Guid requestId || requestId == Guid.Empty)
                    throw new InvalidDataException("Invalid cart request ID.");
                // A submitted draft is not reopened for editing; its request ID is kept so payment
                // is resolved against that same request.
                if (draft.Submitted)
                {
                    _submittedCart = draft;
                    _requestId = requestId;
                    if (!await ResolveCartPaymentAsync(actor, !App.IsVisualCheck))
                    {
                        _cartDraftBlocked = true;
                        return false;
                    }
                }
                else
                {
                    // When RestoreCartForCheck is set, it decides instead of the dialog; in a
                    // visual check without it, restore is false and the draft is discarded.
                    bool restore = RestoreCartForCheck is { } check
                        ? check()
                        : !App.IsVisualCheck && MessageBox.Show(this,
                            UiLanguage.T("وجدنا سلة غير مدفوعة محفوظة. استرجاعها؟ اختيار «لا» يحذف المسودة.", "An unpaid cart was saved. Restore it? No discards this draft."),
                            Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
                    if (restore) await RestoreCartDraftAsync(draft, actor);
                    else _cartDraftFile.Update(_ => null);
                }
            }
            _cartSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // IO and protection errors during a save are only logged, so one failed write does not
            // escape the tick handler.
            _cartSaveTimer.Tick += (_, _) =>
            {
                try { SaveCartDraft(); }
                catch (IOException exception) { App.Log(exception); }
                catch (CryptographicException exception) { App.Log(exception); }
            };
            NotesBox.TextChanged += (_, _) => ScheduleCartSave();
            DiningLabelBox.TextChanged += (_, _) => ScheduleCartSave();
            SupplyDateBox.SelectedDateChanged += (_, _) => ScheduleCartSave();
            // Nothing is written if recovery is blocked, a submitted sale is pending or the window
            // is reopening. An idle-timeout close saves the cart, while a normal close removes the
            // draft only if it is unsubmitted and still matches _requestId.
            Closed += (_, _) =>
            {
                _cartSaveTimer.Stop();
                if (_cartDraftBlocked || _submittedCart is not null || _reopen) return;
                try
                {
                    if (IdleSession.ClosingExpiredSession) SaveCartDraft();
                    else _cartDraftFile.Update(old =>
                        old is not null && old.Input.RequestId == _requestId && !old.Submitted ? null : old);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    App.Log(exception);
                }
            };
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            App.Log(exception);
            _cartDraftBlocked = true;
            if (!App.IsVisualCheck)
                MessageBox.Show(this,
                    UiLanguage.T("تعذر فتح سجل استعادة البيع. بقي السجل محفوظًا؛ أعد فتح شاشة البيع أو راجع المدير.", "Sale recovery could not open. The saved record was kept. Reopen sales or contact the manager."),
                    Title);
            return false;
        }
    }

    private async Task PrintKitchenTicketAsync(KitchenTicket ticket)
    {
        // Empty tickets and visual-check runs print nothing.
        if (ticket.IsEmpty || App.IsVisualCheck) return;
        var categories = new Dictionary<Guid, Guid?>();
        // One single-result search per distinct product maps its ID to a category, or null when
        // not found, for KitchenReceiptLine.
        foreach (var productId in ticket.Lines.Select(line => line.ProductId).Distinct())
        {
            var found = await _products.SearchAsync(null, 1, 1, default, null, productId, null, null, null, null, false, false);
            categories[productId] = found.SingleOrDefault()?.CategoryId;
        }
        var lines = ticket.Lines.Select(line => KitchenReceiptLine(line, categories)).ToList();
        // Totals are zero and payments empty; the receipt is dine-in for the table and goes only
        // to routes whose role is "kitchen".
        var receipt = new SaleReceipt(UiLanguage.T("طاولة ", "Table ") + ticket.Table, DateTime.UtcNow, null,
            _currentUser.DisplayName ?? "", lines, 0m, 0m, 0m, 0m, Array.Empty<SalePaymentInput>(), null, null, null,
            "Invoice", null, "DINE_IN", ticket.Table);
        var options = await ReceiptPrintOptions.LoadAsync(_settings, null);
        await PrinterRoutes.PrintAsync(receipt, options, _settings, true, false, true, route => route.Role == "kitchen", null, null, null);
    }

    private async Task<bool> TryAddSerialAsync(string text)
    {
        // False means the text was not taken as a serial. True means it was consumed: added,
        // already present or cancelled at modifiers.
        if (!_currentUser.HasPermission("sales.serial.use") || _currentUser.UserId is not Guid actor) return false;
        var serials = AppServices.Get<ISerialInventoryService>();
        if (!(await serials.GetOptionsAsync(default)).Enabled) return false;
        // Normalize acts as a format check here, but the lookup that follows still uses the raw
        // text.
        try { SerialNumber.Normalize(text); }
        catch (ArgumentException) { return false; }
        var serial = await serials.FindAsync(text, actor, default);
        if (serial is null) return false;
        if (!serial.Available)
            throw new InvalidOperationException(UiLanguage.T("هذا الجهاز غير متاح للبيع؛ راجع حركته", "This device is not available for sale"));
        // With no sale warehouse chosen, the main warehouse is required.
        if (serial.WarehouseId != (_saleWarehouse.WarehouseId ?? Warehouse.MainId))
            throw new InvalidOperationException(UiLanguage.T("الجهاز موجود في مستودع آخر", "The device is in another warehouse"));
        string normalized = SerialNumber.Normalize(serial.Number);
        // Comparing normalized numbers across every row stops the same device from being added
        // twice.
        if (_cart.SelectMany(row => row.SerialNumbers ?? Array.Empty<string>()).Any(number => SerialNumber.Normalize(number) == normalized))
        {
            Toast.Show(UiLanguage.T("الجهاز مضاف بالفعل", "Device already added"), false);
            return true;
        }
        // A loaded quotation attaches the serial to the first row of that product instead of
        // adding a row.
        if (_quoteId.HasValue)
        {
            var quoted = _cart.FirstOrDefault(row => row.Product.Id == serial.ProductId)
                ?? throw new InvalidOperationException(UiLanguage.T("لا يوجد سطر مناسب في عرض السعر لهذا الجهاز", "No matching quotation line for this device"));
            quoted.SetSerialNumbers((quoted.SerialNumbers ?? Array.Empty<string>()).Append(serial.Number).ToArray());
            Recalculate();
            return true;
        }
        var found = await _products.SearchAsync(null, 1, 1, default, null, serial.ProductId, "WAREHOUSE", null, serial.WarehouseId, null, false, false);
        var product = found.SingleOrDefault()
            ?? throw new InvalidOperationException(UiLanguage.T("الصنف غير متاح", "Item is unavailable"));
        // Forcing the base unit makes the one-unit quantity below count a single device.
        product = product with { MatchedUnitId = product.BaseUnitId };
        var modifiers = await SerialModifiersAsync(product);
        // A null result means modifier selection was cancelled, so the scan is consumed without
        // adding anything.
        if (modifiers is null) return true;
        var added = new CartRow(product, _defaultTax, _taxEnabled, modifiers, modifiers.Count > 0);
        added.SetSerialNumbers([serial.Number]);
        added.Quantity = 1m;
        _cart.Add(added);
        _lastAddedRow = added;
        Recalculate();
        ScanFeedback.Added();
        return true;
    }
}
