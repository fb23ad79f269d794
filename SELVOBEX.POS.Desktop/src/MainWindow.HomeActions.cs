/*
 * The partial window builds and lays out the home dashboard in code on top of the XAML tree.
 * InstallCompactDashboardActions, PrioritizeHomeActions and InstallMoreHomeActions add, reorder
 * and redraw buttons in QuickActionsGrid. ApplyDashboardDensity and UpdateDashboardColumns write
 * the Dashboard.* window resources that those tile faces read through resource references, so
 * resizing or a density change restyles tiles without rebuilding them. The Install*Entry methods
 * add side buttons to StoreGroup or MoneyGroup, store them in fields that guard against adding
 * them twice, and subscribe to UiLanguage.Changed with an unsubscribe on Closed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Settings;
using System.Net.Http;
using SELVOBEX.POS.Application.Identity;
using System.Text.Json;
using SELVOBEX.POS.Domain.Identity;
using System.Threading.Tasks;
using SELVOBEX.POS.Infrastructure;
using SELVOBEX.POS.Application.Catalog;
using System.Windows.Interop;

using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Application.Abstractions;
namespace SELVOBEX.POS.Desktop;

public partial class MainWindow : Window
{
    private void ApplyDashboardDensity()
    {
        // Any size other than "Small" or "Large" gets the middle values in each ternary below.
        var small = InterfaceSettings.Size == "Small";
        var large = InterfaceSettings.Size == "Large";
        Resources["Dashboard.ActionHeight"] = large ? 98.0 : small ? 78.0 : 84.0;
        Resources["Dashboard.MetricHeight"] = large ? 74.0 : small ? 58.0 : 64.0;
        Resources["Dashboard.CompactTitleSize"] = large ? 17.0 : small ? 14.0 : 15.0;
        Resources["Dashboard.IconSize"] = large ? 36.0 : small ? 28.0 : 32.0;
        Resources["NavigationHeight"] = large ? 46.0 : 40.0;
        // Outside "Current" mode every size is scaled by the screen factor but kept at or above a
        // floor; with factor 0.8 a Large action height of 98 becomes 78.4, while a Small height of
        // 78 would give 62.4 and is raised to 72.
        if (ScreenLayoutSettings.Mode != "Current")
        {
            var factor = ScreenLayoutSettings.Factor(this);
            foreach (var item in new[] { ("Dashboard.ActionHeight",72.0), ("Dashboard.MetricHeight",54.0), ("Dashboard.CompactTitleSize",13.0), ("Dashboard.IconSize",24.0), ("NavigationHeight",36.0) })
                Resources[item.Item1] = Math.Round(Math.Max(item.Item2, (double)Resources[item.Item1] * factor), 1);
        }
        CustomizeDashboardButton.MinWidth = 32; CustomizeDashboardButton.MinHeight = 32;
        CustomizeDashboardButton.Width = CustomizeDashboardButton.Height = 34;
        foreach (var button in QuickActionsGrid.Children.OfType<Button>())
        if (button.Content is Grid grid)
        {
            // Only buttons whose content is a Grid, such as the faces built by
            // InstallCompactDashboardActions, reach this point; Single throws unless that Grid
            // holds exactly one TextBlock.
            var text = grid.Children.OfType<TextBlock>().Single();
            text.TextAlignment = TextAlignment.Center;
            // The three voucher tiles get their label replaced with the text for the current UI
            // language.
            if (button.Tag is string tag && tag is "quick.receipt" or "quick.payment" or "quick.expense")
                text.Text = tag == "quick.receipt" ? UiLanguage.T("سند قبض", "Receipt voucher") : tag == "quick.payment" ? UiLanguage.T("سند دفع", "Payment voucher") : UiLanguage.T("سند مصروف", "Expense voucher");
        }
    }
    private void UpdateDashboardColumns(double width)
    {
        // A zero or negative width, as reported before layout, leaves all resources unchanged.
        if (width <= 0) return;
        // At least nine tiles are assumed even when fewer are visible, so a few tiles don't
        // stretch across the whole width.
        var actions = Math.Max(9, QuickActionsGrid.Children.OfType<Button>().Count(x => x.Visibility == Visibility.Visible));
        var factor = ScreenLayoutSettings.Factor(this);
        var minimumTileWidth = 180 * factor;
        var maximumTileWidth = 190 * factor;
        // With width 1000 and factor 1: 1000/180 gives 5 columns, and 12 tiles give 3 rows.
        var columns = Math.Clamp((int)(width / minimumTileWidth), 1, 6);
        var rows = (actions + columns - 1) / columns;
        // The column count is then balanced to the rows: (12+2)/3 gives 4 columns of 3 instead of
        // 5, 5 and 2.
        var rowsPerColumn = Math.Max(1, (actions + rows - 1) / rows);
        var children = DashboardContent.Children;
        var quickIndex = children.IndexOf(QuickActionsSurface);
        var salesIndex = children.IndexOf(SalesSection);
        var sideBySide = width <= 800*ScreenLayoutSettings.Factor(this);
        // At widths up to 800 times the factor, the sales section goes before the quick actions,
        // otherwise after; it is moved only when the current order differs, so repeated resizes
        // don't churn the children.
        if (quickIndex >= 0 && salesIndex >= 0 && sideBySide != salesIndex < quickIndex)
        {
            children.Remove(SalesSection);
            children.Insert(children.IndexOf(QuickActionsSurface) + (sideBySide ? 0 : 1), SalesSection);
        }
        // اشغل المساحة المتاحة بوضوح: لا يتجاوز العرض العملي حتى في الشاشات العريضة.
        var cardWidth = Math.Max(0, Math.Min(width - 18, rowsPerColumn * maximumTileWidth));
        Resources["Dashboard.Columns"] = rowsPerColumn;
        Resources["Dashboard.ContentWidth"] = cardWidth;
        Resources["Dashboard.CardWidth"] = Math.Max(0, cardWidth / rowsPerColumn - 8);
        QuickActionsGrid.MaxWidth = double.PositiveInfinity;
        QuickActionsGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
    }
    private void InstallCompactDashboardActions()
    {
        // The customize button is detached first because an element can't be inserted into the
        // header while it still has a parent.
        var toolbar = (Panel)CustomizeDashboardButton.Parent;
        toolbar.Children.Remove(CustomizeDashboardButton);
        UiStyle.SetIcon(CustomizeDashboardButton, "");
        CustomizeDashboardButton.Padding = new Thickness(6);
        CustomizeDashboardButton.Content = new VisualIcon { Kind = "gear", Width = 18, Height = 18, Stroke = System.Windows.Media.Brushes.White };
        DockPanel.SetDock(CustomizeDashboardButton, Dock.Right); CustomizeDashboardButton.Margin = new Thickness(4,0,4,0); CustomizeDashboardButton.Background = System.Windows.Media.Brushes.Transparent; CustomizeDashboardButton.Foreground = System.Windows.Media.Brushes.White;
        // في التخطيط الموحد يكون العرض يسارًا: إبقاء الإعدادات أقصى اليسار قبل الإصدار والوقت.
        MainHeaderBar.Children.Remove(VersionText); MainHeaderBar.Children.Remove(HeaderClockHost);
        // The insert positions rely on the header keeping at least one child after the version
        // text and clock are removed.
        MainHeaderBar.Children.Insert(1, CustomizeDashboardButton); MainHeaderBar.Children.Insert(2, VersionText); MainHeaderBar.Children.Insert(3, HeaderClockHost);
        foreach (var (key, permission, label) in new[] { ("customers","customers.manage","Ui.Label359"), ("suppliers","suppliers.manage","Ui.Label361") })
        { var text=new TextBlock { FontWeight=FontWeights.SemiBold}; text.SetResourceReference(TextBlock.TextProperty, label); var button=new Button { Tag=key, Uid="quick."+key, Style=(Style)FindResource("QuickAction"), Content=new StackPanel { Children={ new VisualIcon { Kind=key=="customers" ? "users":"box", Stroke=(Brush)FindResource("PrimaryBrush") }, text } } }; UiAccess.SetPermission(button,permission); button.Click+=Navigation_Click; QuickActionsGrid.Children.Insert(key=="customers" ? 4 : 5, button); }
        foreach (var button in QuickActionsGrid.Children.OfType<Button>())
        if (button.Content is StackPanel panel)
        {
            var icon = panel.Children.OfType<VisualIcon>().First(); var label = panel.Children.OfType<TextBlock>().First();
            // Clearing the panel releases the icon and label so they can be added to the new face
            // Grid.
            panel.Children.Clear(); icon.SetResourceReference(FrameworkElement.WidthProperty,"Dashboard.IconSize"); icon.SetResourceReference(FrameworkElement.HeightProperty,"Dashboard.IconSize"); icon.Margin=new Thickness(0,0,0,5); icon.HorizontalAlignment=HorizontalAlignment.Center; icon.VerticalAlignment=VerticalAlignment.Center;
            // Buttons without a string Tag are tinted by their icon kind, so the switch mixes tag
            // keys and icon kinds; anything unmatched falls back to blue.
            var tag = button.Tag as string ?? icon.Kind;
            var tint = tag switch { "cart" => "#0F766E", "receipt" => "#4F46E5", "money" => "#2563EB", "products" or "box" => "#B45309", "customers" => "#0369A1", "suppliers" => "#7C3AED", "clock" => "#A16207", "chart" => "#0E7490", "settings" => "#526174", "quick.receipt" => "#15803D", "quick.payment" => "#C2410C", "quick.expense" => "#BE123C", "quick.transfers" => "#0F766E", "quick.accounts" => "#9333EA", "quick.dayboard" => "#B45309", _ => "#2563EB" };
            icon.Stroke=(Brush)new BrushConverter().ConvertFromString(tint);
            label.FontWeight=FontWeights.SemiBold; label.SetResourceReference(TextBlock.FontSizeProperty,"Dashboard.CompactTitleSize"); label.HorizontalAlignment=HorizontalAlignment.Center; label.VerticalAlignment=VerticalAlignment.Center; label.TextWrapping=TextWrapping.Wrap; label.MaxWidth=145;
            // رسم البطاقة كاملة داخل الزر نفسه يوسّع منطقة النقر بدل تتبّع من يمر بالمؤشر.
            var face = new Grid { IsHitTestVisible=false, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center };
            face.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto }); face.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });
            // Buttons whose content is already a Grid are skipped by the loop, so faces built
            // earlier are not rebuilt.
            Grid.SetRow(label,1); face.Children.Add(icon); face.Children.Add(label); button.Content=face;
        }
    }
#if false // duplicate: older InstallExpiryEntryAsync (AuthorizationSettings/ICurrentUser.RoleId exist nowhere); CreateExpiryNavAsync replaces it
    private async Task InstallExpiryEntryAsync()
    {
        var role = (await AuthorizationSettings.GetRolesAsync()).FirstOrDefault(x => x.Id == _currentUser.RoleId);
        // The entry appears only for a local client whose role has roles.manage after RoleDenies
        // and whose Arabic role name equals the fixed string.
        if (role is null || !role.HasPermission("roles.manage", RoleDenies) || role.NameAr != "مدير النظام" || CentralClientRuntime.IsRemote) return;
        _expiryNav = new Button { Name = "ExpiryNav", Style = (Style)FindResource("SideButton"), Content = UiLanguage.T("قرب انتهاء الصلاحية", "Near expiry") };
        UiStyle.SetIcon(_expiryNav, "clock");
        UiAccess.SetPermission(_expiryNav, "reports.view");
        // The dialog is modal, so the forced recount runs after it closes and shows any changes
        // made in it.
        _expiryNav.Click += async (_, _) => { new ExpiryAlertsWindow { Owner = this }.ShowDialog(); await CountExpiryAsync(true); };
        ((StackPanel)StoreGroup.Content).Children.Add(_expiryNav);
        UiLanguage.Changed += OnLanguageChanged; Closed += (_, _) => UiLanguage.Changed -= OnLanguageChanged;
    }
#endif

    private async Task CountExpiryAsync(bool now)
    {
#pragma warning disable CA1031
        // Unless forced, a recount runs at most once every two minutes.
        if (_expiryNav is null || !now && DateTime.UtcNow - _expiryCountedUtc < TimeSpan.FromMinutes(2)) return;
        // The timestamp is set before the await, so calls made while a count is still running are
        // skipped too.
        _expiryCountedUtc = DateTime.UtcNow;
        try
        {
            // Only alerts with stock still on the shelf are counted.
            var late = (await AppServices.Get<IStockExpiryService>().AlertsAsync(30)).Where(x => x.OnShelf > 0).ToList();
            var label = UiLanguage.T("قرب انتهاء الصلاحية", "Near expiry");
            // With three such alerts the button reads, for example, "Near expiry (3)".
            _expiryNav.Content = late.Count == 0 ? label : $"{label} ({late.Count})";
            if (late.Any(x => x.DaysLeft <= 0)) _expiryNav.Foreground = ThemeBrushes.Error;
            else _expiryNav.ClearValue(Control.ForegroundProperty);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
#pragma warning restore CA1031
    }
    private void InstallFigureDrill()
    {
        // Handlers are attached only once; later calls return here.
        if (_methodTiles.Count > 0) return;
        var tiles = new[] { (TodayCashText, PaymentMethod.Cash), (TodayCardText, PaymentMethod.Card), (TodayTransferText, PaymentMethod.Transfer) };
        for (var i = 0; i < tiles.Length; i++)
        {
            var (text, method) = tiles[i];
            // The clickable tile is the Border two levels above each figure's text; figures
            // without that structure are skipped.
            if (((FrameworkElement)text.Parent).Parent is not Border tile) continue;
            _methodTiles.Add((tile, method));
            // المربع كامل نقرة، ويعمل بالمفاتيح كأي عنصر تفاعلي.
            tile.MouseLeftButtonUp += (_, e) => { if (!FigureDrawers.CanExplainMethod) return; FigureDrawers.ShowTodayMethod(this, method); e.Handled = true; };
            // Enter and Space only arrive once RefreshFigureDrillHints has made the tile
            // focusable.
            tile.KeyDown += (_, e) => { if ((e.Key is Key.Enter or Key.Space) && FigureDrawers.CanExplainMethod) { FigureDrawers.ShowTodayMethod(this, method); e.Handled = true; } };
        }
        DashboardAccounts.MouseUp += DashboardAccount_MouseUp;
        DashboardAccounts.KeyDown += DashboardAccount_KeyDown;
    }
    private void RefreshFigureDrillHints()
    {
        // Cursor, focus, tooltip and help text are re-set from the current flags and language, so
        // this must run again after either one changes.
        var enabled = FigureDrawers.CanExplainMethod;
        foreach (var tile in _methodTiles)
        {
            tile.Tile.Cursor = enabled ? Cursors.Hand : null;
            tile.Tile.Focusable = enabled;
            // Any method other than Card or Transfer gets the cash tooltip.
            tile.Tile.ToolTip = enabled ? tile.Method switch { PaymentMethod.Card => UiLanguage.T("عرض فواتير الشبكة ومرتجعاتها اليوم", "Show today's card invoices and returns"), PaymentMethod.Transfer => UiLanguage.T("عرض الفواتير والمرتجعات المدفوعة بالتحويل اليوم", "Show today's invoices and returns paid by transfer"), _ => UiLanguage.T("عرض فواتير النقدي ومرتجعاته اليوم", "Show today's cash invoices and returns") } : null;
            AutomationProperties.SetHelpText(tile.Tile, enabled ? UiLanguage.T("يفتح المستندات خلف الرقم", "Opens the documents behind the figure") : "");
        }
        var accountsEnabled = FigureDrawers.CanExplainAccount;
        DashboardAccounts.Cursor = accountsEnabled ? Cursors.Hand : null;
        DashboardAccounts.ToolTip = accountsEnabled ? UiLanguage.T("انقر على حساب لعرض حركاته ومستنداتها", "Click an account for its movements and documents") : null;
    }

#if false // duplicate: older InstallFitmentEntryAsync (AuthorizationSettings/ICurrentUser.RoleId exist nowhere); InstallModelsEntry replaces it
    private async Task InstallFitmentEntryAsync()
    {
        var role = (await AuthorizationSettings.GetRolesAsync()).FirstOrDefault(x => x.Id == _currentUser.RoleId);
        // The entry needs only roles.manage after RoleDenies; it goes at index min(1, count), so
        // second in the store group or first if the group is empty, and the click checks
        // ProductModelsWindow.Allowed again.
        if (role is null || !role.HasPermission("roles.manage", RoleDenies)) return; _modelsNav = new Button { Name="ModelsNav", Style=(Style)FindResource("SideButton"), Content=UiLanguage.T("الموديلات والمقاسات","Models and sizes") }; UiStyle.SetIcon(_modelsNav, "box"); UiAccess.SetPermission(_modelsNav, "products.view|products.manage"); _modelsNav.Click += (_,_) => { if (ProductModelsWindow.Allowed(_currentUser)) new ProductModelsWindow { Owner=this }.ShowDialog(); }; var navIndex=Math.Min(1,((StackPanel)StoreGroup.Content).Children.Count); ((StackPanel)StoreGroup.Content).Children.Insert(navIndex,_modelsNav); UiLanguage.Changed += OnLanguageChanged; Closed += (_,_)=>UiLanguage.Changed-=OnLanguageChanged; }
#endif
    private void InstallModelsEntry()
    {
        // An existing models button or a remote client stops a second entry.
        if (_modelsNav != null || CentralClientRuntime.IsRemote) return;
        _modelsNav = new Button { Name="ModelsNav", Style=(Style)FindResource("SideButton"), Content=UiLanguage.T("الموديلات والمقاسات","Models and sizes") };
        UiStyle.SetIcon(_modelsNav, "box");
        UiAccess.SetPermission(_modelsNav, "products.view|products.manage");
        _modelsNav.Click += (_,_)=>{ if(ProductModelsWindow.Allowed(_currentUser)) new ProductModelsWindow { Owner=this }.ShowDialog(); };
        var storeItems = ((Panel)StoreGroup.Content).Children;
        storeItems.Insert(Math.Min(1, storeItems.Count), _modelsNav);
        UiLanguage.Changed+=ApplyModelsNavText; Closed+=(_,_)=>UiLanguage.Changed-=ApplyModelsNavText;
    }
    private void PrioritizeHomeActions()
    {
        // Only the first matching tier is used, so a user with roles.manage never gets the
        // accounts or sales ordering.
        var keys = _currentUser.HasPermission("roles.manage") ? new[] { "quick.dayboard", "quick.reports", "quick.sales" }
            : _currentUser.HasPermission("accounts.manage") ? new[] { "quick.finance", "quick.receipt", "quick.payment", "quick.reports" }
            : _currentUser.HasPermission("sales.create") ? new[] { "quick.sales", "quick.shifts", "quick.products" }
            : Array.Empty<string>();
        // Walking the keys in reverse while inserting each at index 0 leaves them first in their
        // listed order: sales, then reports, then dayboard gives dayboard, reports, sales.
        foreach (var key in Enumerable.Reverse(keys))
        {
            // A button matches by Uid or by Tag; keys with no matching button are ignored.
            var button = QuickActionsGrid.Children.OfType<Button>().FirstOrDefault(b => b.Uid == key || Equals(b.Tag, key));
            if (button is null) continue;
            QuickActionsGrid.Children.Remove(button);
            QuickActionsGrid.Children.Insert(0, button);
        }
    }

    private void InstallMoreHomeActions()
    {
        // One delegate collects every relabel closure, so a single Changed subscription updates
        // all titles.
        Action relabel=()=>{};
        foreach (var (key, icon, ar, en, permission, open) in new (string,string,string,string,string,Action)[]{("quick.transfers","refresh","التحويلات","Transfers","transfers.create",OpenTransfers),("quick.accounts","chart","شجرة الحسابات","Chart of accounts","accounts.manage",OpenChartOfAccounts),("quick.dayboard","clock","لوحة اليوم","Today's board","reports.view",OpenDayBoard),("quick.installments","calendar","التقسيط","Installments","installments.settle",OpenInstallmentSettlements)})
        {
            var title=new TextBlock { Text=UiLanguage.T(ar,en)};
            var dashboard=new Button { Name=key.Replace("quick.","Quick")+"Button", Tag=key, Style=(Style)FindResource("QuickAction"), Content=new StackPanel { Children={ new VisualIcon { Kind=icon }, title } } };
            UiAccess.SetPermission(dashboard,permission); dashboard.Click+=(_,_)=>open(); relabel+=()=>title.Text=UiLanguage.T(ar,en);
            // The instalments tile gets no side button; it is shown only if
            // InstallmentRegisterWindow.CanOpen allows it and goes right after the payment
            // voucher, which Single requires to exist exactly once.
            if (key=="quick.installments") { dashboard.Visibility=InstallmentRegisterWindow.CanOpen(_currentUser)?Visibility.Visible:Visibility.Collapsed; var paymentIndex=QuickActionsGrid.Children.IndexOf(QuickActionsGrid.Children.OfType<Button>().Single(x=>Equals(x.Tag,"quick.payment"))); QuickActionsGrid.Children.Insert(paymentIndex+1,dashboard); continue; }
            QuickActionsGrid.Children.Add(dashboard);
            // The button Name is chosen by key.
            var side=new Button { Name=key switch { "quick.accounts"=>"AccountsNav", "quick.transfers"=>"TransfersNav", _=>"DayBoardNav"}, Style=(Style)FindResource("SideButton"), Content=UiLanguage.T(ar,en)};
            UiStyle.SetIcon(side,icon); UiAccess.SetPermission(side,permission); side.Click+=(_,_)=>open(); relabel+=()=>side.Content=UiLanguage.T(ar,en);
            ((Panel)MoneyGroup.Content).Children.Insert(key switch { "quick.accounts"=>1, "quick.transfers"=>2, _=>3},side);
        }
        UiLanguage.Changed+=relabel; Closed+=(_,_)=>UiLanguage.Changed-=relabel;
    }
    /// <summary>
    /// The reports permission is checked again when the board opens.
    /// </summary>
    private void OpenDayBoard() { if(!_currentUser.HasPermission("reports.view")){MessageBox.Show(this,UiLanguage.T("ليست لديك صلاحية عرض التقارير.","You do not have permission to view reports.")); return;} new DayBoardWindow { Owner=this }.ShowDialog(); }
    // مدير النظام: حركة المستخدمين المسجلة; غير المسجلة بأي دور متاحة لمن يملك إدارة المستخدمين
    private void InstallEmployeeActivityEntry()
    {
        // An existing activity button or a remote client stops a second entry.
        if (_employeeActivityNav != null || CentralClientRuntime.IsRemote) return;
        _employeeActivityNav = new Button { Name="EmployeeActivityNav", Style=(Style)FindResource("SideButton"), Content=UiLanguage.T("حركات الموظفين","Employee activity") };
        UiStyle.SetIcon(_employeeActivityNav, "clock");
        UiAccess.SetPermission(_employeeActivityNav, "reports.view&users.manage");
        // EmployeeActivityWindow.Allowed is checked at click time as well as through the
        // permission set on the button.
        _employeeActivityNav.Click += (_,_)=>{ if(EmployeeActivityWindow.Allowed(_currentUser)) new EmployeeActivityWindow { Owner=this }.ShowDialog(); };
        ((Panel)MoneyGroup.Content).Children.Add(_employeeActivityNav);
        UiLanguage.Changed+=ApplyEmployeeActivityNavText; Closed+=(_,_)=>UiLanguage.Changed-=ApplyEmployeeActivityNavText;
    }
}
