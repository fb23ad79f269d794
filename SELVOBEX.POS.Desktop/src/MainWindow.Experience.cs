/*
 * Drives the main window's dashboard, navigation and list actions. A daily net-sales bar chart is
 * built into _pulseBars, and dashboard figures are wired to drill-down drawers. Expanded
 * navigation groups close the others, and the menu, partner buttons and licence label are
 * relabelled when the language changes. Loading the window applies saved preferences, queues
 * licence and backup reminders, can open the sales screen, then loads the dashboard. Customer,
 * supplier, product and stock actions check permissions, open a dialog from the service provider
 * and reload their list only when the dialog reports success.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Persistence.Services;
namespace SELVOBEX.POS.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the chart from scratch on every call, one grid column per day. The chart height
    /// minus 30 (two 15-unit label rows) is split into a positive area above the zero line and a
    /// negative area below it, in the ratio of the largest gain to the largest loss.
    /// </summary>
    private void DrawBars(TodayPulse pulse)
    { _pulseBars.Children.Clear(); _pulseBars.ColumnDefinitions.Clear();
        var days=pulse.Days;
        // mx is never below 1, so the divisions below cannot divide by zero when every day is zero
        // or negative.
        var mx=Math.Max(1m,days.Count==0?0:days.Max(x=>Math.Max(0,x.Net)));
        // mn is never above 0, so mx-mn is always at least 1.
        var mn=days.Count==0?0m:Math.Min(0m,days.Min(x=>x.Net));
        // Worked example: Height 130 leaves 100; with mx=300 and mn=-100, top=100*300/400=75 and
        // bottom=25. With no losing day mn=0, so top takes all 100 and bottom is 0.
        var top=(_pulseBars.Height-30)*(double)(mx/(mx-mn));
        var bottom=_pulseBars.Height-30-top;
        for(var i=0;i<days.Count;i++){var d=days[i];_pulseBars.ColumnDefinitions.Add(new ColumnDefinition());
            // Labels go by position, not by date: the first entry is called Today and the second
            // Yesterday; later entries show month/day.
            var label=i==0?UiLanguage.T("اليوم","Today"):i==1?UiLanguage.T("أمس","Yesterday"):d.Date.ToString("MM/dd",CultureInfo.InvariantCulture);
            var tip=d.Date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+UiLanguage.T($"\nصافي المبيعات: {d.Net:N2}\nالفواتير: {d.Invoices:N0}",$"\nNet sales: {d.Net:N2}\nInvoices: {d.Invoices:N0}");
            // Each day column has four rows: value label (15), positive area (top), negative area
            // (bottom) and day label (15). Its flow direction is forced left-to-right whatever the
            // window's direction.
            var col=new Grid{Name="PulseDay"+i,Margin=new Thickness(2,0,2,0),ToolTip=tip, FlowDirection=FlowDirection.LeftToRight};col.RowDefinitions.Add(new RowDefinition{Height=new GridLength(15)});col.RowDefinitions.Add(new RowDefinition{Height=new GridLength(top)});col.RowDefinitions.Add(new RowDefinition{Height=new GridLength(bottom)});col.RowDefinitions.Add(new RowDefinition{Height=new GridLength(15)});
            // The value is printed with the invariant culture, and losses use the error brush.
            col.Children.Add(new TextBlock{Text=d.Net.ToString("0.##",CultureInfo.InvariantCulture),FontSize=10,TextAlignment=TextAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis,Foreground=d.Net<0?ThemeBrushes.Error:Hex("#33403D")});
            // A gain rises from the bottom of row 1 at top*Net/mx, and a loss hangs from the top
            // of row 2 at bottom*Net/mn. With the numbers above, Net=150 gives 75*150/300=37.5 and
            // Net=-50 gives 25*(-50)/(-100)=12.5. mn is only used when Net is negative, so it is
            // then below zero. Today's bar gets the darker fill.
            var bar=new Rectangle{Height=d.Net>=0?top*(double)(d.Net/mx):bottom*(double)(d.Net/mn),VerticalAlignment=d.Net>=0?VerticalAlignment.Bottom:VerticalAlignment.Top,Fill=d.Net<0?ThemeBrushes.Error:(i==0?Hex("#0E7060"):Hex("#8DAFA7")),Margin=new Thickness(4,0,4,0),RadiusX=2,RadiusY=2};Grid.SetRow(bar,d.Net>=0?1:2);col.Children.Add(bar);
            // A one-unit line at the foot of the positive row draws the zero baseline.
            var bot=new Border{Height=1,Background=Hex("#CCD9D4"),VerticalAlignment=VerticalAlignment.Bottom};Grid.SetRow(bot,1);col.Children.Add(bot);
            var t=new TextBlock{Text=label,FontSize=10,TextAlignment=TextAlignment.Center,Foreground=Hex("#5B6764")};Grid.SetRow(t,3);col.Children.Add(t);Grid.SetColumn(col,i);_pulseBars.Children.Add(col);
        }
    }
    // Makes today's figures clickable: hover marks the tile's border, a hand cursor marks it
    // clickable, and a click drills into the documents behind that number.
    private void InstallTileDrills()
    {
        // Each call pairs a figure with an availability check, the drawer to open, and an Arabic
        // and an English tip. Sales, returns and invoice count share the sales check.
        AddTileDrill(TodaySalesText,()=>FigureDrawers.CanExplainMethod,()=>FigureDrawers.ShowTodaySales(this),"انقر لعرض فواتير اليوم ومرتجعاته","Click for today's invoices and returns");
        AddTileDrill(TodayReturnsText,()=>FigureDrawers.CanExplainMethod,()=>FigureDrawers.ShowTodaySales(this,true),"انقر لعرض مرتجعات اليوم وفواتيرها الأصلية","Click for today's returns and their invoices");
        AddTileDrill(InvoiceCountText,()=>FigureDrawers.CanExplainMethod,()=>FigureDrawers.ShowTodaySales(this),"انقر لعرض فواتير اليوم","Click for today's invoices");
        AddTileDrill(TodayPurchasesText,()=>FigureDrawers.CanExplainPurchases,()=>FigureDrawers.ShowTodayPurchases(this),"انقر لعرض مشتريات اليوم ومرتجعاتها","Click for today's purchases and returns");
        AddTileDrill(PurchaseInvoiceCountText,()=>FigureDrawers.CanExplainPurchases,()=>FigureDrawers.ShowTodayPurchases(this),"انقر لعرض فواتير الشراء اليوم","Click for today's purchase invoices");
        AddTileDrill(TodayExpensesText,()=>FigureDrawers.CanExplainExpenses,()=>FigureDrawers.ShowTodayExpenses(this),"انقر لعرض مصروفات اليوم","Click for today's expenses");
        AddTileDrill(LowStockText,()=>FigureDrawers.CanExplainStock,()=>FigureDrawers.ShowLowStock(this),"انقر لعرض الأصناف المنخفضة","Click for the low-stock items");
        // Hover handlers go on every border card in the metrics panel, whether or not it has a
        // drill.
        foreach(var card in DashboardMetrics.Children.OfType<Border>())
        {
            // The card's own border brush is remembered on hover and restored when the pointer
            // leaves, so the accent colour comes back unchanged.
            card.MouseEnter+=(_,_)=>
            {
                // Only a card currently showing the hand cursor is highlighted, so cards whose
                // drill is unavailable stay plain.
                if(ReferenceEquals(card.Cursor,Cursors.Hand))
                {
                    TileHover.RememberBorder(card,card.BorderBrush);
                    card.SetResourceReference(Border.BorderBrushProperty,"PrimaryBrush");
                }
            };
            card.MouseLeave+=(_,_)=>
            {
                // TakeBorder gives null when nothing was remembered, and the brush is then left as
                // it is. The effect is cleared in every case.
                var restored=TileHover.TakeBorder(card);
                if(restored is not null){card.BorderBrush=restored;}
                card.Effect=null;
            };
        }
    }
    /// <summary>
    /// Re-evaluates each availability check. An unavailable tile loses its hand cursor, keyboard
    /// focus and tooltip. Tips are translated again on every call, so a call after a language
    /// switch updates them.
    /// </summary>
    private void RefreshTileDrills()
    {
        foreach(var(card,enabled,_,tipArabic,tipEnglish)in _tileDrills)
        {
            var on=enabled();
            card.Cursor=on?Cursors.Hand:null;card.Focusable=on;
            card.ToolTip=on?UiLanguage.T(tipArabic,tipEnglish):null;
        }
    }
    private void TrialActivation_Click(object sender,RoutedEventArgs e)
        => TrialPresentation.UpdateLicense(this);

    /// <summary>
    /// The report window is resolved from the service provider, set to the inventory report and
    /// shown modally over the panel owner.
    /// </summary>
    private void InventoryReport_Click(object sender, RoutedEventArgs e)
    {var w=_services.GetRequiredService<ReportsWindow>();w.Owner=PanelOwner;w.Configure(ReportKind.Inventory);w.ShowDialog();}

    private async void EditPartner_Click(object sender, RoutedEventArgs e)
    {
        // With no partner selected the click does nothing.
        if(PartnersGrid.SelectedItem is not PartnerListItem partner){return;}
        // Any mode other than "customers" is treated as suppliers, both for the permission and for
        // the dialog.
        var customers=_partnerMode=="customers";
        if(!_currentUser.HasPermission(customers?"customers.manage":"suppliers.manage"))
        {
            MessageBox.Show(UiLanguage.T("ليست لديك الصلاحية","Permission required"));return;
        }
        var dialog=_services.GetRequiredService<PartnerDialog>();
        dialog.ConfigureForEdit(customers,partner.Id);
        dialog.Owner=PanelOwner;
        // The list is reloaded only when the dialog returns true; a cancel leaves the grid as it
        // was.
        if(dialog.ShowDialog()==true)
        {
            await LoadPartnersAsync();
        }
    }

    private async void PartnerStatement_Click(object sender, RoutedEventArgs e)
    {
        // This handler tests for "suppliers", so any other mode is treated as customers.
        var suppliers=_partnerMode=="suppliers";
        if(PartnersGrid.SelectedItem is not PartnerListItem partner)
        {
            MessageBox.Show("اختر العميل أو المورد.");return;
        }
        try
        {
            var documents=_services.GetRequiredService<IDocumentService>();
            var rows=await documents.PartnerStatementAsync(suppliers,partner.Id);
            // The title states which side a positive balance means: owed to the supplier, or owed
            // by the customer.
            var title="كشف حساب "+partner.Name+" — الرصيد الموجب: "+(suppliers?"مستحق للمورد":"مطلوب من العميل");
            new LedgerWindow(title,rows){Owner=PanelOwner}.ShowDialog();
        }catch(Exception ex){MessageBox.Show(ex.Message);}
    }
    /// <summary>
    /// Gate checked at load, together with the sales permission and the startup setting, before the
    /// sales screen opens on its own.
    /// </summary>
    internal bool AllowStartupSales{get;set;}
    // Only one navigation group is open at a time, so the group that was asked for starts at the
    // top of the navigation area.
    private void DrawerGroup_Expanded(object sender,RoutedEventArgs e)
    {
        // Only an expander's own Expanded event counts; events bubbling up from elements inside
        // a group are ignored.
        if(!ReferenceEquals(sender,e.OriginalSource)){return;}
        foreach(var group in NavigationGroups())
        {
            // Collapsing the other groups raises Collapsed, not Expanded, so this loop does not
            // re-enter the handler.
            if(!ReferenceEquals(group,sender)){group.IsExpanded=false;}
        }
    }
    /// <summary>
    /// Relabels first, then reloads products and the dashboard one after the other so that their
    /// text follows the new language.
    /// </summary>
    private async void LanguageChanged()
    {
        _quickProducts.Content=UiLanguage.T("إضافة سريعة","Quick entry");
        LabelProductKindFilter();
        ApplyDrawer();ApplyDashboardDensity();UpdatePartnerButtons();
        await LoadProductsAsync();await LoadDashboardAsync();
    }
    /// <summary>
    /// Flips between Arabic and English and persists the choice.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)=>UiLanguage.Apply(!UiLanguage.English,save:true);
    private void OpenSelvobexApps_Click(object sender, RoutedEventArgs e)
        =>new SelvobexAppsWindow{Owner=this}.ShowDialog();
    private void ApplyDrawer()
    {
        // Each navigation group gets its Arabic and English header from this table.
        foreach(var(group,arabic,english)in new[]{(SalesGroup,"الفواتير والعملاء","Invoices and customers"),(StoreGroup,"الأصناف والمخزون","Items and inventory"),
            (MoneyGroup,"الحسابات والورديات","Accounts and shifts"),(ReportsGroup,"التقارير","Reports"),
            (SystemGroup,"الإعدادات والإدارة","Settings and administration"),(ServicesGroup,"خدمات أخرى","Other services")})
        {
            group.Header=UiLanguage.T(arabic,english);
            // A group stays visible if any child element has no permission tag or has one the
            // current user holds. It collapses only when every child is restricted and denied.
            group.Visibility=((Panel)group.Content).Children.OfType<FrameworkElement>().Any(x=>{var p=UiAccess.GetPermission(x);return string.IsNullOrEmpty(p)||UiAccess.Allowed(_currentUser,p);})?Visibility.Visible:Visibility.Collapsed;
        }
        // The button shows the name of the other language, the one a click switches to.
        LanguageNav.Content=UiLanguage.English?"العربية":"English";
        SupportNav.Content=UiLanguage.T("الدعم والمساعدة","Support and help");SelvobexAppsNav.Content=UiLanguage.T("تطبيقات SELVOBEX","SELVOBEX apps");FiscalMonitorNav.Content=UiLanguage.T("متابعة الفوترة الإلكترونية","E-invoicing follow-up");
        var status=TrialPresentation.Status;
        // Three outcomes: Trial, Active or Subscribed counted as activated, and every other status
        // shown as not activated.
        LicenseStateText.Text=
            status.Status==Licensing.Models.LicenseStatus.Trial?UiLanguage.T("نسخة تجريبية","Trial"):
            status.Status is Licensing.Models.LicenseStatus.Active or Licensing.Models.LicenseStatus.Subscribed?UiLanguage.T("✓ نسخة مفعّلة","✓ Activated"):
            UiLanguage.T("✗ نسخة غير مفعّلة","✗ Not activated");
        // The colour follows the same three-way choice as the text.
        LicenseStateText.Foreground=
            status.Status==Licensing.Models.LicenseStatus.Trial?new SolidColorBrush(Color.FromRgb(0x9D,0x5D,0x00)):
            status.Status is Licensing.Models.LicenseStatus.Active or Licensing.Models.LicenseStatus.Subscribed?new SolidColorBrush(Color.FromRgb(0x00,0x5F,0xB8)):
            new SolidColorBrush(Color.FromRgb(0xC4,0x2B,0x1C));
    }
    private void UpdatePartnerButtons()
    {
        var customers=_partnerMode=="customers";
        // Resource references keep the button labels tied to the resource dictionary, so they
        // change with it.
        EditPartnerButton.SetResourceReference(ContentProperty,customers?"Partners.EditCustomer":"Partners.EditSupplier");
        AddPartnerButton.SetResourceReference(ContentProperty,customers?"Partners.AddCustomer":"Partners.AddSupplier");
        var canManage=_currentUser.HasPermission(customers?"customers.manage":"suppliers.manage");
        // Both buttons are shown or collapsed together on the single manage permission for the
        // current mode.
        EditPartnerButton.Visibility=AddPartnerButton.Visibility=canManage?Visibility.Visible:Visibility.Collapsed;
    }
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The flag is raised only while saved preferences, including the touch mode check box, are
        // applied, and is cleared before any startup navigation.
        _loadingPreferences=true;
        // The licence reminder is queued before the backup reminder, so it shows first.
        Dispatcher.BeginInvoke(new Action(()=>TrialPresentation.ShowReminder(this)),System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(new Action(BackupReminder),System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        AppUpdater.Start(this);
        // A missing or empty company name falls back to the product name.
        CompanyText.Text=await _appSettings.GetAsync("Company.Name")is {Length:>0}n?n:"SELVOBEX POS";
        var preferences=await _preferences.GetAsync(_deviceId);TouchModeCheck.IsChecked=preferences.TouchModeEnabled;ApplyTouchMode(preferences.TouchModeEnabled);InterfaceSettings.Load();ApplyDashboardDensity();
        _loadingPreferences=false;
        // The conditions short-circuit, so the startup sales setting is only awaited when the
        // earlier checks pass. _posOpenedOnStartup stops a second automatic open during this
        // window's life.
        var open=AllowStartupSales&&!_posOpenedOnStartup&&_currentUser.HasPermission("sales.create")&&await OpenSalesOnStartupAsync();
        if(open)
        {
            _posOpenedOnStartup=true;
            await OpenPosAsync();
        }
        // The window can stop being loaded during the awaits above; the dashboard is loaded only
        // if it still is.
        if(IsLoaded)
        {
            await LoadDashboardAsync();
        }
    }
    // Offers a backup once per session when one is due. It proposes; the operator decides.
    private async void BackupReminder()
    {
        // Skipped when already shown this session, during a visual check, or for users without
        // settings permission.
        if(_backupReminded||App.IsVisualCheck||!_currentUser.HasPermission("settings.manage"))
        {
            return;
        }
        // Null means no reminder is due. int.MaxValue marks a device with no backup at all, which
        // gets its own message.
        var due=BackupManager.ReminderDue(DateTime.UtcNow);
        if(due is not{} days){return;}
        // The flag is set before any prompt, so declining or a failed backup does not bring the
        // reminder back this session.
        _backupReminded=true;
        var folder=BackupManager.Load().Folder;
        var message=days==int.MaxValue
            ?UiLanguage.T("لم تُنشأ نسخة احتياطية على هذا الجهاز بعد.","No backup has been made on this device yet.")
            :UiLanguage.T($"مضى {days} يوم بدون نسخة احتياطية.",$"{days} days without a backup.");
        // With no backup folder configured, the operator is only told where to set one; no backup
        // is attempted.
        if(string.IsNullOrWhiteSpace(folder))
        {
            MessageBox.Show(this,message+"\n"+UiLanguage.T("حدد مجلد النسخ من الإعدادات ← النسخ الاحتياطي.","Choose a backup folder in Settings > Backup."),Title,MessageBoxButton.OK,MessageBoxImage.Information);
            return;
        }
        if(MessageBox.Show(this,message+"\n"+UiLanguage.T("إنشاء نسخة احتياطية كاملة الآن؟","Create a full backup now?"),Title,MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)
        {
            try
            {
                // The archive is written off the UI thread. Only the file name of the returned
                // path is shown in the toast.
                var archive=await Task.Run(()=>BackupManager.CreateArchive(folder));
                Toast.Show(UiLanguage.T("تم إنشاء النسخة: ","Backup created: ")+System.IO.Path.GetFileName(archive));
            }catch(Exception ex){MessageBox.Show(this,ex.Message);}
        }
    }
    // Switches the main window back to the dashboard panel.
    internal void ReturnToDashboard()
        => Navigation_Click(new Button{Tag="dashboard"},new RoutedEventArgs());

    // Opens the products panel for cleanup; product view and delete permissions are required.
    internal void OpenProductsForCleanup()
    {
        // Both permissions are required. The method throws instead of showing a message, so
        // callers must handle the exception.
        if(!_currentUser.HasPermission("products.view")||!_currentUser.HasPermission("products.delete"))
        {
            throw new UnauthorizedAccessException(UiLanguage.T("تلزم صلاحيتا عرض الأصناف وحذفها.","Product view and delete permissions are required."));
        }
        Navigation_Click(new Button{Tag="products"},new RoutedEventArgs());
    }
    /// <summary>
    /// Navigation goes by the button's Tag, which is why the methods above build a throwaway Button
    /// carrying the target name. A missing tag passes null on.
    /// </summary>
    private async void Navigation_Click(object sender, RoutedEventArgs e)
        => await NavigateAsync(((Button)sender).Tag?.ToString());
    private void Dashboard_SizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateDashboardColumns(e.NewSize.Width);
    
    private void ToggleMenu_Click(object sender, RoutedEventArgs e)
    {
        _menuOpen=!_menuOpen;
        // A zero-width column hides the sidebar space; the sidebar is also collapsed so it cannot
        // take focus.
        SideColumn.Width=_menuOpen?new GridLength(NavigationSidebarWidth):new GridLength(0);
        Sidebar.Visibility=_menuOpen?Visibility.Visible:Visibility.Collapsed;
    }
    private async Task LoadPartnersAsync()
    {
        // The mode picks the customer or supplier search, and the current search text is passed as
        // it stands, empty included.
        PartnersGrid.ItemsSource=_partnerMode=="customers"?await _partners.SearchCustomersAsync(PartnerSearchBox.Text,1,200):await _partners.SearchSuppliersAsync(PartnerSearchBox.Text,1,200);
    }

    private async void SearchProducts_Click(object sender, RoutedEventArgs e)
        => await SearchCatalogAsync();

    private async void SearchPartners_Click(object sender, RoutedEventArgs e)
        => await LoadPartnersAsync();

    private async void ProductSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if(e.Key==System.Windows.Input.Key.Enter)
        {e.Handled=true;await SearchCatalogAsync();}
    }

    private async void PartnerSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if(e.Key==System.Windows.Input.Key.Enter)
        {
            await LoadPartnersAsync();
        }
    }

    private async void AddPartner_Click(object sender, RoutedEventArgs e)
    {
        var customer=_partnerMode=="customers";
        var permission=customer?"customers.manage":"suppliers.manage";
        // The required permission follows the mode, as in editing.
        if(!_currentUser.HasPermission(permission)){MessageBox.Show("ليست لديك الصلاحية المطلوبة.");return;}
        var dialog=_services.GetRequiredService<PartnerDialog>();
        dialog.Configure(customer);
        dialog.Owner=PanelOwner;
        if(dialog.ShowDialog()==true){await LoadPartnersAsync();}
    }

    private async void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        // Adding a product is refused with a message when creation is not allowed.
        if(!ProductAccess.CanCreate(_currentUser)){MessageBox.Show("ليست لديك صلاحية إضافة صنف.");return;}
        var dialog=_services.GetRequiredService<ProductDialog>();dialog.Owner=PanelOwner;
        if(dialog.ShowDialog()==true){await LoadProductsAsync();}
    }

    private async void QuickProducts_Click(object sender, RoutedEventArgs e)
    {
        // Without create permission the click is ignored silently.
        if(!ProductAccess.CanCreate(_currentUser)){return;}
        var dialog=new QuickProductsWindow(_services.GetRequiredService<IProductService>(),_services.GetRequiredService<ILookupService>(),_currentUser){Owner=PanelOwner};
        // The window is built directly with its services, and products reload whatever it returns,
        // since entries may have been saved before it closed.
        dialog.ShowDialog();await LoadProductsAsync();
    }
    private async void EditProduct_Click(object sender, RoutedEventArgs e)
        => await EditSelectedProductAsync();

    private async void ProductsGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        => await EditSelectedProductAsync();

    /// <summary>
    /// Shared by the edit button and the grid double-click. Three gates apply in order: a selected
    /// product, edit permission, then the editing setting.
    /// </summary>
    private async Task EditSelectedProductAsync()
    {
        if(ProductsGrid.SelectedItem is not ProductListItem product)
        {
            MessageBox.Show("حدد صنفًا أولًا.");
            return;
        }
        if(!ProductAccess.CanEdit(_currentUser))
        {
            MessageBox.Show("ليست لديك صلاحية تعديل الأصناف.");
            return;
        }
        // A missing or unparseable setting counts as disabled; only a value parsing as true lets
        // editing go ahead.
        if(!bool.TryParse(await _appSettings.GetAsync("Inventory.AllowProductEditing"),out var allowed)||!allowed)
        {
            MessageBox.Show("تعديل الأصناف غير مفعل من الإعدادات.");
            return;
        }
        var dialog=_services.GetRequiredService<ProductDialog>();
        dialog.ConfigureForEdit(product.Id);
        dialog.Owner=PanelOwner;
        if(dialog.ShowDialog()==true)
        {
            await LoadProductsAsync();
        }
    }

    /// <summary>
    /// Needs a selected product and adjust permission. The adjustment is set against the catalog's
    /// current warehouse, and the product list reloads only on success.
    /// </summary>
    private async void AdjustStock_Click(object sender, RoutedEventArgs e)
    {
        if(ProductsGrid.SelectedItem is not ProductListItem product)
        {
            MessageBox.Show("حدد صنفًا أولًا.");
            return;
        }
        if(!ProductAccess.CanAdjust(_currentUser))
        {
            MessageBox.Show("ليست لديك صلاحية تسوية المخزون.");
            return;
        }
        var dialog=_services.GetRequiredService<StockAdjustmentWindow>();
        dialog.Configure(product,_catalogWarehouse.WarehouseId);
        dialog.Owner=PanelOwner;
        if(dialog.ShowDialog()==true)
        {
            await LoadProductsAsync();
        }
    }

    }
