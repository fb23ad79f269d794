/*
 * Builds a companion cashier dashboard entirely in code. The header shows the session's company,
 * branch, device and employee, a one-second clock, and the language, theme and appearance
 * controls, with three groups of action buttons below. The constructor registers each action
 * through AddAction. AddAction drops buttons the current user may not use, routes each button to a
 * group by its permission or label, and wraps every click in a disable, pending-operation check
 * and error-to-status step. Window actions go through OpenAsync, which signs in to the central
 * client first and can reopen the sale window in a loop. Switching language replaces this window
 * with a new instance built from the same session.
 */
using System.Globalization;
using System.Windows.Automation;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Application.Updates;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Infrastructure.Central;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Orchestration-only companion dashboard: no sale, inventory
/// or money change is authored here. Keeps the existing shell presentation.
/// </summary>
internal sealed class CentralCashierWindow : Window
{
    /// <summary>
    /// Holds buttons whose permission is exactly reports.view, dashboard.balances or
    /// accounts.manage, as chosen by ActionPanel; AddGroup shows it under the review heading.
    /// </summary>
    private readonly WrapPanel reviewActions = new() { Margin = new Thickness(10) };
    /// <summary>
    /// Receives the settings.manage and connection buttons plus the license and sign-out entries,
    /// which ActionPanel matches by their Arabic label because their permission is empty.
    /// </summary>
    private readonly WrapPanel serviceActions = new() { Margin = new Thickness(10) };
    /// <summary>
    /// Fires on the UI thread once per second to refresh the header clock; BuildDashboard starts it
    /// and the Closed handler stops it, so a replaced or closed window stops updating.
    /// </summary>
    private readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Single message line docked at the bottom. Click failures, remote support messages, update
    /// results and the missing sign-in notice all overwrite it, so only the latest message is
    /// visible.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };
    /// <summary>
    /// Default group for every button that ActionPanel does not send to review or services,
    /// including sales, shifts, products, vouchers and remote support.
    /// </summary>
    private readonly WrapPanel actions = new() { Margin = new Thickness(10) };
    // The rotating notices banner is intentionally NOT rendered
    // here. Its rendered position/height differ by window (this window has
    // no notice container), which measurably shifted every action button
    // between the dashboard and subordinate windows. A
    // future phase may add a block that is present on every client window.

