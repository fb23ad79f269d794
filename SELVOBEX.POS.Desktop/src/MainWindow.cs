/*
 * Adds the runtime-built parts of the main till window: a clickable strip of today's takings per
 * device, extra side-menu buttons, regrouping of the side menu, modal openers for finance and
 * panel windows, and a three-column card of today's figures. Side buttons are created in code,
 * tagged with a permission and hooked to the static UiLanguage.Changed event, and that hook is
 * removed again on Closed. Most openers show a window modally and then start LoadDashboardAsync
 * without awaiting it, so the main view reloads once the window is shut. The today card is read on
 * a pool thread in its own DI scope, behind a semaphore, and a cancellation source per read
 * discards results that are no longer current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Builds the strip only on the first call and appends it to SalesSection. Every later call
    /// reuses the same TextBlock and only rewrites its text and visibility.
    /// </summary>
    private async Task LoadDayBoardStripAsync()
    {
        if (_dayBoardStrip is null)
        {
            _dayBoardStrip = new TextBlock
            {
                Name = "DayBoardStrip", Margin = new Thickness(6, 6, 6, 0), FontSize = 13,
                TextWrapping = TextWrapping.Wrap, Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = (Brush)FindResource("PrimaryDarkBrush")
            };
            _dayBoardStrip.MouseLeftButtonUp += (_, _) => OpenDayBoard();
            SalesSection.Children.Add(_dayBoardStrip);
        }
        // Hiding comes before every check, so each early return or caught exception leaves the
        // strip collapsed instead of showing figures from an earlier call.
        _dayBoardStrip.Visibility = Visibility.Collapsed;

        if (CentralClientRuntime.IsRemote || !_currentUser.HasPermission("reports.view")) return;
        try
        {
            // Both ends of the filter are the same local business date, so the board covers
            // exactly one trading day.
            var today = BusinessPeriod.Local(DateTime.UtcNow).Date;   // يوم العمل المحلي
            var board = await DayBoardQuery.ReadAsync(AppServices.Get<PosDbContext>(),
                new DayBoardFilter(today, today, null, null, null));
            // With zero or one device the method returns here and the strip stays collapsed.
            if (board.Devices.Count < 2) return;                      // لا مقارنة بجهازٍ واحد
            // Takes at most the first four devices, in the order the query returns them. A device
            // with an empty name is labelled Primary, and net uses N2, so 1234.5 shows as
            // "1,234.50".
            _dayBoardStrip.Text = UiLanguage.T("لوحة اليوم: ", "Today's board: ")
                + string.Join("   •   ", board.Devices.Take(4).Select(x =>
                    (x.Name.Length > 0 ? x.Name : UiLanguage.T("الرئيسي", "Primary"))
                    + " " + x.Net.ToString("N2") + " ⃁"));
            _dayBoardStrip.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
    }

    /// <summary>
    /// Goes through OpenFinancePage, which checks transfers.create before it shows page 1.
    /// </summary>
    private void OpenTransfers() => OpenFinancePage("transfers.create", 1);

    private void OpenInstallmentSettlements()
    {
        // A refusal from CanOpen returns silently, with no message and no dashboard reload.
        if (!InstallmentRegisterWindow.CanOpen(_currentUser)) return;
        InstallmentRegisterWindow.Open(this, _currentUser);
        _ = LoadDashboardAsync();
    }

    private void OpenChartOfAccounts()
    {
        // Missing accounts.manage returns silently. OpenFinancePage shows a message in the same
        // case.
        if (!_currentUser.HasPermission("accounts.manage")) return;
        new AccountChartWindow { Owner = this }.ShowDialog();
        _ = LoadDashboardAsync();
    }

    private void OpenFinancePage(string permission, int page)
    {
        // The only opener here that tells the user why nothing opened.
        if (!_currentUser.HasPermission(permission))
        { MessageBox.Show(this, UiLanguage.T("ليست لديك الصلاحية المطلوبة.", "Permission required.")); return; }
        // The window is resolved from the injected service provider and configured for one page
        // before ShowDialog, which blocks until the user closes it.
        var win = _services.GetRequiredService<FinanceWindow>();
        win.Owner = this;
        win.ConfigureSinglePage(page);
        win.ShowDialog();
        // The discard starts the reload without waiting for it. Exceptions it raises are not
        // observed at this point.
        _ = LoadDashboardAsync();
    }

    private async Task<bool> OpenSalesOnStartupAsync()
        => await UiSettings.Flag(_appSettings, "POS.OpenOnStartup", true);

    // مجموعات الجانب بترتيب موحّد: المبيعات، المخزون، المالية، التقارير، النظام، الخدمات.
    private Expander[] NavigationGroups() =>
        [SalesGroup, StoreGroup, MoneyGroup, ReportsGroup, SystemGroup, ServicesGroup];

    /// <summary>
    /// Collects every named Button from the six group panels and from the panel that holds
    /// StoreGroup, keyed by Name. Buttons with an empty Name are skipped. ToDictionary throws if
    /// two buttons share a Name.
    /// </summary>
    private void OrganizeNavigation()
    {
        var groups = NavigationGroups();
        var ungrouped = (Panel)StoreGroup.Parent;
        var buttons = groups.SelectMany(g => ((Panel)g.Content).Children.OfType<Button>())
            .Concat(ungrouped.Children.OfType<Button>()).Where(b => b.Name.Length > 0)
            .ToDictionary(b => b.Name);
        void Place(Expander target, params string[] names) => MoveNavButtons(target, names, buttons);
        // The buttons added by the install methods in this file (PriceCheckNav, ShelfLabelsNav,
        // RepairsNav, WarrantyNav, OperationTimelineNav) exist only if those methods ran before
        // this collection was built.
        Place(SalesGroup, "SalesHistoryNav", "PurchasesNav", "CustomersNav", "SuppliersNav");
        Place(StoreGroup, "ProductsNav", "ModelsNav", "CategoriesNav", "PriceCheckNav",
            "ShelfLabelsNav", "ExpiryNav", "FitmentNav");
        Place(MoneyGroup, "FinanceNav", "TransfersNav", "AccountsNav", "ShiftsNav");
        Place(ReportsGroup, "ReportsNav", "OperationTimelineNav", "DayBoardNav", "EmployeeActivityNav",
            "FiscalMonitorNav");
        Place(SystemGroup, "SettingsNav", "UsersNav", "LanguageNav");
        // RepairsNav and WarrantyNav are first inserted into StoreGroup by InstallServiceEntries
        // but are listed here under ServicesGroup.
        Place(ServicesGroup, "RepairsNav", "WarrantyNav", "SupportNav", "SelvobexAppsNav");
        ApplyDrawer();
    }

    private void InstallOperationTimelineEntry()
    {
        // When the central runtime lacks this feature, no button is created at all.
        if (!CentralClientRuntime.Supports("operations-timeline-v1")) return;
        var button = new Button { Name = "OperationTimelineNav", Style = (Style)FindResource("SideButton") };
        UiStyle.SetIcon(button, "clock");
        UiAccess.SetPermission(button, "reports.operations.timeline");
        var allowed = _currentUser.HasPermission("reports.operations.timeline");
        // Without the permission the button is both collapsed and disabled, so it cannot be
        // reached by keyboard either.
        button.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = allowed;
        void ApplyText() => button.Content = UiLanguage.T("خط العمليات", "Operations timeline");
        ApplyText();
        button.Click += (_, _) => OpenOperationTimeline();
        ((Panel)ReportsGroup.Content).Children.Add(button);
        // Re-applies the caption on each language switch. The handler is removed on Closed because
        // the static event would otherwise keep referencing this window.
        UiLanguage.Changed += ApplyText;
        Closed += (_, _) => UiLanguage.Changed -= ApplyText;
    }

    /// <summary>
    /// Windows opened from inside a panel should use this as owner, so they stack above the panel
    /// window instead of the main window.
    /// </summary>
    internal Window PanelOwner => _panelHost ?? this;
    /// <summary>
    /// Null whenever no panel window is open.
    /// </summary>
    internal Window? PanelWindowForCheck => _panelHost;

    /// <summary>
    /// Moves a panel from its place in the main window into a new owned window, runs load and shows
    /// the window. On close, the Closed handler puts the panel back where it was.
    /// </summary>
    private async Task ShowPanelWindowAsync(FrameworkElement panel, string name, string title, Func<Task> load)
    {
        _panelHost?.Close();                  // نافذة واحدة لكل لوحة

        // اللوحة تُنقل إلى نافذة الدمج ثم تُعاد إلى موقعها عند الإغلاق.
        var parent = (Panel)panel.Parent;
        // The index is taken before removal so the panel can return to the same slot. The panel
        // must leave its old parent before the Border can adopt it, because a WPF element has only
        // one logical parent.
        var index = parent.Children.IndexOf(panel);
        parent.Children.Remove(panel);
        panel.Visibility = Visibility.Visible;
        var frame = new Border { Padding = new Thickness(12), Child = panel, Background = Background };

        // Size follows the main window within fixed bounds. With ActualWidth 1000 the width is
        // 920, with 1400 it is capped at 1200, and with 700 it is raised to 760. Height clamps
        // ActualHeight-60 to 500..780.
        var host = new Window
        {
            Name = name, Title = title, Owner = this, Content = frame,
            Width = Math.Min(1200, Math.Max(760, ActualWidth - 80)),
            Height = Math.Min(780, Math.Max(500, ActualHeight - 60)),
            MinWidth = 640, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection, Icon = Icon, ShowInTaskbar = false
        };
        _panelHost = host;
        host.Closed += (_, _) =>
        {
            // Detaching the panel from the Border frees it to be inserted back into the original
            // parent.
            frame.Child = null;                            // لا تُفقد اللوحة مع إغلاق النافذة
            panel.Visibility = Visibility.Collapsed;
            // Math.Min keeps the index in range if the parent lost children meanwhile. Index 5
            // with 3 children inserts at position 3, the end.
            parent.Children.Insert(Math.Min(index, parent.Children.Count), panel);
            // Clears the field only if it still points to this host, so a newer host's reference
            // is not lost.
            if (ReferenceEquals(_panelHost, host)) _panelHost = null;
            _ = LoadDashboardAsync();                      // قد تكون اللوحة غيّرت إعدادات الرئيسية
        };
        // load runs before the window is shown. A failure is logged and reported, and the window
        // still opens with whatever the panel holds.
        try { await load(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }

        // In visual-check mode the host opens non-modally far off screen, so the method returns at
        // once. Otherwise ShowDialog blocks, and the awaiting caller resumes only after the window
        // closes.
        if (App.IsVisualCheck)
        { host.Left = -10000; host.Top = -10000; host.Show(); }
        else host.ShowDialog();
    }

    private void InstallPriceCheckEntry()
    {
        // The one guard covers both buttons, because shelf labels are always created in the same
        // call.
        if (_priceCheckNav is not null) return;
        _priceCheckNav = new Button { Name = "PriceCheckNav", Style = (Style)FindResource("SideButton"),
            Content = UiLanguage.T("فحص السعر", "Price check") };
        UiStyle.SetIcon(_priceCheckNav, "search");
        UiAccess.SetPermission(_priceCheckNav, "sales.create|products.view");
        _priceCheckNav.Click += (_, _) => OpenPriceCheck();
        var storeItems = ((Panel)StoreGroup.Content).Children;
        // Goes second in the store group, or first if the group is empty (Math.Min(1, 0) gives 0).
        storeItems.Insert(Math.Min(1, storeItems.Count), _priceCheckNav);

        // Created in every case, but inserted third only on a local client.
        _shelfLabelsNav = new Button { Name = "ShelfLabelsNav", Style = (Style)FindResource("SideButton"),
            Content = UiLanguage.T("ملصقات الرفوف", "Shelf labels") };
        UiStyle.SetIcon(_shelfLabelsNav, "print");
        UiAccess.SetPermission(_shelfLabelsNav, "products.view|products.manage");
        _shelfLabelsNav.Click += (_, _) =>
        {
            if (ShelfLabelsWindow.Allowed(_currentUser)) new ShelfLabelsWindow { Owner = this }.ShowDialog();
        };
        // «طباعة» المنتجات مشغّل محلي فقط: الملقّم لا يطبع.
        if (!CentralClientRuntime.IsRemote) storeItems.Insert(Math.Min(2, storeItems.Count), _shelfLabelsNav);

        // ApplyRetailNavText is expected to refresh these captions, since each Content above
        // is set only once.
        UiLanguage.Changed += ApplyRetailNavText;
        Closed += (_, _) => UiLanguage.Changed -= ApplyRetailNavText;
    }

    private void OpenPriceCheck()
    {
        if (!PriceCheckWindow.Allowed(_currentUser)) return;
        // Opens non-modally, so each click creates another window and no dashboard reload follows.
        new PriceCheckWindow { Owner = this }.Show();
    }

    private void InstallServiceEntries()
    {
        // Remote clients never get these entries, and the field guard stops a second install.
        if (_repairsNav is not null || CentralClientRuntime.IsRemote) return;
        _repairsNav = new Button
        {
            Name = "RepairsNav", Style = (Style)FindResource("SideButton"),
            Content = UiLanguage.T("الصيانة", "Repairs")
        };
        UiStyle.SetIcon(_repairsNav, "settings");
        UiAccess.SetPermission(_repairsNav,
            "repairs.receive|repairs.work|repairs.technicians.manage|repairs.policy.manage|repairs.reports.view");
        _repairsNav.Click += (_, _) =>
        {
            if (RepairOrdersWindow.Allowed(_currentUser)) new RepairOrdersWindow { Owner = this }.ShowDialog();
        };

        _warrantyNav = new Button
        {
            Name = "WarrantyNav", Style = (Style)FindResource("SideButton"),
            Content = UiLanguage.T("الضمان", "Warranty")
        };
        UiStyle.SetIcon(_warrantyNav, "shield");
        UiAccess.SetPermission(_warrantyNav, "sales.history.view");
        _warrantyNav.Click += (_, _) =>
        {
            if (WarrantyWindow.Allowed(_currentUser)) new WarrantyWindow { Owner = this }.ShowDialog();
        };

        // The anchor is the first store button tagged sales.history.view. Without one, the entries
        // go at the end.
        var items = ((Panel)StoreGroup.Content).Children;
        var anchor = items.OfType<Button>()
            .FirstOrDefault(x => UiAccess.GetPermission(x) == "sales.history.view");
        var insertAt = anchor is null ? items.Count : items.IndexOf(anchor) + 1;
        // Both inserts use the same index, so Repairs pushes Warranty down. With the anchor at 3,
        // insertAt is 4, Repairs ends at 4 and Warranty at 5.
        items.Insert(insertAt, _warrantyNav);
        items.Insert(insertAt, _repairsNav);

        UiLanguage.Changed += ApplyServiceNavText;
        Closed += (_, _) => UiLanguage.Changed -= ApplyServiceNavText;
    }

    // ===== وضع اليوم: شريط الحالة ولوحة الإحصاءات =====

    internal TodayPulse? LastPulse { get; private set; }

    /// <summary>
    /// Builds a new brush on each call. The cast throws if the string does not convert to a solid
    /// colour.
    /// </summary>
    private static Brush Hex(string hex) => (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Card with three star columns weighted 1.05 : 1.6 : 1.25. Of 390 px that gives roughly 105,
    /// 160 and 125 px, before the 18 px left margin on the second and third cells.
    /// </summary>
    private void InstallTodayPulse()
    {
        if (_pulse is not null) return;
        // The title texts are left empty here and filled by ApplyPulseLanguage, which runs once
        // below and again on each language change.
        var title = new TextBlock { FontSize = 13, Foreground = Hex("#5B6764") };
        var netPanel = new StackPanel { Children = { title, _pulseNet, _pulseChangeChip, _pulseCounts } };
        _pulseChangeChip.Child = _pulseChange;

        var barsTitle = new TextBlock { FontSize = 13, Foreground = Hex("#5B6764") };
        var legend = new TextBlock { FontSize = 11, Foreground = Hex("#5B6764"), Margin = new Thickness(0, 2, 0, 0) };
        var barsPanel = new StackPanel { Children = { barsTitle, _pulseBars, legend } };

        var topTitle = new TextBlock { FontSize = 13, Foreground = Hex("#5B6764") };
        var topPanel = new StackPanel { Children = { topTitle, _pulseTopRows, _pulseTopDetail } };

        _pulseCounts.Foreground = Hex("#33403D");
        _pulseTopDetail.Foreground = Hex("#5B6764");
        _pulseNet.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");

        var parts = new Grid();
        foreach (var weight in new double[] { 1.05, 1.6, 1.25 })
            parts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
        var cells = new FrameworkElement[] { netPanel, barsPanel, topPanel };
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i].Margin = new Thickness(i == 0 ? 0 : 18, 0, 0, 0);
            Grid.SetColumn(cells[i], i);
            parts.Children.Add(cells[i]);
        }

        _pulse = new Border { Name = "TodayPulse", Background = Brushes.White, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(4, 4, 4, 8), BorderBrush = Hex("#DCE7E3"), BorderThickness = new Thickness(1), Child = parts };
        _pulse.Cursor = System.Windows.Input.Cursors.Hand;
        // Focusable lets the Enter/Space handler below receive keys, so the card opens the
        // timeline from the keyboard as well as by click.
        _pulse.Focusable = true;
        _pulse.MouseLeftButtonUp += (_, _) => OpenOperationTimeline();
        _pulse.KeyDown += (_, e) => { if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space) { OpenOperationTimeline(); e.Handled = true; } };
        // LastPulse may be null here, for example before the first read or after a failure.
        _pulse.SizeChanged += (_, _) => DrawBars(LastPulse);                // يتكيّف مع عرض النافذة
        var texts = new PulseHandlers { owner = this, parts = parts, cells = cells, title = title, barsTitle = barsTitle, legend = legend, topTitle = topTitle };
        void ApplyPulseLanguage() => texts.ApplyTexts();
        ApplyPulseLanguage();
        UiLanguage.Changed += ApplyPulseLanguage;
        Closed += (_, _) => UiLanguage.Changed -= ApplyPulseLanguage;
        // Cancels any read in flight and disposes the gate, so no later read can wait on it.
        Closed += (_, _) => { _pulseRead?.Cancel(); _pulseRead = null; _pulseReadGate.Dispose(); };   // لا تُقرأ لوحة بعد الإغلاق
        // Placed second in SalesSection, or first if it is empty.
        SalesSection.Children.Insert(Math.Min(1, SalesSection.Children.Count), _pulse);
        InstallTileDrills();
    }

    /// <summary>
    /// Each call cancels the previous read, so only the newest refresh may paint the card. A hidden
    /// card also clears LastPulse.
    /// </summary>
    private async Task RefreshTodayPulseAsync(bool sectionShown)
    {
        if (_pulse is null) return;
        _pulseRead?.Cancel();                                            // قراءة لوحة قديمة لا تلوّن لوحة جديدة
        var visible = sectionShown && !CentralClientRuntime.IsRemote
            && _currentUser.HasPermission("dashboard.sales")
            && _currentUser.HasPermission("sales.history.view");
        _pulse.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        RefreshTileDrills();
        if (!visible) { LastPulse = null; return; }
        using var pending = new CancellationTokenSource();
        try
        {
            // Publishing this source lets the next refresh or window close cancel this read.
            _pulseRead = pending;
            // The user id is captured so a result can be dropped if another user signed in during
            // the await.
            var actor = _currentUser.UserId;
            try
            {
                // خيوط الخلفية لا تلمس عناصر WPF أبداً.
                var provider = AppServices.Provider;
                var pulse = await Task.Run(async () =>
                {
                    // The wait sits outside the try, so a wait cancelled here never calls Release
                    // on a slot it did not take. The semaphore lets reads run one at a time.
                    await _pulseReadGate.WaitAsync(pending.Token);
                    try
                    {
                        using var scope = provider.CreateScope();
                        return await TodayPulseQuery.ReadAsync(
                            scope.ServiceProvider.GetRequiredService<PosDbContext>(), pending.Token);
                    }
                    finally { _pulseReadGate.Release(); }
                }, pending.Token);
                // Drops the result if this read was cancelled, the user changed, or the window is
                // no longer loaded.
                if (pending.IsCancellationRequested || actor != _currentUser.UserId || !IsLoaded) return;
                ShowPulse(pulse);
            }
            catch (OperationCanceledException) when (pending.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                App.Log(ex);
                // The same staleness checks guard the error display, so an old failure cannot
                // blank a newer card.
                if (pending.IsCancellationRequested || actor != _currentUser.UserId || !IsLoaded) return;
                LastPulse = null;
                DashboardUnavailable(_pulseNet);
                _pulseCounts.Text = "";
                _pulseChangeChip.Visibility = Visibility.Collapsed;
                _pulseTopRows.Children.Clear();
                _pulseBars.Children.Clear();
                _pulseTopDetail.Text = "";
            }
        }
        finally { if (ReferenceEquals(_pulseRead, pending)) _pulseRead = null; }
    }

    private void ShowPulse(TodayPulse pulse)
    {
        LastPulse = pulse;
        DashboardReadSucceeded(_pulseNet);
        _pulseNet.Text = ShelfPricing.Money(pulse.NetToday);
        // نسبة المقارنة: قيمة صريحة موجبة/سالبة، لا حياد مصطنع.
        if (pulse.Change is { } change)
        {
            // Zero counts as up and shows a green ▲. The sign picks the arrow and colours, and the
            // magnitude uses P0 with invariant culture, so -0.08 reads "▼ 8 %".
            var up = change >= 0;
            _pulseChange.Text = (up ? "▲ " : "▼ ") + Math.Abs(change).ToString("P0", System.Globalization.CultureInfo.InvariantCulture)
                + UiLanguage.T("  عن أمس في مثل هذا الوقت", "  vs yesterday at this time");
            _pulseChange.Foreground = up ? Hex("#0E7060") : ThemeBrushes.Error;
            _pulseChangeChip.Background = up ? Hex("#E3F4EE") : Hex("#FDECEA");
            _pulseChange.FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            _pulseChangeChip.Visibility = Visibility.Visible;
        }
        else _pulseChangeChip.Visibility = Visibility.Collapsed;
        // Invoices use N0 and the average N2, so 1234 invoices averaging 56.7 read "1,234" and
        // "56.70".
        _pulseCounts.Text = UiLanguage.T($"{pulse.Invoices:N0} فاتورة  ·  متوسط الفاتورة {pulse.AverageInvoice:N2}",
            $"{pulse.Invoices:N0} invoices  ·  average {pulse.AverageInvoice:N2}");

        _pulseTopRows.Children.Clear();
        foreach (var item in pulse.TopItems)
        {
            // The tooltip carries the full name because the name cell may be cut with an ellipsis.
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 0), ToolTip = item.Name
                + UiLanguage.T($"\nالكمية الأساسية: {item.Quantity:0.##} • القيمة: {item.Total:N2}", $"\nBase quantity: {item.Quantity:0.##} • value: {item.Total:N2}") };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
            grid.Children.Add(new TextBlock { Text = item.Name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            // "0.##" drops trailing zeros: 3 shows "3", 2.5 shows "2.5", and 1.234 shows "1.23".
            var qty = new TextBlock { Text = item.Quantity.ToString("0.##"), FontSize = 11, TextAlignment = TextAlignment.Center };
            Grid.SetColumn(qty, 1);
            grid.Children.Add(qty);
            // Left-to-right flow keeps the digits right-aligned and in order in a right-to-left
            // window.
            var total = new TextBlock { Text = item.Total.ToString("N2"), FontSize = 11, TextAlignment = TextAlignment.Right, FlowDirection = FlowDirection.LeftToRight, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(total, 2);
            grid.Children.Add(total);
            _pulseTopRows.Children.Add(grid);
        }
        // An empty list gets one placeholder line instead of an empty column.
        if (pulse.TopItems.Count == 0) _pulseTopRows.Children.Add(new TextBlock { Text = UiLanguage.T("لا مبيعات صافية بعد", "No net sales yet"), FontSize = 12 });
        _pulseTopDetail.Text = UiLanguage.T("الصنف • الكمية الأساسية • القيمة بعد المرتجع", "Item • base quantity • value after returns");

        // The bars are drawn last, from the same pulse that was just stored in LastPulse, which
        // the SizeChanged handler also reuses.
        DrawBars(pulse);
    }
}
