/*
 * Drives the purchase-invoice entry screen. The constructor builds the controls and wires their
 * handlers. The Loaded handler reads the tax and layout settings, loads suppliers and payment
 * accounts, and runs the first product search. Product picks pass through a gate into
 * AddPurchaseProductCoreAsync, which either adds to a matching line or fetches product detail and
 * the last purchase price to create a new line. Every add or remove first commits any pending grid
 * edit, so an invalid cell blocks the change. The supplier and the credit permission decide which
 * payment methods are offered, and the chosen method filters the payment accounts and sets the
 * suggested paid amount.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Finance;
using Mode = SELVOBEX.POS.Domain.Sales.PaymentMethod;

namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
    public PurchaseWindow(IPurchaseService purchases, IProductService products, IPartnerService partners, IFinanceService finance, ICurrentUser user)
    {
        _purchaseWarehouse = CreateWarehouseSelector();
        InitializeComponent();
        _purchases=purchases;_products=products;_partners=partners;_finance=finance;_user=user;LinesGrid.ItemsSource=_lines;
        InstallPurchaseSerialColumn();
        InstallPurchaseCodeColumns();
        LinesGrid.RowHeight=double.NaN;  // auto-fit row height
        InstallPurchaseProductActions();
        InstallPurchaseTableEntry();
        AddSupplierButton.ToolTip=UiLanguage.T("إضافة مورد جديد","Add new supplier");
        InstallSupplierPicker();
        InvoiceDiscountButton.Content=UiLanguage.T("خصم إجمالي","Invoice discount");
        BarcodeDiscountButton.Content=UiLanguage.T("خصم إجمالي","Invoice discount");
        _paymentMethod.SetResourceReference(FrameworkElement.StyleProperty,"PurchaseFieldCombo");
        InstallPurchaseNotes();
        // Closing is always refused while a save or entry operation is running. An expired idle
        // session skips the prompt. The prompt defaults to No, so pressing Enter keeps the lines.
        Closing += (_, e) => { if (_savingPurchase || _purchaseEntryBusy) { e.Cancel = true; return; } if (!IdleSession.ClosingExpiredSession && _lines.Count > 0 && MessageBox.Show(UiLanguage.T("توجد أصناف في فاتورة المشتريات، هل أنت متأكد من العودة وإلغاء الفاتورة؟","There are items in the purchase invoice. Are you sure you want to exit and discard them?"),UiLanguage.T("تأكيد العودة","Confirm Exit"),MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)e.Cancel=true; };
        var paymentStack = new StackPanel { Width = 150 };
        paymentStack.Children.Add(new TextBlock { Text = UiLanguage.T("طريقة الدفع (مطلوبة)", "Payment method (required)") });
        paymentStack.Children.Add(_paymentMethod);
        PaymentFields.Children.Insert(0, paymentStack);
        InstallPurchasePayButton();
        InstallPurchaseRequestButtons();
        UpdatePurchasePaymentMethods();
        // Changes made while _refreshingSuppliers is set are ignored. The balance tooltip appears
        // only for a non-zero balance. Payment methods are rebuilt here because credit depends on
        // the selected supplier.
        SupplierBox.SelectionChanged += (_, _) => { if (_refreshingSuppliers) return; SupplierLabel.Text = UiLanguage.T("المورد","Supplier"); SupplierLabel.ToolTip = SupplierBox.SelectedItem is PartnerListItem supplier && supplier.CurrentBalance != 0 ? BalanceExplanation.PartyText(supplier.CurrentBalance, true, UiLanguage.English) : null; UpdatePurchasePaymentMethods(); };
        // Any method other than Cash or Card maps to the Bank account type. Credit disables the
        // paid and account boxes, empties the account list and suggests 0. Otherwise the sum of
        // line totals is suggested: lines of 10.00 and 5.50 give "15.50".
        _paymentMethod.SelectionChanged += (_, _) => { bool credit=_paymentMethod.SelectedValue is Mode m&&m==Mode.Credit; PaidBox.IsEnabled=PaymentAccountBox.IsEnabled=!credit; var type=_paymentMethod.SelectedValue is Mode current&&current==Mode.Cash?AccountType.Cash:(_paymentMethod.SelectedValue is Mode card&&card==Mode.Card?AccountType.Card:AccountType.Bank); var accounts=credit?Array.Empty<AccountItem>():_paymentAccounts.Where(x=>x.Type==type).ToArray(); PaymentAccountBox.ItemsSource=accounts; PaymentAccountBox.SelectedIndex=accounts.Length>0?0:-1; _suggestedPaid=credit?0:_lines.Sum(x=>x.Total); PaidBox.Text=_suggestedPaid.ToString("0.00"); };
        LabelPurchaseColumns();
        NetLabel.Text=UiLanguage.T("الصافي قبل الضريبة","Net before VAT");
        DiscountLabel.Text=UiLanguage.T("الخصم","Discount");
        TaxLabel.Text=UiLanguage.T("الضريبة","VAT");
        QuantityLabel.Text=UiLanguage.T("كمية الأصناف","Items quantity");
        GrandLabel.Text=UiLanguage.T("الإجمالي","Total");
        Loaded += async (_, _) =>
        {
            var settings=AppServices.Get<IApplicationSettingsService>();
            // If a setting fails to parse, the current field value is kept.
            if(bool.TryParse(await settings.GetAsync("Tax.Enabled"),out bool taxEnabled))_taxEnabled=taxEnabled;
            if(decimal.TryParse(await settings.GetAsync("Tax.DefaultRate"),out decimal taxDefault))_defaultTax=taxDefault;
            await LoadPurchaseEntryOptionsAsync(settings);
            string layout=await settings.GetAsync("Purchases.ScreenLayout");
            ApplyLayout(layout=="Barcode");
            // The warehouse can only change while the invoice has no lines, and each change reruns
            // the product search.
            _purchaseWarehouse.CanChange=()=>_lines.Count==0;_purchaseWarehouse.Changed=()=>Search();
            (_barcode?BarcodeSearchTools:TopBar).Children.Add(_purchaseWarehouse);
            var suppliers=(await _partners.SearchSuppliersAsync(null,1,200)).ToList();
            // When no supplier exists and the user has an id and suppliers.manage, one default
            // cash supplier is saved and the list is read again. Failures are swallowed, so the
            // list may stay empty.
            if(suppliers.Count==0&&_user.UserId is Guid accountant&&_user.HasPermission("suppliers.manage"))
            {
                try
                {
                    await _partners.SaveSupplierAsync(new PartnerInput(null,null,"مورد نقدي",null,null,null,null,0,0,null,true,null,null,null,null,null,"SA",null,null,null),accountant);
                    suppliers=(await _partners.SearchSuppliersAsync(null,1,200)).ToList();
                }catch{}
            }
            SupplierBox.ItemsSource=suppliers;
            // Prefers the system cash supplier and falls back to the first supplier. The selection
            // handler then fills the payment methods.
            if((suppliers.FirstOrDefault(x=>x.IsSystemCash)??suppliers.FirstOrDefault()) is PartnerListItem cash)SupplierBox.SelectedValue=cash.Id;
            var paymentAccounts=await _finance.GetAccountsAsync(false);
            _paymentAccounts=paymentAccounts;
            var employeeAccounts=await EmployeeAccountUiState.ReadAsync();
            // With employee accounts enabled, remote clients and users without accounts.manage see
            // only the configured cash, card and bank accounts.
            if(employeeAccounts.Enabled){if(CentralClientRuntime.IsRemote||!_user.HasPermission("accounts.manage"))_paymentAccounts=_paymentAccounts.Where(g=>g.Id==employeeAccounts.Cash||g.Id==employeeAccounts.Card||g.Id==employeeAccounts.Bank).ToArray();}
            // Cash was already selected by the constructor, so clearing the selection first makes
            // the SelectionChanged handler run again now that _paymentAccounts is loaded.
            _paymentMethod.SelectedIndex=-1;
            _paymentMethod.SelectedValue=Mode.Cash;
            // Scanner focus is active only while the window is enabled and not in entry mode or
            // busy. The commit callback reports false when the current cell holds an invalid
            // value.
            ScannerFocusBehavior.Attach(this,SearchBox,()=>IsEnabled&&!_purchaseEntryMode&&!_purchaseEntryBusy,()=>{try{CommitLineEdit();return true;}catch(InvalidOperationException){return false;}},LinesGrid);
            await Search();Refresh();InstallCompactPurchaseLayout();WindowReveal.Reveal(this);if(_barcode)FocusPurchaseEntryRow();else SearchBox.Focus();
        };
        WindowReveal.HideUntilReady(this);
    }
    void UpdatePurchasePaymentMethods()
    {
        // The current mode is kept across the rebuild, with Cash used when nothing is selected.
        var current=_paymentMethod.SelectedValue is Mode m?m:Mode.Cash;
        bool allowCredit=_user.HasPermission("purchases.credit")&&SupplierBox.SelectedItem is PartnerListItem supplier&&!supplier.IsSystemCash;
        _paymentMethod.ItemsSource=new[]{new PaymentOption(Mode.Cash,UiLanguage.T("نقدي","Cash")),new PaymentOption(Mode.Card,UiLanguage.T("شبكة","Card")),new PaymentOption(Mode.Transfer,UiLanguage.T("تحويل/بنك","Transfer / Bank")),new PaymentOption(Mode.Credit,UiLanguage.T("شراء بالآجل","Credit purchase"))}.Where(x=>x.Value!=Mode.Credit|allowCredit).ToArray();
        // If Credit was selected but is no longer allowed, the selection falls back to Cash.
        _paymentMethod.SelectedValue=current==Mode.Credit&&!allowCredit?Mode.Cash:current;
    }
    void Back_Click(object sender, RoutedEventArgs e) => Close();
    async void AddSupplier_Click(object sender,RoutedEventArgs e)
    {
        if(!_user.HasPermission("suppliers.manage")){MessageBox.Show(UiLanguage.T("ليست لديك صلاحية إضافة مورد.","Permission required to add supplier."));return;}
        var dialog=AppServices.Get<PartnerDialog>();dialog.Configure(false);dialog.Owner=this;
        // Reloads suppliers so the new one appears, then selects it by the saved id.
        if(dialog.ShowDialog()==true){SupplierBox.ItemsSource=await _partners.SearchSuppliersAsync(null,1,200);if(dialog.SavedPartnerId is {} id)SupplierBox.SelectedValue=id;}
    }
    void ToggleTiles_Click(object sender,RoutedEventArgs e)
    {
        // Makes sure the warehouse selector is in TopBar, because the hidden-tiles layout places
        // the search panel right after it there.
        if(!TopBar.Children.Contains(_purchaseWarehouse)){TopBar.Children.Add(_purchaseWarehouse);_purchaseWarehouse.CanChange=()=>_lines.Count==0;_purchaseWarehouse.Changed=()=>Search();}
        // Hiding the tiles moves the search panel into the top bar. Showing them moves it back to
        // the top of the tiles panel.
        if(TilesPanel.Visibility==Visibility.Visible)
        {
            TilesPanel.Visibility=Visibility.Collapsed;TilesColumn.Width=new GridLength(0);SplitterColumn.Width=new GridLength(0);PanelSplitter.Visibility=Visibility.Collapsed;
            ToggleTilesButton.Content=UiLanguage.T("إظهار لوحة اللمس","Show touch tiles");
            if(SearchPanel.Parent is Panel parentPanel)parentPanel.Children.Remove(SearchPanel);
            SearchPanel.Width=280;SearchPanel.Margin=new Thickness(8,0,0,0);SearchBox.SetResourceReference(FrameworkElement.HeightProperty,"ControlHeight");
            int idx=TopBar.Children.IndexOf(_purchaseWarehouse);
            if(idx>=0)TopBar.Children.Insert(idx+1,SearchPanel);else TopBar.Children.Add(SearchPanel);
            // Focus is deferred through the dispatcher so it runs after the panel has been moved.
            Dispatcher.BeginInvoke(new Action(()=>SearchBox.Focus()));
            return;
        }
        TilesPanel.Visibility=Visibility.Visible;TilesColumn.Width=new GridLength(1,GridUnitType.Star);SplitterColumn.Width=new GridLength(6);PanelSplitter.Visibility=Visibility.Visible;
        ToggleTilesButton.Content=UiLanguage.T("إخفاء لوحة اللمس","Hide touch tiles");
        if(SearchPanel.Parent is Panel topParent)topParent.Children.Remove(SearchPanel);
        SearchPanel.Width = double.NaN;SearchPanel.Margin=new Thickness(0,0,0,6);SearchBox.Height=double.NaN;
        Grid.SetRow(SearchPanel,0);TilesPanel.Children.Insert(0,SearchPanel);
        Dispatcher.BeginInvoke(new Action(()=>SearchBox.Focus()));
    }
    async Task Search(CancellationToken ct = default)
    {
        string term=SearchBox.Text;
        var found=await SearchPurchaseProductsAsync(term,200,ct);
        ct.ThrowIfCancellationRequested();
        // If the text changed during the await, the result is stale and is dropped.
        if(SearchBox.Text!=term)return;
        _found=found;
        ProductItems.ItemsSource=_found;
        UpdateMissingPurchaseProduct();
    }
    async void Search_Changed(object sender,TextChangedEventArgs e)
    {
        if(!IsLoaded)return;
        // Debounce of 180 ms: each keystroke cancels the previous pending search.
        _delay?.Cancel();
        var delay=_delay=new CancellationTokenSource();
        // The token is checked again after Search so suggestions are not shown for a term that is
        // already outdated.
        try{await Task.Delay(180,delay.Token);await Search(delay.Token);delay.Token.ThrowIfCancellationRequested();ShowSuggestions();}
        catch(OperationCanceledException){}
        catch(Exception ex){MessageBox.Show(ex.Message);}
    }
    async void Product_Click(object sender,RoutedEventArgs e)
    {
        try{if(sender is Button{Tag:ProductListItem product})await AddAsync(product);}
        catch(Exception ex){ShowAddError(ex);}
    }
    async Task AddAsync(ProductListItem p)
    {
        // The gate runs adds one at a time, so two quick clicks cannot both create a line for the
        // same product.
        await _purchaseProductGate.WaitAsync();
        try{await AddPurchaseProductCoreAsync(p);}
        finally{_purchaseProductGate.Release();}
    }
    async Task AddPurchaseProductCoreAsync(ProductListItem p)
    {
        CommitLineEdit();
        var selected=ProductUnitSelection.ForPurchase(p,null);
        // A line is matched by product, unit id and unit base factor. The same product in another
        // unit gets its own line.
        Line? FindLine()=>_lines.FirstOrDefault(x=>x.ProductId==p.Id&&x.UnitId==selected?.UnitId&&x.ExpectedUnitFactor==selected?.BaseFactor);
        var line=FindLine();
        if(line!=null)line.Quantity++;
        else
        {
            var detail=await _products.GetAsync(p.Id);
            if(detail is null)throw new InvalidOperationException(UiLanguage.T("لم يعد الصنف متاحًا؛ حدّث البحث.","This item is no longer available; refresh the search."));
            // Guid.Empty is passed when there is no current user id.
            var lastPrice=await _purchases.GetLastPurchaseBasePriceAsync(p.Id,_user.UserId??Guid.Empty);
            // The awaits above let the user edit the grid or add lines, so the edit is committed
            // again and the lookup repeated before a new line is created.
            CommitLineEdit();
            line=FindLine();
            if(line!=null)line.Quantity++;
            else
            {
                // Tax is 0 unless tax is enabled and the product is taxable. In that case the
                // product rate is used, or the default when the product has none: a null rate with
                // a default of 15 gives 15.
                var added=new Line(p,detail.PurchasePrice,selected,lastPrice){TaxRate=_taxEnabled&&p.IsTaxable?p.TaxRate??_defaultTax:0,Quantity=1};
                added.SetEntryBasis(_purchaseEntryInclusive);
                _lines.Add(added);
            }
        }
        Refresh();
    }
    void CommitLineEdit()
    {
        // Both the cell commit and the row commit must succeed. The thrown message reaches the
        // user through ShowAddError in the callers.
        if(!LinesGrid.CommitEdit(DataGridEditingUnit.Cell,true)||!LinesGrid.CommitEdit(DataGridEditingUnit.Row,true))
            throw new InvalidOperationException(UiLanguage.T("صحح قيمة الخانة الحالية قبل إضافة أو حذف صنف.","Correct the current cell before adding or removing an item."));
        // Also ends any edit still open on the collection view, so later changes to _lines do not
        // run into an item that is still being edited.
        if(CollectionViewSource.GetDefaultView(LinesGrid.ItemsSource) is IEditableCollectionView view&&view.IsEditingItem)view.CommitEdit();
    }
    void ShowAddError(Exception ex)
    {
        App.Log(ex);
        MessageBox.Show(this,UiLanguage.Pick(ex.Message),UiLanguage.T("تعذر تحديث أصناف المشتريات","Could not update purchase items"),MessageBoxButton.OK,MessageBoxImage.Warning);
    }
    /// <summary>
    /// Refresh is deferred because this event fires before the edited value is written to the line.
    /// </summary>
    void LineEdited(object sender,DataGridCellEditEndingEventArgs e) => Dispatcher.BeginInvoke(new Action(Refresh));
    void RemoveLine_Click(object sender,RoutedEventArgs e)
    {
        // Committing first means a pending invalid cell blocks the removal and shows a warning.
        try{CommitLineEdit();if(sender is Button{Tag:Line line})_lines.Remove(line);Refresh();}
        catch(Exception ex){ShowAddError(ex);}
    }
}
