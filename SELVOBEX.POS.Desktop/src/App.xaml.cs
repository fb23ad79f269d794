/*
 * Runs the application's startup and shutdown. OnStartup first makes sure only one copy runs per
 * install, using a mutex named from the install folder. It then takes one of two paths. If a
 * central connection file exists, it builds a small host and shows login against the server.
 * Otherwise it opens the active company's local database, applies restores and migrations, checks
 * which company the database belongs to, creates the first admin and starts backups and background
 * services, then shows login or activation. OnExit stops timers and services, takes a final local
 * backup and only then releases the instance mutex.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Infrastructure;
using SELVOBEX.POS.Infrastructure.Central;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.WebManager;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SELVOBEX.POS.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// These policies are installed before any window exists. The class handler is registered with
    /// handledEventsToo set to true, so Window_Loaded still runs when a window's own handler has
    /// already marked Loaded as handled.
    /// </summary>
    public App()
    {
        WindowOpenPolicy.Install();
        NumericTouchInput.Install();
        GridPresentation.Install();
        UiAccess.Install();
        HelpTips.Install();
        KeyboardNavigationPolicy.Install();
        TouchBoundaryPolicy.Install();
        CleanupShortcut.Install();
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Window),
            System.Windows.FrameworkElement.LoadedEvent, new System.Windows.RoutedEventHandler(Window_Loaded), true);
    }
    /// <summary>
    /// OnExit cancels this token to stop the report polling task that OnStartup may start, and
    /// disposes the source in its finally block.
    /// </summary>
    private readonly CancellationTokenSource _reportCancellation = new();

    /// <summary>
    /// Stays empty until a startup path sets it to AppPaths.Root. While it is empty, WriteCrashLog
    /// falls back to AppPaths.Root and OnExit skips releasing the database journal.
    /// </summary>
    private string _appData = string.Empty;
    /// <summary>
    /// When set, OnStartup returns right after the calendar setup and both timers refuse to start,
    /// so windows can open with no host, database or services.
    /// </summary>
    internal static bool IsVisualCheck { get; set; }

    private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loaded is also raised for child elements. Checking OriginalSource makes the setup below
        // run once per window, for the window itself, and not again for each control inside it.
        if (sender is not System.Windows.Window window || !ReferenceEquals(e.OriginalSource, window)) return;
        IdleSession.ProtectWindow(window);
        // Forces en-US culture and European substitution so numbers show as Latin digits even when
        // the interface language or flow is Arabic.
        System.Windows.Media.NumberSubstitution.SetCultureSource(window, System.Windows.Media.NumberCultureSource.Override);
        System.Windows.Media.NumberSubstitution.SetCultureOverride(window, CultureInfo.GetCultureInfo("en-US"));
        System.Windows.Media.NumberSubstitution.SetSubstitution(window, System.Windows.Media.NumberSubstitutionMethod.European);
        window.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        // Uses dynamic resource references, so a later change to Money.Font, AppFontSize or
        // Ui.Flow also restyles windows that are already open.
        window.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "Money.Font");
        window.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "AppFontSize");
        window.SetResourceReference(System.Windows.FrameworkElement.FlowDirectionProperty, "Ui.Flow");
        // A window only gets the theme brush when it has no local Background of its own, so a
        // background set in its XAML is kept.
        if (window.ReadLocalValue(System.Windows.Controls.Control.BackgroundProperty) == System.Windows.DependencyProperty.UnsetValue)
            window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "BackgroundBrush");
        if (window.Icon is null)
            window.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/SELVOBEX;component/Assets/selvobex.ico"));
        // Only the main window gets the company name. For example, a title "POS" with active
        // company "Store A" becomes "POS — Store A".
        if (window is global::SELVOBEX.POS.Desktop.MainWindow && CompanyRuntime.Active is { } company)
            window.Title += " — " + company.Name;
        UiAccess.Apply(window);
        CentralPendingUi.Attach(window);
        WindowBoundsPolicy.Attach(window);
        ScreenLayoutSettings.Attach(window);
        WindowBoundsPolicy.CompleteInitialLayout(window);
        WindowLayoutMenu.Attach(window);
    }

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs before the visual-check return, so preview windows format dates with the same
        // Gregorian ar-SA culture as a real run.
        BusinessPeriod.UseGregorianCulture("ar-SA");
        if (IsVisualCheck)
            return;
        // Logs every unhandled dispatcher exception and marks it handled, so the application keeps
        // running. Connection and access errors show their own message through UiLanguage.Pick.
        // Any other error shows a generic Arabic message that points to the logs folder.
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrashLog(args.Exception);
            if (args.Exception is CentralConnectionException || args.Exception is UnauthorizedAccessException)
                System.Windows.MessageBox.Show(UiLanguage.Pick(args.Exception.Message), UiLanguage.T("تنبيه", "Notice"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            else
                System.Windows.MessageBox.Show("حدث خطأ غير متوقع. تم تسجيل التفاصيل في مجلد logs.",
                    "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            args.Handled = true;
        };
        // Kept outside the try so the catch block can close the welcome window if startup fails
        // after it was shown. It is set to null once closed so it is never closed twice.
        StartupWelcomeWindow? currentWelcome = null;
        try
        {
            // An argument of --training-session, in any letter case, shuts the process down at
            // once, before any instance mutex is taken.
            if (e.Args.Contains("--training-session", StringComparer.OrdinalIgnoreCase))
            {
                Shutdown();
                return;
            }
            await CompanyRuntime.WaitForPreviousAsync(e.Args);
            AppPaths.MigrateLegacy();
            // The mutex name is the SHA-256 of the full install path, upper-cased and hex-encoded.
            // Two installs in different folders can run side by side, while two copies from one
            // folder cannot. Upper-casing makes C:\App and c:\app produce the same name.
            string installation = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(Path.GetFullPath(AppPaths.InstallationRoot).ToUpperInvariant())));
            _instanceMutex = new Mutex(false, "Local\\SELVOBEX-" + installation);
            // TryOwn waits up to three seconds. _ownsInstance records the result so that OnExit
            // only calls ReleaseMutex on a mutex this process actually acquired, because releasing
            // one it does not own throws.
            bool ownsInstance = ApplicationLifetime.TryOwn(_instanceMutex, TimeSpan.FromSeconds(3));
            _ownsInstance = ownsInstance;
            if (!ownsInstance)
            {
                System.Windows.MessageBox.Show(
                    "البرنامج مفتوح بالفعل. أغلق النسخة المفتوحة قبل تشغيل نسخة أخرى.");
                Shutdown();
                return;
            }
            // Created without initial ownership and never waited on in this class. The handle
            // stays open until OnExit disposes it.
            _installerMutex = new Mutex(false, "Local\\SELVOBEX-InstallerGuard");
            // Remote path. Settings load from AppPaths.Root, and there is no local database,
            // company check, backup or migration step.
            if (CentralConnectionFiles.Read() is { } serverConnection)
            {
                CentralClientRuntime.Initialize(serverConnection);
                _appData = AppPaths.Root;
                UiLanguage.Initialize();
                MoneyTypography.Load();
                ThemeSettings.Load();
                LatinDigitsInput.Install();
                InterfaceSettings.Load();
                TouchKeyboardPolicy.Load();
                // An unpaired connection opens the connect dialog. Success restarts the current
                // company process and cancel shuts down. Either way the method returns before any
                // host is built.
                if (!serverConnection.Paired)
                {
                    bool reconnected = new CentralConnectWindow().ShowDialog() == true;
                    if (reconnected)
                        CompanyRuntime.RestartCurrent();
                    else
                        Shutdown();
                    return;
                }
                // The remote host registers only infrastructure and central-client services. There
                // is no persistence or application layer, so windows that need the database cannot
                // be resolved here.
                _host = Host.CreateDefaultBuilder()
                    .ConfigureServices(services =>
                    {
                        services.AddInfrastructure();
                        CentralClientRuntime.Register(services);
                    })
                    .Build();
                await _host.StartAsync();
                _scope = _host.Services.CreateScope();
                // Code outside dependency injection resolves services from this same scope. The
                // scope lives until OnExit disposes it.
                AppServices.Provider = _scope.ServiceProvider;
                LoginWindow login = _scope.ServiceProvider.GetRequiredService<LoginWindow>();
                MainWindow = login;
                ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                login.Show();
                return;
            }
            await CompanyRuntime.InitializeAsync(e.Args);
            UiLanguage.Initialize();
            MoneyTypography.Load();
            ThemeSettings.Load();
            LatinDigitsInput.Install();
            InterfaceSettings.Load();
            TouchKeyboardPolicy.Load();
            _appData = AppPaths.Root;
            // The first-install wizard runs only for company slot 1, when the installer marker
            // file sits beside the executable, no custom data root is in use and the database file
            // does not exist yet. After the wizard succeeds, language, typography, theme and
            // interface settings are read again.
            if (CompanyRuntime.Active.Slot == 1
                && File.Exists(Path.Combine(AppContext.BaseDirectory, "installed.marker"))
                && !AppPaths.CustomRoot && !File.Exists(AppPaths.Database(_appData)))
            {
                if (!new FirstInstallationWindow(_appData).ShowDialog().GetValueOrDefault())
                {
                    Shutdown();
                    return;
                }
                UiLanguage.Initialize();
                MoneyTypography.Load();
                ThemeSettings.Load();
                LatinDigitsInput.Install();
                InterfaceSettings.Load();
            }

            StartupWelcomeWindow welcome = new();
            currentWelcome = welcome;
            welcome.Show();
            // Yields to the dispatcher at Render priority so the welcome window paints before the
            // identity check and host build run on the UI thread.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await CompanyRuntime.EnsurePrimaryIdentityAsync();

            _host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddApplication();
                services.AddInfrastructure();
                services.AddPersistence(AppPaths.Database(_appData));
                services.EnableCentralFreshScopes();
                services.AddPersonalPresentation();
                // The license service combines activation.lic under LicenseRoot, the embedded
                // public key and the active company's slot, recovered flag and catalog.
                services.AddSingleton<ILicenseService>(new CompanyLicenseService(
                    new LicenseService(Path.Combine(
                        AppPaths.LicenseRoot, "activation.lic"),
                        "-----BEGIN PUBLIC KEY-----\r\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx75vmufZdBCGI0oq8H8M\r\nvbsJVTT9aVCUvu3BtVCp5hUj9dLj5nTFC1966l3Biu+CxfzQ3sL6AeD+pm9IPGYi\r\nJk1vzYXy54WZ+dSmOw5oGZakOPUAP5c/4jDQD6x6lURpvQp7oXOJ0pj3THuQKRg3\r\nExHYxIYveu9cZgHt2oKhcSgcVc+rT7DqJ9OhjBrGPNg9DYIGrFxn1KRT1OoFVtEw\r\n5V+g2MyHavXKA0UG8Ntef0lR0wMvdTZ5bF7akX/mTATi/0SWNZW2mOzc8hglIL6S\r\nvMYLSdxoL1B1QOnj41rVPRpM0Q81hhKseh0fvkF99b8/jhHXky1TNJyzE80rzIqG\r\nfXRKJmsSbrdVKJlTGDijehUzmCkk2Bw+pimylPAOmgVJH7kc5pzM0/0zYk2KkSCk\r\nkNAVVR5i03ec9gRghgXL2pGq7AjKw1DIQRWMtw3VnSEqKBqphy3HKbT/WFKE3/hU\r\niF8lRShJjzSeCIZ5I+g8ixrU98lOjpqW+JxRcibrWBbJAgMBAAE=\r\n-----END PUBLIC KEY-----",
                        null, Licensing.PublicKey.Retired),
                    CompanyRuntime.Active.Slot, CompanyRuntime.Active.Recovered, CompanyRuntime.Catalog));
                // Built by a factory so the fiscal unit source gets the same singleton license
                // service as everything else.
                services.AddSingleton<IFiscalUnitSource>(sp =>
                    new WindowsFiscalUnitSource(sp.GetRequiredService<ILicenseService>()));
                // Windows are registered as transient, so each resolve creates a new window. A
                // closed WPF window cannot be shown again.
                services.AddTransient<ActivationWindow>();
                services.AddTransient<LoginWindow>();
                services.AddTransient<MainWindow>();
                services.AddTransient<ProductDialog>();
                services.AddTransient<StockAdjustmentWindow>();
                services.AddTransient<PartnerDialog>();
                services.AddTransient<CatalogWindow>();
                services.AddTransient<PosWindow>();
                services.AddTransient<PaymentWindow>();
                services.AddTransient<SettingsWindow>();
                services.AddTransient<FinanceWindow>();
                services.AddTransient<PurchaseWindow>();
                services.AddTransient<ShiftWindow>();
                services.AddTransient<SalesHistoryWindow>();
                services.AddTransient<ReportsWindow>();
                services.AddTransient<BarcodePrintWindow>();
            })
            .Build();

            using IDisposable? maintenance = File.Exists(AppPaths.Database(_appData))
                ? DatabaseMaintenance.Acquire(AppPaths.Database(_appData), TimeSpan.FromMinutes(2))
                : null;
            // A pending restore is applied before the host starts and migrations run, so the
            // restored file is the one that gets migrated. After a restore, settings are reloaded
            // because they now come from the restored data.
            BackupManager.ApplyPendingRestore();
            if (BackupManager.Restored)
            {
                UiLanguage.Initialize();
                ThemeSettings.Load();
                LatinDigitsInput.Install();
                InterfaceSettings.Load();
            }
            await _host.StartAsync();
            _scope = _host.Services.CreateScope();
            AppServices.Provider = _scope.ServiceProvider;
            string version = typeof(App).Assembly.GetName().Version!.ToString(3);
            // True only when the database file exists and still has migrations to apply. A fresh
            // install has no file, so it yields false. PrepareUpgrade receives this before
            // InitializeAsync applies the migrations.
            bool databaseAlreadyInitialized = File.Exists(AppPaths.Database(_appData)) && (await _scope.ServiceProvider.GetRequiredService<PosDbContext>().Database
                .GetPendingMigrationsAsync()).Any();
            BackupManager.PrepareUpgrade(version, databaseAlreadyInitialized);
            await _scope.ServiceProvider.GetRequiredService<IDatabaseInitializer>().InitializeAsync();
            var db = _scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // "N" formats the company id as 32 hex digits with no hyphens. A stored id that
            // differs throws, which the catch block turns into an error message and Shutdown(-1).
            // A missing id is inserted with raw SQL, so the first company to open a database
            // claims it.
            string expected = CompanyRuntime.Active.Id.ToString("N");
            string? stored = await db.AppSettings.AsNoTracking()
                .Where(x => x.Key == "Company.ProfileId").Select(x => x.Value).SingleOrDefaultAsync();
            if (stored is not null && stored != expected)
                throw new InvalidOperationException("قاعدة البيانات تخص منشأة أخرى / Database belongs to another company");
            if (stored is null)
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"INSERT INTO AppSettings (Id,Key,Value,CreatedAtUtc) VALUES ({Guid.NewGuid()},'Company.ProfileId',{expected},{DateTime.UtcNow})");
            // A company in a slot above 1 that is not yet initialized gets its name and activity
            // type written, updating rows that exist and adding rows that do not.
            // Web.Configuration is added only when absent. It uses two false flags and the default
            // web port for the licensed seat, or seat 1 when none is set.
            if (!CompanyRuntime.Active.Initialized && CompanyRuntime.Active.Slot > 1)
            {
            db = _scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var company = CompanyRuntime.Active;
            foreach (var pair in new[]
            {
                ("Company.Name", company.Name), ("Company.ActivityType", company.Activity)
            })
            {
                var setting = await db.AppSettings.SingleOrDefaultAsync(x => x.Key == pair.Item1);
                if (setting is null)
                    db.AppSettings.Add(new() { Key = pair.Item1, Value = pair.Item2 });
                else
                    setting.Value = pair.Item2;
            }
            await db.SaveChangesAsync();
            if (!await db.AppSettings.AnyAsync(x => x.Key == "Web.Configuration"))
            {
                db.AppSettings.Add(new()
                {
                    Key = "Web.Configuration",
                    Value = JsonSerializer.Serialize(new WebManagerOptions(
                        false, NetworkPortPolicy.DefaultWebPort(company.LicensedSeat ?? 1), false))
                });
                await db.SaveChangesAsync();
            }
            }
            // The company name read here is null when the database has no such row. The catalog is
            // marked initialized with whatever was found, and then the profile is refreshed.
            CompanyCatalog catalog = CompanyRuntime.Catalog;
            Guid activeCompanyId = CompanyRuntime.Active.Id;
            string? companyName = await _scope.ServiceProvider.GetRequiredService<PosDbContext>().AppSettings
                .Where(x => x.Key == "Company.Name").Select(x => x.Value).SingleOrDefaultAsync();
            catalog.MarkInitialized(activeCompanyId, companyName);
            CompanyRuntime.RefreshProfile();
            maintenance?.Dispose();
            // If no admin exists yet, the welcome window is closed first so the modal admin dialog
            // is not hidden behind it. Cancelling the dialog shuts the application down.
            var adminSetup = new InitialAdminSetup(
                _scope.ServiceProvider.GetRequiredService<PosDbContext>(),
                _scope.ServiceProvider.GetRequiredService<IPasswordHasher>());
            if (await adminSetup.RequiredAsync())
            {
                welcome.Close();
                currentWelcome = null;
                if (!new InitialAdminWindow(adminSetup).ShowDialog().GetValueOrDefault())
                {
                    Shutdown();
                    return;
                }
            }
            BackupManager.RecordVersion(version);
            TrialPresentation.Install();
            // A failed startup backup shows a message, but startup continues.
            try { BackupManager.Automatic(startup: true); }
            catch (Exception exception) { System.Windows.MessageBox.Show(
                "تعذر النسخ الاحتياطي عند التشغيل: " + exception.Message); }
            StartPeriodicBackup();
            StartActivationReceipts();
            await WebRuntime.ReloadAsync();
            await CentralPrimaryRuntime.ReloadAsync();
            // Touch mode is read per machine, keyed by Environment.MachineName.
            TouchPresentation.Apply((await _scope.ServiceProvider
                .GetRequiredService<IDevicePreferencesService>()
                .GetAsync(Environment.MachineName)).TouchModeEnabled);
            // Keyboard navigation defaults to on when the setting is absent.
            KeyboardNavigationPolicy.Enabled = await UiSettings.Flag(
                _scope.ServiceProvider.GetRequiredService<IApplicationSettingsService>(),
                "POS.KeyboardNavigation", true);
            currentWelcome?.Close();
            currentWelcome = null;
            var licenseService = _scope.ServiceProvider.GetRequiredService<ILicenseService>();
            // Login is shown when the license is valid or at least one user exists. An unlicensed
            // database that already has users still reaches login, and only an empty, unlicensed
            // one gets the activation window. A usable licence (valid, trial or grace, never a
            // tampered one) also starts report delivery and bot polling on the thread pool.
            if (licenseService.GetStatus().IsValid ||
                await _scope.ServiceProvider.GetRequiredService<PosDbContext>().Users.AnyAsync())
            {
                if (licenseService.GetStatus().IsValid)
                    _reportTask = Task.Run(() => ReportDelivery.PollBotAsync(_reportCancellation.Token));
                await AppSettingsCache.LoadAsync(_scope.ServiceProvider.GetRequiredService<IApplicationSettingsService>());
                FiscalBell.InstallNotifications();
                FollowupCountNotice.Install();
                FiscalBackgroundSender.Start(licenseService);
                LoginWindow login = _scope.ServiceProvider.GetRequiredService<LoginWindow>();
                MainWindow = login;
                ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                login.Show();
            }
            else
            {
                ActivationWindow activation = _scope.ServiceProvider.GetRequiredService<ActivationWindow>();
                MainWindow = activation;
                ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                activation.Show();
            }
        }
        catch (Exception exception)
        {
            // Any startup failure closes the welcome window, logs the exception, shows its message
            // and exits with code -1.
            currentWelcome?.Close();
            WriteCrashLog(exception);
            System.Windows.MessageBox.Show("تعذر تشغيل البرنامج.\n" + exception.Message, "خطأ في التشغيل",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Lets code outside App write to the crash log. It does nothing when the current application
    /// is not an App.
    /// </summary>
    internal static void Log(Exception exception)
        => (System.Windows.Application.Current as App)?.WriteCrashLog(exception);

    /// <summary>
    /// Appends to one file per local day, named by the yyyyMMdd pattern, under a logs folder, with
    /// an ISO 8601 timestamp before each exception. Every failure is swallowed so logging can never
    /// throw from inside an exception handler.
    /// </summary>
    private void WriteCrashLog(Exception exception)
    {
        try
        {
            string folder = Path.Combine(string.IsNullOrWhiteSpace(_appData) ? AppPaths.Root : _appData, "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder,
                "selvobex-pos-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                $"[{DateTimeOffset.Now:O}] {exception}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// Timers and senders stop first so no new backup or send starts during cleanup. The async
    /// cleanup runs inside Task.Run and is blocked on with GetResult. Awaiting on the UI thread
    /// while blocking it would deadlock, because the awaits would try to resume on the blocked
    /// dispatcher.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        EmployeeDeviceSessionMonitor.Stop();
        _backupTimer?.Stop();
        _receiptTimer?.Stop();
        FiscalBackgroundSender.Stop();
        _reportCancellation.Cancel();
        Exception? backupError = null;
        // Captured before CentralClientRuntime.Stop runs further down, which may change IsRemote.
        bool wasRemote = CentralClientRuntime.IsRemote;
        try
        {
            Task.Run(async () =>
            {
            try
            {
                // A remote logout happens only when a session exists and nothing is pending, with
                // a two-second limit. In local mode, the current user's authentication session is
                // ended instead.
                if (wasRemote)
                {
                    var client = CentralClientRuntime.Client;
                    if (client?.Pending is null && client?.Session is not null)
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        await client.LogoutAsync(timeout.Token);
                    }
                }
                else if (_scope?.ServiceProvider.GetService<ICurrentUser>()?.UserId is Guid uid)
                    _scope.ServiceProvider.GetService<IAuthenticationSessions>()?.End(uid);
            }
            catch (Exception exception) { WriteCrashLog(exception); }
            // Each stop has its own try block, so one failing service does not skip the rest of
            // the cleanup.
            try { await CentralPrimaryRuntime.StopAsync(); }
            catch (Exception exception) { WriteCrashLog(exception); }
            try { await WebRuntime.StopAsync(); }
            catch (Exception exception) { WriteCrashLog(exception); }
            // An in-flight periodic backup is awaited before the final backup, so two archives are
            // never written at once. The report task gets at most three seconds, and its errors
            // are ignored.
            if (_periodicBackupTask is not null)
                try { await _periodicBackupTask; }
                catch (Exception exception) { WriteCrashLog(exception); }
            if (_reportTask is not null)
                try { await _reportTask.WaitAsync(TimeSpan.FromSeconds(3)); }
                catch { }

            try
            {
                // The final backup runs only in local mode and only when a scope was built. Its
                // error is kept and shown after the background work returns, on the UI thread.
                if (_scope is not null && !wasRemote)
                    BackupManager.Automatic(startup: false);
            }
            catch (Exception exception)
            {
                backupError = exception;
                WriteCrashLog(exception);
            }
            _scope?.Dispose();
            CentralClientRuntime.Stop();
            if (_host is not null)
            {
                try { await _host.StopAsync(TimeSpan.FromSeconds(3)); }
                finally { _host.Dispose(); }
            }
            // The database journal is released only for a local run that actually resolved its
            // data folder.
            if (!wasRemote && !string.IsNullOrEmpty(_appData))
                DatabaseJournal.Release(AppPaths.Database(_appData));
        }).GetAwaiter().GetResult();
            if (backupError is not null)
                System.Windows.MessageBox.Show("تعذر النسخ الاحتياطي عند الإغلاق: " +
                    backupError.Message);
        }
        catch (Exception exception)
        {
            WriteCrashLog(exception);
        }
        finally
        {
            _reportCancellation.Dispose();
            // The mutex is released only if this process owns it, but both handles are always
            // disposed, even when cleanup threw.
            if (_ownsInstance)
                _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
            _installerMutex?.Dispose();
            base.OnExit(e);
        }
    }

    private System.Windows.Threading.DispatcherTimer? _receiptTimer;
    /// <summary>
    /// A plain bool is enough because the first call and every timer tick run on the UI thread.
    /// </summary>
    private bool _receiptRunning;

    /// <summary>
    /// Retries queued activation receipts every 15 minutes, plus one run right away that is not
    /// awaited.
    /// </summary>
    private void StartActivationReceipts()
    {
        if (IsVisualCheck) return;
        _receiptTimer = new() { Interval = TimeSpan.FromMinutes(15) };
        _receiptTimer.Tick += async (_, _) => await TryActivationReceiptsAsync();
        _receiptTimer.Start();
        _ = TryActivationReceiptsAsync();
    }

    private async Task TryActivationReceiptsAsync()
    {
        // Skips a tick that arrives while a retry is still running.
        if (_receiptRunning) return;
        _receiptRunning = true;
        // Any failure is logged as a fixed message and the original exception is discarded.
        try { await ActivationReceiptQueue.RetryAsync(); }
        catch (Exception) { Log(new InvalidOperationException("Application receipt retry pending; saved activation is unaffected")); }
        finally { _receiptRunning = false; }
    }

    private Task? _reportTask;
    private IHost? _host;
    private IServiceScope? _scope;
    private Mutex? _instanceMutex;
    private bool _ownsInstance;
    private Mutex? _installerMutex;
    private System.Windows.Threading.DispatcherTimer? _backupTimer;
    private bool _backupRunning;
    /// <summary>
    /// Kept so OnExit can wait for a running archive before taking its own final backup.
    /// </summary>
    private Task? _periodicBackupTask;

    /// <summary>
    /// The timer checks every 10 minutes, but an archive is only made when PeriodicDue says one is
    /// due. The archive runs on the thread pool with verification before finalizing. A failure is
    /// logged wrapped and never stops the timer.
    /// </summary>
    private void StartPeriodicBackup()
    {
        if (IsVisualCheck) return;
        _backupTimer = new() { Interval = TimeSpan.FromMinutes(10) };
        _backupTimer.Tick += async (_, _) =>
        {
            if (_backupRunning || !BackupManager.PeriodicDue(DateTime.UtcNow)) return;
            _backupRunning = true;
            try
            {
                string folder = BackupManager.Load().Folder;
                _periodicBackupTask = Task.Run(() => BackupManager.CreateArchive(folder, null, recordAndPrune: true));
                await _periodicBackupTask;
            }
            catch (Exception exception)
            {
                Log(new InvalidOperationException("Periodic backup failed", exception));
            }
            finally { _backupRunning = false; }
        };
        _backupTimer.Start();
    }
}
