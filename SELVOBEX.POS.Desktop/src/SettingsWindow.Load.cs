/*
 * Fills every control of the settings window from stored values once the window has loaded,
 * reading each one through _appSettings and a few other services in a single sequence of awaits.
 * The constructor only builds the UI and applies the interface language. The Loaded handler then
 * assigns the controls, records a company-data baseline in _companyBaseline, and ends with
 * AcceptSettingsBaseline. Any value assigned before that final call counts as loaded rather than
 * changed. A failure while reading warehouses or printers is caught, so the rest of the screen
 * still fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Common;
using System.Windows.Input;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow
{
    private SettingsWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it walks the elements that call creates; applying
        // it earlier would find no controls to translate.
        POS.Desktop.UiLanguage.Apply(this);
        // The handler is an async lambda; after each await, WPF resumes it on the UI thread, so
        // every control can be assigned directly. Reads run one after another, never in parallel,
        // which keeps the order that later steps depend on.
        Loaded += async (_, _) =>
        {
            await LoadBusinessActivityAsync();
            await LoadActivityFeatureOptionsAsync();
            await LoadFooterLogoAsync();
            UiFontBox.ItemsSource = MoneyTypography.Choices;
            UiFontBox.SelectedValue = MoneyTypography.Selection;
            // "Small" maps to index 0 and "Large" to 2; any other value, including null or
            // "Medium", selects the middle entry at index 1.
            InterfaceSizeBox.SelectedIndex = InterfaceSettings.Size == "Small" ? 0 : InterfaceSettings.Size == "Large" ? 2 : 1;
            // The second argument of ParseBool is the value used when nothing usable is stored;
            // the item-notes default further down relies on this.
            ShowDrawerButtonCheck.IsChecked = ParseBool(await _appSettings.GetAsync("POS.ShowDrawerButton"), true);
            ShowWarehouseSelectorCheck.IsChecked = ParseBool(await _appSettings.GetAsync("POS.ShowWarehouseSelector"), true);
            OrderTypesCheck.IsChecked = ParseBool(await _appSettings.GetAsync("POS.OrderTypes"), false);
            OrderTypesCheck.Content = UiLanguage.T(
                "نوع الطلب في نقطة البيع (محلي / سفري) مع رقم الطاولة أو الغرفة",
                "Order type at the POS (dine-in / takeaway) with a table or room");
            DiningLabelsCheck.IsChecked = ParseBool(await _appSettings.GetAsync("POS.DiningLabels"), false);
            DiningLabelsCheck.Content = UiLanguage.T(
                "رقم الطاولة أو الغرفة للطلب المحلي (يتطلب تشغيل نوع الطلب)",
                "Table or room number for dine-in (requires order type)");
            // Only the exact text "true" turns loyalty on; this check does not go through
            // ParseBool, so a stored "True" or "1" leaves the box unchecked.
            LoyaltyEnabledCheck.IsChecked = (await _appSettings.GetAsync("Loyalty.Enabled")) == "true";
            // The ?? fallback covers only a missing key; a stored empty string is shown as empty,
            // not as 10.
            SpendPerPointBox.Text = (await _appSettings.GetAsync("Loyalty.SpendPerPoint")) ?? "10";
            PointValueBox.Text = (await _appSettings.GetAsync("Loyalty.PointValue")) ?? "0.1";
            LoadClassicColors(null);
            OrderStartBox.Text = (await _appSettings.GetAsync("Shift.OrderStart")) ?? "1";
            try   // مخزن تحديد قد يتعذر قراءته — لا يجوز أن يعطل شاشة الإعدادات
            {
                // The warehouse choices are built only when a user is signed in; with no user,
                // DefaultWarehouseBox keeps no items and no selection.
                var userId = _currentUser.UserId;
                if (userId is not null)
                {
                    // The lookup service comes from the AppServices container at this point; if
                    // the lookup throws, the whole warehouse block is skipped by the catch below.
                    var warehouseLookup = AppServices.Get<global::SELVOBEX.POS.Application.Catalog.IWarehouseLookupService>();
                    var warehouses = await warehouseLookup.ListAsync(userId.Value);
                    var activeWarehouses = warehouses.Where(x => x.IsActive).ToList();
                    var choices = activeWarehouses.Select(x => new WarehouseOption(x.Id, UiLanguage.Name(x.NameAr, x.NameEn))).ToList();
                    DefaultWarehouseBox.ItemsSource = choices;
                    // A missing or unparsable stored id falls back to Warehouse.MainId.
                    var savedWh = Guid.TryParse(await _appSettings.GetAsync("POS.DefaultWarehouseId"), out var parsedId) ? parsedId : Warehouse.MainId;
                    // If the chosen id is not among the active warehouses, the first active one is
                    // selected. For example, a saved id for a warehouse that has since been
                    // deactivated picks the first entry in the list. With no active warehouses the
                    // value is null and nothing is selected.
                    DefaultWarehouseBox.SelectedValue = choices.Any(o => o.Id == savedWh)
                        ? savedWh
                        : choices.FirstOrDefault()?.Id;
                }
            }
            catch { /* تجاهل أخطاء قراءة المخزن */ }
            ShowProductSearchCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.ShowProductSearch", true);
            ConfirmQuickPaymentCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.ConfirmQuickPayment", false);
            ShowPaymentSuccessCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.ShowPaymentSuccess", true);
            PrintAfterPaymentCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.PrintAfterPayment", true);
            AllowReprintCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.AllowReprint", true);
            AutoBalanceMixedCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.AutoBalanceMixed", true);
            KeyboardNavigationCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.KeyboardNavigation", true);
            AutoBarcodeCheck.IsChecked = await UiSettings.Flag(_appSettings, "Products.AutoBarcode", false);
            TrackExpiryCheck.IsChecked = await UiSettings.Flag(_appSettings, "Inventory.TrackExpiry", false);
            await LoadInvoiceAmountWarningOptionsAsync();
            ShowShortcutHelpCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.ShowShortcutHelp", false);
            OpenSalesOnStartupCheck.Content = UiLanguage.T("فتح شاشة البيع عند تشغيل البرنامج", "Open the sales screen when the program starts");
            OpenSalesOnStartupCheck.IsChecked = await UiSettings.Flag(_appSettings, StartupSalesKey, true);
            ShowNotesAndLoyaltyCheck.IsChecked = await UiSettings.Flag(_appSettings, "POS.ShowNotesAndLoyalty", false);
            // نسخ احتياطي تلقائي
            var bk = BackupManager.Load();
            BackupFolderBox.Text = bk.Folder;
            BackupStartupCheck.IsChecked = bk.OnStartup;
            BackupExitCheck.IsChecked = bk.OnExit;
            LoadBackupOptions(bk);
            NumberStartLabel.Text = UiLanguage.T(
                "رقم بداية الأصناف الجديدة (مثل 1 أو 10001)",
                "Start number for new items (e.g. 1 or 10001)");
            ProductNumberStartBox.Text = await _appSettings.GetAsync("Products.NumberStart") ?? "1";
            SalesScreenTitle.Text = UiLanguage.T("شاشة البيع", "Sales screen");
            ScreenLayoutLabel.Text = UiLanguage.T("عرض شاشة البيع", "Sales screen layout");
            ScreenLayoutBox.ItemsSource = new[]
            {
                new NumberChoice(0, UiLanguage.T("لمس بالصور (مطاعم وكوفيهات)", "Touch with pictures (restaurants, cafes)")),
                new NumberChoice(1, UiLanguage.T("باركود بجدول (محلات وأنشطة أخرى)", "Barcode with a table (shops and other activities)")),
            };
            // A barcode layout maps to index 1 and a touch layout to 0, matching the order of the
            // two NumberChoice items above.
            ScreenLayoutBox.SelectedIndex = await PosWindow.BarcodeLayoutAsync() ? 1 : 0;

            // Clearing first keeps the shortcut rows from doubling if Loaded fires again. The grid
            // is bound to the same _rows list that gets refilled.
            _rows.Clear();
            _rows.AddRange((await _shortcuts.GetAllAsync()).Select(x => new ShortcutEditRow(x)));
            ShortcutsGrid.ItemsSource = _rows;

            // When the status has no License, the customer, id and expiry fields show a dash. The
            // expiry has one tick subtracted before conversion to Riyadh time, so an instant that
            // ends the licence exactly at local midnight shows the previous day. For example,
            // 21:00 UTC is 00:00 in Riyadh, which becomes 23:59:59.9999999 on the last covered
            // day.
            var s = _licenses.GetStatus();
            LicenseStatusText.Text = s.MessageAr;
            LicenseSummaryHost.Content = LicenseSummaryView.Create(s, false);
            CustomerText.Text = s.License?.CustomerName ?? "—";
            LicenseIdText.Text = s.License?.LicenseId ?? "—";
            LicenseDeviceText.Text = _licenses.DeviceId;
            // انتهاء الاشتراك في الرخصة بتوقيت الرياض ("دائم" للترخيص مدى الحياة)
            ExpiryText.Text = s.License?.IsLifetime == true
                ? "دائم"
                : s.License?.ExpiresAtUtc?.AddTicks(-1).InRiyadh().ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? "—";
            LoadUpdateOptions();

            // بيانات المنشأة
            CompanyNameBox.Text          = await _appSettings.GetAsync("Company.Name") ?? string.Empty;
            TradeNameBox.Text            = await _appSettings.GetAsync("Company.TradeName") ?? string.Empty;
            AddressBox.Text              = await _appSettings.GetAsync("Company.Address") ?? string.Empty;
            PhoneBox.Text                = await _appSettings.GetAsync("Company.Phone") ?? string.Empty;
            TaxNumberBox.Text            = await _appSettings.GetAsync("Company.TaxNumber") ?? string.Empty;
            CommercialRegistrationBox.Text = await _appSettings.GetAsync("Company.CommercialRegistration") ?? string.Empty;

            // Runs after the company boxes are filled and before the baseline below, so any values
            // it fills in are recorded as loaded, not as edits.
            await LoadSellerDetailsAsync();

            // _companyBaseline holds each shared company field's text by setting key, as it stood
            // right after loading.
            foreach (var (key, box) in SharedCompanyFields())
                _companyBaseline[key] = box.Text;         // بعد الجلب: لا يُعامل الملء التلقائي كتغيير

            LocalTaxCalculationHint.Text = UiLanguage.T(
                "يمكنك حساب الضريبة وعرضها في السلة والفاتورة دون ربط إلكتروني. تفعيل حساب الضريبة لا يفعّل الربط الضريبي.",
                "VAT can be calculated and shown in the cart and receipt without electronic integration. Enabling VAT calculation does not activate fiscal integration.");
            // With nothing stored, VAT calculation is on and the default rate is 15.
            TaxEnabledCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Tax.Enabled"), true);
            TaxRateBox.Text = await _appSettings.GetAsync("Tax.DefaultRate") ?? "15";
            AllowProductEditingCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Inventory.AllowProductEditing"), true);
            AllowAdjustmentsCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Inventory.AllowAdjustments"), true);
            AllowOutOfStockCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Sales.PreventOutOfStock"), false);
            PreventNegativeCashCheck.Content = UiLanguage.T(
                "منع الصرف والشراء من الصندوق بأكثر من رصيده",
                "Do not pay from a cash box beyond its balance");
            PreventNegativeCashCheck.ToolTip = UiLanguage.T(
                "المتاح = رصيد الصندوق + رصيد بداية المناوبة المفتوحة. أوقفه مؤقتًا فقط قبل إدخال الأرصدة الافتتاحية.",
                "Available = cash balance + the open shift's opening float. Turn off only until opening balances are entered.");
            PreventNegativeCashCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Finance.PreventNegativeCash"), true);

            // أسعار الأصناف والضريبة
            PriceTaxModeLabel.Text = UiLanguage.T("أسعار بيع الأصناف:", "Item sale prices:");
            PriceTaxModeBox.ItemsSource = new[]
            {
                UiLanguage.T("غير شاملة الضريبة (تُضاف الضريبة فوق السعر)", "Exclude VAT (VAT is added on top)"),
                UiLanguage.T("شاملة الضريبة (السعر المعروض هو ما يدفعه العميل)", "Include VAT (the shown price is what the customer pays)"),
            };
            // Index 1 means prices include VAT and index 0 means they exclude it, matching the
            // order of the two items above; missing defaults to exclude.
            PriceTaxModeBox.SelectedIndex = ParseBool(await _appSettings.GetAsync("Tax.PricesIncludeTax"), false) ? 1 : 0;
            PriceTaxModeHint.Text = UiLanguage.T(
                "ينطبق على البيع وعروض الأسعار والخصومات. الفاتورة الضريبية تُبنى من السعر الصافي ومبلغ السطر يساوي السعر الشامل (لا يتجاوزه). المشتريات والإشعارات السابقة لا تتغير.",
                "Applies to sales, quotations and discounts. The tax invoice is built from the net price and each line equals the VAT-inclusive amount (never above it). Purchases and earlier documents are unchanged.");
            AllowNegativeStockCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Inventory.AllowNegativeStock"), false);

            try
            {
                // The print server is disposed when the try block ends. Queue names are sorted
                // alphabetically, and any error while listing them leaves an empty list instead of
                // failing the window.
                using var ps = new System.Printing.LocalPrintServer();
                ReceiptPrinterBox.ItemsSource = ps.GetPrintQueues().Select(x => x.FullName)
                    .OrderBy(x => x).ToList();
            }
            catch { ReceiptPrinterBox.ItemsSource = Array.Empty<string>(); }
            // The stored printer name is assigned as text whether or not it is among the listed
            // queues. In the paper-size switch below, "58mm" selects index 0 and "A4" index 2;
            // anything else, including the "80mm" default, selects index 1.
            ReceiptPrinterBox.Text = await _appSettings.GetAsync("Print.ReceiptPrinter") ?? string.Empty; // طابعة الإيصالات
            // حجم ورق الإيصال — افتراضياً 80 مم للإيصالات الحرارية
            PaperSizeBox.SelectedIndex = (await _appSettings.GetAsync("Print.PaperSize") ?? "80mm") switch { "58mm" => 0, "A4" => 2, _ => 1 };
            // تدفق طباعة الفاتورة: إن وُجد الخيار الجديد فهو يقرر، وإلا يُستنتج من قديم «نافذة الطباعة بعد الدفع»
            var flowRaw = await _appSettings.GetAsync("Print.ReceiptFlow");
            var legacyDialog = await _appSettings.GetAsync("Print.ShowDialog");
            // A missing legacy dialog flag counts as true, and ReceiptPrintFlow.Resolve decides
            // between the new flow value and that flag.
            var flow = SELVOBEX.POS.Domain.Settings.ReceiptPrintFlow.Resolve(flowRaw, ParseBool(legacyDialog, true));
            // DirectOnly maps to index 2 and DirectThenPreview to 1; every other flow selects
            // index 0.
            ReceiptFlowBox.SelectedIndex = flow switch
            {
                SELVOBEX.POS.Domain.Settings.ReceiptPrintFlow.DirectOnly => 2,
                SELVOBEX.POS.Domain.Settings.ReceiptPrintFlow.DirectThenPreview => 1,
                _ => 0,
            };
            PrintFooterBox.Text = await _appSettings.GetAsync("Print.Footer") ?? string.Empty;
            // نموذج الطباعة المختار
            var tpl = await _appSettings.GetAsync("Print.Template") ?? "Standard";
            // The template items are rebuilt from scratch each time, so a repeated Loaded does not
            // add duplicates.
            PrintTemplateBox.Items.Clear();
            foreach (var t in ReceiptTemplates.All)
                PrintTemplateBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = t.Label, Tag = t.Code });
            // A stored code not in ReceiptTemplates.All still gets its own entry; for example,
            // "Custom1" appears as "Saved template — Custom1". This guarantees that the First call
            // below finds a match instead of throwing.
            if (!ReceiptTemplates.All.Any(t => t.Code == tpl))
                PrintTemplateBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = UiLanguage.T("النموذج المحفوظ", "Saved template") + " — " + tpl, Tag = tpl });
            PrintTemplateBox.SelectedItem = PrintTemplateBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .First(i => (string?)i.Tag == tpl);
            // شعار المنشأة والطابعات ومربعات فحص الحقول
            LogoPathBox.Text = await _appSettings.GetAsync("Company.LogoPath") ?? string.Empty;

            CompanyLogoImage.Source = MediaStore.Load(LogoPathBox.Text, 320);  // مربع «شعار المنشأة» يظهر الصورة
            await LoadPrintersAsync();
            ShowLogoCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowLogo"), true);
            ShowAddressCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowAddress"), true);
            ShowTaxNumberCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowTaxNumber"), true);
            ShowCustomerCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowCustomer"), true);
            ShowCashierCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowCashier"), true);
            ShowOrderNumberCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowOrderNumber"), true);
            ShowDiscountCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowDiscount"), true);
            ShowTaxCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowTax"), true);
            ShowPaymentsCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowPayments"), true);
            ShowNotesCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowNotes"), true);
            ShowItemNotesCheck.Content = UiLanguage.T("إظهار ملاحظات الأصناف تحت أسمائها", "Show item notes below item names");
            // The default follows ShowNotesCheck, so that box must already be assigned above; with
            // nothing stored for item notes, they show whenever notes show.
            ShowItemNotesCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowItemNotes"), ShowNotesCheck.IsChecked == true); // افتراضياً يتبع إظهار الملاحظات
            ShowFooterCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowFooter"), true);
            ShowProductCodeCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowProductCode"), false);
            ShowUnitCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowUnit"), true);
            ShowSerialNumbersCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowSerialNumbers"), false);
            _showItemDiscountCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ShowItemDiscount"), false);
            ItemSeparatorsCheck.IsChecked = ParseBool(await _appSettings.GetAsync("Print.ItemSeparators"), true);
            // Each branch print field has a text key and a matching off key; the off flags default
            // to false when missing.
            foreach (var (key, offKey, box, offBox) in BranchPrintFields())
            {
                box.Text = await _appSettings.GetAsync(key) ?? string.Empty;
                offBox.IsChecked = ParseBool(await _appSettings.GetAsync(offKey), false);
            }
            ShowPerpetualStatus(await _perpetual.GetStatusAsync());
            OrderLabelBox.Text = await _appSettings.GetAsync("Shift.OrderLabel") ?? string.Empty;
            // The stored percentage is compared with each item's text. A value with no matching
            // item, such as "115", selects the first item.
            var fontScale = await _appSettings.GetAsync("Print.FontScalePercent") ?? "100";
            FontScaleBox.SelectedItem = FontScaleBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Content == fontScale) ?? FontScaleBox.Items[0];
            // وضوح الطباعة الحرارية
            var clarity = ThermalClarity.Normalize(await _appSettings.GetAsync("Print.ThermalClarity"));
            ThermalClarityBox.SelectedItem = ThermalClarityBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .First(i => (string?)i.Tag == clarity);
            // Any control assigned after this call would register as a user change, so newly
            // loaded settings must be placed above it.
            AcceptSettingsBaseline(); // ما بقي للعميل تغيير يدوي بعد هنا يُحسب تغييراً
        };
    }
}
