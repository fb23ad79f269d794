/*
 * Builds and fills parts of the home dashboard: a dialog that totals the balances of checked
 * accounts, the account list in the user's saved order with group-total hints, status text for
 * each figure, today's sales and payment figures, and the header's command palette button and
 * theme toggle. Sales figures load through a fresh DI scope, and each query group updates or marks
 * unavailable only its own text blocks. _lastFigureRead keeps the last successful read time for
 * each block, so a later failure can show it. The palette takes its entries from visible,
 * permitted buttons in the window's logical tree. RefreshScreenSizing keeps the last sizing inputs
 * in _dashboardScreenSizing, so the layout is redone only when they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Opens a modal dialog that lists the dashboard accounts passing IsLiquidAccount as check
    /// boxes. It returns without a window when the user lacks the balances permission or when no
    /// account passes the filter.
    /// </summary>
    private void SelectedAccountsTotal_Click(object sender, RoutedEventArgs args)
    {
        if (!_currentUser.HasPermission("dashboard.balances")) return;
        var accounts = DashboardAccounts.Items.OfType<DashboardAccountView>().Where(IsLiquidAccount).ToList();
        if (accounts.Count == 0) return;
        var window = new Window { Owner = this, Title = UiLanguage.T("مجموع حسابات مختارة", "Total selected accounts"), FlowDirection = FlowDirection, Width = 510, Height = 440, MaxHeight = SystemParameters.WorkArea.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(16) };
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = UiLanguage.T("إغلاق", "Close"), IsCancel = true };
        var total = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(total);
        // The footer is added before the scroll viewer so DockPanel gives it the bottom slot. The
        // scroll viewer, added last, fills the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var list = new StackPanel();
        // Each check box is paired with the balance read when the dialog was built, so the total
        // does not follow a dashboard refresh made while the dialog is open.
        var checks = new List<(CheckBox Check, decimal Balance)>();
        foreach (var account in accounts)
        {
            var check = new CheckBox { Content = new TextBlock { Text = $"{account.Number}  {account.Name}   {account.Balance:N2} ⃁", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 3, 0, 3) };
            check.Checked += (_, _) => Update();
            check.Unchecked += (_, _) => Update();
            checks.Add((check, account.Balance));
            list.Children.Add(check);
        }
        // This first call makes the footer show a zero total with count 0 instead of staying
        // blank. For example, checking balances of 100.00 and 250.50 then shows 350.50 with (2).
        Update();
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        window.ShowDialog();
        void Update()
        {
            var selected = checks.Where(x => x.Check.IsChecked == true).ToList();
            total.Text = $"{UiLanguage.T("الإجمالي", "Total")}: {selected.Sum(x => x.Balance):N2} ︁    ({selected.Count})";
        }
    }
    /// <summary>
    /// Loads accounts from _finance, orders them by the saved profile order and attaches a group
    /// hint to each. Group totals are read from the local PosDbContext only when the client is not
    /// remote. Any failure other than OutOfMemoryException is logged and leaves the empty
    /// dictionary, so the list still loads without hints.
    /// </summary>
    private async Task<IReadOnlyList<DashboardAccountView>> DashboardAccountsAsync()
    {
        var accounts = await _finance.GetAccountsAsync(true);
        IReadOnlyDictionary<Guid, AccountGroupTotal> groups = new Dictionary<Guid, AccountGroupTotal>();
        try
        {
            if (!CentralClientRuntime.IsRemote) groups = await AccountHierarchyTotals.ParentsAsync(AppServices.Get<PosDbContext>());
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { App.Log(exception); }
        // The profile value is a comma-separated id list, and each id maps to its first position.
        // DistinctBy drops later duplicates, so ToDictionary cannot throw on them; for example,
        // "b,a,b" gives b→0 and a→1. A missing value splits into one empty entry, which matches no
        // Guid string.
        var order = (new PresentationProfile(_currentUser).Get("Home.AccountOrder") ?? "").Split(',').Select((id, index) => (id, index)).DistinctBy(x => x.id).ToDictionary(x => x.id, x => x.index);
        // Accounts missing from the saved order get int.MaxValue and sort after the listed ones.
        // OrderBy is stable, so among themselves they keep the order GetAccountsAsync returned.
        return accounts.OrderBy(a => order.GetValueOrDefault(a.Id.ToString(), int.MaxValue)).Select(a => { AccountGroupTotal total; return new DashboardAccountView(a.Id, a.Name, a.Balance, a.Number, groups.TryGetValue(a.Id, out total) ? GroupDetail(total, a.Type) : "") { Type = a.Type }; }).ToList();
    }
    /// <summary>
    /// Returns one hint line, or an empty string. When pending accounts exist, it shows Total +
    /// Pending, worded differently for cash and non-cash types. Otherwise it shows Total only when
    /// there are sub-accounts and Total differs from Direct. For example, Total 500, Pending 120
    /// and PendingAccounts 1 on a cash account give "With cashier drawers: 620.00".
    /// </summary>
    internal static string GroupDetail(AccountGroupTotal group, AccountType type = AccountType.Other) => group.PendingAccounts > 0 ? (type != AccountType.Cash ? UiLanguage.T($"بعد إقفال الكاشير: {group.Total + group.Pending:N2}", $"After cashier closing: {group.Total + group.Pending:N2}") : UiLanguage.T($"مع صناديق الكاشيرين: {group.Total + group.Pending:N2}", $"With cashier drawers: {group.Total + group.Pending:N2}")) : group.SubAccounts <= 0 || group.Total == group.Direct ? "" : UiLanguage.T($"مع الحسابات الفرعية: {group.Total:N2}", $"With sub-accounts: {group.Total:N2}");
    private void InstallDashboardRefreshMenu()
    {
        var refresh = new MenuItem { Name = "DashboardRefreshItem", Header = UiLanguage.T("تحديث", "Refresh") };
        // Exceptions are caught inside the async lambda because an event handler has no caller
        // that could observe them.
        refresh.Click += async (_, _) => { try { await LoadDashboardAsync(); } catch (Exception exception) when (exception is not OutOfMemoryException) { App.Log(exception); } };
        DashboardPanel.ContextMenu = new ContextMenu { Items = { refresh } };
        // The header is reset each time the menu opens, so it follows a language switch made after
        // installation.
        DashboardPanel.ContextMenuOpening += (_, _) => refresh.Header = UiLanguage.T("تحديث", "Refresh");
    }
    /// <summary>
    /// Finds the count block under OpenPurchaseRequestsText by name, or creates it on the first
    /// call, so repeated calls never add a second one. The cast requires that text's parent to be a
    /// Panel.
    /// </summary>
    private TextBlock OpenPurchaseRequestsDetail()
    {
        var parent = (Panel)OpenPurchaseRequestsText.Parent;
        if (parent.Children.OfType<TextBlock>().FirstOrDefault(t => t.Name == "OpenPurchaseRequestsCount") is { } created) return created;
        var detail = new TextBlock { Name = "OpenPurchaseRequestsCount", FontSize = 12, Opacity = .75, HorizontalAlignment = HorizontalAlignment.Center };
        parent.Children.Add(detail);
        return detail;
    }
    /// <summary>
    /// Records the success time that DashboardUnavailable shows later, and clears the tooltip left
    /// by an earlier failure.
    /// </summary>
    private void DashboardReadSucceeded(TextBlock field) { _lastFigureRead[field] = DateTime.Now; field.ToolTip = null; }
    private void ShowDashboardAmount(TextBlock field, decimal amount) { DashboardReadSucceeded(field); field.Text = $"{amount:N2} ⃁"; }
    /// <summary>
    /// Replaces each field's text with a failure note and puts the same note in its tooltip. The
    /// last successful read time is added only for fields that have one.
    /// </summary>
    private void DashboardUnavailable(params TextBlock[] fields)
    {
        foreach (var field in fields)
        {
            var detail = UiLanguage.T("تعذّر التحديث", "Refresh failed");
            if (_lastFigureRead.TryGetValue(field, out var read)) detail += "\n" + UiLanguage.T($"آخر قراءة {read:dd/MM HH:mm}", $"Last read {read:dd/MM HH:mm}");
            field.Text = detail; field.ToolTip = detail;
        }
    }
    // One failed count must not leave another count, or its amount, on its previous read: the
    // totals are separate questions, so one missing fails only the rows it feeds.
    private async Task LoadSalesFiguresAsync(Func<string, bool> shown)
    {
        // One scope and context serve both queries, which run one after the other because they are
        // awaited in turn. The scope is disposed when the method ends.
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // The first query runs when any of its three rows is shown, and it updates all three
        // together.
        if (shown("sales.total") || shown("sales.count") || shown("sales.returns"))
            try
            {
                var today = await TodayPulseQuery.TodaySalesTotalsAsync(db);
                ShowDashboardAmount(TodaySalesText, today.Total);
                ShowDashboardAmount(TodayReturnsText, today.Returns);
                // The invoice count is not an amount, so it skips ShowDashboardAmount but still
                // records the read time.
                DashboardReadSucceeded(InvoiceCountText); InvoiceCountText.Text = today.SalesCount.ToString("N0");
                ((TextBlock)((StackPanel)TodaySalesText.Parent).Children[0]).Text = UiLanguage.T("صافي مبيعات اليوم", "Today's net sales");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { App.Log(exception); DashboardUnavailable(TodaySalesText, TodayReturnsText, InvoiceCountText); }
        // Returns without the payment query when none of its rows is shown. The sales query above
        // has already finished or failed on its own.
        if (!shown("sales.cash") && !shown("sales.card") && !shown("sales.transfer")) return;
        try
        {
            var totals = await FigureBreakdownQuery.TodayPaymentTotalsAsync(db);
            // A payment method missing from the totals shows as 0.00, not as a failure.
            ShowDashboardAmount(TodayCashText, totals.GetValueOrDefault(Domain.Sales.PaymentMethod.Cash));
            ShowDashboardAmount(TodayCardText, totals.GetValueOrDefault(Domain.Sales.PaymentMethod.Card));
            ShowDashboardAmount(TodayTransferText, totals.GetValueOrDefault(Domain.Sales.PaymentMethod.Transfer));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { App.Log(exception); DashboardUnavailable(TodayCashText, TodayCardText, TodayTransferText); }
    }
    private void OpenPersonalAppearance_Click(object sender, RoutedEventArgs e) => AppearancePicker.Open(this);
    /// <summary>
    /// Adds the palette button and the theme toggle to the header only once; a non-null
    /// _paletteButton stops repeat calls. HomeCommands is registered as the palette's source of
    /// entries.
    /// </summary>
    private void InstallCommandPalette()
    {
        if (_paletteButton is not null) return;
        CommandPalette.Install(this, HomeCommands);
        var label = new TextBlock { Opacity = .9, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var keys = new Border { Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Name = "CommandPaletteKeys", Text = CommandPalette.GestureText, FontSize = 11, Foreground = Brushes.White, FlowDirection = FlowDirection.LeftToRight } };
        var content = new DockPanel { LastChildFill = true };
        var paletteIcon = new VisualIcon { Kind = "search", Width = 16, Height = 16, Stroke = Brushes.White, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(paletteIcon, Dock.Left);
        content.Children.Add(paletteIcon);
        DockPanel.SetDock(keys, Dock.Right); content.Children.Add(keys); content.Children.Add(label);
        _paletteButton = new Button { Name = "CommandPaletteButton", Content = content, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)), BorderBrush = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)), MinHeight = 36, Height = 38, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 8, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        _paletteButton.Click += (_, _) => { try { CommandPalette.ShowPalette(); } catch (Exception exception) when (exception is not OutOfMemoryException) { App.Log(exception); } };
        DockPanel.SetDock(_paletteButton, Dock.Right);
        // The button goes in just before PageTitle and the theme switch right after the button.
        // DockPanel lays children out in order, so both take their right-docked slots ahead of the
        // title.
        MainHeaderBar.Children.Insert(MainHeaderBar.Children.IndexOf(PageTitle), _paletteButton);
        var themeSwitch = AppThemeMode.ToggleButton("MainNightButton");
        themeSwitch.Foreground = Brushes.White; themeSwitch.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
        themeSwitch.BorderBrush = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255));
        themeSwitch.Height = 38; themeSwitch.Margin = new Thickness(0, 0, 4, 0);
        DockPanel.SetDock(themeSwitch, Dock.Right);
        MainHeaderBar.Children.Insert(MainHeaderBar.Children.IndexOf(_paletteButton) + 1, themeSwitch);
        // Sets the label and tooltip text, and hides the gesture box when there are no key
        // bindings. It runs now and again on each language or gesture change, and it is
        // unsubscribed on Closed.
        void Language() { label.Text = UiLanguage.T("بحث وأوامر", "Search and commands"); _paletteButton.ToolTip = UiLanguage.T("بحث وأوامر", "Search and commands"); keys.Visibility = CommandPalette.Bindings.Count == 0 ? Visibility.Collapsed : Visibility.Visible; }
        Language(); UiLanguage.Changed += Language; CommandPalette.GestureChanged += Language;
        Closed += (_, _) => { UiLanguage.Changed -= Language; CommandPalette.GestureChanged -= Language; };
        // The button width is 48% of the header width, clamped to 230–560. A 1000 header gives
        // 480, 1400 gives 560, and 400 gives 230, which is below 300 and so hides the keys. The
        // keys come back at 300 or more only if bindings exist.
        MainHeaderBar.SizeChanged += (_, _) => { _paletteButton.Width = Math.Clamp(MainHeaderBar.ActualWidth * .48, 230, 560); if (keys.Visibility == Visibility.Visible && _paletteButton.Width < 300) keys.Visibility = Visibility.Collapsed; else if (CommandPalette.Bindings.Count > 0 && _paletteButton.Width >= 300) keys.Visibility = Visibility.Visible; };
    }
    /// <summary>
    /// Builds palette entries from buttons styled SideButton or QuickAction, skipping those that
    /// are hidden, disabled, gated by the tax feature or not permitted. Captions are deduplicated
    /// after CommandPalette.Normalize, so the first button found wins. Running an entry raises the
    /// button's Click event, so it does exactly what the button's handler does.
    /// </summary>
    private IReadOnlyList<PaletteItem> HomeCommands()
    {
        var items = new List<PaletteItem>();
        var seen = new HashSet<string>();
        var area = UiLanguage.T("الصفحات والإجراءات", "Pages and actions");
        foreach (var button in Logical<Button>(this))
        {
            // Styles are compared by reference against the resolved resources.
            if (button.Style != TryFindResource("SideButton") && button.Style != TryFindResource("QuickAction")) continue;
            if (button.Visibility != Visibility.Visible || !button.IsEnabled) continue;
            if (UiAccess.GetTaxFeature(button) && !TrialPresentation.TaxAllowed) continue;
            var permission = UiAccess.GetPermission(button);
            if (permission.Length > 0 && !UiAccess.Allowed(_currentUser, permission)) continue;
            var text = Caption(button);
            if (string.IsNullOrWhiteSpace(text) || !seen.Add(CommandPalette.Normalize(text))) continue;
            var icon = UiStyle.GetIcon(button);
            // When no icon is set, the first VisualIcon inside the button supplies it, and
            // "action" is the last fallback.
            if (string.IsNullOrWhiteSpace(icon)) icon = Logical<VisualIcon>(button).FirstOrDefault()?.Kind ?? "action";
            var target = button;
            items.Add(new(area, icon, text, "", () => target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, target)), button.Tag as string ?? ""));
        }
        // The two figure entries are added only when FigureDrawers.CanExplainMethod is true. Their
        // last argument fills the slot that button entries fill from Tag.
        if (FigureDrawers.CanExplainMethod)
        {
            var figures = UiLanguage.T("أرقام اليوم", "Today's figures");
            items.Add(new(figures, "money", UiLanguage.T("الشبكة اليوم", "Card today"), UiLanguage.T("الفواتير والمرتجعات التي كوّنت الرقم", "Invoices and returns behind the figure"), () => FigureDrawers.ShowTodayMethod(this, Domain.Sales.PaymentMethod.Card), "شبكه بطاقه مدى card"));
            items.Add(new(figures, "money", UiLanguage.T("النقدي اليوم", "Cash today"), UiLanguage.T("الفواتير والمرتجعات التي كوّنت الرقم", "Invoices and returns behind the figure"), () => FigureDrawers.ShowTodayMethod(this, Domain.Sales.PaymentMethod.Cash), "نقد كاش cash"));
        }
        return items;
    }
    /// <summary>
    /// Joins the non-blank TextBlock texts of a panel with spaces. Content of any other kind yields
    /// an empty string, which HomeCommands skips.
    /// </summary>
    private static string Caption(Button button) => button.Content switch { string text => text, Panel panel => string.Join(" ", Logical<TextBlock>(panel).Select(x => x.Text).Where(x => !string.IsNullOrWhiteSpace(x))).Trim(), TextBlock text => text.Text, _ => "" };
    /// <summary>
    /// Walks the tree depth-first in pre-order and still descends into a match, so matches nested
    /// inside matches are also returned.
    /// </summary>
    private static IEnumerable<T> Logical<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T match) yield return match;
            foreach (var descendant in Logical<T>(child)) yield return descendant;
        }
    }
    /// <summary>
    /// The tuple compares all four inputs, so density and columns are recomputed only when the
    /// factor, size, touch mode or exact mode changed. The sidebar width is applied again only
    /// while the menu is open.
    /// </summary>
    internal void RefreshScreenSizing()
    {
        var factor = ScreenLayoutSettings.Factor(this);
        var size = InterfaceSettings.Size;
        var touch = TouchModeCheck.IsChecked == true;
        var exact = ScreenLayoutSettings.Mode != "Current";
        var state = (factor, size, touch, exact);
        // Exact pixels scale the whole dashboard, so an unchanged choice must not redo the layout.
        if (_dashboardScreenSizing == state) return;
        _dashboardScreenSizing = state;
        ApplyDashboardDensity();
        if (_menuOpen) SideColumn.Width = new GridLength(NavigationSidebarWidth);
        UpdateDashboardColumns(DashboardPanel.ActualWidth);
    }
}
