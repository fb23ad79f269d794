/*
 * Builds a window with four tabs, all in code: warehouse stock balances, a form for adding and
 * editing warehouses, a stock transfer builder, and a history of posted transfers with their
 * lines. Every button routes its work through Run, so only one action runs at a time, a pending
 * edit in the transfer grid is committed first, and any exception ends up as text in the status
 * line. Reload is the central refresh: it lists warehouses once and feeds that list to every combo
 * box and grid, then reloads balances and history. The transfer list lives in an observable
 * collection bound to the editable grid, and each line may carry serial numbers picked in a
 * separate dialog. The source warehouse, the current request id and the edited warehouse id are
 * state shared between the tabs.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions; using SELVOBEX.POS.Application.Catalog; using SELVOBEX.POS.Domain.Inventory; using SELVOBEX.POS.Persistence.Services; using System.Collections.ObjectModel; namespace SELVOBEX.POS.Desktop; public sealed class WarehouseWindow:System.Windows.Window{
 /// <summary>
 /// The service and current user come from the application's service locator when the window is
 /// constructed, and every call passes the current user's id from it.
 /// </summary>
 private readonly WarehouseService _service=AppServices.Get<WarehouseService>(); private readonly ICurrentUser _user=AppServices.Get<ICurrentUser>();
 /// <summary>
 /// _locations picks the warehouse whose balances are shown, _from and _to are the transfer
 /// endpoints, _products holds search results, and _warehouseSelectBox mirrors the selection of the
 /// management grid.
 /// </summary>
 private readonly ComboBox _locations=Combo(),_from=Combo(),_to=Combo(),_products=Combo(),_warehouseSelectBox=Combo();
 private readonly TextBox _code=new(),_name=new(),_english=new(),_query=new(),_reason=new();
 private readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,2),FontWeight=FontWeights.SemiBold};
 private readonly CheckBox _active=new(){IsChecked=true};
 /// <summary>
 /// Only _rows is created editable, because its quantity column is the one cell the user types
 /// into; the other grids are display only.
 /// </summary>
 private readonly DataGrid _balances=CreateDataGrid(),_rows=CreateDataGrid(false),_history=CreateDataGrid(),_details=CreateDataGrid(),_warehousesGrid=CreateDataGrid();
 private readonly ObservableCollection<TransferRow> _items=new();
 /// <summary>
 /// _request is sent with each transfer post and is replaced only after a post succeeds, so a retry
 /// after a failure reuses the same id; _editing null means the form will create a new warehouse;
 /// _busy is the reentrancy flag for Run.
 /// </summary>
 private Guid _request=Guid.NewGuid();private Guid? _editing=null;private bool _busy;
 /// <summary>
 /// One pending transfer line with a base-unit quantity that starts at 1; SerialSummary shows the
 /// picked count, for example three picked serials give "Serials 3" in English, and no list gives
 /// 0.
 /// </summary>
 sealed class TransferRow { public Guid ProductId{get;init;} public string Name{get;init;}="";public decimal Quantity{get;set;}=1;public bool TracksSerialNumbers{get;init;} public IReadOnlyList<string>? SerialNumbers{get;set;}public string SerialSummary => T("أرقام ","Serials ")+(SerialNumbers?.Count??0); }
 private static string T(string ar,string en)=>UiLanguage.T(ar,en);
 /// <summary>
 /// Every combo shows NameAr and yields Id as its SelectedValue, which is why the handlers test
 /// SelectedValue against Guid.
 /// </summary>
 private static ComboBox Combo()=>new(){DisplayMemberPath="NameAr",SelectedValuePath="Id",MinWidth=200,MinHeight=40,Padding=new Thickness(10,5,10,5),FontSize=14,VerticalContentAlignment=VerticalAlignment.Center};
 
 private static DataGrid CreateDataGrid(bool readOnly=true)=>new(){AutoGenerateColumns=false,IsReadOnly=readOnly,CanUserAddRows=false,CanUserDeleteRows=false,MinRowHeight=40,FontSize=13.5,SelectionMode=DataGridSelectionMode.Single};
 
 /// <summary>
 /// Adds a star-width text column bound to path; text is trimmed with an ellipsis rather than
 /// wrapped, and only columns passed editable=true accept input.
 /// </summary>
 private static void Column(DataGrid grid,string title,string path,bool editable=false){
  var col = new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(path),IsReadOnly=!editable,Width=new DataGridLength(1,DataGridLengthUnitType.Star),
   ElementStyle = new Style(typeof(TextBlock)){
     Setters = {
       new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
       new Setter(TextBlock.PaddingProperty, new Thickness(8,4,8,4)),
       new Setter(TextBlock.FontSizeProperty, 13.5),
       new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
       new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
     }
   },
   EditingElementStyle = new Style(typeof(TextBox)){
     Setters = {
       new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
       new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
       new Setter(TextBox.PaddingProperty, new Thickness(6,4,6,4)),
       new Setter(TextBox.FontSizeProperty, 13.5),
       new Setter(FrameworkElement.MinHeightProperty, 34.0)
     }
   }
  };
  grid.Columns.Add(col);
 }
 
 private static StackPanel Field(string title,UIElement control)=>new(){Margin=new Thickness(4,4,4,6),Children={
  new TextBlock{Text=title,Margin=new Thickness(0,0,0,6),FontWeight=FontWeights.SemiBold,FontSize=13},
  control
 }};
 
 /// <summary>
 /// Creates a styled button whose click runs work through Run; enabled is how permission checks
 /// disable actions, and primary takes the theme brush or a fixed blue fallback.
 /// </summary>
 private Button Action(string title,Func<Task> work,bool enabled=true,bool primary=false){
  var button = new Button{Content=title,IsEnabled=enabled,MinHeight=40,Height=40,Padding=new Thickness(16,6,16,6),Margin=new Thickness(4,4,4,6),FontSize=13.5,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Bottom};
  if(primary){
   button.Background=TryFindResource("PrimaryBrush") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0,103,192));
   button.Foreground=System.Windows.Media.Brushes.White;
  }
  button.Click += async (_,_)=>await Run(work);
  return button;
 }
 /// <summary>
 /// Silently ignores a click while another action runs. Both the cell edit and the row edit of the
 /// transfer grid must commit before the work starts, otherwise an unparsable quantity would be
 /// lost or sent; a failed commit or any exception from the work becomes the status text through
 /// UiLanguage.Pick, and _busy is cleared in finally even on failure.
 /// </summary>
 private async Task Run(Func<Task> work){if(_busy)return;_busy=true;try{if(!_rows.CommitEdit(DataGridEditingUnit.Cell,true)||!_rows.CommitEdit(DataGridEditingUnit.Row,true))throw new ArgumentException(T("صحح كمية التحويل قبل المتابعة","Correct the transfer quantity before continuing"));await work();}catch(Exception e){_status.Text=UiLanguage.Pick(e.Message);}finally{_busy=false;}}
 
 /// <summary>
 /// Builds the whole layout; the status line is docked to the bottom before the tabs are added so
 /// it stays visible whichever tab is open.
 /// </summary>
 public WarehouseWindow(){
  Title=T("المستودعات والتحويل المخزني","Warehouses and stock transfers");Width=1040;Height=720;MinWidth=720;MinHeight=480;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  _code.MinHeight=40;_code.Padding=new Thickness(10,6,10,6);_code.FontSize=14;_code.VerticalContentAlignment=VerticalAlignment.Center;
  _name.MinHeight=40;_name.Padding=new Thickness(10,6,10,6);_name.FontSize=14.5;_name.VerticalContentAlignment=VerticalAlignment.Center;
  _english.MinHeight=40;_english.Padding=new Thickness(10,6,10,6);_english.FontSize=14;_english.VerticalContentAlignment=VerticalAlignment.Center;
  _query.MinHeight=40;_query.Padding=new Thickness(10,6,10,6);_query.FontSize=14;_query.VerticalContentAlignment=VerticalAlignment.Center;_query.Width=220;
  _reason.MinHeight=40;_reason.Padding=new Thickness(10,6,10,6);_reason.FontSize=14;_reason.VerticalContentAlignment=VerticalAlignment.Center;
  _products.MinHeight=40;_products.Padding=new Thickness(10,6,10,6);_products.FontSize=14;_products.VerticalContentAlignment=VerticalAlignment.Center;_products.Width=320;
  var root=new DockPanel{Margin=new Thickness(16)};Content=root;DockPanel.SetDock(_status,Dock.Bottom);root.Children.Add(_status);var tabs=new TabControl();root.Children.Add(tabs);

  // Tab: Balances
  var balancesPanel=new DockPanel();var bar=new WrapPanel{Margin=new Thickness(0,0,0,10)};DockPanel.SetDock(bar,Dock.Top);balancesPanel.Children.Add(bar);bar.Children.Add(Field(T("المستودع","Warehouse"),_locations));bar.Children.Add(Action(T("تحديث الأرصدة","Refresh balances"),LoadBalances));
  // Columns bind to ProductNumber, ProductName and BaseQuantity of whatever LoadBalances returns.
  balancesPanel.Children.Add(_balances);Column(_balances,T("كود الصنف","Item code"),"ProductNumber");Column(_balances,T("الصنف","Product"),"ProductName");Column(_balances,T("الكمية بالأساسية","Base quantity"),"BaseQuantity");
  tabs.Items.Add(new TabItem{Header=T("أرصدة المستودعات","Warehouse stock"),Content=balancesPanel});

  // Tab: Manage warehouses
  bool canManageSettings = _user.HasPermission("products.manage") && _user.HasPermission("settings.manage");
  // The management tab needs both products.manage and settings.manage; without them the New
  // button, the Save button and the whole form card are disabled, but the list still shows.
  var manageGrid = new Grid{Margin=new Thickness(8)};
  manageGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(3,GridUnitType.Star)});
  manageGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star)});

  var listPanel = new DockPanel{Margin=new Thickness(0,0,12,0)};
  var listHeader = new DockPanel{Margin=new Thickness(0,0,0,8)};
  DockPanel.SetDock(listHeader, Dock.Top);
  listHeader.Children.Add(new TextBlock{Text=T("قائمة المستودعات المسجلة","Registered Warehouses"),FontSize=16,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center});
  // Clearing _editing is what turns the next save into a create; deselecting the grid and setting
  // the combo index to -1 keeps their handlers from refilling the form.
  var btnNew = Action(T("+ مستودع جديد","+ New Warehouse"),()=>{
    _editing=null;_code.Clear();_name.Clear();_english.Clear();_active.IsChecked=true;
    _warehousesGrid.SelectedItem=null;_warehouseSelectBox.SelectedIndex=-1;_name.Focus();
    return Task.CompletedTask;
  },canManageSettings,primary:false);
  DockPanel.SetDock(btnNew, Dock.Right);
  listHeader.Children.Add(btnNew);
  listPanel.Children.Add(listHeader);
  listPanel.Children.Add(_warehousesGrid);

  Column(_warehousesGrid,T("الرمز","Code"),"Code");
  Column(_warehousesGrid,T("اسم المستودع","Warehouse name"),"NameAr");
  Column(_warehousesGrid,T("الاسم الإنجليزي","English name"),"NameEn");
  // Active is shown as a read-only checkbox; it is changed only through the form checkbox and a
  // save.
  _warehousesGrid.Columns.Add(new DataGridCheckBoxColumn{Header=T("مفعل","Active"),Binding=new System.Windows.Data.Binding("IsActive"),Width=65,IsReadOnly=true});

  // The grid and the combo both feed ApplySelectedWarehouse, which syncs the other control, so
  // either one can pick the warehouse to edit.
  _warehousesGrid.SelectionChanged += (_,_)=>{
    if(_warehousesGrid.SelectedItem is WarehouseItem w)ApplySelectedWarehouse(w);
  };

  _warehouseSelectBox.DisplayMemberPath="NameAr";_warehouseSelectBox.SelectedValuePath="Id";
  _warehouseSelectBox.MinHeight=40;_warehouseSelectBox.Padding=new Thickness(10,6,10,6);_warehouseSelectBox.FontSize=14;_warehouseSelectBox.VerticalContentAlignment=VerticalAlignment.Center;
  _warehouseSelectBox.Margin=new Thickness(0,0,0,8);
  _warehouseSelectBox.SelectionChanged += (_,_)=>{
    if(_warehouseSelectBox.SelectedItem is WarehouseItem w)ApplySelectedWarehouse(w);
  };

  var formCard = new System.Windows.Controls.Border{
    Background=System.Windows.Media.Brushes.White,
    BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226,232,240)),
    BorderThickness=new Thickness(1),
    CornerRadius=new CornerRadius(10),
    Padding=new Thickness(16)
  };
  var formStack = new StackPanel();
  formStack.Children.Add(new TextBlock{Text=T("بيانات المستودع","Warehouse Details"),FontSize=16,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,12),Foreground=(TryFindResource("PrimaryDarkBrush") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0,76,135)))});
  formStack.Children.Add(Field(T("اختر مستودعاً للتعديل أو اضغط على القائمة","Choose warehouse to edit or pick from list"),_warehouseSelectBox));
  formStack.Children.Add(Field(T("رمز المستودع","Warehouse code"),_code));
  formStack.Children.Add(Field(T("اسم المستودع (عربي)","Warehouse name (Arabic)"),_name));
  formStack.Children.Add(Field(T("الاسم الإنجليزي (اختياري)","English name (optional)"),_english));
  _active.Content=T("المستودع مفعل للعمليات والبيع","Warehouse is active for sales & transfers");
  _active.Margin=new Thickness(4,10,4,16);
  _active.FontSize=13.5;
  formStack.Children.Add(_active);

  var btnWrap = new WrapPanel{Margin=new Thickness(0,8,0,0)};
  // Only the Arabic name is required here; code and English name pass through as typed, and the
  // active flag counts as false unless the box is checked.
  var btnSave = Action(T("حفظ المستودع","Save warehouse"),async()=>{
    if(string.IsNullOrWhiteSpace(_name.Text))throw new ArgumentException(T("أدخل اسم المستودع.","Enter warehouse name."));
    await _service.SaveAsync(new WarehouseInput(_editing,_code.Text,_name.Text,_english.Text,_active.IsChecked==true),_user.UserId!.Value);
    // Reload refetches the list and, because _editing still holds the id, puts the saved warehouse
    // back into the form with the stored values.
    await Reload();
    _status.Text=T("تم حفظ بيانات المستودع بنجاح.","Warehouse saved successfully.");
    MessageBox.Show(this,T("تم حفظ بيانات المستودع بنجاح.","Warehouse saved successfully."),Title,MessageBoxButton.OK,MessageBoxImage.Information);
  },canManageSettings,primary:true);
  btnWrap.Children.Add(btnSave);
  formStack.Children.Add(btnWrap);

  formCard.Child = new ScrollViewer { Content = formStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
  // Disabling the card disables every input inside it, on top of the disabled Save button.
  formCard.IsEnabled=canManageSettings;

  Grid.SetColumn(listPanel, 0);
  Grid.SetColumn(formCard, 1);
  manageGrid.Children.Add(listPanel);
  manageGrid.Children.Add(formCard);
  tabs.Items.Add(new TabItem{Header=T("إدارة المستودعات","Manage warehouses"),Content=manageGrid});

  // Tab: Stock transfer
  var transferPanel = new DockPanel();
  var activeWarehousesCard = new System.Windows.Controls.Border{
    Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248,250,252)),
    BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226,232,240)),
    BorderThickness=new Thickness(1),
    CornerRadius=new CornerRadius(8),
    Padding=new Thickness(12),
    Margin=new Thickness(0,0,0,10)
  };
  DockPanel.SetDock(activeWarehousesCard,Dock.Top);
  transferPanel.Children.Add(activeWarehousesCard);
  var activeWarehousesPanel=new StackPanel();
  activeWarehousesCard.Child=activeWarehousesPanel;
  var warehouseSelectors=new WrapPanel();
  warehouseSelectors.Children.Add(Field(T("من مستودع (المصدر)","From warehouse"),_from));
  warehouseSelectors.Children.Add(Field(T("إلى مستودع (الوجهة)","To warehouse"),_to));
  activeWarehousesPanel.Children.Add(warehouseSelectors);
  var stockInfoText=new TextBlock{
    Margin=new Thickness(8,4,8,4),
    FontSize=13.5,
    FontWeight=FontWeights.SemiBold,
    Foreground=(TryFindResource("PrimaryDarkBrush") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0,76,135)))
  };
  // Passes the selected product's id and the source warehouse to the product search with a page
  // size of 1 and shows the first result's CurrentQuantity, or 0 when nothing comes back; "0.####"
  // drops trailing zeros, so 12.5000 shows as 12.5. With no product or no source selected the text
  // is cleared.
  async Task UpdateAvailableStock(){
    if(_products.SelectedItem is ProductListItem p && _from.SelectedValue is Guid warehouse){
      decimal stock=(await AppServices.Get<IProductService>().SearchAsync(null,1,1,default,null,p.Id,"WAREHOUSE",null,warehouse)).FirstOrDefault()?.CurrentQuantity ?? 0;
      stockInfoText.Text=T($"الرصيد المتوفر حالياً في مستودع المصدر: {stock:0.####}",$"Available in source warehouse: {stock:0.####}");
    }else stockInfoText.Text="";
  }
  // Serial numbers are picked from the source warehouse's stock, so changing the source discards
  // every line's picks; Items.Refresh redraws the summaries because TransferRow raises no change
  // notifications.
  _from.SelectionChanged += async (_,_)=>{
    foreach(var transferItem in _items)transferItem.SerialNumbers=null;
    _rows.Items.Refresh();
    try{await UpdateAvailableStock();}catch(Exception err){_status.Text=UiLanguage.Pick(err.Message);}
  };
  _products.SelectionChanged += async (_,_)=>{try{await UpdateAvailableStock();}catch(Exception err){_status.Text=UiLanguage.Pick(err.Message);}};
  var searchPanel=new WrapPanel{Margin=new Thickness(0,6,0,0)};
  searchPanel.Children.Add(Field(T("بحث بالاسم أو الباركود","Search name or barcode"),_query));
  var btnSearch=Action(T("بحث","Search"),async()=>{
    // The search passes the source warehouse as well, and selecting index 0 makes the first hit
    // the current product, or none when the result is empty.
    _products.ItemsSource=await AppServices.Get<IProductService>().SearchAsync(_query.Text,1,200,default,null,null,"WAREHOUSE",null,_from.SelectedValue as Guid?);
    _products.SelectedIndex=0;
    await UpdateAvailableStock();
  });
  searchPanel.Children.Add(btnSearch);
  _products.DisplayMemberPath="NameAr";
  searchPanel.Children.Add(Field(T("الصنف المختار للتحويل","Selected product"),_products));
  var btnAdd=Action(T("+ إضافة للتحويل","+ Add to transfer"),()=>{
    if(_products.SelectedItem is ProductListItem p){
      // Adding a product that is already listed raises that line's quantity by 1 instead of
      // creating a duplicate line, so each product appears at most once per transfer.
      var ex=_items.FirstOrDefault(x=>x.ProductId==p.Id);
      if(ex!=null)ex.Quantity++;
      else _items.Add(new TransferRow{ProductId=p.Id,Name=p.ProductNumber+" — "+UiLanguage.Name(p.NameAr,p.NameEn),TracksSerialNumbers=p.TracksSerialNumbers});
      _rows.Items.Refresh();
    }
    return Task.CompletedTask;
  },primary:true);
  searchPanel.Children.Add(btnAdd);
  activeWarehousesPanel.Children.Add(searchPanel);
  activeWarehousesPanel.Children.Add(stockInfoText);

  var splitGrid=new Grid();
  splitGrid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
  splitGrid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
  splitGrid.Children.Add(_history);
  Grid.SetRow(_details,1);
  splitGrid.Children.Add(_details);
  var historyTab=new TabItem{Header=T("سجل التحويلات المنفذة","Stock transfer history"),Content=splitGrid};
  var mainBottomControls=new Border{Background=System.Windows.Media.Brushes.White,BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226,232,240)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(12),Margin=new Thickness(0,10,0,0)};
  DockPanel.SetDock(mainBottomControls, Dock.Bottom);
  transferPanel.Children.Add(mainBottomControls);
  
  var bottomControlStack = new StackPanel();
  mainBottomControls.Child = bottomControlStack;
  bottomControlStack.Children.Add(new TextBlock{Text=T("الكميات بالوحدة الأساسية للصنف. التحويل ينقل الأرصدة فوراً بين المستودعات ولا يغيّر الإجمالي أو الحسابات المالية.","Quantities use each item's base unit. Transfers instantly move balances between warehouses."),TextWrapping=TextWrapping.Wrap,Opacity=.75,FontSize=12,Margin=new Thickness(0,0,0,6)});
  bottomControlStack.Children.Add(Field(T("سبب التحويل (مطلوب)","Transfer reason (required)"),_reason));
  var actionsPanel=new WrapPanel{Margin=new Thickness(0,6,0,0)};
  // Posting requires products.manage. Validation runs in order: at least one line, both endpoints
  // chosen, different endpoints, and a non-blank reason; the first failure throws and Run shows
  // its message, and answering No to the confirmation leaves everything untouched.
  actionsPanel.Children.Add(Action(T("اعتماد التحويل المخزني","Post Stock Transfer"),async()=>{
    // Run has already committed these edits, so these calls just make sure the quantities read
    // below are the committed ones.
    _rows.CommitEdit(DataGridEditingUnit.Cell,true);_rows.CommitEdit(DataGridEditingUnit.Row,true);
    if(_items.Count==0)throw new ArgumentException(T("أضف أصنافاً للتحويل أولاً.","Add items to transfer first."));
    if(_from.SelectedValue is not Guid from||_to.SelectedValue is not Guid to)throw new ArgumentException(T("حدد المصدر والوجهة.","Select source and destination."));
    if(from==to)throw new ArgumentException(T("لا يمكن التحويل لنفس المستودع.","Cannot transfer to the same warehouse."));
    if(string.IsNullOrWhiteSpace(_reason.Text))throw new ArgumentException(T("أدخل سبب التحويل للمتابعة.","Enter transfer reason to proceed."));
    if(MessageBox.Show(this,T("تأكيد اعتماد التحويل المخزني للأصناف المحددة؟","Confirm stock transfer for selected items?"),Title,MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
    // Each line becomes a transfer item carrying its quantity and any picked serial numbers, and
    // the reason is trimmed; a throw here skips the clearing below, so the lines, reason and
    // request id survive for a retry.
    var result=await _service.TransferAsync(new(_request,from,to,_items.Select(x=>new WarehouseTransferItemInput(x.ProductId,x.Quantity){SerialNumbers=x.SerialNumbers}).ToArray(),_reason.Text.Trim()),_user.UserId!.Value);
    // Only after success is the list emptied and a fresh request id issued, so the next transfer
    // is not sent under the old id.
    _items.Clear();_request=Guid.NewGuid();_reason.Clear();
    _status.Text=T("تم التحويل بنجاح برقم: ","Transferred successfully: ")+result.Number;
    await Reload();
    tabs.SelectedItem=historyTab;
    // Selecting the new transfer raises the history selection handler while this Run still holds
    // _busy, so that handler returns at once; the details are therefore loaded here directly.
    var match=_history.Items.OfType<WarehouseTransferHistoryItem>().FirstOrDefault(x=>x.Id==result.Id);
    if(match!=null)
    {
      _history.SelectedItem=match;
      _details.ItemsSource=await _service.DetailsAsync(match.Id,_user.UserId!.Value);
    }
    MessageBox.Show(this,T("تم اعتماد التحويل المخزني بنجاح برقم "+result.Number+".\nتم نقل الأصناف وتحديث أرصدة المستودعات فوراً.","Stock transfer "+result.Number+" completed successfully.\nStock balances updated."),Title,MessageBoxButton.OK,MessageBoxImage.Information);
  },_user.HasPermission("products.manage"),primary:true));
  // Removal changes the collection, which also re-evaluates whether the devices column should be
  // visible.
  actionsPanel.Children.Add(Action(T("حذف السطر المحدد","Remove selected line"),()=>{if(_rows.SelectedItem is TransferRow x)_items.Remove(x);return Task.CompletedTask;}));
  actionsPanel.Children.Add(Action(T("تفريغ القائمة","Clear list"),()=>{_items.Clear();return Task.CompletedTask;}));
  actionsPanel.Children.Add(Action(T("عرض سجل التحويلات المنفذة","View Transfer History"),()=>{tabs.SelectedItem=historyTab;return Task.CompletedTask;}));
  bottomControlStack.Children.Add(actionsPanel);
  Column(_rows,T("الصنف","Product"),"Name");Column(_rows,T("كمية التحويل بالوحدة الأساسية","Transfer base quantity"),"Quantity",true);
  // Each grid row gets a button whose Tag is bound to the row itself, which the click handler
  // reads back; it is hidden for products that do not track serials and disabled without
  // products.serial.manage.
  var serialButton=new FrameworkElementFactory(typeof(Button));
  serialButton.SetBinding(ContentControl.ContentProperty,new System.Windows.Data.Binding("SerialSummary"));
  serialButton.SetBinding(FrameworkElement.TagProperty,new System.Windows.Data.Binding());
  serialButton.SetBinding(VisibilityProperty,new System.Windows.Data.Binding("TracksSerialNumbers"){Converter=new BooleanToVisibilityConverter()});
  serialButton.SetValue(MinWidthProperty,0d);
  serialButton.SetValue(Control.PaddingProperty,new Thickness(4,2,4,2));
  serialButton.SetValue(IsEnabledProperty,_user.HasPermission("products.serial.manage"));
  // This handler does not go through Run, so it catches its own errors into the status line and
  // can open while another action is running.
  serialButton.AddHandler(Button.ClickEvent,new RoutedEventHandler(async(sender,_)=>{
    if(sender is Button{Tag:TransferRow row} && row.TracksSerialNumbers && _from.SelectedValue is Guid w)
      try{
        // Commits the pending quantity first; if it cannot be committed the dialog is not opened.
        if(!_rows.CommitEdit(DataGridEditingUnit.Cell,true)||!_rows.CommitEdit(DataGridEditingUnit.Row,true))return;
        // Devices are counted one by one, so the quantity must be a positive whole number: 3
        // passes, while 0 or 2.5 is rejected.
        if(row.Quantity<=0||row.Quantity!=decimal.Truncate(row.Quantity))throw new ArgumentException(T("كمية الأجهزة يجب أن تكون صحيحة","Device quantity must be a whole number"));
        // Stock of existing serials in the source warehouse is fetched only with
        // products.serial.view; without it stock stays null and the dialog is built without a list
        // of numbers.
        var stock=_user.HasPermission("products.serial.view")?await AppServices.Get<ISerialInventoryService>().GetStockAsync(row.ProductId,w,_user.UserId!.Value):null;
        var dialog=new SerialNumbersWindow(row.Name,(int)row.Quantity,stock?.Items.Select(x=>x.Number).ToArray(),row.SerialNumbers,stock is null?0:(int)stock.Unregistered,stock is null?null:(int)row.Quantity,stock is null,0){Owner=this};
        // Cancelling keeps the earlier picks; on OK the row takes the dialog's numbers and the
        // grid redraws the count.
        if(dialog.ShowDialog()==true){row.SerialNumbers=dialog.Numbers;_rows.Items.Refresh();}
      }catch(Exception ex){_status.Text=UiLanguage.Pick(ex.Message);}
  }));
  var serialColumn=new DataGridTemplateColumn{Header=T("الأجهزة","Devices"),CellTemplate=new DataTemplate{VisualTree=serialButton},Width=100,Visibility=Visibility.Collapsed};
  _rows.Columns.Add(serialColumn);
  // The devices column appears only while at least one line tracks serials; it is re-checked on
  // collection changes, so a quantity change alone does not affect it.
  _items.CollectionChanged+=(_,_)=>serialColumn.Visibility=_items.Any(x=>x.TracksSerialNumbers)?Visibility.Visible:Visibility.Collapsed;
  _rows.ItemsSource=_items;
  transferPanel.Children.Add(_rows);
  tabs.Items.Add(new TabItem{Header=T("تحويل مخزني","Stock transfer"),Content=transferPanel});

  // Tab: History
  foreach(var c in new[]{(T("رقم التحويل","Transfer number"),"Number"),(T("التاريخ","Date"),"Date"),(T("المصدر","From"),"From"),(T("الوجهة","To"),"To"),(T("السبب","Reason"),"Reason")})Column(_history,c.Item1,c.Item2);
  Column(_details,T("الكود","Code"),"ProductNumber");Column(_details,T("الصنف","Product"),"Name");Column(_details,T("الكمية بالأساسية","Base quantity"),"BaseQuantity");
  // The serial text column is added only for users with products.serial.view, so others see the
  // lines without serials.
  if(_user.HasPermission("products.serial.view"))Column(_details,T("الأرقام التسلسلية","Serial numbers"),"SerialText");
  // Picking a transfer loads its lines through Run, so a failed load shows in the status line.
  _history.SelectionChanged+=async(_,_)=>{if(_history.SelectedItem is WarehouseTransferHistoryItem item)await Run(async()=>_details.ItemsSource=await _service.DetailsAsync(item.Id,_user.UserId!.Value));};
  tabs.Items.Add(historyTab);

  // Reload sets this combo's selection while Run holds _busy, so the check skips a second balance
  // load and Reload loads the balances itself.
  _locations.SelectionChanged+=async(_,_)=>{if(!_busy)await Run(LoadBalances);};
  // The first full load runs once the window is shown, through Run so that errors reach the status
  // line.
  Loaded+=async(_,_)=>await Run(Reload);
 }
 /// <summary>
 /// Does nothing when no warehouse is selected, leaving the previous balances in the grid.
 /// </summary>
 private async Task LoadBalances(){if(_locations.SelectedValue is Guid id)_balances.ItemsSource=await _service.BalancesAsync(id,_user.UserId!.Value);}
 /// <summary>
 /// Fills the form from w and marks it as the warehouse being edited; the equality checks stop the
 /// grid and combo handlers from calling each other back and forth once both already show w.
 /// </summary>
 private void ApplySelectedWarehouse(WarehouseItem w){
  _editing = w.Id;
  _code.Text = w.Code;
  _name.Text = w.NameAr;
  _english.Text = w.NameEn;
  _active.IsChecked = w.IsActive;
  if(!Equals(_warehouseSelectBox.SelectedValue,w.Id))_warehouseSelectBox.SelectedValue=w.Id;
  if(!Equals(_warehousesGrid.SelectedItem,w))_warehousesGrid.SelectedItem=w;
 }
 /// <summary>
 /// Remembers the balance warehouse before replacing the list, so a refresh keeps the user's choice
 /// and falls back to Warehouse.MainId only when nothing was selected.
 /// </summary>
 private async Task Reload(){
  var selected=_locations.SelectedValue;
  var items=await _service.ListAsync(_user.UserId!.Value);
  _locations.ItemsSource=items;_locations.SelectedValue=selected??Warehouse.MainId;
  // Only active warehouses can be transfer endpoints. The source follows the balance warehouse,
  // and the destination takes the second active warehouse, for example the second of three; with a
  // single active warehouse both sides point at it and posting is refused as the same warehouse.
  _from.ItemsSource=items.Where(x=>x.IsActive).ToArray();_to.ItemsSource=items.Where(x=>x.IsActive).ToArray();_from.SelectedValue=_locations.SelectedValue;_to.SelectedIndex=items.Count(x=>x.IsActive)>1?1:0;
  _warehousesGrid.ItemsSource=items;
  _warehouseSelectBox.ItemsSource=items;
  // A warehouse being edited is reloaded with fresh values; if it is no longer in the list the
  // form keeps its old contents.
  if(_editing.HasValue){
    var editId=_editing.Value;
    var editItem=items.FirstOrDefault(x=>x.Id==editId);
    if(editItem!=null)ApplySelectedWarehouse(editItem);
  }else if(items.Count>0 && _editing==null){
    var firstDefault=items.FirstOrDefault(x=>x.Id==Warehouse.MainId) ?? items[0];
    ApplySelectedWarehouse(firstDefault);
  }
  await LoadBalances();
  // History is reloaded last, so after a post the new transfer is present when the caller searches
  // for it.
  _history.ItemsSource=await _service.HistoryAsync(_user.UserId!.Value);
 }
}
