/*
 * Builds the extra pages of the settings window in code: the SELVOBEX follow-up page, the
 * installment-provider editor, the item-name language picker and the system health entry. Each
 * Install method creates its controls, attaches handlers and adds the page through
 * AddCompanyService. Controls given names through RegisterName can later be found with FindName,
 * which is how OpenHealthSection reaches the follow-up pair button. The follow-up page checks
 * status every 15 seconds from Loaded until Closed. Its recovery export and import both ask for a
 * password through FollowupRecoveryPassword before calling FollowupFiles.
 */
using Microsoft.Win32;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow : Window
{
    void InstallFollowupSettings()
    {
        // The status line is registered under its name so it can be looked up with FindName like
        // the buttons below.
        var status = new TextBlock { Name = "FollowupStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 12) };
        RegisterName(status.Name, status);
        var actions = new WrapPanel();
        // Local helper that localizes the caption, registers the name and adds the button to the
        // shared action row. Button names must be unique in this window's name scope, or
        // RegisterName throws.
        Button ActionButton(string name, string ar, string en)
        {
            var button = new Button { Name = name, Content = UiLanguage.T(ar, en) };
            RegisterName(name, button);
            actions.Children.Add(button);
            return button;
        }
        var pair = ActionButton("FollowupPairButton", "ربط جهاز إدارة", "Link a manager device");
        var sync = ActionButton("FollowupSyncButton", "تحديث التقارير", "Refresh reports");
        var more = ActionButton("FollowupActionsButton", "إدارة الخدمة", "Manage service");
        // The invitation panel starts collapsed and holds the QR image, expiry text and copy
        // button.
        var invitation = new StackPanel { Visibility = Visibility.Collapsed };
        var image = new Image { Width = 210, Height = 210, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 8) };
        var expiry = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };
        var title = new TextBlock { Text = "SELVOBEX متابعة", FontWeight = FontWeights.SemiBold };
        title.SetResourceReference(TextBlock.FontSizeProperty, "Ui.TitleSize");
        panel.Children.Add(title);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("تقارير منشأتك والفواتير والمخزون على جوالك، مع جرد بالكاميرا حسب الصلاحية.", "Your business reports, documents and inventory on your phone, with authorized camera stock counts."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        panel.Children.Add(status);
        panel.Children.Add(actions);
        panel.Children.Add(invitation);
        invitation.Children.Add(image);
        invitation.Children.Add(expiry);
        var copy = new Button { Content = UiLanguage.T("نسخ رابط الربط", "Copy pairing link"), Margin = new Thickness(0, 8, 0, 0) };
        invitation.Children.Add(copy);
        string? link = null;
        // Without settings.manage the page is still built and added, but it stays collapsed.
        var read = _currentUser.HasPermission("settings.manage");
        var page = new TabItem
        {
            Header = "SELVOBEX متابعة",
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Visibility = read ? Visibility.Visible : Visibility.Collapsed
        };
        UiAccess.SetPermission(page, "settings.manage");
        AddCompanyService(page);
        // Each of these two buttons hands the other button as the first argument to
        // RunIntegrationActionAsync; the third argument is the Arabic text to use when the action
        // fails.
        pair.Click += async (_, _) => await RunIntegrationActionAsync(sync, nameof(FollowupPairingGroup.Pair), "تعذر إظهار الرابط. تأكد من اتصال الجهاز.");
        sync.Click += async (_, _) => await RunIntegrationActionAsync(pair, nameof(FollowupPairingGroup.RequestRefresh), "تعذر المزامنة الآن. ستستمر الخدمة بالمحاولة.");
#if false // duplicate: FollowupButton (SettingsWindow.TabHandlers) builds this menu with the recovery export and import; renewal is the pair button (FollowupPairingGroup.Pair), and clearing hidden report counters calls SharedDesktopDataService, which exists nowhere
        // The menu is rebuilt on every click, so its items and handlers are created fresh each
        // time and the menu opens next to the button.
        more.Click += async (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = more };
            // Adds one menu item. The action value "import" or "export" takes priority; otherwise
            // the command picks the branch, and any other command goes straight to
            // RunIntegrationActionAsync.
            void Add(string ar, string en, string? command, string action = "none")
            {
                var item = new MenuItem { Header = UiLanguage.T(ar, en) };
                item.Click += async (_, _) =>
                {
                    // Clearing counters opens a confirmation dialog that needs an acknowledgment.
                    // It receives a delegate that clears counts recorded before the dialog's
                    // opening time and a callback that reloads the counts without waiting.
                    // Renewing asks Yes/No first, and only Yes runs the command.
                    if (action == "import") ImportFollowupRecovery();
                    else if (action == "export") ExportFollowupRecovery();
                    else if (command == SELVOBEX.POS.Application.Abstractions.Ports.CentralCommands.FollowupClearCounts)
                        new CleanupActionDialog(
                            "حذف إخفاء عدادات التقارير",
                            "عدادات تقارير التفعيل وتقارير المتابعة",
                            UiLanguage.T("سيكون متاحًا للفترة: #", "Eligible for the period: #"),
                            openedAt => SharedDesktopDataService.ClearFollowupCountsBeforeAsync(openedAt),
                            () => { _ = LoadFollowupCountsAsync(); },
                            acknowledgment: UiLanguage.T(
                                "أفهم أن هذا الإجراء سيحذف غدًا القرار الحالي لإخفاء عدادات تقارير المتابعة في جميع المستخدمين، ولن يحذف فواتير التفعيل أو تحليلاتهما التاريخية. أتحمّل مسؤولية هذا الإجراء وأطلب من المكلّف أو من تكلّفهم برفع جودة البيانات مراجعة التقارير لاحقًا.",
                                "I understand and acknowledge that this action will remove the current hidden flag from every follow-up report counter, that it will not delete invoices or historical analytics, that the responsibility for the action is assumed, and that the alerted user or whoever is tasked with improving data quality should later review the reports.")).ShowDialog();
                    else if (command == SELVOBEX.POS.Application.Abstractions.Ports.CentralCommands.FollowupRenew) { var r = System.Windows.MessageBox.Show(this, UiLanguage.T("سيتم إنشاء رابط ربط جديد لجهاز واحد وستُلغى روابط الربط القديمة غير المستخدمة. أجهزة الإدارة المربوطة ستبقى تعمل.", "A new one-device pairing link will be created and old unused pairing links will be voided. Linked manager devices keep working."), "SELVOBEX متابعة", MessageBoxButton.YesNo); if (r == MessageBoxResult.Yes) await RunIntegrationActionAsync(sync, command); return; }
                    else await RunIntegrationActionAsync(pair, command!);
                };
                menu.Items.Add(item);
            }
            Add("نسخة استعادة الربط...", "Export pairing recovery...", null, "export");
            Add("استعادة الربط من نسخة...", "Restore pairing from recovery...", null, "import");
            Add("تجديد الربط بجهاز واحد", "Renew single-device pairing", SELVOBEX.POS.Application.Abstractions.Ports.CentralCommands.FollowupRenew);
            Add("حذف إخفاء عدادات التقارير...", "Clear hidden report counters...", SELVOBEX.POS.Application.Abstractions.Ports.CentralCommands.FollowupClearCounts);
            menu.IsOpen = true;
        };
#else
        more.Click += FollowupButton;
#endif
        // Polls the follow-up service every 15 seconds. The status line appears only in the
        // NotInstalled or PastDue states and is hidden for all others.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
#if false // duplicate: FollowupStatusTick (SettingsWindow.TabHandlers) refreshes the status through FollowupPairingGroup.RefreshStatus; SharedDesktopDataService and FollowupServicePresentation exist nowhere
        timer.Tick += async (_, _) =>
        {
            var s = await AppServices.Get<SharedDesktopDataService>().GetFollowupStatusAsync();
            status.Text = UiLanguage.Format(s.Message, UiLanguage.T(s.Message, s.EnglishMessage));
            status.Visibility = s.State is SELVOBEX.POS.Application.Abstractions.Ports.FollowupServicePresentation.NotInstalled or SELVOBEX.POS.Application.Abstractions.Ports.FollowupServicePresentation.PastDue ? Visibility.Visible : Visibility.Collapsed;
        };
#else
        timer.Tick += FollowupStatusTick;
#endif
        // The setup window's status check is awaited before the timer starts, so the first poll
        // comes 15 seconds after that check finishes. The timer is stopped on Closed; a running
        // DispatcherTimer stays referenced by the dispatcher and would keep ticking after the
        // window is gone.
        Loaded += async (_, _) => { await new FollowupSetupWindow { Owner = this }.ShowStatusAsync(); FollowupLoaded(this, new RoutedEventArgs()); };
        Closed += (_, _) => timer.Stop();
        _followup = new FollowupPairingGroup { Settings = this, actions = actions, pair = pair, sync = sync, more = more, status = status, image = image, expiry = expiry, invitation = invitation, page = page, statusTimer = timer };
        copy.Click += _followup.CopyLink;
    }
    /// <summary>
    /// Shows a modal password prompt and returns the typed password, or null if the dialog is
    /// closed without Continue. When confirmation is true, a second box appears and must match the
    /// first.
    /// </summary>
    string? FollowupRecoveryPassword(bool confirmation)
    {
        // FlowDirection comes from this window, so the prompt keeps the owner's right-to-left or
        // left-to-right layout.
        var dialog = new Window { Owner = this, Title = UiLanguage.T("حماية نسخة استعادة الربط", "Protect pairing recovery"), Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection };
        var p = new StackPanel { Margin = new Thickness(22) };
        dialog.Content = p;
        p.Children.Add(new TextBlock { Text = UiLanguage.T("أدخل كلمة مرور للنسخة لا تقل عن 12 حرفًا. احفظها مع نسختك الاحتياطية لاستعادة الربط على جهاز بديل بعد استعادة قاعدة المنشأة وتفعيله.", "Use a recovery password of at least 12 characters. Retain it with your business backup to restore pairing on a licensed replacement device."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var password = new PasswordBox { MinHeight = 36, MaxLength = 512 };
        p.Children.Add(password);
        var repeat = new PasswordBox { MinHeight = 36, MaxLength = 512, Margin = new Thickness(0, 10, 0, 0), Visibility = confirmation ? Visibility.Visible : Visibility.Collapsed };
        p.Children.Add(repeat);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        p.Children.Add(status);
        var ok = new Button { Content = UiLanguage.T("متابعة", "Continue"), MinHeight = 42, IsDefault = true };
        p.Children.Add(ok);
        // A password must have at least 12 characters. For example, a 9-character entry, or a
        // 14-character entry whose repeat differs, only shows the error text and leaves the dialog
        // open. Only a valid entry sets DialogResult, and that closes the dialog.
        ok.Click += (_, _) => { if (password.Password.Length < 12 || (confirmation && password.Password != repeat.Password)) status.Text = UiLanguage.T("تحقق من طول كلمة المرور وتطابق التأكيد.", "Check password length and confirmation."); else dialog.DialogResult = true; };
        dialog.Loaded += (_, _) => password.Focus();
        return dialog.ShowDialog() == true ? password.Password : null;
    }
    /// <summary>
    /// The target file is chosen before the password, and cancelling either step exits without
    /// writing anything. The password is asked for twice because a mistyped one could not open the
    /// file later.
    /// </summary>
    void ExportFollowupRecovery()
    {
        var dialog = new SaveFileDialog { Filter = "SELVOBEX Follow-up recovery|*.selvobex-followup", FileName = "SELVOBEX-Followup-Recovery.selvobex-followup", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true) return;
        var passphrase = FollowupRecoveryPassword(true);
        if (passphrase is null) return;
        // The encrypted recovery bytes are built from the data under AppPaths.Root, then written
        // over any existing file; the save dialog has already asked before overwriting.
        var bytes = SELVOBEX.WebManager.Followup.FollowupFiles.ExportRecovery(AppPaths.Root, passphrase);
        System.IO.File.WriteAllBytes(dialog.FileName, bytes);
        System.Windows.MessageBox.Show(this, UiLanguage.T("حفظت نسخة الاستعادة المشفرة. احتفظ بها وبكلمة مرورها في مكان آمن مع نسخة قاعدة المنشأة.", "Encrypted recovery saved. Retain the file and password safely alongside the business database backup."), "SELVOBEX متابعة");
    }
    /// <summary>
    /// Restores the pairing key from a recovery file into AppPaths.Root. The password is asked for
    /// once, with no confirmation, because it only needs to open an existing file.
    /// </summary>
    void ImportFollowupRecovery()
    {
        var dialog = new OpenFileDialog { Filter = "SELVOBEX Follow-up recovery|*.selvobex-followup", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // Files larger than 16 KiB (16,384 bytes) are rejected before any password is asked for or
        // the file is read.
        if (new System.IO.FileInfo(dialog.FileName).Length > 16 * 1024) throw new InvalidDataException(UiLanguage.T("ملف الاستعادة غير صالح.", "Invalid recovery file."));
        var passphrase = FollowupRecoveryPassword(false);
        if (passphrase is null) return;
        // A CryptographicException is rethrown as an InvalidOperationException with one message,
        // so a wrong password and a damaged file look the same to the user. Other exceptions pass
        // through unchanged.
        try { SELVOBEX.WebManager.Followup.FollowupFiles.ImportRecovery(AppPaths.Root, System.IO.File.ReadAllBytes(dialog.FileName), passphrase); }
        catch (System.Security.Cryptography.CryptographicException) { throw new InvalidOperationException(UiLanguage.T("تعذر فتح نسخة الاستعادة. تحقق من كلمة المرور وسلامة الملف.", "Could not open recovery. Check the password and file.")); }
        // After a restore the user is told to run Link a manager device, which confirms licensing
        // and renews credentials.
        System.Windows.MessageBox.Show(this, UiLanguage.T("استعيد مفتاح الربط. اضغط «ربط جهاز إدارة» لتأكيد الترخيص وتحديث اعتماد الاتصال.", "Pairing key restored. Select Link a manager device to verify licensing and renew source credentials."), "SELVOBEX متابعة");
    }
    /// <summary>
    /// Opens the follow-up counters window as a modal dialog owned by this window.
    /// </summary>
    void ShowFollowupCounts() => new FollowupCountsWindow { Owner = this }.ShowDialog();
    void InstallInstallmentSettings()
    {
        // On a remote client, or without installments.manage, no tab is created at all. This
        // differs from the follow-up page, which is created and then hidden.
        if (CentralClientRuntime.IsRemote || !_currentUser.HasPermission("installments.manage")) return;
        var panel = new StackPanel { Margin = new Thickness(16) };
        var page = new TabItem
        {
            Header = UiLanguage.T("مزودو التقسيط", "Installment providers"),
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        UiAccess.SetPermission(page, "installments.manage");
        AddCompanyService(page);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("أضف مزودًا وحدد رسومه المتوقعة. أكمل الدفع والمرتجع في تطبيق المزود ثم سجّلهما في SELVOBEX. رقم عملية البيع اختياري. ينشئ النظام حسابَي المستحقات والرسوم للمزود.", "Add a provider and set its estimated fees. Complete payments and refunds in the provider’s app and record them in SELVOBEX. The sale transaction number is optional. Each provider gets a receivable and a fee account."), TextWrapping = TextWrapping.Wrap });
        var list = InstallmentGrid.Create();
        list.Name = "InstallmentProviderGrid"; list.Height = 190;
        InstallmentGrid.Column(list, UiLanguage.T("المزود", "Provider"), nameof(InstallmentProviderView.Name), new DataGridLength(1, DataGridLengthUnitType.Star));
        // The rate shows up to four decimal places with no trailing zeros; the fixed fee always
        // shows two decimals.
        InstallmentGrid.Column(list, UiLanguage.T("النسبة %", "Rate %"), nameof(InstallmentProviderView.FeeRate), 100, "0.####");
        InstallmentGrid.Column(list, UiLanguage.T("رسم ثابت", "Fixed fee"), nameof(InstallmentProviderView.FixedFee), 100, "N2");
        list.Columns.Add(new DataGridCheckBoxColumn { Header = UiLanguage.T("مفعّل", "Enabled"), Binding = new System.Windows.Data.Binding(nameof(InstallmentProviderView.Enabled)), Width = 75 });
        panel.Children.Add(list);
        var name = new TextBox { Name = "InstallmentProviderName", MaxLength = 80 };
        var rate = new TextBox { Name = "InstallmentProviderRate", Text = "0", Width = 125 };
        var fee = new TextBox { Name = "InstallmentProviderFixedFee", Text = "0", Width = 125 };
        NumericTouchInput.SetMode(rate, "Decimal");
        NumericTouchInput.SetMode(fee, "Decimal");
        var enabled = new CheckBox { Content = UiLanguage.T("المزود مفعّل في السجل", "Provider enabled in register") };
        var row = new WrapPanel
        {
            Children =
            {
                InstallmentGrid.Field("اسم المزود", "Provider name", name, 260),
                InstallmentGrid.Field("النسبة المتوقعة %", "Estimated rate %", rate, 125),
                InstallmentGrid.Field("الرسم الثابت المتوقع", "Estimated fixed fee", fee, 125)
            }
        };
        panel.Children.Add(row); panel.Children.Add(enabled);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var add = new Button { Content = UiLanguage.T("مزود جديد", "New provider") };
        var save = new Button { Name = "SaveInstallmentProviderButton", Content = UiLanguage.T("حفظ المزود", "Save provider") };
        panel.Children.Add(new WrapPanel { Children = { add, save } });
        panel.Children.Add(status);
#if INSTALLMENT_PROVIDER_EDITOR_V1
        // Earlier inline editor handlers, on InstallmentProviderForSettingsDto and
        // SaveInstallmentProviderDto, which exist nowhere; InstallmentSelect, InstallmentNew,
        // InstallmentRefresh and InstallmentSave (SettingsWindow.TabHandlers) replace them; kept for reference.
        // The id of the provider being edited. Null means the editor holds a new entry, and the
        // next save sends no id.
        Guid? selected = null;
        var service = AppServices.Get<IInstallmentAdministration>();
        // Selecting a row copies its values into the editor. If the selection is cleared, the
        // editor gets the same defaults as New provider: empty name, zero rate and fee, enabled.
        list.SelectionChanged += (_, _) => { var row = list.SelectedItem as InstallmentProviderForSettingsDto; selected = row?.Id; name.Text = row?.Name ?? ""; rate.Text = row?.FeeRate.ToString() ?? "0"; fee.Text = row?.FixedFee.ToString("N2") ?? "0"; enabled.IsChecked = row?.Enabled ?? true; };
        add.Click += (_, _) => { selected = null; list.SelectedItem = null; name.Text = ""; rate.Text = fee.Text = "0"; enabled.IsChecked = true; };
        // Providers load when the page raises Loaded. A load failure is shown in the status line
        // instead of being thrown.
        page.Loaded += async (_, _) => { try { list.ItemsSource = await service.GetProvidersAsync(); status.Text = UiLanguage.T("تظهر الإدارة لمن يملك صلاحية الإعدادات والتقارير.", "Administration requires settings and reporting permissions."); } catch (Exception ex) { status.Text = UiLanguage.Error(ex); } };
        save.Click += async (_, _) =>
        {
            try
            {
                // The rate text is parsed with the bounds 0 and 100, and the fee text without
                // bounds; a parse failure lands in the catch below as status text. The Enabled box
                // counts as true only when it is checked.
                var r = await service.SaveProviderAsync(new SaveInstallmentProviderDto(selected, name.Text, InstallmentGrid.Number(rate.Text, "النسبة", 0, 100), InstallmentGrid.Number(fee.Text, "الرسم"), enabled.IsChecked == true));
                // After a save the list is reloaded and the returned provider becomes the
                // selection. A central refresh then starts in the background without being
                // awaited.
                list.ItemsSource = await service.GetProvidersAsync(); selected = r.Id; list.SelectedItem = r; status.Text = UiLanguage.T("حُفظ المزود.", "Provider saved."); _ = RefreshFromCentralAsync();
            }
            catch (Exception ex) { status.Text = UiLanguage.Error(ex); }
        };
#endif

        // The editor fields are the window's installment editor, so the handlers in
        // SettingsWindow.TabHandlers (select, new, save, reload) work on these controls.
        installmentList = list; instName = name; instRate = rate; instFee = fee; instEnabled = enabled; saveInstallment = save; installmentStatus = status;
        _installments = AppServices.Get<IInstallmentAdministration>();
        list.SelectionChanged += InstallmentSelect;
        add.Click += InstallmentNew;
        // Providers load when the page raises Loaded. A load failure is shown in the status line
        // instead of being thrown.
        page.Loaded += InstallmentRefresh;
        save.Click += InstallmentSave;
        save.Click += async (_, _) => await RefreshFromCentralAsync();
    }
    /// <summary>
    /// Inserts a label and a combo box right after ScreenLayoutBox in its parent panel. Nothing is
    /// added if that parent is not a Panel.
    /// </summary>
    void InstallItemNameOptions()
    {
        if (ScreenLayoutBox.Parent is not Panel panel) return;
        var label = new TextBlock { Text = UiLanguage.T("أسماء الأصناف في شاشة البيع", "Item names in sales"), Margin = new Thickness(4, 10, 4, 0) };
        var modes = new[] { new { Name = "العربية / Arabic", Code = "ar" }, new { Name = "الإنجليزية / English", Code = "en" }, new { Name = "العربية والإنجليزية / Both", Code = "both" } };
        // The stored mode is used if it is ar, en or both; otherwise the mode follows the UI
        // language. For example, a stored mode of "fr" with an English UI selects "en".
        // SelectedValue is set before the handler is attached, so this first selection saves
        // nothing.
        var box = new ComboBox { Name = "ItemNameModeBox", ItemsSource = modes, DisplayMemberPath = "Name", SelectedValuePath = "Code", SelectedValue = ItemNamePresentation.Mode is "ar" or "en" or "both" ? ItemNamePresentation.Mode : UiLanguage.English ? "en" : "ar" };
        panel.Children.Insert(panel.Children.IndexOf(ScreenLayoutBox) + 1, label); panel.Children.Insert(panel.Children.IndexOf(label) + 1, box);
        box.SelectionChanged += async (_, _) =>
        {
            if (box.SelectedValue is not string value) return;
            // The local mode is set first, then shared as the company setting.
            // ShareItemNameModeAsync logs its own failures, so this message box only covers IO or
            // access errors thrown while setting Mode.
            try { ItemNamePresentation.Mode = value; await ShareItemNameModeAsync(value); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { System.Windows.MessageBox.Show(this, UiLanguage.T("تعذر حفظ طريقة عرض الأصناف.", "Unable to save item name display.")); }
        };
        Loaded += async (_, _) =>
        {
            // If this device has a valid mode but the company setting POS.ItemNameMode is empty or
            // blank, the device's mode is written as the company value.
            if (ItemNamePresentation.DeviceMode is "ar" or "en" or "both" && string.IsNullOrWhiteSpace(await _appSettings.GetAsync("POS.ItemNameMode"))) await ShareItemNameModeAsync(ItemNamePresentation.DeviceMode);
        };
    }
    /// <summary>
    /// Stores the mode as the company setting under the current user's id, then reloads the company
    /// presentation. Nothing happens on a remote client or when there is no current user id.
    /// </summary>
    async Task ShareItemNameModeAsync(string value)
    {
        if (CentralClientRuntime.IsRemote || AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().UserId is not Guid actor) return;
        // Every exception except OutOfMemoryException is logged and not rethrown, so a failed
        // share never reaches the caller.
        try { await _appSettings.SetAsync("POS.ItemNameMode", value, actor); await ItemNamePresentation.LoadCompanyAsync(_appSettings); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
    }
    /// <summary>
    /// Brings the settings part for a health notice into view. "backup" targets BackupFolderBox and
    /// "followup" targets the registered pair button; any other value opens the company services
    /// home page.
    /// </summary>
    internal void OpenHealthSection(string section)
    {
        if (!_currentUser.HasPermission("settings.manage")) return;
        // The FindName lookup works only because InstallFollowupSettings registered the button
        // name. If that page was not built, the result is null and the fallback below is used.
        var target = section == "backup" ? BackupFolderBox
            : section == "followup" ? FindName("FollowupPairButton") as System.Windows.FrameworkElement : null;
        if (target is not null)
        {
            // الصفحة قد تكون داخل مجموعة تبويبات فرعية؛ اختر كل مجموعة من الخارج للداخل ليصل الأمر إلى الهدف.
            var path = new System.Collections.Generic.List<TabItem>();
            // Walks the logical tree from the target upward and collects each enclosing TabItem,
            // so the list runs from innermost to outermost.
            for (System.Windows.DependencyObject? current = target; current is not null; current = System.Windows.LogicalTreeHelper.GetParent(current))
                if (current is TabItem item) path.Add(item);
            foreach (var item in path.AsEnumerable().Reverse())
                if (ItemsControl.ItemsControlFromItemContainer(item) is TabControl tabs) tabs.SelectedItem = item;
            return;
        }
        // Fallback path: select the company services tab in its parent TabControl, then the home
        // page inside the service pages. Either step is skipped when its control is null.
        var service = _companyServicesTab?.Parent as TabControl;
        if (service is not null) service.SelectedItem = _companyServicesTab;
        if (_companyServicePages is not null) _companyServicePages.SelectedItem = _companyServicesHome;
    }
    /// <summary>
    /// Adds a page, visible under settings.manage, whose only action opens the operational health
    /// dashboard as a modal dialog owned by this window.
    /// </summary>
    void InstallOperationalHealthOptions()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        var page = new TabItem
        {
            Header = UiLanguage.T("صحة النظام والمنشآت", "System and company health"),
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        UiAccess.SetPermission(page, "settings.manage");
        AddCompanyService(page);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("الإرسال الضريبي والنسخ الاحتياطي والكاشيرات والمزامنة والترخيص في لوحة واحدة، مع توضيح التنبيهات. عرض جميع المنشآت وتقاريرها يحتاج صلاحية مستقلة.", "Fiscal submission, backups, cashiers, synchronization and licensing in one dashboard, with actionable notices. All-company reports require a separate permission."), TextWrapping = TextWrapping.Wrap });
        var open = new Button { Content = UiLanguage.T("فتح لوحة صحة النظام", "Open system health dashboard"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        open.Click += (_, _) => new OperationalHealthWindow { Owner = this }.ShowDialog();
        panel.Children.Add(open);
    }
}
