/*
 * Adds runtime-built settings to the settings window: an "Items and purchases" tab for purchase
 * layout, serial tracking and VAT-inclusive purchase prices, the business activity picker, and a
 * connected-cashiers tab. InstallActivityFeatureOptions creates and places the controls,
 * LoadActivityFeatureOptionsAsync fills them from stored application settings, and
 * SaveActivityFeatureOptionsAsync validates and writes them back under the same keys. The
 * _activityFeaturesLoaded flag ties these together, so saving does nothing until a load has
 * finished. Choosing a business activity saves a tracking setting at once and switches the dining
 * options on or off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Application.Updates;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow : Window
{
    private readonly CheckBox _serialEnabled = new();
    /// <summary>
    /// Created disabled, so the unassigned-sales option shows its stored value but cannot be
    /// toggled here from the start.
    /// </summary>
    private readonly CheckBox _serialAllowUnassigned = new() { IsEnabled = false };
    private readonly CheckBox _serialPrint = new();
    private readonly CheckBox _productPurchaseGross = new();
    private readonly CheckBox _purchaseInvoiceGross = new();
    private readonly TextBox _purchaseVatRecovery = new();
    private readonly ComboBox _purchaseScreenLayout = new();
    /// <summary>
    /// _activityFeaturesLoaded is set only after every activity control has been filled, and the
    /// save step checks it so that blank controls are not written over stored values.
    /// _serialSettingExists records whether a Serial.Enabled value was stored.
    /// </summary>
    private bool _activityFeaturesLoaded, _serialSettingExists;
    private TabItem? _activityOptionsTab;
    private TabControl? _companyServicePages;
    private WrapPanel? _companyServiceLinks;
    private TabItem? _companyServicesTab, _companyServicesHome;
    private readonly CheckBox _showFooterLogo = new();
    private readonly TextBlock _footerLogoPath = new() { Text = "Logo/footer-logo.png", VerticalAlignment = System.Windows.VerticalAlignment.Center };
    private bool _footerLogoLoaded;
    private readonly System.Windows.Controls.TextBox _receiptReturnPolicy = new() { Height = 78, AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap };
    private readonly ComboBox _screenLayoutChoice = new();
    private AdditionalAccountOptions _additionalAccountBaseline;
    private bool _preparingPrimaryRecovery;
    private string? _settingsBaseline;
    private UpdateInfo? _foundUpdate;
    private readonly CheckBox _showItemDiscountCheck = new();
    private PrinterRoutesPanel _printers = null!;
    private PrintDesignsGallery _designGallery = null!;
    internal const string StartupSalesKey = "POS.OpenOnStartup";

    private readonly IShortcutService _shortcuts;
    private readonly ICurrentUser _currentUser;
    private readonly ILicenseService _licenses;
    private readonly IApplicationSettingsService _appSettings;
    private readonly IUpdateService _updates;
    private readonly List<ShortcutEditRow> _rows = [];
    private readonly Dictionary<string, string> _companyBaseline = [];
    private bool _sellerLocked;
    private readonly IPerpetualInventoryService _perpetual;
    private bool _perpetualEnabled;
    private ThemePalette? _draftTheme;
    private readonly ComboBox _touchKeyboardChoice = new();
    private readonly CheckBox _scannerRefocusChoice = new();

    /// <summary>
    /// Builds the new tab's panel, adds it through AddCompanyService, and also places the serial
    /// printing option in the print section. It must run before LoadActivityFeatureOptionsAsync so
    /// that the controls exist when their values arrive.
    /// </summary>
    private void InstallActivityFeatureOptions()
    {
        ScreenLayoutBox.ToolTip = UiLanguage.T("يحفظ عرض البيع لمستخدمك على هذا الجهاز فقط.", "The sales view is saved for your user on this device only.");
        var panel = new StackPanel { Margin = new Thickness(16) };
        _ = (TabControl)SalesSettingsTab.Parent;
        _activityOptionsTab = new TabItem { Header = UiLanguage.T("الأصناف والمشتريات", "Items and purchases"), Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        AddCompanyService(_activityOptionsTab);

        var layoutBlock = Block(UiLanguage.T("عرض شاشة المشتريات", "Purchase screen layout"), UiLanguage.T("يحفظ لمستخدمك على هذا الجهاز، ويُستخدم عند فتح المشتريات.", "Saved for your user on this device and applied when purchases open."));
        _purchaseScreenLayout.ItemsSource = new[] { UiLanguage.T("لمس وباركود — أصناف وجدول", "Touch and barcode — items and table"), UiLanguage.T("باركود — جدول فقط", "Barcode — table only") };
        // Users without settings.manage can still see the chosen layout but cannot change it; the
        // VAT recovery box below follows the same rule.
        _purchaseScreenLayout.IsEnabled = _currentUser.HasPermission("settings.manage");
        RegisterName(_purchaseScreenLayout.Name, _purchaseScreenLayout);
        layoutBlock.Children.Add(_purchaseScreenLayout);

        var serialBlock = Block(UiLanguage.T("تتبع الأجهزة بالأرقام التسلسلية", "Device serial tracking"), UiLanguage.T("اختياري حسب النشاط؛ فعّل التتبع فقط للأصناف المطلوبة. الأصناف الأخرى تبقى بالآلية الحالية. اختيار نشاط الاتصالات لأول مرة يجهز الخيار، ويمكنك إلغاءه قبل استخدامه.", "Optional by activity and item. Other items keep their existing flow. Selecting Telecom initially enables this option; it can be turned off before use."));
        Add(serialBlock, _serialEnabled, "تفعيل ميزة الأرقام التسلسلية", "Enable serial tracking");
        Add(serialBlock, _serialAllowUnassigned, "السماح بالبيع دون رقم من الكمية غير المسجلة فقط — بصلاحية مستقلة", "Allow sales without serials from unregistered stock only — separate permission");
        serialBlock.Children.Add(new TextBlock { Text = UiLanguage.T("العرض والإدارة والاستخدام في البيع والتجاوز صلاحيات مستقلة تحت مجموعة الأرقام التسلسلية.", "Viewing, managing, selling and bypassing are separate permissions in the Serial numbers group."), TextWrapping = TextWrapping.Wrap, Opacity = .7 });

        var purchaseBlock = Block(UiLanguage.T("طريقة إدخال سعر الشراء", "Purchase price entry"), UiLanguage.T("خياران مستقلان ومقفَلان افتراضيًا. لا يتغير تقييم المخزون أو تكلفة وفواتير الماضي عند تغييرهما. شمول سعر البيع إعداد مستقل.", "Two independent options, off by default. Changing them does not revalue existing stock or past invoices. Selling price basis is separate."));
        Add(purchaseBlock, _productPurchaseGross, "سعر الشراء في بطاقة الصنف شامل الضريبة", "Product card purchase price includes VAT");
        Add(purchaseBlock, _purchaseInvoiceGross, "أسعار الإدخال في المشتريات شاملة الضريبة", "Purchase invoice entry prices include VAT");
        purchaseBlock.Children.Add(new TextBlock { Text = UiLanguage.T("نسبة ضريبة الشراء القابلة للخصم (%)", "Recoverable purchase VAT (%)"), Margin = new Thickness(0, 12, 0, 4) });
        NumericTouchInput.Mark(_purchaseVatRecovery, integer: true);
        _purchaseVatRecovery.IsEnabled = _currentUser.HasPermission("settings.manage");
        purchaseBlock.Children.Add(_purchaseVatRecovery);
        purchaseBlock.Children.Add(new TextBlock { Text = UiLanguage.T("100 للنظام الحالي، 0 لغير القابلة للخصم، أو نسبة جزئية حسب أهلية المنشأة. الجزء غير القابل للخصم يدخل تكلفة الاقتناء. الربط الإلكتروني مستقل.", "100 retains current treatment; 0 is nonrecoverable, or use a partial percentage according to business eligibility. Nonrecoverable VAT is included in acquisition cost. Electronic integration is separate."), TextWrapping = TextWrapping.Wrap, Opacity = .7, Margin = new Thickness(0,4,0,0) });
        // The serial printing checkbox goes into the same panel as ShowLogoCheck, among the print
        // options, not on the new tab.
        Add((Panel)ShowLogoCheck.Parent, _serialPrint, "طباعة الأرقام التسلسلية تحت الصنف — تتطلب صلاحية العرض", "Print serials below items — viewing permission required");
        // Picking any activity other than Unspecified saves the tracking key straight away,
        // without waiting for the window's save. It stores whether that activity tracks devices by
        // default as "True" or "False".
        BusinessActivityBox.SelectionChanged += async (_, _) => { if (BusinessActivityBox.SelectedValue is string a && a != SELVOBEX.POS.Domain.Settings.BusinessActivity.Unspecified) await SaveSettingAsync(SELVOBEX.POS.Domain.Settings.BusinessActivity.TrackingKey, SELVOBEX.POS.Domain.Settings.BusinessActivity.TracksDevicesByDefault(a).ToString()!, _currentUser.UserId.GetValueOrDefault()); };
    }

    /// <summary>
    /// Reads each key from application settings and sets the matching control, then marks the
    /// section as loaded.
    /// </summary>
    private async Task LoadActivityFeatureOptionsAsync()
    {
        // Only the exact stored value "Barcode" selects the table-only layout (index 1). A missing
        // or any other value falls back to the touch layout.
        _purchaseScreenLayout.SelectedIndex = await _appSettings.GetAsync("Purchases.ScreenLayout") == "Barcode" ? 1 : 0;
        var serialValue = await _appSettings.GetAsync("Serial.Enabled");
        // Any stored value counts as existing, but the box is ticked only when it parses as true.
        // For example "yes" gives exists = true and unchecked.
        _serialSettingExists = serialValue is not null;
        _serialEnabled.IsChecked = bool.TryParse(serialValue, out var serial) && serial;
        _serialAllowUnassigned.IsChecked = await ReadBoolSettingAsync("Serial.AllowUnassignedSales");
        _serialPrint.IsChecked = await ReadBoolSettingAsync("Print.ShowSerialNumbers");
        _productPurchaseGross.IsChecked = await ReadBoolSettingAsync("Products.PurchasePriceIncludesTax");
        _purchaseInvoiceGross.IsChecked = await ReadBoolSettingAsync("Purchases.PricesIncludeTax");
        // With no stored value the box shows "100", which keeps full recovery.
        _purchaseVatRecovery.Text = await _appSettings.GetAsync("Purchases.InputVatRecoveryPercent") ?? "100";
        _activityFeaturesLoaded = true;
    }

    /// <summary>
    /// Validation runs before anything is written. An invalid percentage throws and leaves every
    /// key in this section unchanged.
    /// </summary>
    private async Task SaveActivityFeatureOptionsAsync(Guid actor)
    {
        // If the section was never loaded, nothing is saved and nothing throws.
        if (!_activityFeaturesLoaded) return;
        // Parsed with invariant culture and NumberStyles.Number, so "12.5" is accepted and "12,5"
        // is read as 125. Values below 0 or above 100 are rejected. "150", "-1" or empty text
        // throw ArgumentException.
        if (!decimal.TryParse(_purchaseVatRecovery.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var recovery) || recovery is < 0 or > 100)
            throw new ArgumentException(UiLanguage.T("نسبة ضريبة الشراء القابلة للخصم من 0 إلى 100", "Recoverable purchase VAT must be 0–100"));
        // The layout index maps back to the same strings the load step reads: 1 becomes "Barcode"
        // and anything else becomes "Touch".
        await SaveSettingAsync("Purchases.ScreenLayout", _purchaseScreenLayout.SelectedIndex == 1 ? "Barcode" : "Touch", actor);
        // Each checkbox is saved as "True" or "False". An unchecked or indeterminate (null) box
        // becomes "False".
        foreach (var item in new[] { ("Serial.Enabled", _serialEnabled), ("Serial.AllowUnassignedSales", _serialAllowUnassigned), ("Print.ShowSerialNumbers", _serialPrint), ("Products.PurchasePriceIncludesTax", _productPurchaseGross), ("Purchases.PricesIncludeTax", _purchaseInvoiceGross) })
            await SaveSettingAsync(item.Item1, (item.Item2.IsChecked == true).ToString(), actor);
        // The parsed number is written back in invariant form, so input such as "050" is stored as
        // "50".
        await SaveSettingAsync("Purchases.InputVatRecoveryPercent", recovery.ToString(System.Globalization.CultureInfo.InvariantCulture), actor);
        // After a successful save, Serial.Enabled is known to be stored.
        _serialSettingExists = true;
    }
    /// <summary>
    /// Sets the labels, fills the activity list, and selects the stored activity. Activities that
    /// track devices by default get an extra "optional device tracking" suffix in their label.
    /// </summary>
    private async Task LoadBusinessActivityAsync()
    {
        BusinessActivityLabel.Text = UiLanguage.T("نوع النشاط", "Business activity");
        BusinessActivityHint.Text = UiLanguage.T("الأنشطة التجارية تخفي المحلي والسفري والطاولات. المطعم والكوفي والمخابز تستخدم خيارات نوع الطلب حسب إعداداتك وصلاحيات الموظف. الاتصالات والإلكترونيات تفعّل تتبع الأجهزة بالرقم التسلسلي أول مرة، ويمكن إيقافه.", "Retail activities hide dine-in, takeaway and tables. Restaurant, cafe and bakery follow your order settings and staff permissions. Telecom and electronics turn on device serial tracking the first time; it can be turned off.");
        BusinessActivityBox.ItemsSource = SELVOBEX.POS.Domain.Settings.BusinessActivity.Choices.Select(x => new ActivityChoice(x.Value, x.Value == "Unspecified" ? UiLanguage.T("غير محدد — إبقاء الإعدادات الحالية", "Unspecified — keep current settings") : SELVOBEX.POS.Domain.Settings.BusinessActivity.TracksDevicesByDefault(x.Value) ? UiLanguage.T(x.Arabic + " — تتبع أجهزة اختياري", x.English + " — optional device tracking") : UiLanguage.T(x.Arabic, x.English))).ToList();
        // With no stored Company.ActivityType the picker shows "Unspecified", the choice that
        // keeps current settings.
        BusinessActivityBox.SelectedValue = await _appSettings.GetAsync("Company.ActivityType") ?? "Unspecified";
        // The handler is attached after the first value is set, so that assignment does not
        // trigger it. The explicit call below applies the starting state instead.
        BusinessActivityBox.SelectionChanged += (_, _) => ApplyBusinessActivityChoices();
        ApplyBusinessActivityChoices();
    }
    /// <summary>
    /// Both dining checkboxes are enabled only when AllowsDining approves the selected activity. If
    /// the selection is not a string, null is passed.
    /// </summary>
    private void ApplyBusinessActivityChoices() { var dine = SELVOBEX.POS.Domain.Settings.BusinessActivity.AllowsDining(BusinessActivityBox.SelectedValue as string); OrderTypesCheck.IsEnabled = DiningLabelsCheck.IsEnabled = dine; }
    /// <summary>
    /// Adds a tab holding one button that opens the connected-cashier setup dialog. Both the tab
    /// and the button are tied to the settings.manage permission.
    /// </summary>
    private void InstallCentralCashierOptions()
    {
        var connect = new Button { Content = UiLanguage.T("إعداد الكاشيرات والربط بالشبكة", "Configure cashiers and LAN connections"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(18) };
        // The permission is checked again at click time before the modal dialog opens, owned by
        // this window, so a user without settings.manage gets no dialog even if the button is
        // reached.
        UiAccess.SetPermission(connect, "settings.manage"); connect.Click += (_, _) => { if (_currentUser.HasPermission("settings.manage")) new CentralCashierSettingsWindow { Owner = this }.ShowDialog(); };
        var tab = new TabItem { Header = UiLanguage.T("الكاشيرات المرتبطة", "Connected cashiers"), Content = connect };
        UiAccess.SetPermission(tab, "settings.manage"); AddCompanyService(tab);
    }
}
