/*
 * Builds in code a settings window where an administrator can make this till the host for
 * companion tills. From it they save the host's port and names, open firewall access, hand hosting
 * to a Windows service, write pairing files, and edit branches and per-till payment accounts.
 * Every button goes through RunAsync, whose shared working flag lets only one action run at a time
 * and sends any exception message to the status text. Database work goes through WithAdmin, which
 * checks the settings.manage permission, waits on the per-database gate and builds a
 * WorkstationAdministration in a fresh DI scope. LoadAsync fills every control on load, and a
 * 20-second timer then refreshes only the device grid. Actions that change hosting reload
 * CentralPrimaryRuntime and then call LoadAsync again, so the controls show the saved state.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Persistence.Stores;
using SELVOBEX.WebManager;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// The whole layout is created in the constructor. Always-visible controls go into body, and
/// maintenance controls go into a separate stack that is wrapped in a collapsed expander near the
/// end.
/// </summary>
internal sealed class CentralCashierSettingsWindow : Window
{
    /// <summary>
    /// The Checked handler in the constructor uses the loading flag to tell a user's tick apart
    /// from LoadAsync restoring the saved value.
    /// </summary>
    private readonly CheckBox enabled = new();
    private readonly TextBox primary = new(), branch = new();
    /// <summary>
    /// This starting text is always overwritten by LoadAsync with the saved port or a computed
    /// default. SaveAsync parses it and throws ArgumentException when it is not an integer.
    /// </summary>
    private readonly TextBox port = new TextBox { Text = "5795" };
    /// <summary>
    /// LoadAsync rebuilds this from the machine name and port on every load. Its current text is
    /// passed into every pairing invitation, so edits here only last until the next load.
    /// </summary>
    private readonly TextBox endpoint = new();
    /// <summary>
    /// Holds only active branches and exposes BranchOption.Id as its value. EditFields reuses its
    /// ItemsSource, so the branch choice in the edit dialog is limited to the same active branches.
    /// </summary>
    private readonly ComboBox branches = new()
    {
        DisplayMemberPath = nameof(BranchOption.Name),
        SelectedValuePath = nameof(BranchOption.Id)
    };
    private readonly TextBox terminalName = new();
    /// <summary>
    /// The columns are added in the constructor. ItemsSource is replaced wholesale by LoadAsync and
    /// RefreshTerminalsAsync, so rows are new TerminalOption objects after each refresh.
    /// </summary>
    private readonly DataGrid terminals = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        MinHeight = 120,
        Height = 190,
        SelectionMode = DataGridSelectionMode.Single
    };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel body = new() { Margin = new Thickness(20) };
    /// <summary>
    /// loading is true only while LoadAsync sets the check box, so the license check in the Checked
    /// handler is skipped then. working is the single-action lock used by RunAsync and the timer.
    /// </summary>
    private bool loading, working;
    /// <summary>
    /// Started after the first load and stopped when the window closes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer refresh =
        new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Kept so LoadAsync can hide the service button once the service is running or on standby.
    /// </summary>
    private Button? automaticStart;
    /// <summary>
    /// Throws UnauthorizedAccessException when no user id is set, so any save that passes Actor
    /// fails inside RunAsync and shows its message in the status text.
    /// </summary>
    private Guid Actor =>
        AppServices.Get<ICurrentUser>().UserId
        ?? throw new UnauthorizedAccessException();

    internal CentralCashierSettingsWindow()
    {
        Title = UiLanguage.T("الكاشيرات المرتبطة", "Connected cashiers");
        Width = 760; Height = 690; MinWidth = 480; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Arabic text is laid out right to left; English switches the whole window to left to
        // right.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        enabled.Content = UiLanguage.T("تشغيل هذا الجهاز كرئيسي",
            "Use this device as the primary");
        // A user tick without the central license is undone straight away and a warning is shown.
        // While LoadAsync is restoring the saved value, loading is true and the tick stands even
        // if the license has lapsed.
        enabled.Checked += (_, _) =>
        {
            if (!loading && !HasCentralLicense())
            {
                enabled.IsChecked = false;
                ShowLicenseRequired();
            }
        };
        body.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "المنشأة قاعدة واحدة. الفرع هو موقع العمل ويمكن أن يضم الرئيسي وعدة أجهزة مصاحبة. إذا كانت الأجهزة في المحل نفسه، اختر الفرع نفسه وأعطِ كل جهاز اسمًا مثل «كاشير2»؛ لا تحتاج إنشاء فرع لكل جهاز.",
                "One company uses one database. A branch is a business location and may contain the primary and several companion devices. For devices in the same shop, use the same branch and give each device a name such as Cashier 2; a device does not need a new branch."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        body.Children.Add(enabled);
        // Controls added here appear only inside the Advanced expander that is added to body near
        // the end of the constructor.
        var advanced = new StackPanel { Margin = new Thickness(8) };
        // Only the primary's name goes to body; its branch and port are advanced fields.
        AddField(UiLanguage.T("اسم هذا الجهاز الرئيسي",
            "This primary device's name"), primary);
        AddField(UiLanguage.T("الفرع الذي يتبعه الرئيسي",
            "Primary device's branch"), branch, advanced);
        AddField(UiLanguage.T("منفذ الشبكة", "LAN port"), port, advanced);
        // SaveAsync is wrapped by AddButton, so it runs under RunAsync's lock and error handling.
        AddButton(UiLanguage.T("حفظ وتشغيل الإعداد", "Save and apply"),
            SaveAsync);
        AddButton(UiLanguage.T(
            "إصلاح إعداد الشبكة — جميع أنواع الشبكات",
            "Repair LAN access — all network profiles"), PrepareNetworkAsync, advanced);
        body.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "خدمة Windows: تبقى الكاشيرات متصلة منذ إقلاع الرئيسي، ولو بقي على شاشة دخول Windows أو أُغلق البرنامج.",
                "Windows service: cashiers stay connected from the primary's startup, even at the Windows sign-in screen or with this application closed."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 2)
        });
        // The returned button is stored so LoadAsync can hide it.
        automaticStart = AddButton(
            UiLanguage.T("تجهيز الاتصال والتشغيل التلقائي",
                "Prepare connections and automatic startup"), PrepareServiceAsync);
        AddButton(UiLanguage.T("إيقاف التشغيل التلقائي للكاشيرات",
            "Stop automatic cashier hosting"), DisableServiceAsync, advanced);
        // This expander sits inside advanced, so it is only reachable after the Advanced expander
        // is opened.
        var backgroundJobs = new Expander
        {
            Header = UiLanguage.T(
                "النسخ والتقارير دون فتح البرنامج",
                "Backups and reports without opening the app")
        };
        var backgroundStack = new StackPanel { Margin = new Thickness(8) };
        backgroundJobs.Content = backgroundStack;
        advanced.Children.Add(backgroundJobs);
        backgroundStack.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "اختياري: ينقل إعدادات النسخ الدوري وتقارير تيليجرام الحالية بحماية الجهاز لتعمل من الخدمة. الحساب والصلاحيات يُفحصان عند كل إرسال. أعد التجهيز بعد تغيير الإعدادات؛ استعلامات البوت التفاعلية تبقى مع البرنامج المفتوح.",
                "Optional: securely provisions the current periodic backup and automatic Telegram report settings for the service. Account permissions are checked on every send. Provision again after changing settings; interactive bot queries still use the open app."),
            TextWrapping = TextWrapping.Wrap
        });
        // Describe is read once when the window is built. After that, only a successful Prepare or
        // Disable click changes this text; LoadAsync never touches it.
        var jobsState = new TextBlock
        {
            Text = ServiceBackgroundControl.Describe(),
            TextWrapping = TextWrapping.Wrap
        };
        backgroundStack.Children.Add(jobsState);
        var startJobs = new Button
        {
            Content = UiLanguage.T(
                "تجهيز / تحديث مهام الخدمة",
                "Prepare / update service jobs")
        };
        var stopJobs = new Button
        {
            Content = UiLanguage.T(
                "إيقاف مهام الخدمة",
                "Disable service jobs")
        };
        backgroundStack.Children.Add(startJobs);
        backgroundStack.Children.Add(stopJobs);
        // On failure RunAsync writes the message to the shared status text, and jobsState keeps
        // its previous text.
        startJobs.Click += async (_, _) =>
        {
            await RunAsync(startJobs, async () =>
            {
                await ServiceBackgroundControl.ConfigureAsync(true);
                jobsState.Text = UiLanguage.T(
                    "حفظت الإعدادات المحمية؛ تبدأ الخدمة في الجولة التالية.",
                    "Protected settings saved; jobs start on the next service round.");
            });
        };
        stopJobs.Click += async (_, _) =>
        {
            await RunAsync(stopJobs, async () =>
            {
                await ServiceBackgroundControl.ConfigureAsync(false);
                jobsState.Text = UiLanguage.T(
                    "أُوقفت مهام الخدمة؛ الإعدادات والطوابير محفوظة.",
                    "Service jobs disabled; settings and queues are preserved.");
            });
        };

        // Pairing controls stay expanded by default because creating a companion is the main task
        // of this window.
        var group = new Expander
        {
            Header = UiLanguage.T("إضافة جهاز مصاحب", "Add companion device"),
            IsExpanded = true
        };
        var groupStack = new StackPanel { Margin = new Thickness(8) };
        group.Content = groupStack;
        body.Children.Add(group);
        groupStack.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "احفظ ملف الربط ثم افتحه على الجهاز المصاحب. يستخدم الكاشير فرع الرئيسي تلقائيًا، ويمكن تغيير الفرع من الخيارات المتقدمة.",
                "Choose the new device's location and name, create a pairing file, then open it on the companion. This does not move the primary to the selected branch."),
            TextWrapping = TextWrapping.Wrap
        });
        // The new device's branch picker is an advanced field. LoadAsync preselects the primary's
        // branch, so invitations go to that branch unless this is changed.
        AddField(UiLanguage.T("فرع الجهاز الجديد", "New device branch"),
            branches, advanced);
        // Works like AddField but writes into the pairing group's stack instead of body.
        void groupLine(string title, Control control)
        {
            groupStack.Children.Add(new TextBlock
            {
                Text = title,
                Margin = new Thickness(0, 8, 0, 2)
            });
            groupStack.Children.Add(control);
        }
        groupLine(UiLanguage.T("اسم الكاشير الجديد",
            "New cashier name"), terminalName);
        AddField(UiLanguage.T("عنوان الرئيسي داخل الشبكة",
            "Primary LAN address"), endpoint, advanced);
        // The click handler goes through RunAsync so the button is disabled while the invitation
        // is being created.
        var invite = new Button
        {
            Content = UiLanguage.T("حفظ ملف ربط مؤقت — 10 دقائق",
                "Save pairing invitation — 10 minutes")
        };
        invite.Click += async (_, _) => await RunAsync(invite, InviteAsync);
        groupStack.Children.Add(invite);
        // Branch creation lives in advanced next to the branch picker; AddBranchAsync selects the
        // new branch there once it is saved.
        var newBranch = new Button
        {
            Content = UiLanguage.T("إضافة موقع / فرع آخر",
                "Add another location / branch"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        newBranch.Click += async (_, _) => await RunAsync(newBranch, AddBranchAsync);
        advanced.Children.Add(newBranch);
        body.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("الأجهزة المسجلة", "Registered devices"),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 14, 0, 4)
        });
        // Adds the Name, Branch and Active columns as equal star widths, binding each to a
        // TerminalOption property named through nameof.
        foreach (var (header, path) in new[]
        {
            (UiLanguage.T("الكاشير", "Cashier"), nameof(TerminalOption.Name)),
            (UiLanguage.T("الفرع", "Branch"), nameof(TerminalOption.BranchName)),
            (UiLanguage.T("فعال", "Active"), nameof(TerminalOption.IsActive))
        })
        {
            terminals.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        }
        // Inserting at index 1 places the role column between Name and Branch. Its text is
        // IsPrimary passed through CashierRoleText.
        terminals.Columns.Insert(1, new DataGridTextColumn
        {
            Header = UiLanguage.T("دور الجهاز", "Device role"),
            Binding = new System.Windows.Data.Binding(nameof(TerminalOption.IsPrimary))
            {
                Converter = new CashierRoleText()
            },
            Width = 90
        });
        terminals.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        terminals.CanUserAddRows = false;
        // The "." path binds the whole TerminalOption, so the converter can read several fields.
        // The version column below uses the same converter and differs only in the constructor
        // argument.
        terminals.Columns.Add(new DataGridTextColumn
        {
            Header = UiLanguage.T("آخر اتصال", "Last contact"),
            Binding = new System.Windows.Data.Binding(".")
            {
                Converter = new TerminalPresenceText(false)
            },
            Width = new DataGridLength(1.2, DataGridLengthUnitType.Star)
        });
        terminals.Columns.Add(new DataGridTextColumn
        {
            Header = UiLanguage.T("إصدار البرنامج", "App version"),
            Binding = new System.Windows.Data.Binding(".")
            {
                Converter = new TerminalPresenceText(true)
            },
            Width = new DataGridLength(1.2, DataGridLengthUnitType.Star)
        });
        body.Children.Add(terminals);
        var commands = new WrapPanel();
        body.Children.Add(commands);
        // Stays disabled until the selection is a TerminalOption. The SelectionChanged handler
        // re-evaluates this after each grid refresh.
        var deviceOptions = new Button
        {
            Content = UiLanguage.T("خيارات الكاشير المحدد", "Selected cashier options"),
            IsEnabled = false
        };
        commands.Children.Add(deviceOptions);
        terminals.SelectionChanged += (_, _) =>
            deviceOptions.IsEnabled = terminals.SelectedItem is TerminalOption;
        // The menu is built again on every click, so the recovery entry always matches the row
        // selected at that moment.
        deviceOptions.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = deviceOptions };
            // Each menu action runs through RunAsync with deviceOptions as its button, so the
            // options button is disabled while the action runs.
            void add(string ar, string en, Func<Task> action)
            {
                var item = new MenuItem
                {
                    Header = UiLanguage.T(ar, en)
                };
                item.Click += async (_, _) =>
                    await RunAsync(deviceOptions, action);
                menu.Items.Add(item);
            }
            add("الاسم والفرع وحالة الجهاز", "Name, branch and device status",
                EditTerminalAsync);
            add("حسابات الشبكة والتحويل", "Card and transfer accounts",
                EditPaymentAccountsAsync);
            // The recovery entry is offered only for companion rows, because
            // RecoverInvitationAsync rejects the primary.
            if (terminals.SelectedItem is TerminalOption selectedTerminal
                && !selectedTerminal.IsPrimary)
            {
                add("إصلاح / استعادة الربط", "Repair / recover pairing",
                    RecoverInvitationAsync);
            }
            // With PlacementTarget set to the button, opening the menu shows it next to the button
            // instead of at the mouse.
            deviceOptions.ContextMenu = menu;
            menu.IsOpen = true;
        };
        body.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "تتحدث حالة الأجهزة تلقائيًا.",
                "Device status refreshes automatically."),
            Opacity = .7,
            Margin = new Thickness(0, 4, 0, 8)
        });
        // The button to join another primary is added only when CashierConnectionAccessUi.Visible.
        // If the connect dialog returns true, the current company runtime is restarted.
        if (CashierConnectionAccessUi.Visible)
        {
            var connect = new Button
            {
                Content = UiLanguage.T(
                    "ربط هذا الجهاز برئيسي آخر",
                    "Connect this device to another primary")
            };
            connect.Click += async (_, _) => await RunAsync(connect, async () =>
            {
                await CashierConnectionAccessUi.RequireAsync();
                if (new CentralConnectWindow { Owner = this }.ShowDialog() == true)
                    CompanyRuntime.RestartCurrent();
            });
            advanced.Children.Add(connect);
        }
        // The Expander's IsExpanded is left at its default of false, so every advanced control
        // starts hidden.
        body.Children.Add(new Expander
        {
            Header = UiLanguage.T(
                "إعدادات متقدمة وصيانة الربط",
                "Advanced settings and connection maintenance"),
            Content = advanced,
            Margin = new Thickness(0, 12, 0, 0)
        });
        // IsCancel lets the Escape key close the window as well.
        var close = new Button
        {
            Content = UiLanguage.T("إغلاق", "Close"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        close.Click += (_, _) => Close();
        body.Children.Add(close);
        // The status text sits last, and every RunAsync failure message is written into it.
        body.Children.Add(status);
        // The first load uses RunAsync with no button. The timer starts even when the load failed,
        // because RunAsync has already caught the exception.
        Loaded += async (_, _) =>
        {
            await RunAsync(null, LoadAsync);
            refresh.Start();
        };
        // Ticks are skipped while the window is hidden or another action holds working. RunAsync
        // would also return early, but this check keeps a tick from being swallowed silently
        // mid-action.
        refresh.Tick += async (_, _) =>
        {
            if (IsVisible && !working)
                await RunAsync(null, RefreshTerminalsAsync);
        };
        // Stopping the timer here keeps ticks from querying the database after the window is gone.
        Closed += (_, _) => refresh.Stop();
    }

    /// <summary>
    /// Writes a caption above the control, into body unless another panel is given.
    /// </summary>
    private void AddField(string label, Control control, Panel? target = null)
    {
        target ??= body;
        target.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
        target.Children.Add(control);
    }

    /// <summary>
    /// Returns the button so callers such as the service button can keep a reference. While its
    /// action runs, the button is disabled by RunAsync.
    /// </summary>
    private Button AddButton(string label, Func<Task> action, Panel? target = null)
    {
        var button = new Button { Content = label };
        button.Click += async (_, _) => await RunAsync(button, action);
        (target ?? body).Children.Add(button);
        return button;
    }

    /// <summary>
    /// The permission check happens before the gate is awaited. The scope is created inside the try
    /// block, so the DbContext is disposed before the gate is released. Actions with no result
    /// return a dummy true to fit the generic signature.
    /// </summary>
    private async Task<T> WithAdmin<T>(Func<WorkstationAdministration, Task<T>> action)
    {
        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
            throw new UnauthorizedAccessException("Settings permission required");
        var database = AppPaths.Database(AppPaths.Root);
        // The gate is keyed by the database path, so every caller of CentralDatabaseGate.For with
        // the same path waits its turn.
        var gate = CentralDatabaseGate.For(database);
        await gate.WaitAsync();
        try
        {
            using var scope = AppServices.Provider.CreateScope();
            var administration = new WorkstationAdministration(
                scope.ServiceProvider.GetRequiredService<PosDbContext>(),
                AppServices.Get<ILicenseService>());
            // The action is awaited inside the try block, so the gate stays held until every query
            // it runs in sequence has finished.
            return await action(administration);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Fetches options, branches and terminals one after another under a single gate acquisition,
    /// then fills every control from them.
    /// </summary>
    private async Task LoadAsync()
    {
        var (options, branchList, terminalList) = await WithAdmin(async admin =>
            (await admin.OptionsAsync(),
             await admin.BranchesAsync(),
             await admin.TerminalsAsync()));
        // An empty CompanyId means the primary mode has never been saved, so the port comes from
        // NetworkPortPolicy for the licensed seat. With no active company runtime, seat 1 is used.
        var configuredPort = options.CompanyId == Guid.Empty
            ? NetworkPortPolicy.DefaultCashierPort(
                CompanyRuntime.Active?.LicensedSeat ?? 1)
            : options.Port;
        // Setting loading around IsChecked keeps the Checked handler from undoing or warning about
        // the saved value.
        loading = true;
        try
        {
            enabled.IsChecked = options.Enabled;
        }
        finally { loading = false; }
        port.Text = configuredPort.ToString();
        // When no terminal is primary yet, placeholder names in the UI language are shown, and
        // SaveAsync will send them as typed.
        var primaryTerminal = terminalList.FirstOrDefault(x => x.IsPrimary);
        primary.Text = primaryTerminal?.Name ?? UiLanguage.T("الكاشير الرئيسي", "Primary cashier");
        branch.Text = primaryTerminal?.BranchName ?? UiLanguage.T("الفرع الرئيسي", "Main branch");
        // Once a primary exists, the branch box is read-only and its tooltip points to the
        // per-device edit dialog. SaveAsync still passes this text unchanged.
        branch.IsReadOnly = primaryTerminal != null;
        branch.ToolTip = primaryTerminal == null
            ? null
            : UiLanguage.T(
                "لتغيير فرع الرئيسي: حدده في قائمة الأجهزة ثم «خيارات الكاشير المحدد ← الاسم والفرع». لا يُعاد تسمية فرع مشترك من إعداد الاتصال.",
                "To change the primary's branch, select it in Registered devices → Selected cashier options → Name and branch. Connection settings do not rename a shared branch.");
        // The primary's branch is selected first. When it is not among the active branches, or
        // there is no primary, the first active branch is used.
        branches.ItemsSource = branchList.Where(x => x.IsActive).ToArray();
        branches.SelectedValue = primaryTerminal?.BranchId;
        if (branches.SelectedIndex < 0) branches.SelectedIndex = 0;
        terminals.ItemsSource = terminalList;
        // Finds the lowest free default name counting up from 2. For example, if Cashier 2 and
        // Cashier 3 exist, the loop stops at 4. Only names in the current UI language are
        // compared.
        int number = 2;
        while (terminalList.Any(t => t.Name == UiLanguage.T($"كاشير {number}", $"Cashier {number}")))
            number++;
        // The name box is replaced only when it is blank or already taken, so a name the user
        // typed survives the timer-free reloads after other actions.
        if (string.IsNullOrWhiteSpace(terminalName.Text)
            || terminalList.Any(t => t.Name == terminalName.Text))
        {
            terminalName.Text = UiLanguage.T($"كاشير {number}", $"Cashier {number}");
        }
        // The service button is shown only when primary mode is saved, the license check with true
        // passes, and the service state is neither running nor standby. A null read from
        // CashierServiceControl also shows it.
        if (automaticStart != null)
        {
            automaticStart.Visibility = options.Enabled
                && CentralFeaturePolicy.Allows(
                    AppServices.Get<ILicenseService>().GetStatus(), true)
                && CashierServiceControl.Read()?.State
                    is not ("running" or "standby")
                    ? Visibility.Visible : Visibility.Collapsed;
        }
        endpoint.Text = $"https://{Environment.MachineName}:{configuredPort}";
        // Shows the runtime status, plus the service description when primary mode is on. If the
        // license check with false fails, this text is replaced entirely by the license message.
        status.Text = CentralPrimaryRuntime.Status
            + (options.Enabled ? "\n" + CashierServiceControl.Describe() : "");
        if (!CentralFeaturePolicy.Allows(
            AppServices.Get<ILicenseService>().GetStatus(), false))
        {
            status.Text = UiLanguage.T(
                "التشغيل يحتاج تفعيل ميزة الكاشيرات وعدد الأجهزة على ترخيص الرئيسي.",
                "Enable the central feature and terminal count on the primary's license to start.");
        }
    }

    /// <summary>
    /// The license is only required when enabling, so primary mode can be switched off without one.
    /// </summary>
    private async Task SaveAsync()
    {
        if (enabled.IsChecked == true && !HasCentralLicense()) { ShowLicenseRequired(); return; }
        if (int.TryParse(port.Text, out int number) == false) throw new ArgumentException("Invalid port");
        // The port configuration lock is held by the using declaration until the method ends.
        // Validation, the save, the runtime reload and the reload of the controls all happen under
        // it.
        using var portPlan = await NetworkPortPolicy.LockConfigurationAsync(
            AppPaths.Database(AppPaths.Root));
        await NetworkPortPolicy.ValidateCashierPortAsync(AppPaths.Database(AppPaths.Root),
            enabled.IsChecked == true, number);
        // Saves mode, port and the primary's names under WithAdmin. The runtime reload afterwards
        // is what makes a new port or mode take effect before the controls are refreshed.
        await WithAdmin(admin => admin.ConfigureAsync(
            enabled.IsChecked == true,
            number,
            primary.Text,
            branch.Text,
            Actor));
        await CentralPrimaryRuntime.ReloadAsync();
        await LoadAsync();
    }

    /// <summary>
    /// The firewall is set up for the saved port, not the text box, so an unsaved port edit is
    /// ignored until Save and apply has been run.
    /// </summary>
    private async Task PrepareNetworkAsync()
    {
        if (!CentralFeaturePolicy.Allows(AppServices.Get<ILicenseService>().GetStatus(), true))
        { ShowLicenseRequired(); return; }
        var options = await WithAdmin(admin => admin.OptionsAsync());
        if (!options.Enabled)
            throw new InvalidOperationException(UiLanguage.T(
                "احفظ تشغيل الجهاز كرئيسي أولًا.", "Save primary mode first."));
        await CentralFirewall.ConfigureAsync(options.Port);
        status.Text = UiLanguage.T(
            "تم إعداد الاتصال للأجهزة المقترنة داخل الشبكة المحلية على الشبكات العامة والخاصة والدومين. أبقِ الرئيسي مشغلًا؛ يعمل دون فتح البرنامج عند تجهيز خدمة Windows.",
            "Paired LAN devices are allowed on Public, Private and Domain networks. Keep the primary running; with its Windows service prepared, the app may be closed.");
    }

    /// <summary>
    /// Passes false to CentralFeaturePolicy.Allows; the network and service actions pass true
    /// instead.
    /// </summary>
    private bool HasCentralLicense() => CentralFeaturePolicy.Allows(
        AppServices.Get<ILicenseService>().GetStatus(), false);

    private void ShowLicenseRequired() => MessageBox.Show(
        this,
        UiLanguage.T(
            "لا يوجد لديك ترخيص لتشغيل هذا الجهاز كرئيسي للكاشيرات المرتبطة. اطلب تفعيل ميزة الكاشيرات المرتبطة وتحديد عدد الأجهزة على ترخيص الرئيسي.",
            "Your license does not include hosting connected cashiers. Request the central cashier feature and a terminal allowance on the primary license."),
        UiLanguage.T("يلزم ترخيص الكاشيرات المرتبطة",
            "Connected cashier license required"),
        MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// New rows are new objects, so the selection is restored by Id. If that terminal is gone, the
    /// selection becomes empty and the options button is disabled by SelectionChanged.
    /// </summary>
    private async Task RefreshTerminalsAsync()
    {
        var selected = (terminals.SelectedItem as TerminalOption)?.Id;
        terminals.ItemsSource = await WithAdmin(admin => admin.TerminalsAsync());
        if (selected is { } id)
            terminals.SelectedItem = terminals.Items.Cast<TerminalOption>()
                .FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// The order is license, permission, saved primary mode, fiscal settings, confirmation, and
    /// then the service handover. Cancelling the prompt leaves everything unchanged.
    /// </summary>
    private async Task PrepareServiceAsync()
    {
        if (!CentralFeaturePolicy.Allows(AppServices.Get<ILicenseService>().GetStatus(), true))
        { ShowLicenseRequired(); return; }
        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
            throw new UnauthorizedAccessException("Settings permission required");
        var preparedOptions = await WithAdmin(admin => admin.OptionsAsync());
        if (!preparedOptions.Enabled)
            throw new InvalidOperationException(UiLanguage.T(
                "احفظ تشغيل الجهاز كرئيسي أولًا.", "Save primary mode first."));
        // Reads only the two fiscal keys directly, without the database gate. A missing key gives
        // null through GetValueOrDefault.
        const string fiscalMode = "Fiscal.Mode", fiscalEnv = "Fiscal.Environment";
        (string? Mode, string? Environment) fiscal;
        using (var scope = AppServices.Provider.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var settings = await db.AppSettings.AsNoTracking()
                .Where(x => x.Key == fiscalMode || x.Key == fiscalEnv)
                .ToDictionaryAsync(x => x.Key, x => x.Value);
            fiscal = (
                settings.GetValueOrDefault(fiscalMode),
                settings.GetValueOrDefault(fiscalEnv));
        }
        // Only the mode value "Phase2" adds the tax-vault sentence to the prompt. Mode and
        // environment are passed to the service unchanged either way.
        var fiscalMoves = fiscal.Mode == "Phase2";
        if (MessageBox.Show(
            this,
            UiLanguage.T(
                "ستعمل الكاشيرات المرتبطة من خدمة Windows منذ إقلاع هذا الجهاز، دون فتح البرنامج أو تسجيل دخول Windows.\n\n"
                + "• ستُحفظ شهادة الاتصال" + (fiscalMoves
                    ? " وخزنة وحدة الفوترة (المفاتيح نفسها والسلسلة والعدادات نفسها)"
                    : "")
                + " بحماية الجهاز، وتحميها صلاحيات مجلد البيانات.\n"
                + "• تطلب Windows موافقة المسؤول.\n"
                + "• يبقى الجهاز مستيقظًا ومتصلًا بالشبكة حتى تعمل الكاشيرات.\n\n"
                + "هل تريد المتابعة؟",
                "Connected cashiers will be served by a Windows service from this device's startup, without opening this application or signing in to Windows.\n\n"
                + "• The connection certificate" + (fiscalMoves
                    ? " and the tax unit vault (same keys, chain and counters)"
                    : "")
                + " will be kept in machine protection, guarded by the data folder permissions.\n"
                + "• Windows asks for administrator approval.\n• Keep the device awake and on the network.\n\nContinue?"),
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await CashierServiceControl.PrepareAndStartAsync(
            fiscal.Mode,
            fiscal.Environment);
        // The in-app host is released before waiting. If the service does not report hosting
        // within 30 seconds, ReloadAsync brings the in-app host back so the companion tills still
        // have a host.
        await CentralPrimaryRuntime.ReleaseHostAsync();
        if (!await CashierServiceControl.WaitHostingAsync(TimeSpan.FromSeconds(30)))
            await CentralPrimaryRuntime.ReloadAsync();
        await LoadAsync();
    }

    /// <summary>
    /// After the service is disabled, the in-app runtime is reloaded, so cashiers are hosted again
    /// while this application stays open.
    /// </summary>
    private async Task DisableServiceAsync()
    {
        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
            throw new UnauthorizedAccessException("Settings permission required");
        if (MessageBox.Show(
            this,
            UiLanguage.T(
                "بعد إيقاف الخدمة تعمل الكاشيرات فقط والبرنامج مفتوح على الرئيسي. متابعة؟",
                "After stopping the service, cashiers work only while this application is open on the primary. Continue?"),
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await CashierServiceControl.DisableAsync();
        await CentralPrimaryRuntime.ReloadAsync();
        await LoadAsync();
    }

    /// <summary>
    /// When the in-app server is running it creates the invitation. Otherwise, with the service
    /// hosting, the invitation is built straight from the database under the gate using the public
    /// connection certificate. recover is null for a new device and a terminal id when recovering
    /// one.
    /// </summary>
    private async Task<CentralConnectionInvitation> CreateInvitationAsync(
        Guid branchId, string name, Guid? recover)
    {
        if (CentralPrimaryRuntime.Server is { } running)
            return await running.CreateInvitationAsync(Actor, branchId, name, endpoint.Text, recoverTerminal: recover);
        if (!CashierServiceControl.Hosting)
            throw new InvalidOperationException(UiLanguage.T(
                "شغّل الربط الرئيسي أولًا", "Start primary connections first"));
        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
            throw new UnauthorizedAccessException("Settings permission required");
        // The certificate is disposed when the method returns, after the invitation has been
        // built.
        using var certificate = CentralConnectionCertificate.PublicCertificate();
        var database = AppPaths.Database(AppPaths.Root);
        var gate = CentralDatabaseGate.For(database);
        await gate.WaitAsync();
        try
        {
            using var scope = AppServices.Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var licenseService = AppServices.Get<ILicenseService>();
            var options = await new WorkstationAdministration(db, licenseService).OptionsAsync();
            return await CentralPairingInvitations.CreateAsync(db,
                new UserStore(db), licenseService, options, certificate,
                Actor, branchId, name, endpoint.Text, recover);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The branch and hosting checks run before the save dialog, so the user is not asked for a
    /// file path that would fail. Cancelling the dialog creates no invitation.
    /// </summary>
    private async Task InviteAsync()
    {
        if (branches.SelectedValue is not Guid branchId)
            throw new ArgumentException(UiLanguage.T("اختر الفرع", "Select a branch"));
        if (CentralPrimaryRuntime.Server == null && !CashierServiceControl.Hosting)
            throw new InvalidOperationException(UiLanguage.T(
                "شغّل الربط الرئيسي أولًا", "Start primary connections first"));
        var picker = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "SELVOBEX cashier pairing|*.smcocashier", FileName = "SELVOBEX-Cashier.smcocashier"
        };
        if (picker.ShowDialog(this) != true) return;
        // The invitation is created only after a path is chosen. If creation throws, no file is
        // written and the message goes to the status text.
        var invitation = await CreateInvitationAsync(branchId,
            terminalName.Text, null);
        // Serialized with CentralRpc.Json options and written as UTF-8 without a byte order mark.
        System.IO.File.WriteAllText(picker.FileName,
            System.Text.Json.JsonSerializer.Serialize(invitation, CentralRpc.Json),
            new System.Text.UTF8Encoding(false));
        status.Text = UiLanguage.T("افتح ملف الربط على الجهاز الثاني خلال 10 دقائق. احتفظ به أثناء الربط فقط.",
            "Open the pairing file on the other device within 10 minutes. Keep it only for pairing.");
    }

    /// <summary>
    /// Follows the same flow as InviteAsync, but reuses the selected companion's branch, name and
    /// id, so the recovered device keeps its identity.
    /// </summary>
    private async Task RecoverInvitationAsync()
    {
        if (terminals.SelectedItem is not TerminalOption terminal || terminal.IsPrimary)
            throw new ArgumentException(UiLanguage.T("اختر الكاشير الإضافي المطلوب استعادة ربطه",
                "Select the connected cashier whose pairing needs recovery"));
        if (CentralPrimaryRuntime.Server == null && !CashierServiceControl.Hosting)
            throw new InvalidOperationException(UiLanguage.T("شغّل الربط الرئيسي أولًا",
                "Start primary connections first"));
        var picker = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "SELVOBEX cashier pairing|*.smcocashier",
            FileName = "SELVOBEX-Recover-Cashier.smcocashier"
        };
        if (picker.ShowDialog(this) != true) return;
        var invitation = await CreateInvitationAsync(
            terminal.BranchId, terminal.Name, terminal.Id);
        System.IO.File.WriteAllText(picker.FileName,
            System.Text.Json.JsonSerializer.Serialize(invitation, CentralRpc.Json),
            new System.Text.UTF8Encoding(false));
        status.Text = UiLanguage.T(
            "افتح الملف على الجهاز نفسه خلال 10 دقائق؛ يحتفظ بمقعده وصندوقه وتاريخه، ويتوقف مفتاح ربطه السابق عند نجاح الاستعادة.",
            "Open on the same device within 10 minutes. Its seat, drawer and history are retained; its previous connection secret stops only after recovery succeeds.");
    }

    /// <summary>
    /// EditFields is opened with showCode true, so a code and name are both required. The branch is
    /// saved active, which is why LoadAsync lists it and the new id can be selected.
    /// </summary>
    private async Task AddBranchAsync()
    {
        var result = EditFields(
            UiLanguage.T("إضافة فرع", "Add branch"), "",
            UiLanguage.T("فرع جديد", "New branch"), true);
        if (result == null) return;
        var id = await WithAdmin(admin => admin.SaveBranchAsync(
            null, result.Value.Code, result.Value.Name, true, Actor));
        await LoadAsync();
        branches.SelectedValue = id;
    }

    /// <summary>
    /// A null Id stands for the company default account, and a null saved value keeps the current
    /// behavior.
    /// </summary>
    private sealed record PaymentAccountChoice(Guid? Id, string Name);

    /// <summary>
    /// Accounts are loaded once before the dialog opens. If this throws or the user cancels, the
    /// device grid is not reloaded.
    /// </summary>
    private async Task EditPaymentAccountsAsync()
    {
        if (terminals.SelectedItem is not TerminalOption terminal)
            throw new ArgumentException(UiLanguage.T("اختر الجهاز المطلوب", "Select a device"));
        var accounts = await WithAdmin(admin => admin.PaymentAccountsAsync(Actor));
        var dialog = new Window
        {
            Title = UiLanguage.T("حسابات الدفع — ", "Payment accounts — ") + terminal.Name,
            Width = 480,
            Height = 400,
            MinWidth = 380,
            MinHeight = 330,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        dialog.Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "اختياري: اترك الحساب الافتراضي لإبقاء الطريقة الحالية. التخصيص يطبق على العمليات الجديدة فقط، والمرتجعات تحتفظ بمصدر الدفع الأصلي.",
                "Optional: keep the default account to preserve current behavior. Assignments affect new operations only; refunds retain the original payment account."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // Each combo lists the company default first, then the accounts of one type. When the
        // device's saved account is missing from that list, this throws before the dialog appears,
        // and RunAsync shows the message.
        ComboBox combo(string title, AccountType type, Guid? selected)
        {
            panel.Children.Add(new TextBlock
            {
                Text = title,
                Margin = new Thickness(0, 8, 0, 2)
            });
            var choices = new[]
            {
                new PaymentAccountChoice(null, UiLanguage.T(
                    "الحساب الافتراضي للمنشأة",
                    "Company default account"))
            }.Concat(accounts.Where(x => x.Type == type)
                .Select(x => new PaymentAccountChoice(x.Id, x.Name))).ToArray();
            var box = new ComboBox
            {
                ItemsSource = choices,
                DisplayMemberPath = nameof(PaymentAccountChoice.Name),
                SelectedValuePath = nameof(PaymentAccountChoice.Id),
                SelectedIndex = 0
            };
            if (selected is { } id)
            {
                if (choices.All(x => x.Id != id))
                    throw new InvalidOperationException(UiLanguage.T(
                        "الحساب المخصص سابقًا غير فعال؛ فعّله أو راجعه من الحسابات أولًا.",
                        "A previously assigned account is inactive; reactivate or review it in Accounts first."));
                box.SelectedValue = id;
            }
            panel.Children.Add(box);
            return box;
        }
        var card = combo(UiLanguage.T("حساب الشبكة", "Card account"), AccountType.Card,
            terminal.CardAccountId);
        var bank = combo(UiLanguage.T("حساب التحويل / البنك", "Transfer / bank account"),
            AccountType.Bank, terminal.BankAccountId);
        var error = new TextBlock
        {
            Foreground = ThemeBrushes.Error,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(error);
        var save = new Button
        {
            Content = UiLanguage.T("حفظ", "Save"),
            Margin = new Thickness(0, 14, 0, 0)
        };
        panel.Children.Add(save);
        // On failure the dialog stays open and shows the message in its own error line. Only a
        // successful save sets DialogResult, which closes the dialog.
        save.Click += async (_, _) =>
        {
            save.IsEnabled = false;
            try
            {
                await WithAdmin(async admin =>
                {
                    await admin.SaveTerminalPaymentAccountsAsync(
                        terminal.Id,
                        card.SelectedValue as Guid?,
                        bank.SelectedValue as Guid?,
                        Actor);
                    return true;
                });
                dialog.DialogResult = true;
            }
            catch (Exception exception) { error.Text = UiLanguage.Pick(exception.Message); }
            finally { save.IsEnabled = true; }
        };
        // The window reloads only after a successful save, so the grid shows the new assignments.
        if (dialog.ShowDialog() == true)
            await LoadAsync();
    }

    /// <summary>
    /// Opens EditFields in device mode, which shows the Active check box and a branch picker
    /// instead of the code box.
    /// </summary>
    private async Task EditTerminalAsync()
    {
        if (terminals.SelectedItem is not TerminalOption terminal) return;
        var result = EditFields(
            UiLanguage.T("تعديل الكاشير", "Edit cashier"), "",
            terminal.Name, terminal.IsActive, false, terminal.BranchId);
        if (result == null) return;
        // A null branch, for example when the current branch is inactive and missing from the
        // picker, falls back to the device's existing branch.
        Guid saveBranch = result.Value.BranchId ?? terminal.BranchId;
        await WithAdmin(async admin =>
        {
            await admin.SaveTerminalAsync(terminal.Id, saveBranch,
                result.Value.Name, result.Value.Active, Actor);
            return true;
        });
        // The runtime is reloaded because the name, branch or active state may matter to the
        // running host.
        await CentralPrimaryRuntime.ReloadAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or closed. In branch mode the Active box is
    /// hidden, so the passed active value is returned unchanged. In device mode the code box is
    /// hidden, and the returned code is the passed code.
    /// </summary>
    private (string Code, string Name, bool Active, Guid? BranchId)?
        EditFields(string title, string code, string name, bool active,
            bool showCode = true, Guid? branchId = null)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            Height = 310,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        dialog.Content = panel;
        var codeBox = new TextBox { Text = code };
        if (showCode)
        {
            panel.Children.Add(new TextBlock
            {
                Text = UiLanguage.T("رمز الفرع", "Branch code")
            });
            panel.Children.Add(codeBox);
        }
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("الاسم", "Name") });
        var nameBox = new TextBox { Text = name };
        panel.Children.Add(nameBox);
        var check = new CheckBox
        {
            Content = UiLanguage.T("فعال", "Active"),
            IsChecked = active
        };
        if (!showCode)
        {
            panel.Children.Add(check);
        }
        // Shares the main window's active-branch list. A branch id that is not in that list leaves
        // SelectedValue null.
        var branch = new ComboBox
        {
            ItemsSource = branches.ItemsSource,
            DisplayMemberPath = nameof(BranchOption.Name),
            SelectedValuePath = nameof(BranchOption.Id),
            SelectedValue = branchId
        };
        if (!showCode)
        {
            panel.Children.Add(new TextBlock { Text = UiLanguage.T("الفرع", "Branch") });
            panel.Children.Add(branch);
            // The dialog is made taller so the extra device rows fit.
            dialog.Height = 390;
        }
        var save = new Button { Content = UiLanguage.T("حفظ", "Save") };
        panel.Children.Add(save);
        // Clicking Save with an empty name, or an empty code in branch mode, does nothing and
        // keeps the dialog open.
        save.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(nameBox.Text)
                && (!showCode || !string.IsNullOrWhiteSpace(codeBox.Text)))
                dialog.DialogResult = true;
        };
        return dialog.ShowDialog() == true
            ? (codeBox.Text, nameBox.Text, check.IsChecked == true,
                branch.SelectedValue as Guid?)
            : null;
    }

    /// <summary>
    /// A call that arrives while another action runs is ignored, not queued. Only the given button
    /// is disabled, so other buttons stay clickable but their clicks are dropped. The finally block
    /// always clears working and re-enables the button.
    /// </summary>
    private async Task RunAsync(Button? button, Func<Task> action)
    {
        if (working) return;
        working = true;
        if (button != null) button.IsEnabled = false;
        try { await action(); }
        catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); }
        finally { working = false; if (button != null) button.IsEnabled = true; }
    }
}
