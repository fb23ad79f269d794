/*
 * Runs the settings window's code-behind. The constructor labels controls in Arabic or English
 * through UiLanguage.T, installs the option groups, and adds a barcode-generation button beside
 * the scale-barcode button. Seller details come from the application settings store: the fiscal
 * mode sets the status text and decides whether the shared company fields are read-only, and
 * RefreshCompanyAsync records a baseline so that editors receive only the fields changed in this
 * window. Theme and font choices stay in a draft that ThemePicker previews, licence details are
 * re-read after the activation dialog, and full backups run off the UI thread.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing.Services;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using System;
using SELVOBEX.POS.Application.Updates;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Reads Fiscal.Mode, treating an unset value as "Disabled", and locks the seller fields only
    /// for "Phase2". An unrecognised mode shows "No tax linking" yet still gets the success brush,
    /// because the colour test compares only against "Disabled". Example: "Phase1" gives "Phase 1
    /// active" in the success colour, with the fields left editable.
    /// </summary>
    private async Task LoadSellerDetailsAsync()
    {
        var fiscalMode = await _appSettings.GetAsync("Fiscal.Mode") ?? "Disabled";
        _sellerLocked = fiscalMode == "Phase2";
        CompanyFiscalButton.Content = UiLanguage.T("بيانات المنشأة والربط الضريبي", "Business details and tax linking");
        FiscalStatusText.Text = fiscalMode switch
        {
            "Phase2" => await _appSettings.GetAsync("Fiscal.Environment") != "production"
                ? UiLanguage.T("✓ تم الربط الضريبي — المرحلة الثانية (المحاكاة)",
                               "✓ Tax linking complete — phase 2 (simulation)")
                : UiLanguage.T("✓ تم الربط الضريبي — المرحلة الثانية (الربط الفعلي)",
                               "✓ Tax linking complete — phase 2 (production)"),
            "Phase1" => UiLanguage.T("✓ المرحلة الأولى مفعلة", "✓ Phase 1 active"),
            _ => UiLanguage.T("لا يوجد ربط ضريبي", "No tax linking"),
        };
        FiscalStatusText.Foreground = fiscalMode == "Disabled"
            ? (System.Windows.Media.Brush)FindResource("TextBrush")
            : ThemeBrushes.Success;
        // Every shared company field follows the lock, and SaveSellerDetailsAsync also refuses to
        // write while locked, so a locked field can be neither edited nor saved.
        foreach (var (_, box) in SharedCompanyFields())
            box.IsReadOnly = _sellerLocked;
        SellerDataHint.Text = _sellerLocked
            ? UiLanguage.T("المرحلة الثانية مفعلة: اسم المنشأة والرقم الضريبي والسجل والعنوان منقولة من شهادة وحدة الفوترة وثابتة لتطابق الفواتير. للتعديل تواصل مع الدعم.",
                           "Phase 2 is active: the seller name, VAT, registration and address come from the unit certificate and are fixed to match invoices. Contact support to change them.")
            : UiLanguage.T("العنوان الوطني وبيانات الربط في «بيانات المنشأة والربط الضريبي».",
                           "The national address and linking details are in «Business details and tax linking».");
    }

    /// <summary>
    /// Saves each shared company field, trimmed, under "Company." plus its key, stamped with the
    /// user id. While Phase 2 is active it writes nothing.
    /// </summary>
    private async Task SaveSellerDetailsAsync(Guid userId)
    {
        if (_sellerLocked) return;
        // ToDictionary throws if two fields share a key, and it does so before any value is
        // written.
        var company = SharedCompanyFields().ToDictionary(x => x.Key, x => x.Box.Text.Trim());
        // The writes are awaited one after another, so a failing write stops the rest and leaves
        // the earlier keys already saved.
        foreach (var (key, value) in company)
            await SaveSettingAsync("Company." + key, value, userId);
    }

    /// <summary>
    /// Fills the company fields from the stored settings and records them as the
    /// baseline, so the window never shows a stale value that a later Save click
    /// would write back over the fresh one.
    /// </summary>
    internal async Task RefreshCompanyAsync()
    {
        // Each field's text and its baseline entry are set together. A key with no stored value
        // becomes an empty string, not null.
        foreach (var (key, box) in SharedCompanyFields())
        {
            box.Text = await _appSettings.GetAsync("Company." + key) ?? "";
            _companyBaseline[key] = box.Text;
        }
    }

    /// <summary>
    /// InitializeComponent must run before any named control is touched. The Loaded handler is
    /// attached last, after every option group has been installed.
    /// </summary>
    public SettingsWindow(IShortcutService shortcuts, ICurrentUser currentUser, ILicenseService licenses,
        IApplicationSettingsService appSettings, IUpdateService updates,
        IPerpetualInventoryService perpetual) : this()
    {
        _perpetual = perpetual;
        InitializeComponent();
        Closing += OnClosingAsync;
        ScaleBarcodeSettingsButton.Content = UiLanguage.T("باركود الميزان", "Scale barcodes");
        ColorsTitle.Text = UiLanguage.T("مظهر البرنامج", "Application appearance");
        LoadThemeMode();
        EInvoicingTitle.Text = UiLanguage.T("الفوترة الإلكترونية", "E-invoicing");
        // When TrialPresentation.TaxAllowed is false, the whole e-invoicing card is collapsed
        // rather than disabled.
        if (!TrialPresentation.TaxAllowed) EInvoicingCard.Visibility = Visibility.Collapsed;
        _shortcuts = shortcuts;
        _currentUser = currentUser;
        _licenses = licenses;
        _appSettings = appSettings;
        _updates = updates;
        InstallScreenLayoutOptions();
        InstallItemNameOptions();
        InstallTouchKeyboardOptions();
        InstallFollowupSettings();
        InstallAdditionalAccountSettings();
        InstallFooterLogoOptions();
        InstallActivityFeatureOptions();
        InstallCompanyOptions();
        InstallFinancialControlOptions();
        InstallInstallmentSettings();
        InstallCentralCashierOptions();
        InstallOperationalHealthOptions();
        InstallDeliveryServiceLink();
        LicenseSupportDetails.Header = UiLanguage.T("بيانات الدعم", "Support details");
        DirectOnlyItem.Content = UiLanguage.T("طباعة مباشرة — بدون معاينة بعدها",
                                              "Direct printing — no preview afterwards");
        PreviewTemplateButton.Content = UiLanguage.T("معاينة الفاتورة", "Preview receipt");
        PreviewTemplateButton.ToolTip = UiLanguage.T("نموذج تجريبي بحجمه الكامل لطابعة الفواتير، دون طباعة",
                                                    "Full-size sample for the invoice printer, without printing");
        ShowOrderNumberCheck.Content = UiLanguage.T("إظهار رقم الطلب اليومي", "Show daily order number");
        ShowProductCodeCheck.Content = UiLanguage.T("إظهار كود الصنف", "Show item code");
        ShowUnitCheck.Content = UiLanguage.T("إظهار الوحدة", "Show unit");
        ShowSerialNumbersCheck.Content = UiLanguage.T("إظهار الأرقام التسلسلية", "Show serial numbers");
        ShowSerialNumbersCheck.ToolTip = UiLanguage.T("تظهر عند وجود رقم للصنف ومع صلاحية عرض الأرقام التسلسلية.", "Shows recorded item serials when the user may view serial numbers.");
        ItemSeparatorsCheck.Content = UiLanguage.T("خطوط فاصلة بين الأصناف", "Separators between items");
        OrderLabelTitle.Text = UiLanguage.T("تسمية الطلب (بديل لكلمة «طلب» أو «رقم الطلب»)",
                                            "Order word label (replaces 'Order')");
        FontScaleTitle.Text = UiLanguage.T("حجم خط وطباعة الفاتورة", "Receipt font size");
        ThermalClarityTitle.Text = UiLanguage.T("وضوح الطباعة الحرارية", "Thermal print clarity");
        // Each option shows localized text and carries a fixed Tag, "HIGH" or "STANDARD", which
        // does not change with the interface language.
        ThermalClarityBox.ItemsSource = new ComboBoxItem[]
        {
            new() { Content = UiLanguage.T("واضح جدًا — خط عريض وأسود", "Very clear — bold black text"), Tag = "HIGH" },
            new() { Content = UiLanguage.T("كما صممه النموذج", "As designed"), Tag = "STANDARD" }
        };
        ThermalClarityBox.ToolTip = UiLanguage.T("للطابعات الحرارية 58 و80 ملم فقط؛ نماذج A4 لا تتغير.",
                                                 "58/80 mm thermal printers only; A4 forms are unchanged.");
        PerpetualInventoryTitle.Text = UiLanguage.T("تكلفة البضاعة في الحسابات (جرد مستمر)",
                                                    "Cost of goods in the accounts (perpetual inventory)");
        PerpetualInventoryCheck.Content = UiLanguage.T("ترحيل قيمة المخزون وتكلفة البضاعة المباعة في الحسابات",
                                                       "Post stock value and cost of goods sold to the accounts");
        PerpetualInventoryHint.Text = UiLanguage.T(
            "عند التفعيل: الشراء يدخل حساب «المخزون»، وكل بيع يُرحّل تكلفته إلى «تكلفة البضاعة المباعة»، والجرد والتسويات إلى «فروقات جرد وتسوية المخزون»،"
            + " فيبقى رصيد «المخزون» مساويًا لقيمة البضاعة الموجودة. يبدأ من لحظة التفعيل بقيد افتتاحي بقيمة المخزون الحالي مقابل «رصيد مخزون افتتاحي»،"
            + " ولا يغيّر الفواتير السابقة ولا الأسعار ولا الضريبة ولا ما يُرسل للهيئة. الإيقاف يُقفل رصيد «المخزون» مقابل الحساب الافتتاحي ويعيد المشتريات لحساب «المشتريات».",
            "When on: purchases go to the Inventory account, every sale posts its cost to Cost of goods sold,"
            + " and counts and adjustments go to Stock differences, so Inventory always equals the value of the stock on hand."
            + " It starts when switched on, with an opening entry for the current stock value against Opening stock, and does not change earlier invoices, prices, VAT or what is sent to the authority."
            + " Switching off closes the Inventory balance against the opening account and purchases return to the Purchases account.");
        BranchPrintTitle.Text = UiLanguage.T("بيانات الفرع في الفاتورة (اختيارية)",
                                             "Branch details on the receipt (optional)");
        ShowBranchCheck.Content = UiLanguage.T("إظهار اسم الفرع", "Show branch name");
        ShowBranchAddressCheck.Content = UiLanguage.T("إظهار عنوان الفرع", "Show branch address");
        ShowBranchPhoneCheck.Content = UiLanguage.T("إظهار جوال الفرع", "Show branch mobile");
        ShowBranchRegistrationCheck.Content = UiLanguage.T("إظهار السجل التجاري للفرع", "Show branch commercial registration");
        BranchPrintHint.Text = UiLanguage.T(
            "تُطبع تحت بيانات المنشأة عند تفعيل خيارها وكتابة قيمتها. لا تغيّر بيانات البائع في الفاتورة الضريبية ولا ما يُرسل للهيئة. خيار «الفرع» في تخصيص الطابعة يخفيها كلها لتلك الطابعة.",
            "Printed under the company details when switched on and filled in. They do not change the seller details of a tax invoice or what is sent to the authority. The printer's \"Branch\" layout option hides them all for that printer.");
        DefaultWarehouseLabel.Text = UiLanguage.T("المستودع الافتراضي للبيع", "Default sales warehouse");
        ShowWarehouseSelectorCheck.Content = UiLanguage.T("إظهار اختيار المستودع في شاشة البيع", "Show warehouse selector in POS screen");
        InvoiceItemFieldsHint.Text = UiLanguage.T(
            "خياران مستقلان لنماذج 58 و80 وA4 وإعادة الطباعة. الفواتير الضريبية تحتفظ ببيانات الوحدة الموثقة، ولا تتغير بيانات الفاتورة عند إخفاء حقل.",
            "Independent options for 58/80 mm, A4 and reprints. Fiscal invoices retain their issued unit data; hiding a field never changes the invoice.");
        // Built in code and appended to the panel that holds ScaleBarcodeSettingsButton. The cast
        // assumes that button's parent is a Panel.
        var generateBarcodes = new System.Windows.Controls.Button
        {
            Content = UiLanguage.T("توليد باركود للأصناف بدون باركود", "Generate missing product barcodes"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        // UiAccess gates the button with the combined permission string as written.
        UiAccess.SetPermission(generateBarcodes, "products.manage&products.barcodeGenerate");
        // The button disables itself while it runs so a second click cannot start another run.
        // Because the cancel path returns inside the try, the finally block still re-enables the
        // button.
        generateBarcodes.Click += async (s, _) =>
        {
            ((System.Windows.Controls.Control)s).IsEnabled = false;
            try
            {
                if (MessageBox.Show(UiLanguage.T("توليد باركود تسلسلي لكل الأصناف التي لا تحتوي على باركود؟", "Generate a serial barcode for every product without one?"),
                        UiLanguage.Orders, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // The summary reports the generated and skipped counts and the number of entries
                // in Failures. An exception is shown as a warning instead.
                var actor = _currentUser.UserId ?? throw new UnauthorizedAccessException(); var result = await _products.GenerateMissingBarcodesAsync((await _products.PreviewMissingBarcodesAsync(actor)).Items, actor);
                MessageBox.Show(UiLanguage.T(
                    $"تم توليد {result.Generated} باركود. المتخطى: {result.Skipped}. الفاشل: {result.Errors.Count}.",
                    $"Generated: {result.Generated}. Skipped: {result.Skipped}. Failed: {result.Errors.Count}."), UiLanguage.Orders);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, UiLanguage.Orders, MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { ((System.Windows.Controls.Control)s).IsEnabled = true; }
        };
        ((System.Windows.Controls.Panel)ScaleBarcodeSettingsButton.Parent).Children.Add(generateBarcodes);
        InstallPrintPage();
        InstallExpirySetting();
        InstallSettingsLayout();
        InstallSettingsSearch();
        // Each time a different template is chosen, the document options are reloaded for that
        // document kind.
        PrintTemplateBox.SelectionChanged += (_, _) => LoadDocumentOptions();   // settings of the chosen document kind
        Loaded += SettingsWindow_Loaded;
        Closing += OnClosing;
    }
    /// <summary>
    /// A Tag of "Small" steps the size down, and any other Tag steps it up, clamped to indexes 0 to
    /// 2. Example: index 2 stepped up gives 3, which is clamped back to 2.
    /// </summary>
    private void AdjustSize_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button) InterfaceSizeBox.SelectedIndex =
            Math.Clamp(InterfaceSizeBox.SelectedIndex + (Equals(button.Tag,"Small")?-1:1), 0, 2);
    }
    private void FiscalAudit_Click(object sender, RoutedEventArgs e)
    {
        new FiscalAuditWindow { Owner = this }.ShowDialog();
    }
    private void InterfaceSize_Changed(object sender, SelectionChangedEventArgs e) => PreviewTypography();
    private void UiFont_Changed(object sender, SelectionChangedEventArgs e) => PreviewTypography();
    /// <summary>
    /// The null-conditional checks let this return quietly when either box is unassigned. The
    /// preview applies only when the selected size item carries a string Tag, and it then clears
    /// any earlier status text.
    /// </summary>
    private void PreviewTypography()
    {
        if (UiFontBox?.SelectedValue is not string font) return;
        if (InterfaceSizeBox?.SelectedItem is ComboBoxItem item && item.Tag is string size)
        {
            ThemePicker.SetTypography(font, size);
            AppearanceStatus.Text = "";
        }
    }
    private Task SaveSettingAsync(string key, string value, Guid userId) => _appSettings.SetAsync(key, value, userId);
    /// <summary>
    /// Accepts only what bool.TryParse accepts, "true" or "false" in any letter case. Anything
    /// else, such as "yes" or an empty string, returns the fallback.
    /// </summary>
    private static bool ParseBool(string value, bool fallback) => bool.TryParse(value, out var parsed) ? parsed : fallback;
    /// <summary>
    /// The converter throws on text it cannot parse, and the catch turns that into false. Example:
    /// "Ctrl+S" converts to a KeyGesture and passes.
    /// </summary>
    private static bool IsValidGesture(string value)
    {
        try
        {
            return new KeyGestureConverter().ConvertFromInvariantString(value) is KeyGesture;
        }
        catch
        {
            return false;
        }
    }
    private void Cloud_Click(object sender, RoutedEventArgs e) => new CloudBackupWindow { Owner = this }.ShowDialog();
    private void Delivery_Click(object sender, RoutedEventArgs e) => new TelegramSettingsWindow { Owner = this }.ShowDialog();
    internal CompanyFiscalWindow CreateCompanyFiscalEditor()
    {
        // Passes on only the fields whose current text differs from the loaded baseline, meaning
        // unsaved edits made here. Example: baseline name "A" with box text "B" gives one entry,
        // name "B". A key never loaded returns null, so its field always counts as changed, even
        // when empty.
        var baseline = SharedCompanyFields().Where(x => x.Box.Text != _companyBaseline.GetValueOrDefault(x.Key))
            .ToDictionary(x => x.Key, x => x.Box.Text);
        return new(baseline) { Owner = this };
    }

    internal FiscalSettingsWindow CreateFiscalEditor()
    {
        // Uses the same changed-field selection as CreateCompanyFiscalEditor, but for the fiscal
        // settings dialog.
        var baseline = SharedCompanyFields()
            .Where(x => x.Box.Text != _companyBaseline.GetValueOrDefault(x.Key))
            .ToDictionary(x => x.Key, x => x.Box.Text);
        return new(baseline) { Owner = this };
    }
    /// <summary>
    /// Acts only when the dialog reports Changed. It then reloads the company fields, which also
    /// resets the baseline, and recomputes the lock and status. A refresh failure is reported while
    /// noting that the dialog's settings were already saved.
    /// </summary>
    private async void Fiscal_Click(object sender, RoutedEventArgs e)
    {
        var dialog = CreateCompanyFiscalEditor();
        dialog.ShowDialog();
        if (dialog.Changed)
        {
            try
            {
                await RefreshCompanyAsync();
                await LoadSellerDetailsAsync();
            }
            catch (Exception refreshEx)
            {
                MessageBox.Show(UiLanguage.T("حفظت بيانات الربط؛ تعذر تحديث عرض المنشأة: ", "Invoicing settings saved; seller display refresh failed: ") + refreshEx.Message);
            }
        }
    }
    private void Promotions_Click(object sender, RoutedEventArgs e) => new PromotionsWindow { Owner = this }.ShowDialog();
    /// <summary>
    /// Returns early while PrimarySwatch is null. BrushConverter throws if a draft colour string is
    /// not a valid colour. Official themes hide the classic colour panel.
    /// </summary>
    private void RefreshThemePreview()
    {
        if (PrimarySwatch is null) return;
        AppearanceStatus.Text = "";
        var c = new System.Windows.Media.BrushConverter();
        PrimarySwatch.Background = (Brush)c.ConvertFromString(_draftTheme.Primary)!;
        DarkSwatch.Background = (Brush)c.ConvertFromString(_draftTheme.Dark)!;
        BackgroundSwatch.Background = (Brush)c.ConvertFromString(_draftTheme.Background)!;

        ThemePicker.Preview(_draftTheme);
        ClassicColorsPanel.Visibility = ThemePicker.Official ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Only a ThemePalette selection replaces the draft. Any other selected value leaves the draft
    /// and preview unchanged.
    /// </summary>
    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ThemeBox.SelectedValue is ThemePalette palette)
        {
            _draftTheme = palette;
            RefreshThemePreview();
        }
    }
    /// <summary>
    /// The button Tag picks which colour to edit: "Dark", "Background", or otherwise Primary,
    /// including when the Tag is missing. The dialog's second argument is true only for Background.
    /// Cancelling leaves the draft untouched.
    /// </summary>
    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        var target = ((Button)sender).Tag?.ToString() ?? "Primary";
        var dialog = new ThemeColorWindow(target == "Dark" ? _draftTheme.Dark : target == "Background" ? _draftTheme.Background : _draftTheme.Primary, target == "Background") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _draftTheme = target == "Dark" ? _draftTheme with { Dark = dialog.SelectedColor }
            : target == "Background" ? _draftTheme with { Background = dialog.SelectedColor }
            : _draftTheme with { Primary = dialog.SelectedColor };
        // LoadClassicColors receives a copy named "Custom", while _draftTheme keeps its palette
        // name.
        LoadClassicColors(_draftTheme with { Name = "Custom" });
    }
    /// <summary>
    /// Restores the first preset and Light choices. Setting ThemeBox to index 0 can raise
    /// Theme_Changed before the explicit preview refresh runs.
    /// </summary>
    private void Theme_Reset(object sender, RoutedEventArgs e) { _draftTheme = ThemeSettings.Presets[0]; ThemePicker.SetChoices(false, "Light"); ThemeBox.SelectedIndex = 0; RefreshThemePreview(); }
    /// <summary>
    /// The licence status is read again once the activation dialog closes, whatever its outcome,
    /// and the summary and text fields are rebuilt from it.
    /// </summary>
    private void UpdateLicense_Click(object sender, RoutedEventArgs e)
    {
        ActivationWindow.ForSubscription(_licenses, this).ShowDialog();
        var license = _licenses.GetStatus();
        LicenseSummaryHost.Content = LicenseSummaryView.Create(license, false);
        LicenseStatusText.Text = license.MessageAr;
        CustomerText.Text = license.License?.CustomerName ?? "—";
        LicenseIdText.Text = license.License?.LicenseId ?? "—";
        // Lifetime licences show a word, not a date. Otherwise one tick is taken off the expiry
        // before it is converted with InRiyadh, so an expiry stored at the very start of a day
        // shows the previous day. The date is formatted as yyyy/MM/dd in the invariant culture. A
        // missing licence or expiry shows a dash.
        ExpiryText.Text = license.License?.IsLifetime == true ? UiLanguage.T("مدى الحياة", "Lifetime") :
            license.License?.ExpiresAtUtc?.AddTicks(-1).InRiyadh().ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void BackupFolder_Click(object sender, RoutedEventArgs e) => ChooseBackupFolder();
    /// <summary>
    /// Opens in the current folder when it exists. Returns false on cancel without changing the
    /// text box, and true only after storing the chosen folder.
    /// </summary>
    private bool ChooseBackupFolder()
    {
        var dialog = new OpenFolderDialog { Title = UiLanguage.T("مجلد النسخ الاحتياطي", "Backup folder") };
        if (Directory.Exists(BackupFolderBox.Text)) dialog.InitialDirectory = BackupFolderBox.Text;
        if (dialog.ShowDialog(this) != true) return false;
        BackupFolderBox.Text = dialog.FolderName!;
        return true;
    }
    /// <summary>
    /// Asks for a folder only when the box is blank. The destination is captured before the await,
    /// so later edits to the box do not redirect this run.
    /// </summary>
    private async void CreateBackup_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the folder picker returns before the buttons are disabled or any status is
        // shown.
        if (string.IsNullOrWhiteSpace(BackupFolderBox.Text) && !ChooseBackupFolder()) return;
        var destination = BackupFolderBox.Text;
        // Create and restore are disabled together so neither can start while the archive is being
        // written and verified.
        CreateFullBackupButton.IsEnabled = RestoreFullBackupButton.IsEnabled = false;
        BackupStatusText.Text = UiLanguage.T("جارٍ إنشاء النسخة والتحقق منها…", "Creating and verifying the backup…");
        try
        {
            // CreateArchive runs on the thread pool to keep the window responsive. Its returned
            // path is shown in the status line, followed by the last-backup details.
            var path = await Task.Run(() => BackupManager.CreateArchive(destination, null, true));
            BackupStatusText.Text = UiLanguage.T("تم حفظ النسخة الكاملة والتحقق منها: ",
                                                  "Verified full backup saved: ") + path;
            ShowLastBackup();
        }
        catch (Exception ex) { BackupStatusText.Text = UiLanguage.Pick(ex.Message); }
        finally { CreateFullBackupButton.IsEnabled = RestoreFullBackupButton.IsEnabled = true; }
    }
}
