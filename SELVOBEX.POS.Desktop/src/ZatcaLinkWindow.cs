/*
 * Links this device's e-invoicing unit with the authority, step by step: choose the environment
 * (simulation or production, endpoints from the settings file), prepare the unit from the saved
 * seller data, obtain the compliance certificate with the portal's one-time code, run the
 * invoice and note checks on sample documents, request the production certificate, then switch
 * phase 2 on through FiscalActivationService (production asks for its typed confirmation). Each
 * step is enabled only when the unit's state allows it, and the state line always shows where the
 * unit stands. Nothing is sent in a visual check run.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

internal sealed class ZatcaLinkWindow : Window
{
    private readonly ComboBox _environment = new() { DisplayMemberPath = nameof(ZatcaEnvironment.Name), Name = "ZatcaEnvironmentBox" };
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _otp = new() { Name = "ZatcaOtpBox", MaxLength = 6, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button _prepare = new() { Name = "ZatcaPrepareButton" };
    private readonly Button _compliance = new() { Name = "ZatcaComplianceButton" };
    private readonly Button _checks = new() { Name = "ZatcaChecksButton" };
    private readonly Button _final = new() { Name = "ZatcaFinalButton" };
    private readonly TextBox _confirm = new() { Name = "ZatcaConfirmBox" };
    private readonly Button _activate = new() { Name = "ZatcaActivateButton" };
    private ZatcaUnitLink? _link;
    private bool _busy;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal ZatcaLinkWindow()
    {
        Title = T("ربط الفوترة الإلكترونية", "E-invoicing link");
        Width = 640; SizeToContent = SizeToContent.Height; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new Thickness(18) };
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeights.Bold });
        body.Children.Add(new TextBlock { Text = T("1 · البيئة: «المحاكاة» للتجربة بفواتير غير رسمية، و«الفعلي» للفواتير الرسمية.", "1 · Environment: Simulation for unofficial test invoices, Production for official ones."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 4) });
        _environment.ItemsSource = ZatcaEnvironment.All;
        _environment.SelectedIndex = 0;
        body.Children.Add(_environment);
        body.Children.Add(_state);
        Step(body, _prepare, T("2 · تجهيز الوحدة من بيانات المنشأة وإنشاء طلب التسجيل", "2 · Prepare the unit from the seller data and create the signing request"));
        body.Children.Add(new TextBlock { Text = T("رمز التحقق (OTP) من بوابة فاتورة", "One-time code (OTP) from the Fatoora portal"), Margin = new Thickness(0, 10, 0, 2) });
        NumericTouchInput.Mark(_otp, integer: true);
        body.Children.Add(_otp);
        Step(body, _compliance, T("3 · طلب شهادة الامتثال", "3 · Request the compliance certificate"));
        Step(body, _checks, T("4 · فحص الفواتير والإشعارات النموذجية", "4 · Check the sample invoices and notes"));
        Step(body, _final, T("5 · طلب شهادة الإنتاج", "5 · Request the production certificate"));
        body.Children.Add(new TextBlock { Text = T("للربط الفعلي اكتب عبارة التأكيد: ", "For production, type the confirmation: ") + FiscalActivationService.ProductionConfirmation, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 2) });
        body.Children.Add(_confirm);
        Step(body, _activate, T("6 · تفعيل المرحلة الثانية: تُختم الفواتير وتُرسل إلى الهيئة", "6 · Switch phase 2 on: invoices are sealed and sent to the authority"));
        body.Children.Add(_message);
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        body.Children.Add(close);
        _environment.SelectionChanged += (_, _) => Open();
        _prepare.Click += async (_, _) => await RunAsync(PrepareAsync);
        _compliance.Click += async (_, _) => await RunAsync(() => Link.ObtainComplianceAsync(_otp.Text.Trim()));
        _checks.Click += async (_, _) => await RunAsync(ChecksAsync);
        _final.Click += async (_, _) => await RunAsync(() => Link.RequestFinalAsync());
        _activate.Click += async (_, _) => await RunAsync(ActivateAsync, T("✓ المرحلة الثانية مفعلة: تُختم الفواتير وتُرسل إلى الهيئة.", "✓ Phase 2 is on: invoices are sealed and sent to the authority."));
        Loaded += (_, _) => Open();
    }

    private ZatcaUnitLink Link => _link ?? throw new InvalidOperationException(T("اختر البيئة", "Choose the environment"));

    private static void Step(Panel body, Button button, string text)
    {
        button.Content = text;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(button);
    }

    /// <summary>Opens the unit of the chosen environment and shows its state.</summary>
    private void Open()
    {
        try
        {
            _link = _environment.SelectedItem is ZatcaEnvironment environment
                ? WindowsFiscal.Link(environment, AppServices.Get<ILicenseService>())
                : null;
            _message.Text = "";
        }
        catch (Exception ex)
        {
            _link = null;
            _message.Text = UiLanguage.Pick(ex.Message);
        }
        Refresh();
    }

    /// <summary>
    /// Enables the step that fits the unit's state: preparing until a request exists, the OTP
    /// step until compliance, the checks until they pass, the production request, and phase 2 once
    /// the unit is ready.
    /// </summary>
    private void Refresh()
    {
        var onboarding = _link?.OnboardingState() ?? "EMPTY";
        var state = _link?.State() ?? "NOT_PREPARED";
        _state.Text = T("حالة الوحدة: ", "Unit state: ") + onboarding + " · " + state;
        var ready = _link?.UnitReady == true;
        _prepare.IsEnabled = !_busy && _link is not null && !ready && (onboarding == "EMPTY" || _link.CanRestart());
        _compliance.IsEnabled = !_busy && _link is not null && onboarding == "CSR_READY";
        _checks.IsEnabled = !_busy && _link is not null && !ready && onboarding == "COMPLIANCE_CSID_RECEIVED" && state is "NOT_PREPARED" or "SAMPLES_READY";
        _final.IsEnabled = !_busy && _link is not null && !ready && _link.ComplianceChecksComplete();
        _otp.IsEnabled = _compliance.IsEnabled;
        _activate.IsEnabled = !_busy && ready;
        _confirm.IsEnabled = _activate.IsEnabled && _link!.Environment.IsProduction;
        _environment.IsEnabled = !_busy;
    }

    /// <summary>Runs one step with the buttons off; the unit's message replaces any error.</summary>
    private async Task RunAsync(Func<Task> step, string? done = null)
    {
        if (App.IsVisualCheck) return;
        _busy = true;
        Refresh();
        try
        {
            await step();
            _message.Foreground = ThemeBrushes.Success;
            _message.Text = done ?? (_link?.UnitReady == true
                ? T("✓ الوحدة مرتبطة وجاهزة. فعّل المرحلة الثانية بالخطوة 6 أدناه.", "✓ The unit is linked and ready. Switch phase 2 on with step 6 below.")
                : T("✓ تم. تابع الخطوة التالية.", "✓ Done. Continue with the next step."));
        }
        catch (Exception ex)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = UiLanguage.Pick(ex.Message);
        }
        finally
        {
            _busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// The unit takes the saved seller data; a unit already prepared keeps its id, so a restart
    /// after a rejection links the same unit again.
    /// </summary>
    private async Task PrepareAsync()
    {
        var settings = AppServices.Get<IApplicationSettingsService>();
        async Task<string> Get(string key) => (await settings.GetAsync("Company." + key) ?? "").Trim();
        if (Link.CanRestart()) Link.RestartRejected();
        var unitId = Link.PreparedProfile()?.UnitId ?? Guid.NewGuid().ToString("D");
        var name = await Get("Name");
        var profile = new ZatcaUnitProfile(unitId, "SELVOBEX-" + unitId[..8], name, await Get("TaxNumber"),
            await Get("BranchName") is { Length: > 0 } branch ? branch : name, await Get("City") is { Length: > 0 } city ? city : await Get("Address"),
            await Get("ActivityType") is { Length: > 0 } activity ? activity : "Retail", "1100");
        profile.Validate();
        Link.Prepare(profile);
    }

    /// <summary>Sample documents use the seller's structured national address.</summary>
    private async Task ChecksAsync()
    {
        if (Link.Address() is null)
        {
            var settings = AppServices.Get<IApplicationSettingsService>();
            async Task<string> Get(string key) => (await settings.GetAsync("Company." + key) ?? "").Trim();
            Link.PrepareSamples(new ZatcaSampleAddress(await Get("Street"), await Get("District"), await Get("City"),
                await Get("Building"), await Get("PostalCode"), await Get("CommercialRegistration")));
        }
        await Link.RunChecksAsync();
    }

    /// <summary>
    /// Phase 2 for the linked unit: the company takes the unit's seller data, then the environment,
    /// unit and mode are stored; production needs the confirmation typed as shown.
    /// </summary>
    private async Task ActivateAsync()
    {
        var activation = new FiscalActivationService(AppServices.Get<PosDbContext>(), AppServices.Get<ILicenseService>(), AppServices.Get<IFiscalUnitSource>());
        var user = AppServices.Get<ICurrentUser>().UserId!.Value;
        await activation.SyncCompanyFromUnitAsync(Link.Environment.Key, user);
        await activation.ActivateAsync(Link.Environment.Key, _confirm.Text, user);
        await AppSettingsCache.LoadAsync(AppServices.Get<IApplicationSettingsService>());
    }
}
