/*
 * Builds a "company services" area inside the settings window and fills it with two service pages:
 * independent company management and the financial controls switch. The first AddCompanyService
 * call creates a nested tab control with no tab strip. Its home page holds one link button per
 * service, and each service page gains a back button. Company actions use the company catalog and
 * the license service: creating a company adds an uninitialized profile through
 * CompanyCatalog.Create when the licence covers another seat, and each lifecycle action runs the
 * archive, remove or replace handler of SettingsWindow.Companies, which asks for the reason.
 * InstallDeliveryServiceLink adds nothing unless AddCompanyService has already run.
 */
using System.Windows;
using System.Windows.Controls;

using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Licensing;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow
{
    /// <summary>
    /// Moves a settings page into the shared services area and adds a home link for it. Visibility,
    /// IsEnabled and the permission are copied once, by plain assignment, so later changes to the
    /// page do not reach its link button.
    /// </summary>
    private void AddCompanyService(TabItem page)
    {
        // All the shared services fields are created together on the first call only; later calls
        // only add pages to the existing controls.
        if (_companyServicePages is null)
        {
            _companyServiceLinks = new WrapPanel { Margin = new Thickness(12) };
            var homeStack = new StackPanel();
            var heading = new TextBlock { Text = UiLanguage.T("خدمات المنشأة","Company services"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(12) };
            heading.SetResourceReference(TextBlock.FontSizeProperty, "Ui.TitleSize");
            homeStack.Children.Add(heading); homeStack.Children.Add(_companyServiceLinks);
            _companyServicesHome = new TabItem { Content = new ScrollViewer { Content = homeStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            _companyServicePages = new TabControl();
            // The template holds just a ContentPresenter bound to SelectedContent and has no
            // header panel, so tab headers are never drawn; the link and back buttons are the only
            // way to move between pages.
            var host = new FrameworkElementFactory(typeof(ContentPresenter), "PART_SelectedContentHost");
            host.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("SelectedContent") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            _companyServicePages.Template = new ControlTemplate(typeof(TabControl)) { VisualTree = host };
            // The home page is selected first, so opening the outer tab always shows the link
            // list.
            _companyServicePages.Items.Add(_companyServicesHome); _companyServicePages.SelectedItem = _companyServicesHome;
            // The outer tab is added to whatever TabControl holds SalesSettingsTab; the cast
            // throws if that parent is something else.
            _companyServicesTab = new TabItem { Header = UiLanguage.T("خدمات المنشأة","Company services"), Content = _companyServicePages };
            ((TabControl)SalesSettingsTab.Parent).Items.Add(_companyServicesTab);
        }
        var openService = new Button { Content = page.Header, Margin = new Thickness(4), Visibility = page.Visibility, IsEnabled = page.IsEnabled };
        // Giving the button the page's permission tag lets UiAccess treat the link the same way as
        // the page it opens.
        UiAccess.SetPermission(openService, UiAccess.GetPermission(page));
        openService.Click += (_, _) => OpenCompanyService(page);
        _companyServiceLinks!.Children.Add(openService);
        // The content is detached before it is re-parented, because a WPF element can have only
        // one logical parent; adding it to the DockPanel while the page still held it would throw.
        var content = page.Content; page.Content = null;
        var surface = new DockPanel();
        var back = new Button { Content = UiLanguage.T("رجوع إلى خدمات المنشأة","Back to company services"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(12, 8, 12, 0) };
        DockPanel.SetDock(back, Dock.Top);
        surface.Children.Add(back);
        // Going back only changes the inner selection; the service page keeps its state.
        back.Click += (_, _) => _companyServicePages!.SelectedItem = _companyServicesHome;
        // Content that is not a UIElement, such as a plain string, is dropped, and the page then
        // shows only its back button.
        if (content is UIElement element)
        {
            surface.Children.Add(element);
        }
        page.Content = surface;
        _companyServicePages!.Items.Add(page);
    }
    /// <summary>
    /// Adds a delivery settings link to the home page. It does nothing when no service page has
    /// been built yet or when the client runs remotely.
    /// </summary>
    private void InstallDeliveryServiceLink()
    {
        if (_companyServiceLinks is null || CentralClientRuntime.IsRemote) return;
        var button = new Button { Name = "ReportDeliverySettingsButton", Margin = new Thickness(4) };
        // The label comes from a resource reference, so it follows the active resource dictionary
        // rather than being fixed at creation.
        button.SetResourceReference(ContentControl.ContentProperty, "Ui.Label370"); UiStyle.SetIcon(button, "action");
        button.Click += Delivery_Click;
        _companyServiceLinks.Children.Add(button);
    }
    /// <summary>
    /// Checks visibility and permission again at click time. An empty permission string means no
    /// check; because &amp;&amp; binds tighter than ||, the method returns when the page is hidden,
    /// or when a permission is set and the user lacks it.
    /// </summary>
    private void OpenCompanyService(TabItem page)
    {
        var permission = UiAccess.GetPermission(page);
        if (page.Visibility != Visibility.Visible || permission.Length > 0 && !UiAccess.Allowed(_currentUser, permission)) return;
        ((TabControl)SalesSettingsTab.Parent).SelectedItem = _companyServicesTab;
        // Selecting the page inside the nested control shows it, because that control has no
        // headers of its own.
        _companyServicePages!.SelectedItem = page;
    }

/// <summary>
/// Builds the Companies page. It is registered through AddCompanyService before its children are
/// added, which works because root stays inside the ScrollViewer that becomes part of the moved
/// content.
/// </summary>
void InstallCompanyOptions()
    {
        var root = new StackPanel { Margin = new Thickness(16) };
        var companiesPage = new TabItem { Header = UiLanguage.T("المنشآت", "Companies"), Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        UiAccess.SetPermission(companiesPage, "companies.manage");
        AddCompanyService(companiesPage);
        root.Children.Add(new TextBlock { Text = UiLanguage.T("منشآت مستقلة على هذا الجهاز", "Independent companies on this device"), FontSize = 19, FontWeight = FontWeights.Bold });
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) };
        // The grid is read-only and only shows catalog rows; every change goes through the buttons
        // below, which refresh it.
        var list = new DataGrid { IsReadOnly=true, AutoGenerateColumns=false, CanUserAddRows=false, Height=210 };
        list.Columns.Add(new DataGridTextColumn { Header=UiLanguage.T("المنشأة","Company"), Binding=new System.Windows.Data.Binding("Name"), Width=new DataGridLength(1, DataGridLengthUnitType.Star) });
        list.Columns.Add(new DataGridTextColumn { Header=UiLanguage.T("النشاط","Activity"), Binding=new System.Windows.Data.Binding("Activity") { Converter=new ActivityNameConverter() }, Width=170 });
        list.Columns.Add(new DataGridTextColumn { Header=UiLanguage.T("مقعد الترخيص","License seat"), Binding=new System.Windows.Data.Binding("LicensedSeat"), Width=110 });
        root.Children.Add(summary); root.Children.Add(list);
        // Columns appear in the order they are added: Company, Activity, License seat, Archived.
        list.Columns.Add(new DataGridCheckBoxColumn { Header=UiLanguage.T("مؤرشفة","Archived"), Binding=new System.Windows.Data.Binding("Archived"), Width=85 });
        root.Children.Add(new TextBlock { Text=UiLanguage.T("إنشاء منشأة جديدة", "Create a company"), FontWeight=FontWeights.Bold, Margin=new Thickness(0,14,0,8) });
        var name = new TextBox { MaxLength=160 };
        root.Children.Add(new TextBlock { Text=UiLanguage.T("اسم المنشأة", "Company name") }); root.Children.Add(name);
        // The Unspecified activity is left out. Item 0 is preselected, so SelectedValue normally
        // holds an activity code (the Key) rather than the translated name.
        var activity = new ComboBox { ItemsSource = Domain.Settings.BusinessActivity.Choices.Where(x => x.Code != "Unspecified").Select(x => new KeyValuePair<string,string>(x.Code, UiLanguage.T(x.Arabic,x.English))).ToList(), DisplayMemberPath="Value", SelectedValuePath="Key", SelectedIndex=0 };
        root.Children.Add(new TextBlock { Text=UiLanguage.T("نوع النشاط","Business activity") });
        root.Children.Add(activity);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin=new Thickness(0,8,0,0) };
        var create = new Button { Content = UiLanguage.T("إنشاء قاعدة مستقلة", "Create independent database"), HorizontalAlignment=HorizontalAlignment.Left, Margin=new Thickness(0,10,0,0) };
        root.Children.Add(error); root.Children.Add(create);
        root.Children.Add(new TextBlock { Text=UiLanguage.T("لا تُنسخ الأصناف أو المستخدمون أو الشهادات من المنشأة الحالية. بعد الإنشاء سجّل الخروج واختر المنشأة في شاشة الدخول؛ ستجهّز مستخدمها الأول ونشاطها. احتفظ بنسخة مستقلة لكل منشأة، ونسخة من قائمة المنشآت على الجهاز.",
            "Items, users and certificates are independent. Sign out and select the new company on the login screen to set up its first user. Keep a backup of each company and of the device company roster."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,10,0,0) });
        // Reloads the license summary and the company list. Claims stay null unless the device
        // licence (ILicenseService, which verifies the signed licence file) is usable; the rows
        // come from the company catalog of this installation.
        async Task Refresh()
        {
            var status = _licenses is SELVOBEX.POS.Licensing.Companies.CompanyLicenseService device ? device.DeviceStatus : _licenses.GetStatus();
            var claims = status.IsValid ? status.License : null;
            // The summary counts only rows that are not archived. For example, three companies
            // with one archived show "Active operating seats: 2". A null ExpiresAt is shown as
            // perpetual.
            var rows = CompanyRuntime.Catalog?.Read() ?? [];
            list.ItemsSource = rows;
            summary.Text = UiLanguage.T("الترخيص: ","License: ") + (claims is null ? UiLanguage.T("غير مفعّل","inactive") : (claims.SubscriptionPlan + " · " + (claims.ExpiresAtUtc?.ToString("yyyy-MM-dd") ?? UiLanguage.T("دائم","perpetual")) + " · " + SELVOBEX.POS.Licensing.Companies.CompanyLicenseService.Limit(status))) + "  " + UiLanguage.T("مقاعد التشغيل النشطة: ","Active operating seats: ") + rows.Count(x => !x.Archived) + "\n" + UiLanguage.T("الأرشيف يحفظ المقعد ولا يحذف البيانات. تغيير النشاط يُتتبّع في سجل الترخيص.", "Archive keeps the seat without deleting data. Activity changes are tracked in the license history.");
        }
        // Loaded can fire each time the page is shown again, so the grid and summary are read
        // again on every visit.
        companiesPage.Loaded += async (_,_)=>{ try { await Refresh(); } catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); } };
#if false // duplicate: written against the server host's company API (HostDatabasePaths, PosDatabaseMigrator, DeviceIdentityRegistration, ICompanyCapabilityPolicy, ICompanyCatalog), which exists nowhere; the handler below adds the company through the company catalog (Licensing CompanyCatalog.Create)
        // Order of steps: resolve database paths, verify the license, and ask the capability
        // policy whether another company fits, passing zero seats when there are no claims. Next,
        // create the database with InitializeAsync, where false means the name is already used.
        // Then read the new company Id from the main database by trimmed name and Code, register
        // this device against it through a fresh PosDbContext, report the path, clear the name and
        // refresh. Any failure in any step ends up as the message in the error text. Pooling is
        // off, so disposing each connection releases the file.
        create.Click += async (_,_)=>{ try { var p=HostDatabasePaths.Resolve(); var token=host.Services.GetRequiredService<SELVOBEX.POS.Licensing.ILicenseAccessToken>(); var licensePath=host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<LicenseFingerprintOptions>>().Value.LicenseFilePath; var licenseFile=System.IO.File.Exists(licensePath)?System.Text.Json.JsonSerializer.Deserialize<LicenseFile>(System.IO.File.ReadAllBytes(licensePath)):null; var claims=licenseFile is null?null:host.Services.GetRequiredService<ILicenseVerifier>().Verify(licenseFile,host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<LicenseOptions>>().Value.PublicKeyPath); if(!host.Services.GetRequiredService<ICompanyCapabilityPolicy>().CompanyCanBeCreated(await host.Services.GetRequiredService<ICompanyCatalog>().ListAsync(),claims?.EffectiveDeviceLimit ?? 0)) throw new UnauthorizedAccessException("الترخيص — يلزم ترخيص نشط سار بجهاز واحد على الأقل")!; var created=await PosDatabaseMigrator.InitializeAsync(p.MainPath,name.Text,activityValue:activity.SelectedValue?.ToString()); if(!created) throw new InvalidOperationException(UiLanguage.T("اسم المنشأة مستخدم","Company name already used")); await using var connection=new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder{DataSource=p.MainPath,Mode=Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,Pooling=false}.ToString()); await connection.OpenAsync(); await using var command=connection.CreateCommand(); command.CommandText="select Id from Companies where Name=$name and Code='SELVOBEX'"; command.Parameters.AddWithValue("$name",name.Text.Trim()); var companyId=(string)(await command.ExecuteScalarAsync())!; await SELVOBEX.POS.Persistence.DeviceIdentityRegistration.RegisterAsync(new SELVOBEX.POS.Persistence.PosDbContext(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<SELVOBEX.POS.Persistence.PosDbContext>().UseSqlite(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder{DataSource=p.MainPath,Mode=Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,Pooling=false}.ToString()).Options),Guid.Parse(companyId),licensePath,licenseFile); error.Text=UiLanguage.T("تم الإنشاء كقاعدة مستقلة. منشأة حديثة لا تحتاج نسخة إعدادات مرة واحدة. سجّل الخروج واختر هذه المنشأة عند الدخول؛ النسخ الاحتياطي لكل منشأة سيمنع أي دمج مع غيرها.","Created as an independent database. New companies do not need a one-time settings copy isolation. Sign out and select this company at sign-in; company-scoped backups will prevent cross-company merge.\nPath: "+p.MainPath); name.Clear(); await Refresh(); }catch(Exception x){error.Text=x.Message;}};
#else
        // The licence check stays in force: CompanyCatalog.Create adds the company only when a
        // Valid or Grace licence's company limit covers the next free seat. The new company is
        // uninitialized and has no database yet; its first sign-in, chosen on the login screen,
        // creates and sets it up.
        create.Click += async (_,_)=>{ create.IsEnabled=false; try { var catalog=CompanyRuntime.Catalog ?? throw new InvalidOperationException(UiLanguage.T("دليل المنشآت غير متاح.","Company catalog unavailable.")); var status=_licenses is SELVOBEX.POS.Licensing.Companies.CompanyLicenseService device?device.DeviceStatus:_licenses.GetStatus(); var created=catalog.Create(name.Text, activity.SelectedValue as string ?? "Shop", status); error.Text=UiLanguage.T($"أُنشئت «{created.Name}» كقاعدة مستقلة. سجّل الخروج واخترها في شاشة الدخول لتجهيز مستخدمها الأول.",$"{created.Name} was created as an independent database. Sign out and select it on the login screen to set up its first user."); name.Clear(); await Refresh(); }catch(Exception x){error.Text=x.Message;} finally { create.IsEnabled=true; } };
#endif

        // All four lifecycle buttons carry companies.archive, so UiAccess handles them as one
        // group.
        var lifecycle = new WrapPanel();
        root.Children.Add(lifecycle);
        var replace = new Button { Content=UiLanguage.T("أرشفة المحددة واستبدال مقعدها","Archive selected and replace its seat"), Margin=new Thickness(0,12,8,0) };
        var reactivate = new Button { Content=UiLanguage.T("إعادة تشغيل منشأة مؤرشفة","Reactivate archived company"), Margin=new Thickness(0,12,0,0) };
        // The page's controls are also the window's company controls, which the handlers in
        // SettingsWindow.Companies use.
        _companies = new CompanyControls(list, error, lifecycle, name, activity, replace, reactivate, create, Refresh);
        UiAccess.SetPermission(replace, "companies.archive");
        UiAccess.SetPermission(reactivate, "companies.archive");
        lifecycle.Children.Add(replace); lifecycle.Children.Add(reactivate);
        var archive = new Button { Content=UiLanguage.T("أرشفة المحددة فقط","Archive selected only"), Margin=new Thickness(0,12,8,0) };
        var removeTrial = new Button { Content=UiLanguage.T("حذف قاعدة تجربة فارغة","Remove an empty trial company"), Margin=new Thickness(0,12,8,0) };
        UiAccess.SetPermission(archive, "companies.archive");
        UiAccess.SetPermission(removeTrial, "companies.archive");
        lifecycle.Children.Add(archive); lifecycle.Children.Add(removeTrial);
        // The lifecycle buttons run the company handlers of SettingsWindow.Companies (Remove and
        // ReplaceCompany), which ask for the reason and carry the request out through
        // CompanyLifecycle.
        archive.Click += async (_, _) => await Remove(false);
        // Removing an empty trial uses the same path as archiving; only the request kind and the
        // dialog title differ.
        removeTrial.Click += async (_, _) => await Remove(true);
        root.Children.Add(new TextBlock { Text=UiLanguage.T("الأرشفة توقف تشغيل المنشأة وتحفظ مقعدها لإعادتها أو استبدالها وفق الترخيص. إزالة قاعدة تجربة فارغة تتيح مقعدها دون تغيير سجلات منشأة أخرى. استعادة الرئيسية من جهاز آخر لها مسار محمي في النسخ الاحتياطي.", "Archiving stops a company and reserves its seat for reactivation or licensed replacement. Removing an empty trial frees its seat without changing another company's records. Primary recovery from another device has its protected Backup workflow."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,0) });
        root.Children.Add(new TextBlock { Text=UiLanguage.T("للاستبدال: حدد المنشأة السابقة وأدخل اسم المنشأة الجديدة ونشاطها أعلاه. تبقى السابقة للأرشيف والتسويات، ولا تُحذف. أقفل مناوباتها واحسم عمليات أجهزتها أولًا.", "To replace: select the old company and enter the new name and activity above. Prior reports and settlements remain; nothing is deleted. Close its shifts and resolve its cashier operations first.") + "\n" + UiLanguage.T("يُستبدل كل مقعد مرة واحدة في الترخيص الحالي؛ الاستبدال الآخر يحتاج كود ترخيص جديدًا من مالك البرنامج.", "Each seat can be replaced once under the current license; another replacement needs a new license code from the owner."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,0) });
        replace.Click += async (_, _) => await ReplaceCompany(false);
        // Reactivation also uses ReplaceCompany, which reloads the grid through LoadCompanies
        // after the action.
        reactivate.Click += async (_, _) => await ReplaceCompany(true);
        // This button performs no restore; it only writes guidance that points to the Backup
        // screen into the error text.
        var recover=new Button{Content=UiLanguage.T("استعادة منشأة من نسخة كقاعدة مستقلة","Recover an independent company from a backup"),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,16,0,0)}; root.Children.Add(recover);
        recover.Click+= (_,_) => error.Text=UiLanguage.T("افتح شاشة النسخ الاحتياطي. للنسخ المحمية يرفع برنامج الجهاز الرئيسي أولًا بيانات تحقق محفوظة ومشفرة خارج النسخة؛ اكتب UPPERCASE 16-hex challenge من السطر المعروض ليُتحقق التوقيع والقاعدة وUTC والجهاز وآخر تحديث قبل الاستعادة. الأجهزة الأخرى قراءة فقط والقاعدة الموجودة لا تُستبدل. النسخة السابقة تُنشأ تلقائيًا، ثم قاعدة الاستعادة تُفحص والتوقيع والخادم، ويظهر إيصال ثابت. النسخ العامة القديمة مرفوضة كأصل النسب. الجهاز الرئيسي نفسه لا يستعيد نسخته فوق القاعدة المفتوحة.",
"Open Backup. Protected archives require the primary device to upload integrity material encrypted outside the archive first. Enter the exact offset-bound 16-hex UPPERCASE challenge so signature, DB, provenance, device and latest-update authority are verified before restore. Only the primary may restore; other devices are read-only and an existing DB is never overwritten. Rollback backup, restored-store verification and reverification are automatic and ending with a stable receipt. Legacy unprotected archives cannot satisfy primary provenance. The same primary device never overwrites its open database.")!;
    }

    /// <summary>
    /// Shows a modal dialog centred on this window and returns the trimmed reason, or null if it is
    /// closed without Continue. Continue closes it only when the trimmed text has at least five
    /// characters; for example, "  abc  " trims to three and the dialog stays open. Input is capped
    /// at 500 characters.
    /// </summary>
    string? CompanyLifecycleReason(string title)
    {
        var dialog = new Window { Owner=this, Title=title, Width=480, Height=245, MaxHeight=SystemParameters.WorkArea.Height, WindowStartupLocation=WindowStartupLocation.CenterOwner };
        var root=new StackPanel{Margin=new Thickness(20)}; dialog.Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        root.Children.Add(new TextBlock{Text=UiLanguage.T("اكتب سببًا واضحًا يحفظ في سجل المنشأة (5 أحرف على الأقل).","Enter a clear reason saved in the company history (at least 5 characters)."),TextWrapping=TextWrapping.Wrap});
        var input=new TextBox{MaxLength=500,Margin=new Thickness(0,10,0,10)}; root.Children.Add(input);
        var ok=new Button{Content=UiLanguage.T("متابعة","Continue"),IsDefault=true}; root.Children.Add(ok);
        // Setting DialogResult to true closes the modal window; if the text is too short, nothing
        // happens and the user can keep typing.
        ok.Click+=(_,_)=>{ if(input.Text.Trim().Length>=5) dialog.DialogResult=true; };
        return dialog.ShowDialog()==true ? input.Text.Trim() : null;
    }

    /// <summary>
    /// Builds the Financial controls page: one checkbox backed by the Finance.ControlsEnabled app
    /// setting, plus a save button.
    /// </summary>
    void InstallFinancialControlOptions()
    {
        var root = new StackPanel { Margin = new Thickness(16) };
        var financialPage = new TabItem { Header = UiLanguage.T("الرقابة المالية", "Financial controls"), Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        UiAccess.SetPermission(financialPage, "settings.manage");
        AddCompanyService(financialPage);
        var enabled = new CheckBox { Content = UiLanguage.T("تفعيل أدوات الذمم والتسوية البنكية وإقفال الفترات (اختياري)", "Enable aging, bank reconciliation and period controls (optional)"), Margin = new Thickness(0, 10, 0, 10) };
        root.Children.Add(enabled);
        root.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("تحتاج كل أداة صلاحيتها المستقلة. تحديد الاستحقاق وتخصيص السندات لا يعيدان كتابة الفواتير. المطابقة البنكية لا تنشئ مصروفًا أو تحويلًا. إقفال الفترة يمنع الحركة داخلها ويحفظ الأرصدة والعدادات؛ إعادة الفتح تحتاج صلاحية وسببًا. إخفاء الأدوات لا يلغي فترة مقفلة أو كشفًا معتمدًا.", "Each tool needs its own permission. Due dates and voucher allocation preserve issued invoices. Bank matching never posts money. Closing locks a period while preserving balances and counters; reopening needs permission and a reason. Hiding the tools never removes existing locks."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 14)
        });
        var save = new Button { Content = UiLanguage.T("حفظ خيار الرقابة المالية", "Save financial controls option"), HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(save);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        root.Children.Add(status);
        // Only the exact string "true" ticks the box, so a missing or other value shows as
        // unchecked. Load errors appear in the status line instead of escaping the handler.
        financialPage.Loaded += async (_, _) => { try { enabled.IsChecked = await _appSettings.GetAsync("Finance.ControlsEnabled") == "true"; } catch (Exception ex) { status.Text = ex.Message; } };
        save.Click += async (_, _) =>
        {
            // Save is disabled while the write is awaited so a second click cannot start another
            // one; finally turns it back on even if the save fails.
            save.IsEnabled = false;
            try
            {
                // A user with no UserId, or without settings.manage at save time, gets an
                // UnauthorizedAccessException whose message is shown in the status line; the
                // page's permission tag alone does not stop the write.
                var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException();
                if (!_currentUser.HasPermission("settings.manage")) throw new UnauthorizedAccessException();
                // The value is stored as "true" or "false", the same text the Loaded handler
                // compares against. The user id is passed along with it.
                await _appSettings.SetAsync("Finance.ControlsEnabled", enabled.IsChecked == true ? "true" : "false", userId);
                status.Text = UiLanguage.T("حُفظ الخيار. افتح شاشة الحسابات للوصول للأدوات حسب الصلاحية.", "Saved. Open Accounts to access the permitted tools.");
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { save.IsEnabled = true; }
        };
    }

}