    internal CentralCashierWindow(CentralSession session)
    {
        ExitConfirmation.Attach(this);
        Title = session.CompanyName + " — " + session.BranchName + " / " + session.TerminalName;
        Width = 1000; Height = 700; MinWidth = 640; MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // BuildDashboard must run before the Add calls below, because it places the three group
        // panels they fill; button order inside each group follows the order of these calls.
        BuildDashboard(session);
        // Add passes the permission to AddAction, which omits the button entirely when
        // UiAccess.Allowed rejects it, so the group never sees it.
        Add<PosWindow>("البيع", "Sales", "sales.create");
        Add<SalesHistoryWindow>("الفواتير والمرتجعات", "Invoices and returns", "sales.history.view");
        Add<ShiftWindow>("مناوبة الكاشير", "Cashier shift", "shifts.manage");
        Add<ReportsWindow>("التقارير", "Reports", "reports.view");
        // The chart is detected from the business host, never the endpoint
        // version: the central host advertises the ledger
        // openings, so no downgrade (which would throw before sign-in) is
        // needed and the button review can still run.
        if (CentralClientRuntime.Supports("account-chart-v1"))
        {
            // Added only when the central host reports the chart capability; AddAction still
            // checks accounts.manage, and that permission also routes the button to the review
            // group.
            AddAction("شجرة الحسابات", "Chart of accounts", "accounts.manage",
                () => { new AccountChartWindow { Owner = this }.ShowDialog(); return Task.CompletedTask; });
        }
        // The empty permission given to AddAction skips its own check, so the pipe-separated
        // product permission is checked here before the button is added.
        if (UiAccess.Allowed(AppServices.Get<ICurrentUser>(), "products.view|products.manage"))
        {
            AddAction("طباعة الباركود", "Print barcodes", "", OpenAsync<BarcodePrintWindow>);
        }
        if (UiAccess.Allowed(AppServices.Get<ICurrentUser>(), "products.view|products.manage"))
        {
            // Same product check as the barcode entry; the products window opens modally without
            // the central sign-in that OpenAsync performs.
            AddAction("الأصناف", "Products", "", () =>
            {
                new CompanionProductsWindow { Owner = this }.ShowDialog();
                return Task.CompletedTask;
            });
        }
        // Here the pipe-separated permission goes to AddAction's own check instead, and
        // ProductDialog opens through OpenAsync, so a central sign-in happens first.
        AddAction("إضافة صنف", "Add item", "products.manage|products.create", OpenAsync<ProductDialog>);
        if (PriceCheckWindow.Allowed(AppServices.Get<ICurrentUser>()))
        {
            AddAction("فحص السعر", "Price check", "", () =>
            {
                // Show rather than ShowDialog keeps the price check open beside the dashboard, and
                // the action returns immediately, so the button re-enables at once.
                new PriceCheckWindow { Owner = this }.Show();
                return Task.CompletedTask;
            });
        }
        // Repairs are on the dedicated read-only central
        // host; repair payment is completed on the primary device.
        if (RepairOrdersWindow.Allowed(AppServices.Get<ICurrentUser>()))
        {
            AddAction("الصيانة", "Repairs", "", async () =>
            {
                // The central sign-in must finish before the repair window opens; if it throws,
                // AddAction's handler puts the message in the status line and no window appears.
                await CentralClientRuntime.SignedInAsync();
                new RepairOrdersWindow { Owner = this }.ShowDialog();
            });
        }
        // Supervised expense vouchers over the central host,
        // gated by the capability negotiated with it.
        if (CentralClientRuntime.Supports("cashier-vouchers-v1"))
        {
            // Each tuple pairs a voucher type with its own create permission and labels. A user
            // holding either that permission or the general vouchers.create gets the button. The
            // empty permission sends it to the daily group, and DashboardAction's label test gives
            // it the receipt icon.
            foreach (var (type, permission, ar, en) in new (
                    VoucherType type, string permission, string ar, string en)[]
                {
                    (VoucherType.Receipt, "vouchers.receipt.create", "سند قبض", "Receipt voucher"),
                    (VoucherType.Payment, "vouchers.payment.create", "سند دفع",
                        "Payment voucher"),
                    (VoucherType.Expense, "vouchers.expense.create", "سند مصروف",
                        "Expense voucher")
                })
            {
                if (AppServices.Get<ICurrentUser>().HasPermission(permission)
                    || AppServices.Get<ICurrentUser>().HasPermission("vouchers.create"))
                {
                    // The lambda captures the deconstructed type of its own iteration, so each of
                    // the up to three buttons opens its own voucher type.
                    AddAction(ar, en, "", async () =>
                    {
                        // Vouchers create the business' card financial
                        // records: only a trusted client may reach them.
                        // Center routing resolved first.
                        await CentralClientRuntime.SignedInAsync();
                        // FinanceWindow is resolved from the service container and configured for
                        // voucher-only use with the chosen type before ShowDialog blocks on it.
                        var window = AppServices.Get<FinanceWindow>();
                        window.Owner = this;
                        window.ConfigureVoucherOnly();
                        window.ConfigureVoucherType(type);
                        window.ShowDialog();
                    });
                }
            }
        }
        // Read-only diagnostic timeline for admins and Accounting.
        if (CentralClientRuntime.Supports("operations-timeline-v1"))
        {
            // Non-modal, like the price check, so the timeline can stay open while the dashboard
            // is used.
            AddAction("السجل الزمني", "Operation timeline", "reports.operations.timeline", () =>
            {
                new OperationTimelineWindow { Owner = this }.Show();
                return Task.CompletedTask;
            });
        }
        AddAction("الأرصدة", "Balances", "dashboard.balances", async () =>
        {
            // The accounts are fetched before any window is built, so a failed call lands in the
            // status line and no empty window opens. The grid generates its columns from whatever
            // row type GetAccountsAsync returns.
            var rows = await AppServices.Get<IFinanceService>().GetAccountsAsync(false);
            var win = new Window
            {
                Title = UiLanguage.T("الأرصدة الحالية", "Current balances"), Owner = this,
                Width = 680, Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new DataGrid { ItemsSource = rows, IsReadOnly = true, AutoGenerateColumns = true }
            };
            win.ShowDialog();
        });
        // Local device printer, owned by itself (each PC saves
        // its own printer); configurable even while the primary is remote.
        AddAction("طابعة هذا الكاشير", "This cashier's printer", "settings.manage", async () =>
        {
            var service = AppServices.Get<IApplicationSettingsService>();
            // Settings are reloaded into AppSettingsCache only when the dialog returns true; a
            // cancelled or closed dialog leaves the cache unchanged.
            if (new PrinterRoutesWindow(service, AppServices.Get<ICurrentUser>()) { Owner = this }.ShowDialog() == true)
            {
                await AppSettingsCache.LoadAsync(service);
            }
        });
        // The barcode-label printer is device-owned too (it powers
        // the hidden barcode search during a sale), so it is reachable here
        // while the primary is remote.
        AddAction("طابعة الباركود لهذا الجهاز", "This device's barcode printer", "settings.manage", async () =>
        {
            // Both device-level editors sign in centrally first, unlike the printer routes action
            // above, which works through the local settings service alone.
            await CentralClientRuntime.SignedInAsync();
            await BarcodePrinterSetup.ShowAsync(this);
        });
        AddAction("اختصارات لوحة المفاتيح", "Keyboard shortcuts", "settings.manage", async () =>
        {
            await CentralClientRuntime.SignedInAsync();
            await DeviceShortcuts.ShowEditorAsync(this);
        });
        // Per-workstation binary updates. The primary's badge is for
        // ITS own client; each cashier checks its own PC (manifest pin).
        AddAction("التحقق من التحديثات", "Check for updates", "settings.manage", CheckUpdatesAsync);
        // The primary's dashboard is the Workstation Settings hub
        // (themes and shortcuts live in its sidebar), so connection management
        // must be reachable by company administrators here too. It stays
        // unavailable on a permission snapshot, behind the verified pin.
        if (CashierConnectionAccessUi.Visible)
        {
            // Added only when CashierConnectionAccessUi.Visible is true; AddAction then also
            // checks cashiers.connection.manage, and ConnectionAsync checks access again on open.
            AddAction("إدارة اتصال الجهاز", "Manage device connection", "cashiers.connection.manage", ConnectionAsync);
        }
        AddAction("الترخيص والمميزات", "License and features", "", async () =>
        {
            // The refresh is awaited before GetStatus is read, so the summary is built after the
            // display state has been refreshed.
            await CentralClientRuntime.Display.RefreshAsync();
            var window = new Window
            {
                Title = UiLanguage.T("ترخيص الرئيسي والمميزات", "Primary license and features"),
                Owner = this,
                Width = 520,
                Height = 380,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new ScrollViewer
                {
                    Content = LicenseSummaryView.Create(AppServices.Get<ILicenseService>().GetStatus(), true),
                    Margin = new Thickness(20),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                }
            };
            window.ShowDialog();
        });
        AddAction("الدعم عن بُعد (AnyDesk)", "Remote support (AnyDesk)", "", () =>
        {
            // Only a non-empty message from RemoteSupport.Start replaces the status text;
            // otherwise the previous message stays.
            var message = RemoteSupport.Start(this);
            if (message.Length > 0)
            {
                status.Text = message;
            }
            return Task.CompletedTask;
        });
        AddAction("خروج المستخدم", "Sign out", "", async () =>
        {
            var client = CentralClientRuntime.Client;
            if (client is not null)
            {
                // Leaving is a definitive action like a sale: if its
                // delivery is not yet known, concluding it would let the
                // host keep a session this device can no longer drive.
                // Resolve the pending operation first.
                if (client.Pending is not null)
                {
                    // Throwing stops sign-out before any logout call. AddAction's handler shows
                    // the message and the user stays on the dashboard, still signed in.
                    throw new InvalidOperationException(UiLanguage.T(
                        "تحقق من نتيجة العملية المعلقة قبل الخروج.",
                        "Resolve the pending operation before signing out."));
                }
                // A failed central logout is only logged, so the local sign-out below still runs.
                try { await client.LogoutAsync(); } catch (Exception ex) { App.Log(ex); }
            }
            // The session monitor stops, the local sign-out runs, and the login window becomes the
            // application's main window before this window closes.
            EmployeeDeviceSessionMonitor.Stop();
            AppServices.Get<IAuthenticationService>().SignOut();
            var login = AppServices.Get<LoginWindow>(); System.Windows.Application.Current.MainWindow = login; login.Show(); Close();
        });
        Loaded += async (_, _) =>
        {
            // App.IsVisualCheck returns before any of the startup steps below, including the
            // automatic sale open.
            if (App.IsVisualCheck) return;
            var client = CentralClientRuntime.Client;
            if (client is null)
            {
                // Without a central client the dashboard only shows this notice and skips update
                // discovery, reminders and the automatic sale open.
                status.Text = UiLanguage.T("يلزم تسجيل الدخول إلى الكاشير الرئيسي أولًا.", "Sign in to the primary cashier first.");
                return;
            }
            // Lightweight update discovery: dedupe + throttle + backoff.
            CentralUpdateNotice.Request();
            // Phase 7B.2: the primary self-manages its licence, so the
            // remote employees' reminder comes from the companion host.
            if (!AppServices.Get<ICurrentUser>().HasPermission("sales.create"))
            {
                // Queued at ApplicationIdle so the reminder appears after loading finishes. It is
                // shown only to users without sales.create, who are not taken straight into the
                // sale window below.
                Dispatcher.BeginInvoke(
                    () => TrialPresentation.ShowReminder(this),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            // A reconciliation gate takes precedence over every entry route
            // here, including the automatic sale open, and
            // is resolved through the same shared state the POS window's
            // own LoadedAsync gate does.
            if (client.Pending is not null)
            {
                // A pending operation takes priority: the pending UI is shown and the sale window
                // is not opened automatically.
                CentralPendingUi.Show(this);
            }
            else if (AppServices.Get<ICurrentUser>().HasPermission("sales.create"))
            {
                // Users with sales.create go straight into the sale window; awaiting keeps this
                // handler running until OpenAsync's reopen loop ends.
                await OpenAsync<PosWindow>();
            }
        };
    }

    /// <summary>
    /// Lays out a header border docked at the top and the status line docked at the bottom. A
    /// vertically scrolling stack holds the three groups. DockPanel gives the remaining space to
    /// its last child, so the ScrollViewer is added after both docked parts.
    /// </summary>
    private void BuildDashboard(CentralSession session)
    {
        // Flow direction is fixed when the window is built; SwitchLanguage builds a new window
        // instead of flipping this one.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        // Resource references rather than fixed brushes let a theme change recolour this window
        // without rebuilding it.
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;
        var topPanel = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12)
        };
        topPanel.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        topPanel.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var topGrid = new Grid();
        // Column 0 takes the remaining width for the identity text, and column 1 sizes itself to
        // the clock and settings toolbar.
        topGrid.ColumnDefinitions.Add(new ColumnDefinition());
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topPanel.Child = topGrid;
        var identity = new DockPanel();
        topGrid.Children.Add(identity);
        // Same application icon as every other shell window (consistent
        // branding); the centred script mark stays the login watermark.
        var logo = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/SELVOBEX;component/Assets/selvobex-app-icon.png")),
            Width = 44,
            Height = 44,
            Margin = new Thickness(0, 0, 12, 0),
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        // The logo docks left, and the identity text, added last, fills the rest of the identity
        // row.
        DockPanel.SetDock(logo, Dock.Left);
        identity.Children.Add(logo);
        // Display-only: always the primary's latest shared snapshot, shown
        // as-is (never reformatted by a different client configuration).
        var identityText = new StackPanel();
        identity.Children.Add(identityText);
        identityText.Children.Add(new TextBlock
        {
            Name = "CompanionCompanyName", Text = session.CompanyName,
            FontWeight = FontWeights.SemiBold, FontSize = 18,
            TextWrapping = TextWrapping.Wrap
        });
        identityText.Children.Add(new TextBlock
        {
            Name = "CompanionBranchName",
            Text = UiLanguage.T("الفرع: ", "Branch: ") + session.BranchName
                + "  ·  " + UiLanguage.T("الجهاز: ", "Device: ") + session.TerminalName,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 3)
        });
        var employee = new TextBlock
        {
            Text = UiLanguage.T("الموظف: ", "Employee: ") + session.UserName,
            TextWrapping = TextWrapping.Wrap
        };
        employee.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        identityText.Children.Add(employee);
        // Primary operational affordance: reminders are an every-day,
        // high-frequency action, so they are always visible here instead
        // of hidden in the "more" menu (UX review).
        var toolbar = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toolbar, 1);
        topGrid.Children.Add(toolbar);
        // Manual reminders stay on the primary; this companion window
        // only consumes them and can never publish.
        var bell = new ReminderBell(this, AppServices.Provider, false);
        // The bell docks right, and the time panel added after it fills the toolbar's remaining
        // space.
        DockPanel.SetDock(bell, Dock.Right);
        toolbar.Children.Add(bell);

        var timePanel = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        toolbar.Children.Add(timePanel);
        var clock = new TextBlock
        {
            Name = "CompanionClock",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        var date = new TextBlock
        {
            Name = "CompanionDate",
            TextAlignment = TextAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        timePanel.Children.Add(clock);
        timePanel.Children.Add(date);
        // Invariant culture with explicit patterns, plus forced left-to-right flow, keeps digits
        // and separators identical in Arabic and English layouts; for example 9:05:07 shows as
        // 09:05:07.
        void ShowTime()
        {
            var now = RiyadhTime.Now;
            clock.Text = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            date.Text = now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }
        // Called once before the timer starts so the clock is not blank during the first second.
        ShowTime();
        clockTimer.Tick += (_, _) => ShowTime();
        clockTimer.Start();
        Closed += (_, _) => clockTimer.Stop();
        // Same palette as the primary dashboard: a language switch may
        // never alter an unrelated visual setting (UX review).
        var languageButton = new Button
        {
            Name = "CompanionLanguageButton",
            Content = UiLanguage.English ? "العربية" : "English",
            ToolTip = UiLanguage.T("تبديل لغة الواجهة", "Switch the interface language"),
            MinWidth = 0, MinHeight = 30, Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
        };
        UiStyle.SetIcon(languageButton, "refresh");
        // The click captures the constructor's session, so the replacement window is built from
        // the same session object.
        languageButton.Click += (_, _) => SwitchLanguage(session);
        var settingsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Replaces the top margin set in the initializer: inside the horizontal row the button
        // needs a gap on its right instead.
        languageButton.Margin = new Thickness(0, 0, 6, 0);
        settingsRow.Children.Add(languageButton);
        settingsRow.Children.Add(AppThemeMode.ToggleButton("CompanionNightButton"));
        var appearanceBtn = new Button
        {
            Content = UiLanguage.T("المظهر", "Appearance"),
            MinWidth = 0, MinHeight = 30,
            Margin = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(8, 2, 8, 2)
        };
        appearanceBtn.Click += (_, _) => AppearancePicker.Open(this);
        settingsRow.Children.Add(appearanceBtn);
        timePanel.Children.Add(settingsRow);
        DockPanel.SetDock(topPanel, Dock.Top);
        root.Children.Add(topPanel);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        var content = new StackPanel();
        // Disabling horizontal scrolling gives the wrap panels a bounded width, so their buttons
        // wrap into rows instead of extending sideways.
        root.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        // Group order sets display order. The panels are still empty here and are filled by the
        // constructor's Add calls after BuildDashboard returns.
        AddGroup(content, "العمليات اليومية", "Daily operations", actions);
        AddGroup(content, "المراجعة والتقارير", "Review and reports", reviewActions);
        AddGroup(content, "الخدمات", "Services", serviceActions);
    }

    /// <summary>
    /// Puts a heading and the given panel into a new section appended to groups. It resizes the
    /// panel's item width on every size change and hides the section when the panel has no buttons.
    /// </summary>
    private static void AddGroup(Panel groups, string ar, string en, WrapPanel panel)
    {
        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        section.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(ar, en),
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(14, 6, 14, 0)
        });
        section.Children.Add(panel);
        groups.Children.Add(section);
        // Fits as many columns of at least 220 as the width allows, then shares the width evenly.
        // For example, 700 gives 3 columns of 233.3, 400 gives 1 column of 400, and 150 gives 1
        // column raised to the 160 floor.
        panel.SizeChanged += (_, _) =>
        {
            const double minimumCardWidth = 220;
            var columns = Math.Max(1, (int)(panel.ActualWidth / minimumCardWidth));
            panel.ItemWidth = Math.Max(160, panel.ActualWidth / columns);
        };
        // A group disappears entirely once none of its buttons are visible
        // (permission-dependent items are added after the section is built).
        section.Loaded += (_, _) => section.Visibility = panel.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Matches exact permission strings first, then the Arabic license and sign-out labels, whose
    /// permission is empty. Everything else goes to daily actions; for example
    /// reports.operations.timeline goes to daily, while settings.manage goes to services.
    /// </summary>
    private Panel ActionPanel(string ar, string permission) =>
        permission is "reports.view" or "dashboard.balances" or "accounts.manage"
            ? reviewActions
            : permission is "settings.manage" or "cashiers.connection.manage"
              || ar is "الترخيص والمميزات" or "خروج المستخدم"
                ? serviceActions
                : actions;

    /// <summary>
    /// Builds a card-style button with an icon and a wrapping label and stores the permission in
    /// Tag. The icon comes from the update label first, then the permission, then the voucher word
    /// in the label, so the printer and shortcut buttons sharing settings.manage all get the print
    /// icon.
    /// </summary>
    private Button DashboardAction(string ar, string en, string permission)
    {
        var button = new Button
        {
            Tag = permission,
            ToolTip = UiLanguage.T(ar, en),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MinWidth = 160,
            MinHeight = 76,
            Margin = new Thickness(4),
            Padding = new Thickness(14, 10, 14, 10)
        };
        button.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        // The content is a panel rather than text, so the automation name supplies the localized
        // label to UI automation clients.
        AutomationProperties.SetName(button, UiLanguage.T(ar, en));
        var content = new DockPanel();
        var icon = new VisualIcon
        {
            Kind = ar == "التحقق من التحديثات" ? "settings"
                : permission switch
                {
                    "sales.create" => "cart",
                    "sales.history.view" => "receipt",
                    "shifts.manage" => "clock",
                    "reports.view" => "chart",
                    "dashboard.balances" => "bank",
                    "settings.manage" => "print",
                    "cashiers.connection.manage" => "settings",
                    _ => ar.Contains("سند") ? "receipt" : "action"
                },
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(VisualIcon.StrokeProperty, "PrimaryBrush");
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);
        content.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(ar, en),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Shortcut for actions that open a window of type T through OpenAsync under the given
    /// permission.
    /// </summary>
    private void Add<T>(string ar, string en, string permission) where T : Window =>
        AddAction(ar, en, permission, OpenAsync<T>);

    private void AddAction(string ar, string en, string permission, Func<Task> action)
    {
        // An empty permission skips this check, so callers that pass an empty string must gate the
        // button themselves before calling.
        if (permission.Length > 0 && !UiAccess.Allowed(AppServices.Get<ICurrentUser>(), permission)) return;
        var button = DashboardAction(ar, en, permission);
        ActionPanel(ar, permission).Children.Add(button);
        button.Click += async (_, _) =>
        {
            // The button stays disabled for the whole action, including any modal dialog it
            // awaits, so repeated clicks cannot start it twice. Finally re-enables it after
            // success, an exception or the pending early return, and exceptions become the status
            // text.
            button.IsEnabled = false;
            try
            {
                // A pending reconciliation gate precedes every dashboard
                // entry route, including the automatic sale open.
                if (CentralClientRuntime.Client?.Pending is not null)
                {
                    CentralPendingUi.Show(this);
                    return;
                }
                // Runs only when no operation is pending; otherwise the pending UI above is shown
                // instead.
                await action();
            }
            catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); }
            finally { button.IsEnabled = true; }
        };
    }

    /// <summary>
    /// Signs in centrally, then opens a window of type T from the container modally with this
    /// window as owner. For the sale window it prepares the barcode layout on every pass and loops
    /// while the closed window sets Reopen, passing that instance so the next one continues its
    /// layout.
    /// </summary>
    private async Task OpenAsync<T>() where T : Window
    {
        // Transparent sync + reconcile BEFORE the operational window opens
        // (no cashier logout). Layout preferences are resolved
        // from the primary here, after sync, not from the pre-sync cache.
        await CentralClientRuntime.SignedInAsync();
        // Request the barcode panel when the PRIMARY computer has a scanner
        // installed — never on a null/remote value (UX review).
        PosWindow? previous = null;
        // A window type other than the sale window leaves previous null, so the loop body runs
        // once.
        do
        {
            var window = AppServices.Get<T>();
            window.Owner = this;
            if (window is PosWindow sale)
            {
                var barcodeMode = await PosWindow.BarcodeLayoutAsync();
                sale.PrepareLayout(barcodeMode);
                if (previous is not null) sale.ContinueLayoutFrom(previous);
            }
            window.ShowDialog();
            // The loop ends when the closed window is not a sale window or its Reopen flag is
            // false.
            previous = window is PosWindow done && done.Reopen ? done : null;
        } while (previous is not null);
    }

    /// <summary>
    /// Checks settings.manage again at click time even though AddAction already gated the button;
    /// the thrown exception reaches the status line through AddAction's handler.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
        {
            throw new UnauthorizedAccessException();
        }
        // Shown before the await so the progress text is visible during the check; the result text
        // then overwrites it.
        status.Text = UiLanguage.T("جارٍ التحقق من تحديث هذا الجهاز…", "Checking this device for updates…");
        var info = await AppUpdater.CheckAsync();
        status.Text = info.IsAvailable
            ? UiLanguage.T("يتوفر الإصدار " + info.LatestVersion + ".", "Version " + info.LatestVersion + " is available.")
            : UiLanguage.T("هذا الجهاز يعمل بأحدث إصدار متاح.", "This device is running the latest available version.");
        // The prompt opens only after the status line already names the available version.
        if (info.IsAvailable) AppUpdater.Prompt(this, info);
    }

    /// <summary>
    /// Requires connection access, then shows a modal dialog whose disconnect button checks access
    /// again and refuses while the current user has an open shift.
    /// </summary>
    private async Task ConnectionAsync()
    {
        // Native permission gate first (C.4): this dialog is the sole path to
        // unpairing, so re-prove the grant now (sign-in-time claim can be
        // stale) and unpair only on the verified answer.
        await CashierConnectionAccessUi.RequireAsync();
        var dialog = new Window
        {
            Title = UiLanguage.T("إعدادات الاتصال", "Connection settings"), Owner = this,
            Width = 520, Height = 330, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        dialog.Content = panel;
        // base.Title is the company, branch and terminal text set in the constructor.
        panel.Children.Add(new TextBlock { Text = base.Title, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("لفصل هذا الجهاز، أقفل مناوَبته أولًا ثم عطّل مقعده من الرئيسي إذا لم تعد تحتاجه. تبقى السجلات والصندوق محفوظة.",
                "Before disconnecting this device, close its shift and disable its seat on the primary if no longer needed. Its records and drawer remain saved."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12)
        });
        var disconnect = new Button { Content = UiLanguage.T("فصل الاتصال والعودة للتشغيل المحلي", "Disconnect and return to local mode") };
        panel.Children.Add(disconnect);
        disconnect.Click += async (_, _) =>
        {
            try
            {
                // Access is checked again on every disconnect click, not only when the dialog
                // opens.
                await CashierConnectionAccessUi.RequireAsync();
                var me = AppServices.Get<ICurrentUser>().UserId!.Value;
                // Any open shift for the current user blocks disconnecting; the exception message
                // goes to the message box below.
                if (await AppServices.Get<IShiftService>().GetCurrentAsync(me) is not null)
                {
                    throw new InvalidOperationException(UiLanguage.T("أقفل المناوبة قبل فصل الجهاز.", "Close the shift before disconnecting."));
                }
                // Runs only after both checks pass. An exception from the checks or from these
                // calls is shown in a message box owned by the dialog, and the dialog stays open.
                CentralConnectionFiles.Disconnect();
                CompanyRuntime.RestartCurrent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(dialog, UiLanguage.Pick(ex.Message));
            }
        };
        dialog.ShowDialog();
    }

    /// <summary>Switches between Arabic/RTL and English/LTR while preserving
    /// the current employee session, remote client and company (UX review).</summary>
    internal void SwitchLanguage(CentralSession session)
    {
        // Flips and saves the language first, so the new window's constructor builds every label
        // and the flow direction in the new language.
        UiLanguage.Apply(!UiLanguage.English, save: true);
        // Actual sizes are used once the window has been laid out, falling back to the requested
        // Width and Height while ActualWidth or ActualHeight is 0.
        var replacement = new CentralCashierWindow(session)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Left,
            Top = Top,
            Width = ActualWidth > 0 ? ActualWidth : Width,
            Height = ActualHeight > 0 ? ActualHeight : Height,
            ShowInTaskbar = ShowInTaskbar
        };
        if (WindowState == WindowState.Maximized) replacement.WindowState = WindowState.Maximized;
        // Hands the main window role to the replacement before this one closes, but only when this
        // window held it.
        if (System.Windows.Application.Current.MainWindow == this) System.Windows.Application.Current.MainWindow = replacement;
        replacement.Show();
        // Closing raises Closed, which stops this window's clock timer, while the replacement runs
        // its own.
        Close();
    }
}
