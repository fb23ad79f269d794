/*
 * Shows a product's serials for one warehouse, the main one by default, in a read-only grid with a
 * quantity summary, and lets permitted users register serials for stock that has none. Load
 * fetches the summary from the service and runs on window load, on warehouse change and after a
 * registration. A busy flag stops overlapping loads and blocks warehouse changes during one.
 * Registration opens SerialNumbersWindow in free-text mode, capped at whole unregistered units,
 * and sends the confirmed numbers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Inventory;
using AppServices = SELVOBEX.POS.Desktop.App;
namespace SELVOBEX.POS.Desktop;
internal sealed class SerialStockWindow : Window
{
    internal SerialStockWindow(Guid productId,string name,Guid? warehouse=null)
    {
        this.productId=productId;
        user=AppServices.Get<ICurrentUser>();
        service=AppServices.Get<ISerialInventoryService>();
        Title=UiLanguage.T("أرقام المخزون — ","Stock serials — ")+name;Width=700;Height=Math.Min(650,System.Windows.SystemParameters.WorkArea.Height);MinWidth=440;MaxHeight=System.Windows.SystemParameters.WorkArea.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;FlowDirection=UiLanguage.English?System.Windows.FlowDirection.LeftToRight:System.Windows.FlowDirection.RightToLeft;
        var platform=new DockPanel{Margin=new Thickness(16)};Content=platform;
        var panel=new StackPanel();DockPanel.SetDock(panel,Dock.Top);platform.Children.Add(panel);
        selector=new WarehouseSelector(false);selector.Select(warehouse??Warehouse.MainId);panel.Children.Add(selector);
        summary=new TextBlock{Margin=new Thickness(4,8,4,8),TextWrapping=TextWrapping.Wrap};panel.Children.Add(summary);
        var actions=new WrapPanel();DockPanel.SetDock(actions,Dock.Bottom);platform.Children.Add(actions);
        // Hidden without the serial-manage permission; whether it is enabled is decided by each
        // Load.
        add=new Button{Content=UiLanguage.T("إضافة أرقام للرصيد الموجود","Register serials for existing stock"),Visibility=user.HasPermission("products.serial.manage")?Visibility.Visible:Visibility.Collapsed};
        var close=new Button{Content=UiLanguage.T("إغلاق","Close")};actions.Children.Add(add);actions.Children.Add(close);close.Click+=(_,_)=>Close();
        grid=new DataGrid{IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false};platform.Children.Add(grid);
        grid.Columns.Add(new DataGridTextColumn{Header=UiLanguage.T("الرقم التسلسلي","Serial number"),Binding=new Binding("Number"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        // The cost column is added only for users who may manage purchases or view profit reports.
        if(user.HasPermission("purchases.manage")||user.HasPermission("reports.profit"))grid.Columns.Add(new DataGridTextColumn{Header=UiLanguage.T("التكلفة المسجلة","Recorded cost"),Binding=new Binding("AcquisitionCost"){StringFormat="N2"},Width=140});
        ReportColumnOrder.Track(grid, "stock.serials");
        // The warehouse cannot change while a load is in flight.
        selector.CanChange=()=>!busy;
        selector.Changed=Load;
        Loaded+=async(_,_)=>await Load();
        add.Click+=async(_,_)=>
        {
            // Does nothing until a summary has loaded or when no user is signed in.
            if(stock is null||user.UserId is not {} userId)return;
            // The cap is the floor of the unregistered quantity, limited to int.MaxValue before
            // the cast, so 2.7 allows 2 serials. With no exact count and allowEmpty false, at
            // least one serial is required.
            var dialog=new SerialNumbersWindow(UiLanguage.T("تسجيل الأرقام","Register serials"),(int)Math.Min(int.MaxValue,Math.Floor(stock.Unregistered))){Owner=this};
            if(dialog.ShowDialog()!=true)return;
            // Disabled so the call cannot be sent twice; after success Load sets it again from the
            // new summary, and after a failure it is re-enabled and the message replaces the
            // summary.
            add.IsEnabled=false;
            try{await service.RegisterAsync(productId,selector.WarehouseId??Warehouse.MainId,dialog.Numbers,userId);await Load();}
            catch(Exception exception){summary.Text=UiLanguage.Pick(exception.Message);add.IsEnabled=true;}
        };
    }
    private readonly ISerialInventoryService service;
    private readonly ICurrentUser user;
    private async Task Load()
    {
        // The flag is set before the first await, so calls from Loaded or the selector that arrive
        // during a load return without effect.
        if(busy||user.UserId is not {} userId)return;busy=true;
        try
        {
            stock=await service.GetStockAsync(productId,selector.WarehouseId??Warehouse.MainId,userId);
            grid.ItemsSource=stock.Items;
            summary.Text=UiLanguage.T($"الرصيد: {stock.Quantity:0.##} — المسجل: {stock.Registered} — غير المسجل: {stock.Unregistered:0.##}",$"Stock: {stock.Quantity:0.##} — registered: {stock.Registered} — unregistered: {stock.Unregistered:0.##}");
            // Enabled only with at least one whole unregistered unit, which matches the dialog's
            // floor cap.
            add.IsEnabled=stock.Unregistered>=1;
        }catch(Exception exception){summary.Text=UiLanguage.Pick(exception.Message);add.IsEnabled=false;}
        finally{busy=false;}
    }
    private readonly Guid productId;private SerialStockSummary? stock;
    private readonly WarehouseSelector selector;
    private readonly DataGrid grid;private readonly TextBlock summary;private readonly Button add;private bool busy;
}
