/*
 * Validates the settings window and stores each value under the signed-in owner's user id, mostly
 * through SaveSettingAsync one key at a time, with helper saves for printers, shortcuts, seller
 * details, stock and appearance. Checks are mixed in with the writes, so a check that fails
 * halfway leaves the earlier values already stored. A flag stops a second Save from starting while
 * the awaited writes are still running. Any exception ends the run and shows its message as a
 * warning, and the success path accepts the new baseline before telling the user.
 */
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Persistence;
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow
{
    /// <summary>
    /// True only while Save runs its awaited writes, so a second click in that time returns at
    /// once. The finally block clears it, so a failed save does not lock Save out.
    /// </summary>
    private bool _savingSettings;

    /// <summary>
    /// Declared async void because it is a WPF click handler; the catch below traps every exception
    /// so none reaches the dispatcher.
    /// </summary>
    private async void Save(object sender, RoutedEventArgs e)
    {
        if (_savingSettings) return;
        // تثبيت أي مفتاح مفتوح لأمر في التحرير قبل تجميع القواعد؛ وإلا ينزل النقر
        // على الحفظ بسرعة قبل الخروج من الخلية ويُفقد الاختصار الجديد.
        // Commit any pending shortcut edit so a fast Save click cannot skip keyup.
        ShortcutsGrid.CommitEdit();
        // With no signed-in user id this returns before the flag is set, so nothing is saved and
        // no message appears.
        if (_currentUser.UserId is not { } ownerUserId)
        {
            return;
        }
        // A user without "settings.manage" also leaves silently, with nothing written.
        if (!_currentUser.HasPermission("settings.manage"))
        {
            return;
        }
        _savingSettings = true;
        try
        {
            var backup = CurrentBackupOptions();
            // A folder is required only when some backup trigger is on. For example, startup and
            // exit off with IntervalHours 0 accepts an empty folder.
            if ((backup.OnStartup || backup.OnExit || backup.IntervalHours > 0) && string.IsNullOrWhiteSpace(backup.Folder))
            {
                throw new ArgumentException(UiLanguage.T("حدد مجلد النسخ الاحتياطي.", "Choose a backup folder."));
            }

            // This check and the backup check run before any write, so if either fails nothing is
            // stored.
            ValidateInvoiceAmountWarningOptions();
            if (_printers.HasChanges)
            {
                await _printers.SaveAsync(ownerUserId);
            }

            await SaveAdditionalAccountIfChangedAsync(ownerUserId);
            await SaveInvoiceAmountWarningOptionsAsync(ownerUserId);
            await SaveActivityFeatureOptionsAsync(ownerUserId);
            await SaveSettingAsync("Company.ActivityType", BusinessActivityBox.SelectedValue as string ?? "Unspecified", ownerUserId);
            // Both loyalty rates must parse and be strictly positive, so "0" or "-2" is rejected.
            // By this point the printer, account, warning, activity and activity-type settings are
            // already saved.
            if (!decimal.TryParse(SpendPerPointBox.Text, out var spend) || spend <= 0 ||
                !decimal.TryParse(PointValueBox.Text, out var value) || value <= 0)
            {
                throw new ArgumentException(UiLanguage.T("قيم الولاء غير صحيحة", "Invalid loyalty rates"));
            }

            await SaveSettingAsync("Loyalty.Enabled", (LoyaltyEnabledCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            // Parsing uses the current culture, but the value is stored with the invariant
            // culture. In a comma-decimal culture, typing "1,5" is stored as "1.5".
            await SaveSettingAsync("Loyalty.SpendPerPoint", spend.ToString(System.Globalization.CultureInfo.InvariantCulture), ownerUserId);
            await SaveSettingAsync("Loyalty.PointValue", value.ToString(System.Globalization.CultureInfo.InvariantCulture), ownerUserId);
            // The order start is checked here but only written further down, as Shift.OrderStart.
            // It must fall between 1 and 999999 inclusive.
            if (!int.TryParse(OrderStartBox.Text, out var orderStart) || orderStart is < 1 or > 999999)
                throw new ArgumentException(UiLanguage.T("بداية الطلب 1–999999", "Order start 1–999999"));
            await SaveSettingAsync("POS.ShowDrawerButton", (ShowDrawerButtonCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            await SaveSettingAsync("POS.ShowWarehouseSelector", (ShowWarehouseSelectorCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            // The warehouse key is written only when a Guid is selected; with no selection the
            // stored value stays as it was.
            if (DefaultWarehouseBox.SelectedValue is Guid selectedWarehouse)
                await SaveSettingAsync("POS.DefaultWarehouseId", selectedWarehouse.ToString(), ownerUserId);
            await SaveSettingAsync("POS.OrderTypes", (OrderTypesCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            await SaveSettingAsync("POS.DiningLabels", (DiningLabelsCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            // Validate that the value is a positive whole number before saving
            if (!long.TryParse(ProductNumberStartBox.Text.Trim(), out var productStart) || productStart < 1)
                throw new ArgumentException(UiLanguage.T(
                    "رقم بداية الأصناف رقم صحيح من 1.",
                    "The item start number must be a whole number from 1."));
            // The value is stored as the parsed long, so " 0100 " becomes "100". There is no upper
            // limit.
            await SaveSettingAsync("Products.NumberStart", productStart.ToString(), ownerUserId);
            // Index 1 gives "Barcode"; any other index, including -1 for no selection, gives
            // "Touch".
            await SaveSettingAsync("POS.ScreenLayout", ScreenLayoutBox.SelectedIndex == 1 ? "Barcode" : "Touch", ownerUserId);
            await SaveSettingAsync("Shift.OrderStart", orderStart.ToString(), ownerUserId);
            foreach (var r in _rows)
            {
                // Only enabled rows must have a valid gesture, so a disabled row is saved even
                // with an invalid one. Rows are saved one by one, so a bad row stops the loop
                // after earlier rows are stored.
                if (r.IsEnabled && !IsValidGesture(r.Gesture))
                    throw new System.InvalidOperationException($"الاختصار '{r.Gesture}' للأمر '{r.DisplayNameAr}' غير صالح.");
                await _shortcuts.SaveAsync(r.Id, r.Gesture, r.IsEnabled, ownerUserId);
            }
            // Reloads gestures after every row is written, so the command palette uses the saved
            // shortcuts.
            await CommandPalette.LoadGestureAsync();
            // The with expression changes only the channel and the start-up check on the loaded
            // options. It is saved through AppUpdater, not SaveSettingAsync, and no user id is
            // passed.
            var update = AppUpdater.Load() with
            {
                Channel = UpdateChannelBox.SelectedIndex == 1 ? "beta" : "stable",
                CheckOnStart = UpdateOnStartCheck.IsChecked == true
            };
            AppUpdater.Save(update);
            // The rate may be 0 to 100 inclusive. It is written later as Tax.DefaultRate with the
            // invariant culture. Its error text is Arabic only.
            if (!decimal.TryParse(TaxRateBox.Text, out var taxRate) || taxRate is < 0m or > 100m)
                throw new InvalidOperationException("نسبة الضريبة يجب أن تكون بين 0 و100.");
            // These flags are stored in lowercase, "true" or "false". Several keys below use
            // bool.ToString() and store "True" or "False".
            foreach (var (key, box) in new[]
            {
                (StartupSalesKey, OpenSalesOnStartupCheck),
                ("POS.ConfirmQuickPayment", ConfirmQuickPaymentCheck),
                ("POS.ShowPaymentSuccess", ShowPaymentSuccessCheck),
                ("POS.PrintAfterPayment", PrintAfterPaymentCheck),
                ("POS.AllowReprint", AllowReprintCheck),
                ("POS.AutoBalanceMixed", AutoBalanceMixedCheck),
                ("POS.KeyboardNavigation", KeyboardNavigationCheck),
                ("Products.AutoBarcode", AutoBarcodeCheck),
                ("Inventory.TrackExpiry", TrackExpiryCheck),
                ("POS.ShowShortcutHelp", ShowShortcutHelpCheck),
                ("POS.ShowNotesAndLoyalty", ShowNotesAndLoyaltyCheck)
            })
                await SaveSettingAsync(key, (box.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            // The product-search flag needs a second permission; without it the stored value is
            // left untouched.
            if (_currentUser.HasPermission("pos.searchVisibility"))
                await SaveSettingAsync("POS.ShowProductSearch", (ShowProductSearchCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            // Applies the navigation choice to the running app at once, not only in storage.
            KeyboardNavigationPolicy.Enabled = KeyboardNavigationCheck.IsChecked == true;
            await SaveSellerDetailsAsync(ownerUserId);
            await SaveSettingAsync("Company.TradeName", TradeNameBox.Text, ownerUserId);
            await SaveSettingAsync("Company.Phone", PhoneBox.Text, ownerUserId);
            await SaveSettingAsync("Tax.Enabled", (TaxEnabledCheck.IsChecked == true).ToString(), ownerUserId);
            await SaveSettingAsync("Tax.DefaultRate", taxRate.ToString(System.Globalization.CultureInfo.InvariantCulture), ownerUserId);
            await SaveSettingAsync("Inventory.AllowProductEditing", (AllowProductEditingCheck.IsChecked == true).ToString(), ownerUserId);
            await SaveSettingAsync("Inventory.AllowAdjustments", (AllowAdjustmentsCheck.IsChecked == true).ToString(), ownerUserId);
            await SaveSettingAsync("Sales.PreventOutOfStock", (AllowOutOfStockCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            await SaveSettingAsync("Finance.PreventNegativeCash", (PreventNegativeCashCheck.IsChecked == true).ToString().ToLowerInvariant(), ownerUserId);
            await SaveSettingAsync("Tax.PricesIncludeTax", (PriceTaxModeBox.SelectedIndex == 1).ToString().ToLowerInvariant(), ownerUserId);
            await SaveSettingAsync("Inventory.AllowNegativeStock", (AllowNegativeStockCheck.IsChecked == true).ToString(), ownerUserId);
            // Index 1 is DirectThenPreview, 2 is DirectOnly, and 0 or no selection (-1) is
            // PreviewFirst.
            var receiptFlowValue = ReceiptFlowBox.SelectedIndex switch
            {
                1 => "DirectThenPreview",
                2 => "DirectOnly",
                _ => "PreviewFirst"
            };
            await SaveSettingAsync("Print.ReceiptFlow", receiptFlowValue, ownerUserId);
            // The dialog flag is true only for index 0, so no selection stores PreviewFirst with
            // ShowDialog "False".
            await SaveSettingAsync("Print.ShowDialog", (ReceiptFlowBox.SelectedIndex == 0).ToString(), ownerUserId);
            await SaveSettingAsync("Print.Footer", PrintFooterBox.Text, ownerUserId);
            await SaveSettingAsync("Company.LogoPath", LogoPathBox.Text, ownerUserId);
            await SaveFooterLogoAsync(ownerUserId);
            foreach (var (key, box) in new[]
            {
                ("Print.ShowLogo", ShowLogoCheck),
                ("Print.ShowAddress", ShowAddressCheck),
                ("Print.ShowTaxNumber", ShowTaxNumberCheck),
                ("Print.ShowCustomer", ShowCustomerCheck),
                ("Print.ShowCashier", ShowCashierCheck),
                ("Print.ShowOrderNumber", ShowOrderNumberCheck),
                ("Print.ShowDiscount", ShowDiscountCheck),
                ("Print.ShowTax", ShowTaxCheck),
                ("Print.ShowPayments", ShowPaymentsCheck),
                ("Print.ShowNotes", ShowNotesCheck),
                ("Print.ShowItemNotes", ShowItemNotesCheck),
                ("Print.ShowFooter", ShowFooterCheck)
            })
                await SaveSettingAsync(key, (box.IsChecked == true).ToString(), ownerUserId);
            foreach (var (key, box) in new[]
            {
                ("Print.ShowProductCode", ShowProductCodeCheck),
                ("Print.ShowUnit", ShowUnitCheck),
                ("Print.ShowSerialNumbers", ShowSerialNumbersCheck),
                ("Print.ItemSeparators", ItemSeparatorsCheck)
            })
                await SaveSettingAsync(key, (box.IsChecked == true).ToString(), ownerUserId);
            await SaveSettingAsync("Print.ShowItemDiscount", (_showItemDiscountCheck.IsChecked == true).ToString(), ownerUserId);
            // Each branch field stores its trimmed text under one key and its visibility check
            // under a second key.
            foreach (var (key, visibleKey, textBox, visibleCheck) in BranchPrintFields())
            {
                await SaveSettingAsync(key, textBox.Text.Trim(), ownerUserId);
                await SaveSettingAsync(visibleKey, (visibleCheck.IsChecked == true).ToString(), ownerUserId);
            }
            await SavePerpetualInventoryAsync(ownerUserId);
            await SaveSettingAsync("Shift.OrderLabel", OrderLabelBox.Text.Trim(), ownerUserId);
            // The percentage comes from the selected item's Tag. With no selection or no Tag it
            // falls back to "100".
            var scale = (FontScaleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "100";
            await SaveSettingAsync("Print.FontScalePercent", scale, ownerUserId);
            await SaveSettingAsync("Print.ThermalClarity", ThermalClarity.Normalize((ThermalClarityBox.SelectedItem as ComboBoxItem)?.Tag as string), ownerUserId);
            SaveAppearanceAndBackup();
            // Reached only when every earlier check and write succeeded, so the baseline is never
            // moved after a partial save.
            AcceptSettingsBaseline();
            MessageBox.Show(UiLanguage.T("تم حفظ جميع الإعدادات.", "All settings saved."), UiLanguage.T("نجاح", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // The dialog shows the exception text, which for failed checks is the localized
            // message thrown above. The title is Arabic only.
            MessageBox.Show(exception.Message, "تعذر الحفظ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Clears the flag on success and on failure alike, so Save works again after an error.
            _savingSettings = false;
        }
    }
}
