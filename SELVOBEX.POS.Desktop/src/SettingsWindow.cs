/*
 * Builds and runs the extra sections of the settings window: the bottom receipt logo and return
 * policy, the screen size choice, the optional additional cash account, the backup, restore-test
 * and Excel item transfer controls, and the high sale total warning. Several sections add their
 * controls in code into panels that already exist in the window. Each settings group has a load
 * method that fills its controls from stored settings or services and a save method that writes
 * them back with the acting user's id. The additional account is saved only when its name or
 * enabled state differs from the values last loaded. HasUnsavedSettings compares a pending
 * snapshot with a baseline that AcceptSettingsBaseline sets.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds a two-column grid with the return policy text on the left and the logo options on the
    /// right, wraps it in an expander, and places that expander right after the block that holds
    /// ShowLogoCheck.
    /// </summary>
    private void InstallFooterLogoOptions()
    {
        var wrap = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 4, 0, 0) };
        var policyColumn = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var logoColumn = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        wrap.Children.Add(policyColumn);
        wrap.Children.Add(logoColumn);

        _showFooterLogo.Content = new TextBlock
        {
            Text = UiLanguage.T(
                "إظهار الشعار السفلي عند غياب QR",
                "Show bottom logo when QR is absent"),
            TextWrapping = System.Windows.TextWrapping.Wrap
        };

        policyColumn.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "سياسة الاستبدال والاسترجاع — نماذج الاتصالات",
                "Exchange and return policy — Telecom templates"),
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        policyColumn.Children.Add(_receiptReturnPolicy);

        logoColumn.Children.Add(_showFooterLogo);
        logoColumn.Children.Add(_footerLogoPath);
        var actions = new WrapPanel();
        logoColumn.Children.Add(actions);
        var pick = new Button { Content = UiLanguage.T("اختيار الشعار السفلي", "Choose bottom logo") };
        var remove = new Button { Content = UiLanguage.T("إزالة الشعار السفلي", "Remove bottom logo") };
        actions.Children.Add(pick);
        actions.Children.Add(remove);

        // Both casts assume ShowLogoCheck sits in a Panel that itself sits in a Panel; any other
        // parent type throws InvalidCastException while the window is being built.
        var existingBlock = (Panel)ShowLogoCheck.Parent;
        var existingPanel = (Panel)existingBlock.Parent;
        existingPanel.Children.Insert(existingPanel.Children.IndexOf(existingBlock) + 1, new Expander
        {
            Header = UiLanguage.T(
                "الشعار السفلي وسياسة الاسترجاع",
                "Bottom logo and return policy"),
            Content = wrap,
            Margin = new Thickness(0, 5, 0, 0)
        });

        // Users without settings.manage still see the section but cannot pick, remove, edit the
        // policy or toggle the logo.
        var canEdit = _currentUser.HasPermission("settings.manage");
        pick.IsEnabled = remove.IsEnabled = _receiptReturnPolicy.IsEnabled = _showFooterLogo.IsEnabled = canEdit;
        pick.Click += (_, _) =>
        {
            try
            {
                // A null path means the picker was dismissed, so the current path and checkbox
                // stay unchanged; errors from the picker are shown in a message box instead of
                // escaping the click handler.
                var path = MediaStore.Pick(this);
                if (path is null) return;
                _footerLogoPath.Text = path;
                // Choosing a logo also turns on the option to show it, so a new pick takes effect
                // without a second step.
                _showFooterLogo.IsChecked = true;
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message); }
        };
        remove.Click += (_, _) =>
        {
            // Removing only clears the fields; the empty path and false flag reach storage when
            // SaveFooterLogoAsync runs.
            _footerLogoPath.Text = "";
            _showFooterLogo.IsChecked = false;
        };
    }

    /// <summary>
    /// A missing stored value becomes an empty field, and a missing or unparsable flag becomes
    /// unchecked. The loaded flag is set last, so it is set only after all three reads succeed.
    /// </summary>
    private async Task LoadFooterLogoAsync()
    {
        _footerLogoPath.Text = await _appSettings.GetAsync("Company.FooterLogoPath") ?? "";
        _receiptReturnPolicy.Text = await _appSettings.GetAsync("Print.ReturnPolicy") ?? "";
        _showFooterLogo.IsChecked = bool.TryParse(
            await _appSettings.GetAsync("Print.FooterLogoWhenNoQr"), out var enabled) && enabled;
        _footerLogoLoaded = true;
    }

    private async Task SaveFooterLogoAsync(Guid actor)
    {
        // Until the load has finished, the fields may still be empty, and saving them would
        // overwrite the stored path, policy and flag with blanks; this guard skips the whole group
        // instead.
        if (!_footerLogoLoaded) return;
        await SaveSettingAsync("Company.FooterLogoPath", _footerLogoPath.Text, actor);
        await SaveSettingAsync("Print.ReturnPolicy", _receiptReturnPolicy.Text, actor);
        // bool.ToString gives "True" or "False"; bool.TryParse on load ignores case, so either
        // form reads back correctly.
        await SaveSettingAsync(
            "Print.FooterLogoWhenNoQr",
            (_showFooterLogo.IsChecked == true).ToString(),
            actor);
    }

    /// <summary>
    /// Adds a heading, a six-entry screen size list and an explanatory note to the display
    /// appearance panel, in that order.
    /// </summary>
    private void InstallScreenLayoutOptions()
    {
        var panel = DisplayAppearancePanel;
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("مقاس الشاشة على هذا الجهاز", "Screen size on this device"),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(2, 12, 2, 4)
        });
        _screenLayoutChoice.ItemsSource = new[]
        {
            new ScreenLayoutChoice("Current", UiLanguage.T("التنسيق الحالي", "Current layout")),
            new ScreenLayoutChoice("Auto", UiLanguage.T("تلقائي حسب الشاشة", "Automatic")),
            new ScreenLayoutChoice("1024x768", "1024 × 768"),
            new ScreenLayoutChoice("1280x800", "1280 × 800"),
            new ScreenLayoutChoice("1366x768", "1366 × 768"),
            new ScreenLayoutChoice("1920x1080", "1920 × 1080")
        };
        // Preselects the entry whose value matches the mode currently held by
        // ScreenLayoutSettings.
        _screenLayoutChoice.SelectedValue = ScreenLayoutSettings.Mode;
        // Registering the name lets the list be found through FindName on the window, even though
        // it was created in code.
        RegisterName("ScreenLayoutChoice", _screenLayoutChoice);
        panel.Children.Add(_screenLayoutChoice);
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "يضبط الخطوط والأيقونات وارتفاع العناصر مع حجم الواجهة المختار. يحافظ على وضوح النص وأهداف اللمس. لا يغيّر دقة Windows أو نموذج طباعة الفاتورة.",
                "Adapts fonts, icons and control heights alongside your interface size. Keeps text readable and touch targets usable. Does not change Windows resolution or printed invoice layouts."),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.75,
            Margin = new Thickness(2, 4, 2, 8)
        });
    }

    /// <summary>
    /// Changing the additional account needs both permissions; either one alone leaves its controls
    /// read-only.
    /// </summary>
    private bool CanConfigureAdditional =>
        _currentUser.HasPermission("settings.manage") && _currentUser.HasPermission("accounts.manage");

    /// <summary>
    /// Sets the section's texts and defers reading the account until the window has loaded; a load
    /// failure is written to the status line instead of escaping the event handler.
    /// </summary>
    private void InstallAdditionalAccountSettings()
    {
        AdditionalAccountTitle.Text = UiLanguage.T("حساب إضافي مستقل مثل الخزنة", "Separate additional account, such as a safe");
        AdditionalAccountHint.Text = UiLanguage.T(
            "معطل افتراضيًا. يمكنك تسميته وتفعيله بصلاحيتي الإعدادات وإدارة الحسابات. استخدامه يحتاج أيضًا صلاحية «استخدام الحساب الإضافي»، مع صلاحية السند أو المشتريات أو التحويل. يبقى رصيده وسجله محفوظين عند تغيير الاسم. انقل رصيده وأقفل مناوباته قبل تعطيله.",
            "Disabled by default. Settings and account management permissions control its name and activation. Using it also requires Additional account use permission and the operation permission. Renaming preserves its balance and history. Transfer its balance and close its shifts before disabling it.");
        AdditionalAccountEnabledCheck.Content = UiLanguage.T("تفعيل الحساب الإضافي", "Enable additional account");
        AdditionalAccountNameLabel.Text = UiLanguage.T("اسم الحساب", "Account name");
        SaveAdditionalAccountButton.Content = UiLanguage.T("حفظ الحساب الإضافي", "Save additional account");
        Loaded += async (_, _) =>
        {
            try { await LoadAdditionalAccountAsync(); }
            catch (Exception ex) { AdditionalAccountStatus.Text = UiLanguage.Pick(ex.Message); }
        };
    }

    /// <summary>
    /// Stores the fetched settings as the baseline that SaveAdditionalAccountIfChangedAsync
    /// compares against, then shows the enabled state and the balance formatted with two decimals,
    /// for example 1234.5 shown as 1,234.50 under a culture that groups with commas.
    /// </summary>
    private async Task LoadAdditionalAccountAsync()
    {
        var settings = await AppServices.Get<IFinanceService>().GetAdditionalAccountAsync();
        _additionalAccountBaseline = settings;
        AdditionalAccountEnabledCheck.IsChecked = settings.Enabled;
        AdditionalAccountNameBox.Text = settings.Name;
        AdditionalAccountEnabledCheck.IsEnabled = AdditionalAccountNameBox.IsEnabled = SaveAdditionalAccountButton.IsEnabled = CanConfigureAdditional;
        AdditionalAccountStatus.Text = (settings.Enabled
            ? UiLanguage.T("الحساب مفعل", "Account enabled")
            : UiLanguage.T("الحساب معطل", "Account disabled"))
            + UiLanguage.T(" • الرصيد: ", " • Balance: ")
            + settings.Balance.ToString("N2");
    }

    private async Task SaveAdditionalAccountIfChangedAsync(Guid userId)
    {
        // With no baseline, the account was never loaded successfully, so nothing is compared or
        // saved.
        if (_additionalAccountBaseline is not { } previous) return;
        var name = AdditionalAccountNameBox.Text.Trim();
        var enabled = AdditionalAccountEnabledCheck.IsChecked == true;
        // The name is trimmed before comparing, so adding only leading or trailing spaces counts
        // as no change and makes no service call.
        if (name == previous.Name && enabled == previous.Enabled) return;
        await AppServices.Get<IFinanceService>().ConfigureAdditionalAccountAsync(name, enabled, userId);
        // Reloading after a save refreshes the baseline, so the next comparison is made against
        // the newly saved values, and also refreshes the status and balance.
        await LoadAdditionalAccountAsync();
    }

    private async void SaveAdditionalAccount_Click(object sender, RoutedEventArgs e)
    {
        // Without a user id there is no actor to record, so the click does nothing.
        if (_currentUser.UserId is not { } userId) return;
        // Disabling the button during the save blocks a second click; the finally block re-enables
        // it from the permission check rather than simply turning it back on.
        SaveAdditionalAccountButton.IsEnabled = false;
        try { await SaveAdditionalAccountIfChangedAsync(userId); }
        catch (Exception ex) { AdditionalAccountStatus.Text = UiLanguage.Pick(ex.Message); }
        finally { SaveAdditionalAccountButton.IsEnabled = CanConfigureAdditional; }
    }

    /// <summary>
    /// Lets other windows open the settings window straight on the backup tab.
    /// </summary>
    internal void OpenBackupSection() => BackupSettingsTab.IsSelected = true;

    /// <summary>
    /// Fills the backup labels and choice lists from BackupPreferences and adds tools built in
    /// code. Both added tool groups are found by name first, so calling this again does not add
    /// them twice.
    /// </summary>
    private void LoadBackupOptions(BackupPreferences backup)
    {
        BackupScheduleSection.Header = Tr("النسخ التلقائي والاحتفاظ", "Automatic backups and retention");
        BackupCloudTitle.Text = Tr("النسخ السحابي ونقل البيانات", "Cloud backup and data transfer");
        BackupFolderBox.ToolTip = Tr("مجلد النسخ الكاملة", "Full backup folder");
        BackupRestoreHint.Text = Tr(
            "يُفحص الملف أولًا، ويُطبّق الاسترجاع عند إعادة التشغيل مع حفظ نسخة رجوع. اختر ملف النسخة الكاملة لاسترجاع المنشأة أو لنقل نسخة من جهاز سابق.",
            "The file is checked first. Recovery is applied on restart after preserving a return copy. Choose the full backup to recover this company or move a backup from a previous device.");
        BackupIntervalLabel.Text = Tr("نسخة تلقائية أثناء التشغيل", "Automatic backup while running");
        BackupKeepLabel.Text = Tr("نسخ هذه المنشأة", "Copies for this company");
        BackupReminderLabel.Text = Tr("التذكير بعد", "Remind after");
        BackupIntervalBox.ItemsSource = new[] {
            new NumberChoice(0, Tr("بدون", "Off")), new NumberChoice(1, Tr("كل ساعة", "Every hour")),
            new NumberChoice(3, Tr("كل 3 ساعات", "Every 3 hours")), new NumberChoice(6, Tr("كل 6 ساعات", "Every 6 hours")),
            new NumberChoice(12, Tr("كل 12 ساعة", "Every 12 hours")), new NumberChoice(24, Tr("يوميًا", "Daily")) };
        // A keep value of 0 stands for keeping every copy, not for keeping none.
        BackupKeepBox.ItemsSource = new[] {
            new NumberChoice(5, Tr("5 نسخ", "5 copies")), new NumberChoice(10, Tr("10 نسخ", "10 copies")),
            new NumberChoice(20, Tr("20 نسخة", "20 copies")), new NumberChoice(30, Tr("30 نسخة", "30 copies")),
            new NumberChoice(0, Tr("كل النسخ", "All copies")) };
        BackupReminderBox.ItemsSource = new[] {
            new NumberChoice(0, Tr("بدون تذكير", "No reminder")), new NumberChoice(1, Tr("يوم", "1 day")),
            new NumberChoice(3, Tr("3 أيام", "3 days")), new NumberChoice(7, Tr("أسبوع", "1 week")) };
        SelectNumberChoice(BackupIntervalBox, backup.IntervalHours);
        SelectNumberChoice(BackupKeepBox, backup.Keep);
        SelectNumberChoice(BackupReminderBox, backup.ReminderDays);
        ShowLastBackup();
        RestoreDrillButton.Content = Tr("اختبار استعادة نسخة", "Test a backup restore");
        // The restore test is offered only on a local installation and only to users with
        // settings.manage; otherwise both the button and its status text are hidden.
        RestoreDrillButton.Visibility = !CentralClientRuntime.IsRemote && _currentUser.HasPermission("settings.manage") ? Visibility.Visible : Visibility.Collapsed;
        RestoreDrillStatus.Text = RestoreDrillButton.Visibility == Visibility.Visible ? BackupManager.LastDrillText() : "";
        ProductsBackupTitle.Text = Tr("الأصناف والوحدات — Excel", "Items and units — Excel");
        ProductsBackupHint.Text = Tr(
            "يشمل الملف الأصناف وكمياتها وأسعارها ووحداتها. الاستيراد يضيف الجديد ويحدّث المطابق برقم الصنف.",
            "Includes items, quantities, prices and units. Import adds new items and updates matching item numbers.");
        ProductsBackupButton.Content = Tr("تصدير الأصناف", "Export items");
        ProductsRestoreButton.Content = Tr("استيراد الأصناف", "Import items");
        // Adds the licensed bulk deletion panel once, on local installations only, next to the
        // catalog transfer title.
        if (!CentralClientRuntime.IsRemote && ProductsBackupTitle.Parent is Panel catalogTransfer
            && !catalogTransfer.Children.OfType<WrapPanel>().Any(panel => panel.Name == "LicensedCleanupTools"))
        {
            var tools = new WrapPanel { Name = "LicensedCleanupTools", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
            catalogTransfer.Children.Add(tools);
            // Runs both at once and on each Loaded of the panel; it returns early unless the
            // license has the bulk import/export feature, and when the buttons already exist, so
            // they are added at most once.
            async void ShowLicensedTools()
            {
                if (!await AppServices.Get<ILicenseService>().HasFeatureAsync(LicenseFeatureCatalog.BulkImportExport)
                    || tools.Children.Count > 0) return;
                tools.Visibility = Visibility.Visible;
                tools.Children.Add(new TextBlock
                {
                    Text = UiLanguage.T("حذف جماعي — مرخّص", "Bulk deletion — Licensed"),
                    FontWeight = FontWeights.Bold, MinWidth = 170,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
                });
                Button selected = new() { Content = UiLanguage.T("حذف المحدد", "Delete selected") };
                Button filtered = new() { Content = UiLanguage.T("حذف المنتجات المفلترة", "Delete filtered"), Margin = new Thickness(8, 0, 0, 0) };
                // Both deletion buttons get the products.manage permission rule here.
                UiAccess.SetPermission(selected, "products.manage");
                UiAccess.SetPermission(filtered, "products.manage");
                tools.Children.Add(selected);
                tools.Children.Add(filtered);
                selected.Click += (_, _) => new BulkCleanupWindow(BulkProductCatalogCleanupScope.Selected, null) { Owner = this }.ShowDialog();
                filtered.Click += (_, _) => new BulkCleanupWindow(BulkProductCatalogCleanupScope.LatestFilter, null) { Owner = this }.ShowDialog();
            }
            catalogTransfer.Loaded += (_, _) => ShowLicensedTools();
            ShowLicensedTools();
        }
        // Inserts the selected-data import as the first of the other backup actions, again only
        // locally and only if a button with that name is not already there.
        if (!CentralClientRuntime.IsRemote && !OtherBackupActions.Children.OfType<Button>().Any(b => b.Name == "SelectedDataImportButton"))
        {
            Button selectedImport = new()
            {
                Name = "SelectedDataImportButton",
                Content = Tr("استيراد بيانات مختارة من منشأة أخرى", "Import selected data from another company"),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            UiAccess.SetPermission(selectedImport, "backup.importData");
            OtherBackupActions.Children.Insert(0, selectedImport);
            selectedImport.Click += (_, _) => new DataTransferWindow { Owner = this }.ShowDialog();
        }
    }

    /// <summary>
    /// The same local and permission checks made when the button was set up are repeated here, so
    /// the handler does nothing if those conditions no longer hold.
    /// </summary>
    private async void RestoreDrill_Click(object sender, RoutedEventArgs e)
    {
        if (CentralClientRuntime.IsRemote || !_currentUser.HasPermission("settings.manage")) return;
        var picker = new Microsoft.Win32.OpenFileDialog { Filter = "SELVOBEX backup|*.zip" };
        if (picker.ShowDialog(this) != true) return;
        RestoreDrillButton.IsEnabled = false;
        try
        {
            // Verification runs on a worker thread so the window stays responsive; the status is
            // then refreshed from BackupManager's last test result.
            await Task.Run(() => BackupManager.VerifyRestore(picker.FileName));
            RestoreDrillStatus.Text = BackupManager.LastDrillText();
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
        finally { RestoreDrillButton.IsEnabled = true; }
    }

    /// <summary>
    /// The stored UTC time is converted to Riyadh time before being shown as year-month-day
    /// hours:minutes.
    /// </summary>
    private void ShowLastBackup() => LastBackupText.Text = BackupManager.LastBackupUtc is { } at
        ? UiLanguage.T("آخر نسخة كاملة: ", "Last full backup: ") + RiyadhTime.InRiyadh(at).ToString("yyyy-MM-dd HH:mm")
        : UiLanguage.T("لا توجد نسخة كاملة على هذا الجهاز بعد.", "No full backup on this device yet.");

    /// <summary>
    /// Any list with no selected item falls back to a default: interval 0 (off), keep 10 copies,
    /// reminder after 3 days.
    /// </summary>
    private BackupPreferences CurrentBackupOptions() => new(BackupFolderBox.Text,
        BackupStartupCheck.IsChecked == true, BackupExitCheck.IsChecked == true,
        (BackupIntervalBox.SelectedItem as NumberChoice)?.Value ?? 0,
        (BackupKeepBox.SelectedItem as NumberChoice)?.Value ?? 10,
        (BackupReminderBox.SelectedItem as NumberChoice)?.Value ?? 3);

    private async void ProductsBackup_Click(object sender, RoutedEventArgs e)
    {
        // Suggests a file name stamped with today's Riyadh date, for example
        // SELVOBEX-products-20250101.xlsx.
        var picker = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = $"SELVOBEX-products-{RiyadhTime.Today:yyyyMMdd}.xlsx"
        };
        if (picker.ShowDialog(this) != true) return;
        try
        {
            await AppServices.Get<IProductSpreadsheetService>().ExportAsync(picker.FileName);
            ProductsBackupStatus.Text = UiLanguage.T("تم حفظ نسخة الأصناف.", "Products copy saved.");
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message); }
    }

    private async void ProductsRestore_Click(object sender, RoutedEventArgs e)
    {
        // Importing changes items, so it needs products.manage and a user id, followed by a
        // confirmation that warns that quantities are overwritten too.
        if (!_currentUser.HasPermission("products.manage") || _currentUser.UserId is not { } actor) return;
        var picker = new Microsoft.Win32.OpenFileDialog { Filter = "Excel|*.xlsx" };
        if (picker.ShowDialog(this) != true) return;
        if (System.Windows.MessageBox.Show(this, UiLanguage.T("ستُضاف الأصناف الجديدة وتُحدّث المطابقة لرقم الصنف (بما فيها الكميات). متابعة؟", "New items are added and matching item numbers updated (including quantities). Continue?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var result = await AppServices.Get<IProductSpreadsheetService>()
                .ImportAsync(picker.FileName, actor);
            // Reports how many rows the import added, updated and rejected.
            ProductsBackupStatus.Text = UiLanguage.T($"اكتملت الاستعادة: جديد {result.Added} — محدّث {result.Updated} — أخطاء {result.Failed}",
                $"Restored: new {result.Added} — updated {result.Updated} — errors {result.Failed}");
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message); }
    }

    /// <summary>
    /// Sets the warning texts, loads the threshold and the enabled flag, and wires the checkbox so
    /// that UpdateInvoiceAmountWarningState runs whenever it changes, plus once now for the initial
    /// state.
    /// </summary>
    private async Task LoadInvoiceAmountWarningOptionsAsync()
    {
        InvoiceWarningTitle.Text = UiLanguage.T(
            "تنبيه ارتفاع قيمة فاتورة البيع",
            "High sale total warning");
        InvoiceWarningEnabledCheck.Content = UiLanguage.T(
            "تنبيه عند تجاوز الحد المحدد",
            "Warn when the selected amount is exceeded");
        InvoiceWarningAmountLabel.Text = UiLanguage.T(
            "حد التنبيه — الإجمالي النهائي شامل الضريبة",
            "Warning amount — final total including VAT");
        InvoiceWarningHint.Text = UiLanguage.T(
            "تحذير واضح في البيع باللمس والباركود عند زيادة الإجمالي. يسمح بمتابعة البيع بعد مراجعة المبلغ. يُطبق عند فتح شاشة البيع.",
            "A clear warning in touch and barcode sales. The operator may continue after reviewing the amount. Applies when the sales screen is opened.");

        var stored = await _appSettings.GetAsync("POS.InvoiceAmountWarning.Threshold");
        // A stored threshold that is missing or rejected by TryThreshold shows as 1000.00. The
        // invariant culture keeps a dot as the decimal separator whatever the machine's regional
        // settings are.
        InvoiceWarningAmountBox.Text = InvoiceAmountWarning.TryThreshold(
            stored, out var threshold)
            ? threshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : "1000.00";
        InvoiceWarningEnabledCheck.IsChecked = bool.TryParse(
            await _appSettings.GetAsync("POS.InvoiceAmountWarning.Enabled"),
            out var enabled) && enabled;
        InvoiceWarningEnabledCheck.Checked += (_, _)
            => UpdateInvoiceAmountWarningState();
        InvoiceWarningEnabledCheck.Unchecked += (_, _)
            => UpdateInvoiceAmountWarningState();
        UpdateInvoiceAmountWarningState();
    }

    /// <summary>
    /// The amount is checked only while the warning is enabled; with the warning off, any text in
    /// the box is accepted.
    /// </summary>
    private void ValidateInvoiceAmountWarningOptions()
    {
        if (InvoiceWarningEnabledCheck.IsChecked == true
            && !InvoiceAmountWarning.TryThreshold(
                InvoiceWarningAmountBox.Text.Trim(), out _))
            throw new ArgumentException(UiLanguage.T(
                "أدخل حدًا للتنبيه أكبر من صفر وبمنزلتين عشريتين كحد أقصى.",
                "Enter a positive warning amount with no more than two decimal places."));
    }

    private async Task SaveInvoiceAmountWarningOptionsAsync(Guid actor)
    {
        ValidateInvoiceAmountWarningOptions();
        // When the warning is off and the box holds an invalid amount, the threshold write is
        // skipped and the stored threshold stays as it was; the enabled flag is always written, in
        // lowercase.
        if (InvoiceAmountWarning.TryThreshold(
            InvoiceWarningAmountBox.Text.Trim(), out var threshold))
            await SaveSettingAsync(
                "POS.InvoiceAmountWarning.Threshold",
                threshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                actor);
        await SaveSettingAsync(
            "POS.InvoiceAmountWarning.Enabled",
            (InvoiceWarningEnabledCheck.IsChecked == true)
                .ToString().ToLowerInvariant(),
            actor);
    }


    /// <summary>
    /// Returns false until a baseline has been taken; after that, any printer change or any
    /// difference between the current snapshot and the baseline counts as unsaved.
    /// </summary>
    internal bool HasUnsavedSettings => _settingsBaseline is not null
        && (_printers.HasChanges || _settingsBaseline != PendingSettingsSnapshot());
    /// <summary>
    /// Taking a new snapshot as the baseline makes HasUnsavedSettings false until something changes
    /// again.
    /// </summary>
    internal void AcceptSettingsBaseline() => _settingsBaseline = PendingSettingsSnapshot();
}
