/*
 * Code-behind for the settings window. Every control is a field created up front, and
 * ConnectLayoutEvents attaches the click and selection handlers to those same objects. Small
 * helpers read stored flags, pick combo-box entries, and take a snapshot of the editable fields so
 * two snapshots can be compared. Other helpers fit the workspace to the window width, move
 * checkboxes into wrap panels, format amounts with a fixed culture, and open the related document,
 * invoice, product and barcode screens. A closing guard keeps the window open while
 * _preparingPrimaryRecovery is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Persistence;
using SELVOBEX.WebManager;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Each control starts as a fresh instance here, so handlers can be attached before any layout
    /// exists. Whatever builds the visible screen must show these exact objects, or clicks on the
    /// shown controls reach no handler.
    /// </summary>
    internal Grid SettingsWorkspace = new();
    internal TextBox CompanyNameBox = new();
    internal TextBox TradeNameBox = new();
    internal TextBox PhoneBox = new();
    internal TextBox AddressBox = new();
    internal TextBox TaxRateBox = new();
    internal TextBox TaxNumberBox = new();
    internal TextBox CommercialRegistrationBox = new();
    internal CheckBox TaxEnabledCheck = new();
    internal TextBlock LocalTaxCalculationHint = new();
    internal TextBlock SellerDataHint = new();
    internal TextBlock BusinessActivityLabel = new();
    internal ComboBox BusinessActivityBox = new();
    internal TextBlock BusinessActivityHint = new();
    internal Border EInvoicingCard = new();
    internal TextBlock EInvoicingTitle = new();
    internal TextBlock FiscalStatusText = new();
    internal Button CompanyFiscalButton = new();
    /// <summary>
    /// The private readonly buttons can only be reached inside this class. Their handlers are
    /// attached in ConnectLayoutEvents like the internal ones.
    /// </summary>
    private readonly Button _fiscalAuditButton = new();
    internal TabItem AppearanceTab = new();
    internal TextBlock ColorsTitle = new();
    internal AppearancePicker ThemePicker = new();
    internal DockPanel ClassicColorsPanel = new();
    internal ComboBox ThemeBox = new();
    internal Button PrimaryColorButton = new();
    internal Border PrimarySwatch = new();
    internal Button DarkColorButton = new();
    internal Border DarkSwatch = new();
    internal Button BackgroundColorButton = new();
    internal Border BackgroundSwatch = new();
    private readonly Button _themeResetButton = new();
    internal TextBlock AppearanceStatus = new();
    internal ComboBox UiFontBox = new();
    internal StackPanel InputAppearancePanel = new();
    private readonly Button _adjustSizeFirstButton = new();
    private readonly Button _adjustSizeSecondButton = new();
    internal ComboBox InterfaceSizeBox = new();
    internal CheckBox PosWindowedCheck = new();
    internal TextBlock PosWindowedText = new();
    internal StackPanel DisplayAppearancePanel = new();
    internal TabItem SalesSettingsTab = new();
    internal TextBlock SalesScreenTitle = new();
    internal TextBlock ScreenLayoutLabel = new();
    internal ComboBox ScreenLayoutBox = new();
    internal TextBox OrderStartBox = new();
    internal TextBlock DefaultWarehouseLabel = new();
    internal ComboBox DefaultWarehouseBox = new();
    internal CheckBox ShowProductSearchCheck = new();
    internal CheckBox ConfirmQuickPaymentCheck = new();
    internal CheckBox ShowPaymentSuccessCheck = new();
    internal CheckBox AutoBalanceMixedCheck = new();
    internal CheckBox KeyboardNavigationCheck = new();
    internal CheckBox ShowDrawerButtonCheck = new();
    internal CheckBox ShowWarehouseSelectorCheck = new();
    internal CheckBox OpenSalesOnStartupCheck = new();
    internal CheckBox ShowShortcutHelpCheck = new();
    internal CheckBox ShowNotesAndLoyaltyCheck = new();
    internal CheckBox OrderTypesCheck = new();
    internal CheckBox DiningLabelsCheck = new();
    internal TextBlock InvoiceWarningTitle = new();
    internal CheckBox InvoiceWarningEnabledCheck = new();
    internal TextBlock InvoiceWarningAmountLabel = new();
    internal TextBox InvoiceWarningAmountBox = new();
    internal TextBlock InvoiceWarningHint = new();
    private readonly Button _promotionsButton = new();
    internal CheckBox LoyaltyEnabledCheck = new();
    internal TextBox SpendPerPointBox = new();
    internal TextBox PointValueBox = new();
    internal Border AdditionalAccountCard = new();
    internal TextBlock AdditionalAccountTitle = new();
    internal TextBlock AdditionalAccountHint = new();
    internal CheckBox AdditionalAccountEnabledCheck = new();
    internal TextBlock AdditionalAccountNameLabel = new();
    internal TextBox AdditionalAccountNameBox = new();
    internal Button SaveAdditionalAccountButton = new();
    internal TextBlock AdditionalAccountStatus = new();
    internal TabItem BackupSettingsTab = new();
    private readonly Button _backupFolderButton = new();
    internal TextBox BackupFolderBox = new();
    internal Button CreateFullBackupButton = new();
    internal Button RestoreFullBackupButton = new();
    internal TextBlock LastBackupText = new();
    internal TextBlock BackupStatusText = new();
    internal Button RestoreDrillButton = new();
    internal TextBlock RestoreDrillStatus = new();
    internal TextBlock BackupRestoreHint = new();
    internal Expander BackupScheduleSection = new();
    internal CheckBox BackupStartupCheck = new();
    internal CheckBox BackupExitCheck = new();
    internal TextBlock BackupIntervalLabel = new();
    internal ComboBox BackupIntervalBox = new();
    internal TextBlock BackupKeepLabel = new();
    internal ComboBox BackupKeepBox = new();
    internal TextBlock BackupReminderLabel = new();
    internal ComboBox BackupReminderBox = new();
    internal TextBlock ProductsBackupTitle = new();
    internal TextBlock ProductsBackupHint = new();
    internal Button ProductsBackupButton = new();
    internal Button ProductsRestoreButton = new();
    internal TextBlock ProductsBackupStatus = new();
    internal TextBlock BackupCloudTitle = new();
    internal WrapPanel OtherBackupActions = new();
    private readonly Button _cloudButton = new();
    internal CheckBox AllowProductEditingCheck = new();
    internal Button ScaleBarcodeSettingsButton = new();
    internal CheckBox AllowAdjustmentsCheck = new();
    internal CheckBox AllowOutOfStockCheck = new();
    internal CheckBox PreventNegativeCashCheck = new();
    internal TextBlock PriceTaxModeLabel = new();
    internal ComboBox PriceTaxModeBox = new();
    internal TextBlock PriceTaxModeHint = new();
    internal CheckBox AllowNegativeStockCheck = new();
    internal CheckBox AutoBarcodeCheck = new();
    internal TextBlock NumberStartLabel = new();
    internal TextBox ProductNumberStartBox = new();
    internal TextBlock PerpetualInventoryTitle = new();
    internal CheckBox PerpetualInventoryCheck = new();
    internal TextBlock PerpetualInventoryStatusText = new();
    internal TextBlock PerpetualInventoryHint = new();
    internal TabItem PrintingTab = new();
    internal Grid PrintPage = new();
    internal ComboBox ReceiptPrinterBox = new();
    internal ComboBox PaperSizeBox = new();
    internal ComboBox PrintTemplateBox = new();
    internal TabControl PrintSections = new();
    internal TabItem PrintersSection = new();
    internal ScrollViewer PrintersScroll = new();
    internal TabItem PrintDesignsSection = new();
    internal ScrollViewer PrintDesignsScroll = new();
    internal TabItem PrintContentSection = new();
    internal StackPanel PrintContentPanel = new();
    internal Image CompanyLogoImage = new();
    private readonly Button _selectLogoButton = new();
    private readonly Button _clearLogoButton = new();
    internal TextBlock LogoPathBox = new();
    internal TextBox PrintFooterBox = new();
    internal TextBlock PrintFieldsTitle = new();
    internal CheckBox ShowLogoCheck = new();
    internal CheckBox ShowAddressCheck = new();
    internal CheckBox ShowTaxNumberCheck = new();
    internal CheckBox ShowCustomerCheck = new();
    internal CheckBox ShowCashierCheck = new();
    internal CheckBox ShowOrderNumberCheck = new();
    internal CheckBox ShowProductCodeCheck = new();
    internal CheckBox ShowUnitCheck = new();
    internal CheckBox ShowSerialNumbersCheck = new();
    internal CheckBox ShowDiscountCheck = new();
    internal CheckBox ShowTaxCheck = new();
    internal CheckBox ShowPaymentsCheck = new();
    internal CheckBox ShowNotesCheck = new();
    internal CheckBox ShowItemNotesCheck = new();
    internal CheckBox ShowFooterCheck = new();
    internal CheckBox ItemSeparatorsCheck = new();
    internal StackPanel OrderLabelOptions = new();
    internal TextBlock OrderLabelTitle = new();
    internal TextBox OrderLabelBox = new();
    internal TextBlock InvoiceItemFieldsHint = new();
    internal TextBlock BranchPrintTitle = new();
    internal CheckBox ShowBranchCheck = new();
    internal TextBox BranchNameBox = new();
    internal CheckBox ShowBranchAddressCheck = new();
    internal TextBox BranchAddressBox = new();
    internal CheckBox ShowBranchPhoneCheck = new();
    internal TextBox BranchPhoneBox = new();
    internal CheckBox ShowBranchRegistrationCheck = new();
    internal TextBox BranchRegistrationBox = new();
    internal TextBlock BranchPrintHint = new();
    internal Expander PrintBehaviorSection = new();
    internal ComboBox ReceiptFlowBox = new();
    internal ComboBoxItem DirectOnlyItem = new();
    internal CheckBox PrintAfterPaymentCheck = new();
    internal CheckBox AllowReprintCheck = new();
    internal TextBlock PrintTextTitle = new();
    internal TextBlock FontScaleTitle = new();
    internal ComboBox FontScaleBox = new();
    internal TextBlock ThermalClarityTitle = new();
    internal ComboBox ThermalClarityBox = new();
    internal Button PreviewTemplateButton = new();
    internal DataGrid ShortcutsGrid = new();
    internal TextBlock LicenseStatusText = new();
    internal ContentControl LicenseSummaryHost = new();
    internal TextBlock CustomerText = new();
    internal TextBlock ExpiryText = new();
    private readonly Button _updateLicenseButton = new();
    internal Expander LicenseSupportDetails = new();
    internal TextBlock LicenseIdText = new();
    internal TextBox LicenseDeviceText = new();
    internal TextBlock UpdateVersionText = new();
    internal TextBlock UpdateChannelLabel = new();
    internal ComboBox UpdateChannelBox = new();
    internal CheckBox UpdateOnStartCheck = new();
    internal Button CheckUpdateButton = new();
    internal Button InstallUpdateButton = new();
    internal ProgressBar UpdateProgress = new();
    internal TextBlock UpdateStatusText = new();
    internal TextBlock UpdateHint = new();
    internal Button ApplyAppearanceButton = new();
    internal Button CancelAppearanceButton = new();
    private readonly Button _saveButton = new();
    private readonly Button _closeButton = new();

    /// <summary>
    /// Each call adds handlers again, so a second call makes every click run its handler twice.
    /// PrimaryColorButton, DarkColorButton and BackgroundColorButton share PickColor_Click, and the
    /// two size buttons share AdjustSize_Click. Those handlers must therefore tell the buttons
    /// apart by their sender.
    /// </summary>
    private void ConnectLayoutEvents()
    {
        CompanyFiscalButton.Click += Fiscal_Click;
        _fiscalAuditButton.Click += FiscalAudit_Click;
        ThemeBox.SelectionChanged += Theme_Changed;
        PrimaryColorButton.Click += PickColor_Click;
        DarkColorButton.Click += PickColor_Click;
        BackgroundColorButton.Click += PickColor_Click;
        _themeResetButton.Click += Theme_Reset;
        UiFontBox.SelectionChanged += UiFont_Changed;
        _adjustSizeFirstButton.Click += AdjustSize_Click;
        _adjustSizeSecondButton.Click += AdjustSize_Click;
        InterfaceSizeBox.SelectionChanged += InterfaceSize_Changed;
        _promotionsButton.Click += Promotions_Click;
        SaveAdditionalAccountButton.Click += SaveAdditionalAccount_Click;
        _backupFolderButton.Click += BackupFolder_Click;
        CreateFullBackupButton.Click += CreateBackup_Click;
        RestoreFullBackupButton.Click += RestoreBackup_Click;
        RestoreDrillButton.Click += RestoreDrill_Click;
        ProductsBackupButton.Click += ProductsBackup_Click;
        ProductsRestoreButton.Click += ProductsRestore_Click;
        _cloudButton.Click += Cloud_Click;
        ScaleBarcodeSettingsButton.Click += ScaleBarcodeSettings_Click;
        _selectLogoButton.Click += SelectLogo_Click;
        _clearLogoButton.Click += ClearLogo_Click;
        PreviewTemplateButton.Click += PreviewTemplate_Click;
        _updateLicenseButton.Click += UpdateLicense_Click;
        CheckUpdateButton.Click += CheckUpdate_Click;
        InstallUpdateButton.Click += InstallUpdate_Click;
        ApplyAppearanceButton.Click += ApplyAppearance_Click;
        CancelAppearanceButton.Click += CancelAppearance_Click;
        _saveButton.Click += Save;
        _closeButton.Click += Close_Click;
    }

    /// <summary>
    /// A static, assignable delegate, so any code that can reach it can replace the prompt for
    /// every SettingsWindow at once. The default shows a Yes/No question with No as the default
    /// button. It returns true only when the user picks Yes, which means discarding the changes is
    /// allowed.
    /// </summary>
    internal static Func<SettingsWindow, bool> ConfirmSettingsDiscard = window =>
        MessageBox.Show(window, UiLanguage.T("توجد تغييرات غير محفوظة. إغلاق دون حفظ؟", "There are unsaved changes. Close without saving?"), window.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Returns true only when the stored text parses as a boolean and is true, for example "true"
    /// or "True". A missing, empty or unparsable value gives false, so an unset flag reads as off.
    /// </summary>
    private async Task<bool> ReadBoolSettingAsync(string key)
    {
        return bool.TryParse(await _appSettings.GetAsync(key, default), out var value) && value;
    }
    /// <summary>
    /// Chooses between the Arabic and English text through UiLanguage.T, so callers always pass
    /// both wordings.
    /// </summary>
    internal static string Tr(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// Every item in the box must be a NumberChoice, or Cast throws. When no item matches, the
    /// first item is selected, so the box needs at least one item. For example, with items 7, 14
    /// and 30, a value of 14 selects 14, while a value of 10 selects 7.
    /// </summary>
    internal static void SelectNumberChoice(ComboBox box, int value) => box.SelectedItem = box.Items.Cast<NumberChoice>().FirstOrDefault(x => x.Value == value) ?? box.Items[0];

    private void OpenProductsCleanup()
    {
        // Looks first at the window that owns this one, then at the application's main window, and
        // uses whichever is a MainWindow. If neither is, it throws with a message asking the user
        // to open settings from the dashboard, and nothing is opened or closed.
        var owner = Owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow ?? throw new InvalidOperationException(Tr("افتح الإعدادات من الشاشة الرئيسية.", "Open settings from the dashboard."));
        // The product screen is opened before this window closes, so control passes to the main
        // window and settings is not left open behind it.
        owner.OpenProductsForCleanup();
        Close();
    }
    private void ShowDocuments()
    {
        // Opens a modal browser over the purchase documents for the current user (not in trial
        // cleanup, so nothing can be deleted). ShowDialog blocks here until the browser is closed.
        new DocumentBrowser(AppServices.Get<IDocumentService>(), _currentUser, purchase: true) { Owner = this }.ShowDialog();
    }
    private void ShowInvoices()
    {
        // Same as ShowDocuments, over the sales invoices.
        new DocumentBrowser(AppServices.Get<IDocumentService>(), _currentUser, purchase: false) { Owner = this }.ShowDialog();
    }
    private void UpdateInvoiceWarningInput()
    {
        // Only an explicit tick enables the amount box. Unchecked and indeterminate, where
        // IsChecked is null, both disable it.
        InvoiceWarningAmountBox.IsEnabled = InvoiceWarningEnabledCheck.IsChecked == true;
    }
    /// <summary>
    /// Walks the logical tree from node and adds one text entry per editable field, such as
    /// "toggle:TaxEnabledCheck:True" or "combo:ThemeBox:2:Dark". The tuple is passed by ref so one
    /// visited set and one list are shared across the whole recursion. Entries follow tree order
    /// and use control names, so two snapshots only line up when taken from the same tree.
    /// </summary>
    private void CollectFieldStates(DependencyObject node, ref (HashSet<DependencyObject> seen, List<string> fields) a)
    {
        // Add returns false for a node that was already visited, so no node is recorded or walked
        // twice.
        if (!a.seen.Add(node)) return;
        // The appearance, font, size, windowed and screen-layout controls, and the scanner-refocus
        // and touch-keyboard choices, are left out along with everything beneath them. Changing
        // them never alters the snapshot.
        if (ReferenceEquals(node, ThemePicker) || ReferenceEquals(node, ThemeBox)) return;
        if (ReferenceEquals(node, UiFontBox) || ReferenceEquals(node, InterfaceSizeBox) || ReferenceEquals(node, PosWindowedCheck) || ReferenceEquals(node, _screenLayoutChoice) || ReferenceEquals(node, _scannerRefocusChoice) || ReferenceEquals(node, _touchKeyboardChoice)) return;
        // Read-only text boxes are skipped because the user cannot edit them. ToggleButton also
        // covers CheckBox and RadioButton, and their state prints as True, False or empty for
        // indeterminate.
        if (node is TextBox text && !text.IsReadOnly) a.fields.Add($"text:{text.Name}:{text.Text}");
        else if (node is ToggleButton toggle) a.fields.Add($"toggle:{toggle.Name}:{toggle.IsChecked}");
        else if (node is ComboBox combo) { a.fields.Add($"combo:{combo.Name}:{combo.SelectedIndex}:{combo.Text}"); return; }
        // Logical children can include plain strings or other content. OfType keeps only
        // DependencyObject children, so the walk never recurses into plain content. Combo boxes
        // returned earlier, so their items are never walked.
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) CollectFieldStates(child, ref a);
    }
    internal static string TrText(string ar, string en) => UiLanguage.T(ar, en);
    private void ApplyWorkspaceLayout()
    {
        // ActualWidth stays 0 until the first layout pass, so the set Width is used then. If Width
        // is unset it is NaN, and since NaN < 900 is false, the wide values apply.
        double width = ActualWidth > 0 ? ActualWidth : Width;
        // Below 900 pixels the navigation column gets 150 and the margin 10; otherwise they get
        // 180 and 16. For example, 850 wide gives 150 and 10, and 1200 wide gives 180 and 16.
        // Elements that read Settings.NavigationWidth as a dynamic resource pick up the replaced
        // value.
        Resources["Settings.NavigationWidth"] = new GridLength(width < 900 ? 150 : 180);
        SettingsWorkspace.Margin = new Thickness(width < 900 ? 10 : 16);
    }
    /// <summary>
    /// Each checkbox is taken out of its current panel before being added to the new one, because a
    /// WPF element can have only one logical parent. Adding it while still attached would throw.
    /// Every control must already sit inside a Panel, or the cast fails.
    /// </summary>
    internal static Panel WrapCheckBoxes(params CheckBox[] controls)
    {
        var panel = new WrapPanel();
        foreach (var control in controls)
        {
            ((Panel)control.Parent!).Children.Remove(control);
            control.Margin = new Thickness(0, 2, 12, 2);
            // A smaller font and a 12-pixel right margin keep the checkboxes compact and spaced
            // apart when they wrap. The returned panel is not yet placed anywhere; the caller must
            // insert it.
            control.FontSize = 12.5;
            panel.Children.Add(control);
        }
        return panel;
    }
    /// <summary>
    /// Two decimals with a comma as the thousands separator under the invariant culture, whatever
    /// the user's locale. For example, 1234.5 becomes "1,234.50".
    /// </summary>
    internal static string FormatMoney(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses the same two-decimal, invariant format as FormatMoney, so 7 becomes "7.00".
    /// </summary>
    internal static string FormatNumber(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
    private void Window_ClosingGuard(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // While _preparingPrimaryRecovery is true, every close attempt is cancelled, so the window
        // stays open until that work clears the flag.
        if (_preparingPrimaryRecovery) e.Cancel = true;
    }
    /// <summary>
    /// Opens the missing-barcodes screen as a modal dialog owned by this window.
    /// </summary>
    private void MissingBarcodes_Click(object sender, RoutedEventArgs e) => new MissingBarcodesWindow { Owner = this }.ShowDialog();
}
