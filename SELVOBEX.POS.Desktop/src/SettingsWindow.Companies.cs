/*
 * Runs the company-management and follow-up pairing actions of the settings window: restoring a
 * backup, archiving or removing a company, replacing or reactivating one, and linking a manager
 * phone. Each company handler checks the selection or the user's permissions, asks for a reason
 * and a confirmation, calls the lifecycle or runtime service, then reloads the web runtime and the
 * company list. Failures are shown as text instead of being thrown. Buttons are disabled while
 * work is awaited and re-enabled in finally, so a failure cannot leave them off. The nested
 * pairing group keeps its controls and owning window, and its AuthorizeAsync is the common gate
 * that Pair and RequestRefresh pass before writing any file.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Infrastructure.Delivery;
using SELVOBEX.POS.Licensing.Companies;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// An async void event handler, so every exception is caught here and shown in the error text
    /// rather than escaping to the dispatcher.
    /// </summary>
    private async void Restore(object? sender, RoutedEventArgs? e)
    {
        try
        {
            var actor = _currentUser.UserId;
            // Both the cached user and a fresh permission lookup from the store must grant
            // companies.manage, so a permission removed since login still blocks the action; a
            // null user id blocks too.
            if (actor is null || !_currentUser.HasPermission("companies.manage") || !(await AppServices.Get<IUserStore>().GetPermissionCodesAsync(actor.Value)).Contains("companies.manage"))
                throw new UnauthorizedAccessException("Company management permission required");
            // Accepts both zip archives and bare database files.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "SELVOBEX backups|*.zip;*.db" };
            // ShowDialog returns a nullable bool, and only an explicit true continues; a cancel or
            // a closed dialog returns quietly.
            if (dialog.ShowDialog(this) != true) return;
            if (MessageBox.Show(this, UiLanguage.T("سيُغلق البرنامج ثم يفحص النسخة ويستعيدها في قاعدة مستقلة. لن تُستبدل قاعدة موجودة. يلزم ترخيص للجهاز الجديد، وتفعيل ضريبي جديد إن كانت الوحدة على جهاز آخر.", "SELVOBEX will restart and recover into an independent database. Existing databases are preserved. Device licensing and a replaced fiscal unit need their own activation."), Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // Reached only after the user pressed OK on the restart warning, with the chosen file
            // path.
            CompanyRuntime.RestartRecovery(dialog.FileName);
        }
        catch (Exception ex) { error.Text = ex.Message; }
    }

    /// <summary>
    /// true removes an empty trial, false archives; both paths go through ArchiveOnlyAsync, which
    /// receives the same flag.
    /// </summary>
    private async Task Remove(bool remove)
    {
        if (!(list.SelectedItem is CompanyProfile profile))
        {
            error.Text = UiLanguage.T("اختر منشأة من القائمة.", "Select a company.");
            return;
        }
        // The slot 1 company is never removed or archived here; the user is directed to the backup
        // screen instead.
        if (profile.Slot == 1) { error.Text = UiLanguage.T("لاستبدال بيانات تجربة الرئيسية بقاعدتك الأصلية: افتح النسخ الاحتياطي واختر «استبدال بيانات التجربة واستعادة نسخة أساسية».", "To replace the primary trial with your original data, open Backup and choose ‘Replace trial data with a primary backup’. "); return; }
        var reason = CompanyLifecycleReason(remove ? UiLanguage.T("سبب حذف قاعدة التجربة", "Trial removal reason") : UiLanguage.T("سبب الأرشفة", "Archive reason"));
        // A null reason ends the action with nothing changed.
        if (reason is null) return;
        // The company name is appended to the warning, and No is the default button, so pressing
        // Enter does not confirm.
        if (MessageBox.Show(this, (remove
            ? UiLanguage.T("ستُزال قاعدة التجربة الفارغة من قائمة الدخول بعد حفظ نسخة رجوع. القاعدة ذات الحركات لا تحذف؛ يمكن أرشفتها.", "Removes an empty trial from login after preserving a return copy. Databases with transactions can be archived.")
            : UiLanguage.T("ستتوقف المنشأة عن العمليات الجديدة وتبقى بياناتها وتقاريرها محفوظة. يمكن إعادة تشغيلها بمقعد مرخص متاح.", "Stops new operations while preserving data and reports. It can be reactivated with a free licensed seat.")) + "\n" + profile.Name, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Stops the lifecycle controls from starting a second run while the archive is awaited.
        lifecycle.IsEnabled = false;
        try
        {
            await CompanyLifecycle.ArchiveOnlyAsync(profile.Id, reason, remove);
            // The web runtime is reloaded before the list is rebuilt, so both reflect the archived
            // state.
            await WebRuntime.ReloadAsync();
            LoadCompanies();
            error.Text = remove ? UiLanguage.T("أزيلت قاعدة التجربة وحُفظت نسخة الرجوع.", "Trial removed; return copy preserved.") : UiLanguage.T("أُرشفت المنشأة وبقي سجلها محفوظًا.", "Company archived; history preserved.");
        }
        catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
        finally { lifecycle.IsEnabled = true; }
    }

    /// <summary>
    /// true reactivates an archived company; false archives the selected company and uses its seat
    /// for a new company named from the name box.
    /// </summary>
    private async Task ReplaceCompany(bool restoring)
    {
        if (!(list.SelectedItem is CompanyProfile profile)) { error.Text = UiLanguage.T("اختر منشأة من القائمة.", "Select a company."); return; }
        // Slot 1 and the company currently active are both refused.
        if (profile.Slot == 1 || profile.Id == CompanyRuntime.Active?.Id) { error.Text = UiLanguage.T("اختر منشأة إضافية أخرى؛ نفذ الإجراء من الرئيسية.", "Select another additional company; perform this action from the primary."); return; }
        // Only applies to replacement. The seat is LicensedSeat, or ReservedSeat if that is null,
        // and the check is skipped when both are null. Only an explicit false blocks, so a missing
        // catalog does not. Example: seat 3 with ReplacementAllowed returning false shows the
        // message and stops.
        if (!restoring && (profile.LicensedSeat ?? profile.ReservedSeat) is int seat && CompanyRuntime.Catalog?.ReplacementAllowed(seat, _licenses is CompanyLicenseService service ? service.DeviceStatus : _licenses.GetStatus()) == false)
        {
            // Arabic and English are joined in one string here instead of being chosen through
            // UiLanguage.T.
            error.Text = "استُخدم استبدال هذا المقعد مرة في الترخيص الحالي؛ استبدال آخر يحتاج كود ترخيص جديدًا من مالك البرنامج. / This seat was already replaced under the current license; another replacement needs a new license code from the owner.";
            return;
        }
        var reason = CompanyLifecycleReason(restoring ? UiLanguage.T("سبب إعادة التشغيل", "Reactivation reason") : UiLanguage.T("سبب أرشفة واستبدال المنشأة", "Company replacement reason"));
        if (reason is null) return;
        var question = restoring
            ? UiLanguage.T($"إعادة تشغيل «{profile.Name}» تحتاج مقعدًا مرخصًا متاحًا. بياناتها وتاريخها سيبقيان كما هما.", $"Reactivating {profile.Name} requires a free licensed seat; its identity and history stay unchanged.")
            : UiLanguage.T($"ستُؤرشف «{profile.Name}» ويُستخدم مقعدها لإنشاء «{name.Text.Trim()}». تبقى ديونها وتقاريرها ومستنداتها السابقة، ولا تُنقل إلى الجديدة. هل أُقفلت مناوباتها وحُسمت عمليات أجهزتها؟", $"Archive {profile.Name} and use its seat for {name.Text.Trim()}? Prior balances, reports and documents stay with the old company. Have its shifts and pending cashier operations been resolved?");
        if (MessageBox.Show(this, question, UiLanguage.T("تأكيد الإجراء", "Confirm action"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        replace.IsEnabled = reactivate.IsEnabled = create.IsEnabled = false;
        try
        {
            // Each attempt passes a fresh Guid. The activity falls back to "Shop" when no string
            // value is selected.
            var result = restoring
                ? await CompanyLifecycle.ReactivateAsync(profile.Id, reason, Guid.NewGuid())
                : await CompanyLifecycle.ReplaceAsync(profile.Id, name.Text, activity.SelectedValue as string ?? "Shop", reason, Guid.NewGuid());
            await WebRuntime.ReloadAsync();
            error.Text = UiLanguage.T($"تم حفظ الإجراء والنسخة. «{result.Name}» متاحة من شاشة الدخول.", $"The action and backup are saved. {result.Name} is available on the login screen.");
            // The name box is cleared only on success, so a failed replacement keeps the typed
            // name.
            name.Clear(); LoadCompanies();
        }
        catch (Exception ex) { error.Text = ex.Message; }
        finally { replace.IsEnabled = reactivate.IsEnabled = create.IsEnabled = true; LoadCompanies(); }
    }

    private sealed partial class FollowupPairingGroup
    {
        /// <summary>
        /// The owning window; it must be set before AddButton or AuthorizeAsync is used.
        /// </summary>
        public SettingsWindow Settings { get; set; } = null!;
        /// <summary>
        /// Must be assigned before AddButton, which dereferences it with the null-forgiving
        /// operator.
        /// </summary>
        public WrapPanel? actions;
        /// <summary>
        /// The invitation URL, null until Pair succeeds; CopyLink does nothing while it is null.
        /// </summary>
        public string? link;
        public Button pair = null!, more = null!, sync = null!;
        public TextBlock status = null!;
        public System.Windows.Controls.Image image = null!;
        public TextBlock expiry = null!;
        public StackPanel? invitation;
        public TabItem page = null!;
        public System.Windows.Threading.DispatcherTimer? statusTimer;

        /// <summary>
        /// Creates a button captioned in the current language and registers its name on the window
        /// so it can be found by name later. WPF rejects a name that is already registered, so each
        /// name can be added only once. The margin leaves 8 units to the right and below between
        /// wrapped buttons.
        /// </summary>
        internal Button AddButton(string name, string ar, string en)
        {
            var a = new Button { Name = name, Content = UiLanguage.T(ar, en), MinWidth = 140, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 8) };
            Settings.RegisterName(name, a);
            actions!.Children.Add(a);
            return a;
        }

        internal void CopyLink(object a, RoutedEventArgs b)
        {
            if (link is not null) Clipboard.SetText(link);
        }

        /// <summary>
        /// The checks run in this order: visual-check mode, remote client, signed-in user, both
        /// settings.manage and web.access, then subscription. synchronize true needs
        /// CanSynchronize, and false needs only CanReadSavedReports. Pair passes false and
        /// RequestRefresh uses the default. Returns the user id.
        /// </summary>
        internal async Task<Guid> AuthorizeAsync(bool synchronize = true)
        {
            if (App.IsVisualCheck) throw new InvalidOperationException("Follow-up provisioning is disabled in visual checks");
            if (CentralClientRuntime.IsRemote) throw new InvalidOperationException(UiLanguage.T("اربط جهاز الإدارة من الكاشير الرئيسي.", "Link the manager device from the primary cashier."));
            // A signed-out user throws before any permission lookup.
            var actor = Settings._currentUser.UserId ?? throw new UnauthorizedAccessException();
            var permissions = await AppServices.Get<IUserStore>().GetPermissionCodesAsync(actor);
            if (!permissions.Contains("settings.manage") || !permissions.Contains("web.access")) throw new UnauthorizedAccessException(UiLanguage.T("يلزم إدارة الإعدادات وصلاحية دخول المتابعة.", "Settings management and follow-up access are required."));
            if (!(synchronize ? SELVOBEX.POS.Licensing.FollowupFeaturePolicy.CanSynchronize(Settings._licenses.GetStatus()) : SELVOBEX.POS.Licensing.FollowupFeaturePolicy.CanReadSavedReports(Settings._licenses.GetStatus()))) throw new UnauthorizedAccessException(UiLanguage.T("الاشتراك لا يشمل مزامنة SELVOBEX متابعة، أو انتهت مدته.", "The subscription does not include active SELVOBEX Follow-up synchronization."));
            return actor;
        }

        /// <summary>
        /// Pair and more are enabled only when saved reports are readable and this is not a remote
        /// client. Sync also requires the follow-up configuration file. A status file, when
        /// present, adds a diagnostic, and a parse failure adds a notice instead of throwing.
        /// </summary>
        internal void RefreshStatus()
        {
            var active = SELVOBEX.POS.Licensing.FollowupFeaturePolicy.CanReadSavedReports(Settings._licenses.GetStatus());
            pair.IsEnabled = active && !CentralClientRuntime.IsRemote; more.IsEnabled = pair.IsEnabled;
            sync.IsEnabled = pair.IsEnabled && File.Exists(SELVOBEX.WebManager.Followup.FollowupFiles.ConfigurationPath(AppPaths.Root));
            status.Text = active ? UiLanguage.T("الخدمة مشمولة في الترخيص. اربط الجوال بحساب مدير مصرح له بالمتابعة.", "The companion is included. Link the phone using an authorized business account.") : UiLanguage.T("SELVOBEX متابعة غير مشمولة في الاشتراك الحالي؛ اطلب إضافتها من صفحة التفعيل.", "SELVOBEX Follow-up is not included; request it from activation.");
            if (File.Exists(SELVOBEX.WebManager.Followup.FollowupRunner.StatusPath(AppPaths.Root)))
            {
                try
                {
                    // Web defaults read camel-case property names without regard to case.
                    var diagnostic = System.Text.Json.JsonSerializer.Deserialize<SELVOBEX.WebManager.Followup.FollowupStatus>(File.ReadAllText(SELVOBEX.WebManager.Followup.FollowupRunner.StatusPath(AppPaths.Root)), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                    if (diagnostic is not null) status.Text += "\n\n" + FollowupStatusPresentation.Describe(diagnostic);
                }
                catch { status.Text += "\n" + UiLanguage.T("تعذر قراءة حالة المتابعة؛ حدّث الحالة أو أعد تشغيل الخدمة.", "Could not read follow-up status; refresh it or restart the service."); }
            }
        }

        /// <summary>
        /// Pairing needs only the read-reports level, not full synchronization, so a cashier can be
        /// linked before sync is active.
        /// </summary>
        internal async void Pair(object a, RoutedEventArgs b)
        {
            pair.IsEnabled = false;
            try
            {
                await AuthorizeAsync(synchronize: false);
                var activation = Path.Combine(AppPaths.InstallationRoot, "license", "activation.lic");
                // A missing activation file stops pairing before any network call.
                if (!File.Exists(activation)) throw new InvalidOperationException(UiLanguage.T("يلزم تفعيل الجهاز قبل ربط المتابعة.", "Activate the cashier before linking follow-up."));
                var client = new SELVOBEX.WebManager.Followup.FollowupClient(FollowupRuntime.Http);
                // Enrolls with the activation file's text and the device id, using the stored
                // company name or "SELVOBEX" when none is saved.
                var config = await SELVOBEX.WebManager.Followup.FollowupRegistration.EnrollAsync(AppPaths.Root, client, File.ReadAllText(activation), Settings._licenses.DeviceId, await Settings._appSettings.GetAsync("Company.Name") ?? "SELVOBEX", true, CancellationToken.None);
                var invited = await client.InviteAsync(config);
                // ExpiresAt is in Unix milliseconds and is written as UTC round-trip text,
                // replacing the file in one step. Example: 0 becomes 1970-01-01T00:00:00.0000000Z.
                ServiceBackgroundFiles.Atomic(SELVOBEX.WebManager.Followup.FollowupRunner.PairUntilPath(AppPaths.Root), System.Text.Encoding.UTF8.GetBytes(DateTimeOffset.FromUnixTimeMilliseconds(invited.ExpiresAt).UtcDateTime.ToString("O")));
                await WebRuntime.ReloadAsync();
                // The link is stored before the QR code is drawn, so CopyLink copies the same URL
                // that the code shows.
                link = invited.Url;
                image.Source = QrImage.Create(link, 6);
                expiry.Text = UiLanguage.T("امسح الرمز وأدخل حسابك في الكاشير. صالح لعشر دقائق ولمرة واحدة.", "Scan and enter your cashier account. Valid for ten minutes and one use.");
                invitation!.Visibility = Visibility.Visible;
                status.Text = UiLanguage.T("الدعوة جاهزة. تابع الدخول من الجوال والكاشير متصل.", "Invitation ready. Continue on your phone while the cashier is connected.");
            }
            catch (Exception ex) { status.Text = UiLanguage.T("تعذر الربط: ", "Could not pair: ") + UiLanguage.Pick(ex.Message); }
            finally { pair.IsEnabled = true; more.IsEnabled = true; sync.IsEnabled = File.Exists(SELVOBEX.WebManager.Followup.FollowupFiles.ConfigurationPath(AppPaths.Root)); }
        }

        /// <summary>
        /// Needs the full synchronize authorization, unlike Pair.
        /// </summary>
        internal async void RequestRefresh(object a, RoutedEventArgs b)
        {
            try
            {
                await AuthorizeAsync();
                // The file is written empty; only its presence marks the request. The follow-up
                // runtime is then started to act on it.
                ServiceBackgroundFiles.Atomic(SELVOBEX.WebManager.Followup.FollowupRunner.RefreshPath(AppPaths.Root), []);
                FollowupRuntime.Start();
                status.Text = UiLanguage.T("طُلب تحديث التقارير. تظهر النتيجة بعد اكتمال المزامنة.", "Report refresh requested; its result appears after synchronization completes.");
            }
            catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); }
        }
    }
}
