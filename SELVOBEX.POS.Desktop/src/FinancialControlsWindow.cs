/*
 * Builds a finance window with up to three tabs, each shown only when the current user has its
 * view permission: receivables and payables aging, bank statement reconciliation, and accounting
 * periods. Each tab builder creates its controls and local refresh functions, which capture that
 * tab's state in closures. Every button and selection handler sends its work through Run, which
 * shares the one _busy flag with the window. That flag blocks a second operation, disables the
 * tabs and stops the window or a dialog from closing while a service call is still pending.
 * Failures from the service or from input checks become status text and are not thrown on.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

public sealed partial class FinancialControlsWindow:Window
{
  /// <summary>
  /// Both services are resolved once when the window is built and shared by every tab.
  /// </summary>
  private readonly IFinancialControlService _service=AppServices.Get<IFinancialControlService>();
  private readonly ICurrentUser _user=AppServices.Get<ICurrentUser>();
  /// <summary>
  /// A single status line under the tabs serves all three tabs, so the latest Run result overwrites
  /// the one before it.
  /// </summary>
  private readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(4,8,4,0)};
  private readonly TabControl _tabs=new();
  /// <summary>
  /// Set only inside Run. Selection handlers check it so that selection changes made by a refresh
  /// do not start a nested load.
  /// </summary>
  private bool _busy;
  /// <summary>
  /// The page value is matched against each tab's Tag ("aging", "bank" or "period"). If that tab
  /// was not added because of permissions, no tab is selected here.
  /// </summary>
  public FinancialControlsWindow(string page="aging")
  {
    Title=T("الرقابة المالية","Financial controls");Width=1100;Height=740;MinWidth=700;MinHeight=500;WindowStartupLocation=WindowStartupLocation.CenterOwner;
    DockPanel root=new(){Margin=new(14)};Content=root;
    DockPanel.SetDock(_status,Dock.Bottom);root.Children.Add(_status);
    TextBlock heading=new(){Text=Title,FontSize=21,FontWeight=FontWeights.Bold,Margin=new(4,0,4,10)};
    DockPanel.SetDock(heading,Dock.Top);root.Children.Add(heading);root.Children.Add(_tabs);
    if(_user.HasPermission("finance.aging.view"))AddTab("aging",T("أعمار الذمم","Aging"),BuildAging());
    if(_user.HasPermission("finance.bank.view"))AddTab("bank",T("التسوية البنكية","Bank reconciliation"),BuildBank());
    if(_user.HasPermission("finance.period.view"))AddTab("period",T("الفترات المحاسبية","Accounting periods"),BuildPeriods());
    TabItem? selectedTab=_tabs.Items.Cast<TabItem>().FirstOrDefault(x=>x.Tag as string==page);
    if(selectedTab is not null)_tabs.SelectedItem=selectedTab;
    // Closing is refused while an operation is running, so a pending await cannot write to a
    // window that has already closed.
    Closing+=(_,e)=>{if(_busy)e.Cancel=true;};
  }
  private static string T(string ar,string en)=>UiLanguage.T(ar,en);
  private void AddTab(string id,string name,UIElement body){_tabs.Items.Add(new TabItem{Tag=id,Header=name,Content=body});}
  /// <summary>
  /// Runs one operation at a time. A call made while another is pending returns at once and does
  /// nothing. Any exception, including the ArgumentException raised by input checks, is shown in
  /// the status line rather than thrown. The finally block always enables the tabs again.
  /// </summary>
  private async Task Run(Func<Task> action)
  {
    if(_busy)return;_busy=true;_tabs.IsEnabled=false;_status.Text=T("جارٍ التنفيذ…","Working…");
    try{await action();_status.Text=T("اكتملت العملية.","Completed.");}
    catch(Exception ex){_status.Text=UiLanguage.Pick(ex.Message);}
    finally{_busy=false;_tabs.IsEnabled=true;}
  }
  /// <summary>
  /// Accepts only an optional leading sign and a decimal point in invariant culture. For example,
  /// "-12.50" parses to -12.50, but "1,200" and "1e3" fail and throw, and Run shows the message.
  /// </summary>
  private static decimal Number(TextBox box)
  {
    if(!decimal.TryParse(box.Text,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out decimal value))
      throw new ArgumentException(T("أدخل قيمة صحيحة بالأرقام الإنجليزية","Enter a valid amount using English digits"));
    return value;
  }
  /// <summary>
  /// The handler does not catch exceptions itself; each caller passes a lambda wrapped in Run,
  /// which does the catching.
  /// </summary>
  private static Button Action(string label,Func<Task> action)
  {
    Button button=new(){Content=label,Margin=new(3),Padding=new(9,5,9,5)};
    button.Click+=async(_,_)=>await action();
    return button;
  }
  /// <summary>
  /// Each tuple gives a column header, a binding path and a width. A width of zero or less makes a
  /// star column that fills the remaining space, and every column keeps at least 65 pixels.
  /// </summary>
  private static DataGrid Table(params (string Header,string Path,double Width)[] columns)
  {
    DataGrid grid=new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,SelectionMode=DataGridSelectionMode.Single,SelectionUnit=DataGridSelectionUnit.FullRow,MinHeight=110,Margin=new(0,5,0,5),HeadersVisibility=DataGridHeadersVisibility.Column};
    foreach(var column in columns)
      grid.Columns.Add(new DataGridTextColumn{Header=column.Header,Binding=new System.Windows.Data.Binding(column.Path),Width=column.Width<=0?new DataGridLength(1,DataGridLengthUnitType.Star):new DataGridLength(column.Width),MinWidth=65});
    return grid;
  }
  private static StackPanel Field(string label,FrameworkElement input,double width=150)=>new(){Width=width,Margin=new(3),Children={new TextBlock{Text=label},input}};
  /// <summary>
  /// The header panel is docked at the top and added first, so the next child the caller adds to
  /// the DockPanel fills the remaining space.
  /// </summary>
  private static DockPanel Body(out StackPanel header)
  {
    DockPanel body=new(){Margin=new(8)};
    header=new StackPanel();DockPanel.SetDock(header,Dock.Top);body.Children.Add(header);
    return body;
  }
  private sealed record AgingRow(AgingLine Source,string Partner,string Number,string Issued,string Due,decimal Remaining,string Bucket);
  private static string Day(DateTime value)=>BusinessPeriod.Local(value).ToString("yyyy/MM/dd",CultureInfo.InvariantCulture);
  /// <summary>
  /// Subtracting one tick makes an end value that lies exactly on a day boundary show as the day
  /// before it, which gives the last day the range covers.
  /// </summary>
  private static string EndDay(DateTime value)=>Day(value.AddTicks(-1));
  /// <summary>
  /// The three named buckets get their own wording. Any other bucket string is shown as written,
  /// followed by a "days" suffix.
  /// </summary>
  internal static string BucketLabel(AgingLine line)=>line.Bucket switch
  {
    "NeedsAllocation"=>T("يحتاج تخصيص المسددات؛ لا يُجزم بتأخره","Allocate payments before classifying overdue"),
    "UnknownDue"=>T("استحقاق غير محدد","Due date unknown"),"Current"=>T("غير متأخر","Current / not due"),
    _=>line.Bucket+T(" يوم"," days")
  };
  private FrameworkElement BuildAging()
  {
    DockPanel body=Body(out StackPanel header);
    // The report lives in this closure and is replaced on each refresh. The check box switches the
    // whole tab between customer and supplier data.
    AgingReport? report=null;CheckBox purchase=new(){Content=T("ذمم الموردين (بدل العملاء)","Supplier payables (instead of customers)"),Margin=new(4)};
    TextBlock summary=new(){TextWrapping=TextWrapping.Wrap,Margin=new(4)};
    WrapPanel top=new();purchase.VerticalAlignment=VerticalAlignment.Center;top.Children.Add(purchase);header.Children.Add(top);header.Children.Add(summary);
    Grid centre=new();centre.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});centre.RowDefinitions.Add(new(){Height=new GridLength(2,GridUnitType.Star)});centre.RowDefinitions.Add(new(){Height=GridLength.Auto});body.Children.Add(centre);
    DataGrid partners=Table((T("الطرف","Partner"),"Name",0),(T("الرصيد الدفتري","Book balance"),"BookBalance",120),(T("الفواتير المتبقية","Invoice balance"),"InvoiceBalance",125),(T("غير موزع / افتتاحي","Unallocated / opening"),"UnallocatedAdjustment",145));centre.Children.Add(partners);
    // The explanation column binds the same BookBalance and passes it through a converter. The
    // converter receives a delegate, so it reads the current customer or supplier mode each time
    // it formats a value.
    partners.Columns.Add(new DataGridTextColumn{Header=T("توضيح الرصيد ⓘ","Balance meaning ⓘ"),Binding=new System.Windows.Data.Binding("BookBalance"){Converter=new PartyBalanceMeaningConverter(()=>purchase.IsChecked==true)},Width=200});
    TextBlock balanceLegend=new(){TextWrapping=TextWrapping.Wrap,Margin=new(4)};header.Children.Add(balanceLegend);
    DataGrid invoices=Table((T("الفاتورة","Invoice"),"Number",110),(T("التاريخ","Date"),"Issued",100),(T("الاستحقاق","Due"),"Due",100),(T("المتبقي","Remaining"),"Remaining",100),(T("التصنيف","Bucket"),"Bucket",0));Grid.SetRow(invoices,1);centre.Children.Add(invoices);
    DatePicker due=new();ComboBox voucher=new(){DisplayMemberPath="Label",MaxDropDownHeight=220};TextBox amount=new(){Text="0",FlowDirection=FlowDirection.LeftToRight};TextBox reason=new(){MaxLength=500};
    DataGrid allocationList=Table((T("السند","Voucher"),"Voucher",110),(T("الفاتورة","Invoice"),"Invoice",110),(T("القيمة","Amount"),"Amount",100),(T("السبب","Reason"),"Reason",0));allocationList.MaxHeight=125;
    // With no partner selected, the filter lets every line through, so the invoice grid shows the
    // whole report. Each row keeps its source AgingLine so later actions can reach the invoice id
    // and the raw dates.
    void RefreshView()
    {
      SELVOBEX.POS.Application.Finance.AgingPartner? selected=partners.SelectedItem as SELVOBEX.POS.Application.Finance.AgingPartner;
      invoices.ItemsSource=report?.Lines.Where(x=>selected is null||x.PartnerId==selected.Id).Select(x=>new AgingRow(x,x.Partner,x.Number,Day(x.IssuedUtc),x.DueUtc is{} z?Day(z):T("غير محدد","Unknown"),x.Remaining,BucketLabel(x))).ToArray();
    }
    // Both lists are cleared first, so they stay empty when the user lacks the manage permission
    // or no partner is selected. The voucher label joins number, local date and available amount,
    // for example "V-12 · 2024/05/01 · 150.00".
    async Task RefreshVouchers()
    {
      RefreshView();voucher.ItemsSource=null;allocationList.ItemsSource=null;
      if(_user.HasPermission("finance.aging.manage")&&partners.SelectedItem is SELVOBEX.POS.Application.Finance.AgingPartner partner)
      {
        voucher.ItemsSource=(await _service.VouchersAsync(purchase.IsChecked==true,partner.Id)).Select(x=>new VoucherChoice(x,$"{x.Number} · {Day(x.DateUtc)} · {x.Available:0.00}"));
        allocationList.ItemsSource=await _service.AllocationsAsync(purchase.IsChecked==true,partner.Id);
      }
    }
    // While Refresh is running, the selection it sets makes this event fire with _busy true. The
    // event is then skipped, and Refresh loads the vouchers itself.
    partners.SelectionChanged+=async(_,_)=>{if(!_busy)await Run(RefreshVouchers);};
    // Fills the due-date picker from the invoice's current due date, or from its issue date when
    // the due date is unknown, so that editing starts from a real day.
    invoices.SelectionChanged+=(_,_)=>{if(invoices.SelectedItem is AgingRow row)due.SelectedDate=(row.Source.DueUtc is{} dueUtc?BusinessPeriod.Local(dueUtc):BusinessPeriod.Local(row.Source.IssuedUtc)).Date;};
    async Task Refresh()
    {
      // The selected partner's id is stored before the reload. Reselection is done by id because
      // the report objects are replaced on every load.
      Guid? selected=(partners.SelectedItem as SELVOBEX.POS.Application.Finance.AgingPartner)?.Id;report=await _service.AgingAsync(purchase.IsChecked==true);
      partners.ItemsSource=report.Partners;
      balanceLegend.Text="ⓘ "+SELVOBEX.POS.Application.Finance.BalanceExplanation.PartyLegend(purchase.IsChecked==true,UiLanguage.English);
      summary.Text=T($"الرصيد: {report.Partners.Sum(x=>x.BookBalance):0.00}. الأرصدة الافتتاحية غير مؤرخة، والمسددات غير المخصصة لا تُعد فواتير متأخرة مؤكدة.",
        $"Book balance: {report.Partners.Sum(x=>x.BookBalance):0.00}. Opening balances have no invented due date; unallocated payments prevent a definitive overdue classification.");
      // Selects the same partner again if it is still in the report, otherwise the first partner.
      // When the report is empty, the selection becomes null and the invoice grid shows nothing.
      partners.SelectedItem=report.Partners.FirstOrDefault(x=>selected==x.Id)??report.Partners.FirstOrDefault();
      await RefreshVouchers();
    }
    top.Children.Add(Action(T("عرض / تحديث","Refresh"),()=>Run(Refresh)));
    StackPanel actionPanel=new();Expander toggleActions=new(){Header=T("تحديد الاستحقاق وتخصيص السداد","Due dates and payment allocation"),Content=actionPanel,Margin=new(0,5,0,0)};
    Grid.SetRow(toggleActions,2);centre.Children.Add(toggleActions);
    // When the action panel is opened, the partner row shrinks to zero height, which leaves room
    // for the invoice grid and the fields. Closing the panel restores the 1* height.
    toggleActions.Expanded+=(_,_)=>{centre.RowDefinitions[0].Height=new(0);partners.Visibility=Visibility.Collapsed;};
    toggleActions.Collapsed+=(_,_)=>{centre.RowDefinitions[0].Height=new(1,GridUnitType.Star);partners.Visibility=Visibility.Visible;};
    actionPanel.Children.Add(new WrapPanel{Children=
    {
      Field(T("تاريخ الاستحقاق","Due date"),due,145),Field(T("سند التسديد","Payment voucher"),voucher,250),Field(T("قيمة التخصيص","Allocation amount"),amount,115),Field(T("سبب التغيير","Reason"),reason,230)
    }});
    // The due date is passed as the picker's nullable value, and the typed reason is sent with it.
    // Afterwards the whole report is reloaded, so buckets and balances show the change.
    WrapPanel manageButtons=new();actionPanel.Children.Add(manageButtons);manageButtons.Children.Add(Action(T("تحديد الاستحقاق",
      "Set due date"),()=>Run(async()=>
    { var line=invoices.SelectedItem as AgingRow??throw new ArgumentException(T("اختر فاتورة","Select an invoice"));await _service.SetDueAsync(purchase.IsChecked==true,line.Source.InvoiceId,due.SelectedDate,reason.Text);await Refresh(); }
      )));
    // The invoice and the voucher are checked first, then the amount. Because Number throws before
    // the service call, bad input never reaches AllocateAsync.
    manageButtons.Children.Add(Action(T("تخصيص السند للفاتورة","Allocate voucher"),()=>Run(async()=>{var line=invoices.SelectedItem as AgingRow??throw new ArgumentException(T("اختر فاتورة","Select an invoice"));var v=voucher.SelectedItem as VoucherChoice??throw new ArgumentException(T("اختر سندًا","Select a voucher"));
      await _service.AllocateAsync(purchase.IsChecked==true,v.Source.Id,line.Source.InvoiceId,Number(amount),reason.Text);await Refresh();}
      )));
    Button showAllocations=new(){Content=T("عرض التخصيصات وعكس تخصيص","View or reverse allocations"),HorizontalAlignment=HorizontalAlignment.Left};manageButtons.Children.Add(showAllocations);
    // The dialog shows the allocations that were loaded for the selected partner when it opened.
    // Its reason box starts with the text from the main reason field.
    showAllocations.Click+=(_,_)=>
    {
      Window dialog=new(){Title=T("التخصيصات المحفوظة","Saved allocations"),Width=760,Height=460,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
      DockPanel host=new(){Margin=new(12)};dialog.Content=host;
      StackPanel controls=new();DockPanel.SetDock(controls,Dock.Bottom);host.Children.Add(controls);
      TextBox why=new(){Text=reason.Text,MaxLength=500};controls.Children.Add(new TextBlock{Text=T("سبب عكس التخصيص دون إلغاء السند","Reason for reversing allocation (preserve voucher)")});
      controls.Children.Add(why);TextBlock errors=new(){TextWrapping=TextWrapping.Wrap};controls.Children.Add(errors);
      DataGrid rows=Table((T("السند","Voucher"),"Voucher",110),(T("الفاتورة","Invoice"),"Invoice",110),(T("القيمة","Amount"),"Amount",100),(T("السبب","Reason"),"Reason",0));rows.ItemsSource=allocationList.ItemsSource;host.Children.Add(rows);
      Button reverse=new(){Content=T("عكس التخصيص المحدد","Reverse selected allocation")};controls.Children.Add(reverse);
      // The button is disabled for the whole attempt so that a double click cannot send two
      // reversals. The succeeded flag is set only after the service call and the refresh have both
      // finished. On failure, the dialog stays open and copies the status text that Run wrote.
      reverse.Click+=async(_,_)=>
      {
        reverse.IsEnabled=false;bool succeeded=false;
        await Run(async()=>{var line=rows.SelectedItem as AllocationView??throw new ArgumentException(T("اختر تخصيصًا","Select an allocation"));await _service.ReverseAllocationAsync(line.Id,why.Text);await Refresh();succeeded=true;});
        if(succeeded)dialog.Close();else errors.Text=_status.Text;
        reverse.IsEnabled=true;
      };
      // Like the main window, the dialog cannot close while an operation started from it is still
      // running.
      dialog.Closing+=(_,e)=>{if(_busy)e.Cancel=true;};dialog.ShowDialog();
    };
    // Users without the manage permission see the aging data but not the due-date and allocation
    // panel.
    toggleActions.Visibility=_user.HasPermission("finance.aging.manage")?Visibility.Visible:Visibility.Collapsed;
    // Checking and unchecking the box both reload the report in the new mode. Loaded fires again
    // each time the tab's content is shown, so the data is reloaded on every visit.
    purchase.Checked+=async(_,_)=>await Run(Refresh);purchase.Unchecked+=async(_,_)=>await Run(Refresh);body.Loaded+=async(_,_)=>await Run(Refresh);
    return body;
  }
  private sealed record VoucherChoice(SELVOBEX.POS.Application.Finance.SettlementVoucher Source,string Label);
  private sealed record PeriodRow(PeriodView Source,string Start,string End,string State,string Reason,string Recorded,string Reopened);
  private FrameworkElement BuildPeriods()
  {
    // The default range is the previous calendar year. If today falls in year Y, From is 1 January
    // of Y-1 and Through is 31 December of Y-1.
    DockPanel body=Body(out StackPanel header);DateTime today=BusinessPeriod.Local(DateTime.UtcNow).Date;
    header.Children.Add(new TextBlock{Text=T("قفل الحركة داخل الفترة مع حفظ الأرصدة والمخزون والعدادات. الإقفال لا ينشئ قيد ترحيل أرباح؛ الإرسال الضريبي للمستندات السابقة يستمر.",
      "Locks postings while preserving balances, stock and counters. No retained-earnings journal is generated; earlier fiscal documents keep sending."),TextWrapping=TextWrapping.Wrap,Margin=new(4)});
    DatePicker start=new(){SelectedDate=new DateTime(today.Year-1,1,1)},end=new(){SelectedDate=new DateTime(today.Year-1,12,31)};
    TextBox reason=new(){MaxLength=500};WrapPanel fields=new();header.Children.Add(fields);fields.Children.Add(Field(T("من تاريخ","From"),start,150));fields.Children.Add(Field(T("إلى تاريخ (شامل)","Through (inclusive)"),end,150));fields.Children.Add(Field(T("سبب الإقفال / الفتح","Close / reopen reason"),reason,330));
    // The fields panel and the buttons below are passed to UiAccess.SetPermission with permission
    // keys. The fields take both keys, separated by "|".
    UiAccess.SetPermission(fields,"finance.period.close|finance.period.reopen");
    DataGrid grid=Table((T("من","From"),"Start",100),(T("إلى","Through"),"End",100),(T("الحالة","State"),"State",100),(T("السبب","Reason"),"Reason",0),(T("سجل بتاريخ","Recorded"),"Recorded",110),(T("أعيد فتحها","Reopened"),"Reopened",110));body.Children.Add(grid);
    async Task Refresh()
    {
      var periods=await _service.PeriodsAsync();
      // A period is shown as Closed or Reopened. The reopen reason is added to the close reason
      // when there is one, and the Reopened column shows "—" until the period is reopened.
      grid.ItemsSource=periods.Select(x=>new PeriodRow(x,Day(x.StartUtc),EndDay(x.EndUtc),x.Closed?T("مقفلة","Closed"):T("أعيد فتحها","Reopened"),x.Reason+(x.ReopenReason is null?"":T(" — سبب الفتح: "," — Reopen: ")+x.ReopenReason),Day(x.RecordedUtc),x.ReopenedUtc is{} z?Day(z):"—")).ToArray();
    }
    async Task Review()
    {
      // Review requires both dates and From not later than Through before it calls
      // ReviewPeriodAsync.
      if(start.SelectedDate is not{} from||end.SelectedDate is not{} through||from>through)throw new ArgumentException(T("حدد فترة صحيحة","Select a valid period"));
      await ReviewPeriodAsync(from,through);
    }
    WrapPanel actions=new();header.Children.Add(actions);actions.Children.Add(Action(T("عرض / تحديث","Refresh"),()=>Run(Refresh)));
    // The review button is added only when CentralClientRuntime.IsRemote is false.
    if(!CentralClientRuntime.IsRemote)actions.Children.Add(Action(T("مراجعة الفترة","Review period"),()=>Run(Review)));
    Button close=Action(T("إقفال الفترة","Close period"),()=>Run(async()=>
    {
      if(start.SelectedDate is not{} from||end.SelectedDate is not{} through)throw new ArgumentException(T("حدد تاريخي الفترة","Select the period dates"));
      // Answering No returns from the lambda without calling the service, and Run then reports the
      // operation as completed.
      if(MessageBox.Show(this,T($"إقفال الفترة {from:yyyy/MM/dd} إلى {through:yyyy/MM/dd}؟ ستمنع الحركات داخلها.",$"Close {from:yyyy/MM/dd} through {through:yyyy/MM/dd}? Postings in this period will be blocked."),Title,MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
      await _service.CloseAsync(from,through,reason.Text);await Refresh();
    }));UiAccess.SetPermission(close,"finance.period.close");actions.Children.Add(close);
    // Reopening works on the selected row's id, not on the dates in the pickers, so the row must
    // be selected in the grid.
    Button reopen=Action(T("إعادة فتح الفترة المحددة","Reopen selected period"),()=>Run(async()=>{var line=grid.SelectedItem as PeriodRow??throw new ArgumentException(T("اختر فترة","Select a period"));
      await _service.ReopenAsync(line.Source.Id,reason.Text);await Refresh();}));UiAccess.SetPermission(reopen,"finance.period.reopen");actions.Children.Add(reopen);
    // Reads the JSON saved with the selected period. It expects a root object with an Accounts
    // array, where each item has Number, Name and AtPeriodEnd. If a property is missing or has the
    // wrong type, GetProperty or the getter throws, and Run shows the error.
    actions.Children.Add(Action(T("عرض أرصدة الإقفال","View closing balances"),()=>Run(async()=>
    {
      var line=grid.SelectedItem as PeriodRow??throw new ArgumentException(T("اختر فترة","Select a period"));
      using JsonDocument document=JsonDocument.Parse(line.Source.SnapshotJson);
      var dialog=new Window{Title=T("أرصدة الحسابات في لقطة الإقفال","Account balances saved at closing"),Width=820,Height=500,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
      var host=new DockPanel{Margin=new(12)};dialog.Content=host;
      var note=new TextBlock{Text=T($"الفترة: {line.Start} – {line.End}. القيم محفوظة عند الإقفال ولا تتغير بفتح الفترة أو الحركات اللاحقة.",$"Period: {line.Start} – {line.End}. Saved closing values remain unchanged after reopening or later postings."),TextWrapping=TextWrapping.Wrap,Margin=new(4,0,4,10)};
      DockPanel.SetDock(note,Dock.Top);host.Children.Add(note);
      var accounts=Table((T("رقم الحساب","Account"),"Number",130),(T("اسم الحساب","Name"),"Name",0),(T("رصيد نهاية الفترة","Period-end balance"),"Balance",180));host.Children.Add(accounts);
      // ToArray copies the values into anonymous objects before the dialog opens, so the grid does
      // not depend on the JsonDocument, which is disposed when this lambda ends.
      accounts.ItemsSource=document.RootElement.GetProperty("Accounts").EnumerateArray().Select(x=>new
        {Number=x.GetProperty("Number").GetString(),Name=x.GetProperty("Name").GetString(),Balance=x.GetProperty("AtPeriodEnd").GetDecimal()}).ToArray();
      // The awaited completed task only gives the lambda the Task shape that Run expects.
      // ShowDialog has already blocked until the dialog closed.
      dialog.ShowDialog();await Task.CompletedTask;
    })));
    body.Loaded+=async(_,_)=>await Run(Refresh);
    return body;
  }
  private sealed record StatementChoice(StatementView Source,string Label);
  private sealed record BankRow(StatementLineView Source,int Number,string Date,decimal Amount,string Description,string Reference,string Matched);
  private sealed record LedgerRow(BankEntryView Source,string Date,decimal Amount,string Description,string Reference,string Matched);
  private FrameworkElement BuildBank()
  {
    DockPanel body=Body(out StackPanel controls);DateTime today=BusinessPeriod.Local(DateTime.UtcNow).Date;
    Expander expander=new();
    // The account box returns BankAccountChoice.Id as its SelectedValue, which the import checks
    // as a Guid. The statement range defaults to the first day of the current month through today.
    ComboBox account=new(){DisplayMemberPath="Name"};account.SelectedValuePath=nameof(BankAccountChoice.Id);DatePicker from=new(){SelectedDate=new DateTime(today.Year,today.Month,1)},through=new(){SelectedDate=today};
    TextBox opening=new(){Text="0",FlowDirection=FlowDirection.LeftToRight},closing=new(){Text="0",FlowDirection=FlowDirection.LeftToRight};
    StackPanel importPanel=new();WrapPanel options=new();importPanel.Children.Add(options);options.Children.Add(Field(T("الحساب البنكي / الشبكة","Bank / card account"),account,210));
    options.Children.Add(Field(T("من","From"),from,135));options.Children.Add(Field(T("إلى (شامل)","Through (inclusive)"),through,135));options.Children.Add(Field(T("الرصيد الافتتاحي","Opening balance"),opening,130));
    options.Children.Add(Field(T("الرصيد الختامي","Closing balance"),closing,130));
    importPanel.Children.Add(new TextBlock{Text=T("CSV بترميز UTF-8: Date,Amount,Description,Reference. التاريخ yyyy-MM-dd، الوارد موجب والصادر سالب. تُعرض محتويات الملف قبل الاستيراد؛ لا ينشئ الاستيراد قيودًا مالية.",
      "UTF-8 CSV: Date,Amount,Description,Reference. Date yyyy-MM-dd; credits positive, debits negative. Preview before import; importing never posts money."),TextWrapping=TextWrapping.Wrap,Margin=new(4)});
    expander.Header=T("استيراد كشف بنكي جديد","Import a bank statement");expander.Content=importPanel;expander.IsExpanded=false;controls.Children.Add(expander);
    UiAccess.SetPermission(expander,"finance.bank.reconcile");
    ComboBox statementBox=new(){DisplayMemberPath="Label",MinWidth=250,MaxDropDownHeight=220};TextBlock summary=new(){TextWrapping=TextWrapping.Wrap,Margin=new(4)};DockPanel pickerRow=new();controls.Children.Add(pickerRow);controls.Children.Add(summary);Button refresh=new(){Content=T("تحديث","Refresh")};DockPanel.SetDock(refresh,Dock.Right);pickerRow.Children.Add(refresh);pickerRow.Children.Add(statementBox);
    WrapPanel ledgerOptions=new();Expander filterSection=new();
    // The default ledger window runs from 90 days before today to 30 days after it. When a
    // statement is chosen, the window is moved to that statement's dates.
    DatePicker ledgerFrom=new(){SelectedDate=today.AddDays(-90)},ledgerThrough=new(){SelectedDate=today.AddDays(30)};TextBox search=new();
    ledgerOptions.Children.Add(Field(T("الحركات الدفترية من","Ledger from"),ledgerFrom,140));ledgerOptions.Children.Add(Field(T("إلى","Through"),ledgerThrough,140));ledgerOptions.Children.Add(Field(T("بحث في البيان / المرجع","Description / reference search"),search,220));
    filterSection.Header=T("تصفية الحركات الدفترية","Filter ledger entries");filterSection.Content=ledgerOptions;
    controls.Children.Add(filterSection);
    TextBox reason=new(){MaxLength=500};
    DockPanel reasonPanel=new(){Margin=new(3)};reasonPanel.Children.Add(new TextBlock{Text=T("سبب المطابقة / التعديل","Match / change reason"),VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,8,0)});reasonPanel.Children.Add(reason);
    // The reason box is shared by match, unmatch, opening items, finalize, reopen and cancel, so
    // one entry serves whichever action is clicked next.
    controls.Children.Add(reasonPanel);UiAccess.SetPermission(reasonPanel,"finance.bank.reconcile|finance.bank.reopen");
    Grid grids=new();grids.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star)});grids.ColumnDefinitions.Add(new(){Width=new(12)});grids.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star)});body.Children.Add(grids);
    DataGrid bankLines=Table((T("م","#"),"Number",65), (T("التاريخ","Date"),"Date",90),(T("القيمة","Amount"),"Amount",95),(T("البيان","Description"),"Description",0),(T("مطابق","Matched"),"Matched",65));
    DataGrid ledger=Table((T("التاريخ","Date"),"Date",90),(T("القيمة","Amount"),"Amount",95),(T("البيان","Description"),"Description",0),(T("مطابق","Matched"),"Matched",65));
    // Extended selection lets one bank row be matched against several ledger entries in a single
    // call.
    ledger.SelectionMode=DataGridSelectionMode.Extended;
    DockPanel left=new(),right=new();grids.Children.Add(left);Grid.SetColumn(right,2);grids.Children.Add(right);
    TextBlock linesTitle=new(){Text=T("أسطر كشف البنك","Bank statement rows"),FontWeight=FontWeights.Bold};DockPanel.SetDock(linesTitle,Dock.Top);left.Children.Add(linesTitle);left.Children.Add(bankLines);
    TextBlock ledgerTitle=new(){Text=T("حركات الدفتر — يمكن تحديد عدة حركات","Ledger entries — multiple selection"),FontWeight=FontWeights.Bold};DockPanel.SetDock(ledgerTitle,Dock.Top);right.Children.Add(ledgerTitle);right.Children.Add(ledger);
    StatementDetails? detail=null;
    // Throws when no statement is selected, so every action that uses it stops before any service
    // call.
    Guid StatementId()=>(statementBox.SelectedItem as StatementChoice??throw new ArgumentException(T("اختر كشفًا","Select a statement"))).Source.Id;
    // Reloads the statement lines and the ledger entries filtered by the date window and the
    // search text. The result is stored in detail, which the closing-outstanding dialog reads.
    async Task LoadLedger()
    {
      if(ledgerFrom.SelectedDate is not{} first||ledgerThrough.SelectedDate is not{} last)throw new ArgumentException(T("حدد فترة الحركات","Select ledger dates"));
      detail=await _service.StatementAsync(StatementId(),first,last,search.Text);
      bankLines.ItemsSource=detail.Lines.Select(x=>new BankRow(x,x.Ordinal,Day(x.DateUtc),x.Amount,x.Description,x.Reference,x.MatchId is null?T("لا","No"):T("نعم","Yes"))).ToArray();
      ledger.ItemsSource=detail.Entries.Select(x=>new LedgerRow(x,Day(x.DateUtc),x.Amount,x.Description,x.Reference,x.Matched?T("نعم","Yes"):T("لا","No"))).ToArray();
      // Ledger rows already saved as opening items are selected again. Pressing Opening
      // outstanding then sends the saved set together with whatever the user adds or removes.
      foreach(var row in ledger.Items.Cast<LedgerRow>().Where(x=>detail.OpeningEntryIds.Contains(x.Source.Id)))ledger.SelectedItems.Add(row);
      summary.Text=T($"افتتاحي الدفتر: {detail.BookOpening:0.00} / البنك: {detail.Header.Opening:0.00} — ختامي الدفتر: {detail.BookClosing:0.00} / البنك: {detail.Header.Closing:0.00} — الفرق: {detail.Difference:0.00} — معلقات افتتاحية محفوظة: {detail.OpeningEntryIds.Count}.",
        $"Opening book: {detail.BookOpening:0.00} / bank: {detail.Header.Opening:0.00} — Closing book: {detail.BookClosing:0.00} / bank: {detail.Header.Closing:0.00} — Difference: {detail.Difference:0.00} — Saved opening items: {detail.OpeningEntryIds.Count}.");
    }
    // The selected statement is remembered by id across the reload. The label shows Cancelled
    // ahead of Finalized, and Finalized ahead of Draft.
    async Task Refresh()
    {
      Guid? selected=(statementBox.SelectedItem as StatementChoice)?.Source.Id;
      var statements=await _service.StatementsAsync();
      statementBox.ItemsSource=statements.Select(x=>new StatementChoice(x,$"{x.Account} · {Day(x.StartUtc)} – {EndDay(x.EndUtc)} · {(x.Cancelled?T("ملغى","Cancelled"):x.Finalized?T("معتمد","Finalized"):T("قيد المطابقة","Draft"))}")).ToArray();
      statementBox.SelectedItem=statementBox.Items.Cast<StatementChoice>().FirstOrDefault(x=>x.Source.Id==selected)??statementBox.Items.Cast<StatementChoice>().FirstOrDefault();
      // On the first load, when nothing was selected before, the ledger window is set from the
      // first statement in the list: 90 days before its start through 30 days after its end.
      if(selected is null&&statementBox.SelectedItem is StatementChoice latest){ledgerFrom.SelectedDate=BusinessPeriod.Local(latest.Source.StartUtc).Date.AddDays(-90);ledgerThrough.SelectedDate=BusinessPeriod.Local(latest.Source.EndUtc).Date.AddDays(30);}
      // LoadLedger is called here directly, because the selection change above fired while _busy
      // was true and its handler skipped the load.
      if(statementBox.SelectedItem is not null)await LoadLedger();
      else{bankLines.ItemsSource=null;ledger.ItemsSource=null;summary.Text=T("لا توجد كشوف؛ استورد أول كشف من القسم أعلاه.","No statements; import the first one above.");}
    }
    // The filter section collapses only when the load succeeded. If LoadLedger throws, the section
    // stays open for a correction.
    async Task LoadStatementSafely(){await LoadLedger();filterSection.IsExpanded=false;}
    // The action bar is inserted before the last child so that the two-grid area stays last in the
    // DockPanel and keeps filling the remaining space.
    refresh.Click+=async(_,_)=>await Run(Refresh);ledgerOptions.Children.Add(Action(T("عرض الحركات","Load entries"),()=>Run(LoadStatementSafely)));WrapPanel actions=new();DockPanel.SetDock(actions,Dock.Bottom);body.Children.Insert(body.Children.Count-1,actions);
    // While the import or filter section is open, the grids and action buttons are hidden, which
    // leaves the form on screen alone.
    void UpdateResultsVisibility()
    {
      bool controlsOpen=expander.IsExpanded||filterSection.IsExpanded;
      grids.Visibility=controlsOpen?Visibility.Collapsed:Visibility.Visible;
      actions.Visibility=controlsOpen?Visibility.Collapsed:Visibility.Visible;
    }
    expander.Expanded+=(_,_)=>UpdateResultsVisibility();expander.Collapsed+=(_,_)=>UpdateResultsVisibility();
    filterSection.Expanded+=(_,_)=>UpdateResultsVisibility();filterSection.Collapsed+=(_,_)=>UpdateResultsVisibility();
    // Sends the chosen bank row with every selected ledger id. After the call, the statement is
    // reloaded so the matched flags and the difference update.
    actions.Children.Add(Action(T("مطابقة المحدد","Match selected"),()=>Run(async()=>
        {var row=bankLines.SelectedItem as BankRow??throw new ArgumentException(T("اختر سطر بنك","Select a bank row"));await _service.MatchAsync(StatementId(),row.Source.Id,ledger.SelectedItems.Cast<LedgerRow>().Select(x=>x.Source.Id).ToArray(),reason.Text);await LoadLedger();}
        )));
    // Unmatching needs the bank row's MatchId, so an unmatched row or no selection raises the
    // selection error before any service call.
    actions.Children.Add(Action(T("إلغاء المطابقة","Unmatch"),()=>Run(async()=>
        {var row=bankLines.SelectedItem as BankRow;if(row?.Source.MatchId is not{} match)throw new ArgumentException(T("اختر سطرًا مطابقًا","Select a matched bank row"));await _service.UnmatchAsync(match,reason.Text);await LoadLedger();}
        )));
    actions.Children.Add(Action(T("المعلقات الافتتاحية","Opening outstanding"),()=>Run(async()=>
        {await _service.SetOpeningAsync(StatementId(),ledger.SelectedItems.Cast<LedgerRow>().Select(x=>x.Source.Id).ToArray(),reason.Text);await LoadLedger();}
        )));
    // Finalizing is followed by a full Refresh instead of a ledger reload, because the statement's
    // label and state in the picker change.
    actions.Children.Add(Action(T("اعتماد الكشف","Finalize statement"),()=>Run(async()=>{await _service.FinalizeStatementAsync(StatementId(),reason.Text);await Refresh();})));
    actions.Children.Add(Action(T("المعلقات الختامية","Closing outstanding"),()=>Run(async()=>
    {
      // The ledger is reloaded first so that the difference and outstanding items are current.
      // detail is non-null after LoadLedger returns, since LoadLedger throws whenever it cannot
      // load.
      await LoadLedger();var view=detail!;
      Window dialog=new(){Title=T("المعلقات المفسّرة لفرق البنك","Items explaining the bank difference"),Width=820,Height=480,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
      DockPanel host=new(){Margin=new(12)};dialog.Content=host;
      TextBlock note=new(){Text=T($"فرق الدفتر عن البنك: {view.Difference:0.00} — غير مفسر بعد: {view.UnexplainedDifference:0.00}. عالج الأرصدة الافتتاحية وأسطر البنك قبل الاعتماد.",
        $"Book minus bank: {view.Difference:0.00} — Unexplained: {view.UnexplainedDifference:0.00}. Review opening items and bank rows before finalizing."),TextWrapping=TextWrapping.Wrap,Margin=new(4,0,4,10)};
      DockPanel.SetDock(note,Dock.Top);host.Children.Add(note);
      DataGrid grid=Table((T("التاريخ","Date"),"Date",100),(T("أثر الفرق","Effect"),"Amount",100),(T("البيان","Description"),"Description",0),(T("النوع","Type"),"Kind",200));
      // A Kind of "BankBeforeBook" is shown as an item cleared by the bank but not yet posted in
      // the book. Every other kind is shown as a book entry not cleared by this statement.
      grid.ItemsSource=view.Outstanding.Select(x=>new{Date=Day(x.DateUtc),x.Amount,x.Description,Kind=x.Kind=="BankBeforeBook"?T("صفاه البنك قبل تسجيله بالدفتر","Bank cleared before book posting"):T("بالدفتر ولم يُصفَّ بهذا الكشف","Book entry not cleared in this statement")}).ToArray();
      host.Children.Add(grid);dialog.ShowDialog();
    })));
    // The reopen button was added last, so it is taken from the end of the action bar to receive
    // its own reopen permission key.
    actions.Children.Add(Action(T("إعادة فتح الكشف","Reopen statement"),()=>Run(async()=>{await _service.ReopenStatementAsync(StatementId(),reason.Text);await Refresh();})));Button reopen=actions.Children.OfType<Button>().Last();UiAccess.SetPermission(reopen,"finance.bank.reopen");
    actions.Children.Add(Action(T("إلغاء مسودة الكشف","Cancel draft"),()=>Run(async()=>{await _service.CancelStatementAsync(StatementId(),reason.Text);await Refresh();})));
    // All other action buttons get the reconcile key. The read-only Closing outstanding view is
    // left out by comparing its caption in the current language.
    foreach(Button button in actions.Children.OfType<Button>().Where(x=>!ReferenceEquals(x,reopen)&&x.Content?.ToString()!=T("المعلقات الختامية","Closing outstanding")))
      UiAccess.SetPermission(button,"finance.bank.reconcile");
    importPanel.Children.Add(Action(T("اختيار CSV ومعاينته","Choose and preview CSV"),()=>Run(async()=>
    {
      // The account and both statement dates are checked before the file dialog opens. Opening and
      // closing balances are parsed only after the user confirms the preview.
      if(account.SelectedValue is not Guid accountId||from.SelectedDate is not{} first||through.SelectedDate is not{} last)throw new ArgumentException(T("حدد الحساب وفترة الكشف","Select account and statement dates"));
      Microsoft.Win32.OpenFileDialog dialog=new(){Filter="CSV (*.csv)|*.csv",Multiselect=false};
      if(dialog.ShowDialog(this)!=true)return;
      // Files larger than 5 × 1024 × 1024 = 5,242,880 bytes are refused before they are read.
      if(new FileInfo(dialog.FileName).Length>5*1024*1024L)throw new ArgumentException(T("الملف أكبر من5ميجابايت","CSV exceeds 5 MB"));
      // With throwOnInvalidBytes set, bytes that are not valid UTF-8 throw during decoding, and
      // Run shows the error. The decoded text is used only for the preview; the raw bytes are what
      // get imported.
      byte[] bytes=await File.ReadAllBytesAsync(dialog.FileName); string content=new UTF8Encoding(encoderShouldEmitUTF8Identifier:false,throwOnInvalidBytes:true).GetString(bytes);
      Window preview=new(){Title=T("معاينة ملف البنك قبل الحفظ","Preview statement before saving"),Width=850,Height=580,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
      DockPanel host=new(){Margin=new(12)};preview.Content=host;
      WrapPanel buttons=new();DockPanel.SetDock(buttons,Dock.Bottom);host.Children.Add(buttons);
      // Setting DialogResult on a window shown with ShowDialog closes it. Confirm and Cancel
      // therefore both end the preview with a result.
      Button confirm=new(){Content=T("تأكيد الاستيراد","Confirm import")};confirm.Click+=(_,_)=>preview.DialogResult=true;buttons.Children.Add(confirm);
      Button cancel=new(){Content=T("إلغاء","Cancel")};cancel.Click+=(_,_)=>preview.DialogResult=false;buttons.Children.Add(cancel);
      // The caption repeats the chosen account, dates and the balances as typed, so the user can
      // check them against the file before confirming.
      TextBlock caption=new(){Text=$"{account.Text} · {first:yyyy/MM/dd} – {last:yyyy/MM/dd} · {opening.Text} → {closing.Text}",TextWrapping=TextWrapping.Wrap,Margin=new(4)};
      DockPanel.SetDock(caption,Dock.Top);host.Children.Add(caption);
      host.Children.Add(new TextBox{Text=content,IsReadOnly=true,TextWrapping=TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,FlowDirection=FlowDirection.LeftToRight});
      if(preview.ShowDialog()!=true)return;
      // If an opening or closing balance does not parse, Number throws here after the preview, and
      // nothing is imported.
      await _service.ImportStatementAsync(accountId,first,last,Number(opening),Number(closing),bytes);
      // After a successful import, the import section collapses, which shows the grids again.
      // Refresh then lists the new statement.
      expander.IsExpanded=false;
      await Refresh();
    })));
    // When the user picks a statement, the ledger window moves to 90 days before its start through
    // 30 days after its end, and its lines are loaded. The !_busy check skips the changes Refresh
    // makes itself.
    statementBox.SelectionChanged+=async(_,_)=>{if(!_busy&&statementBox.SelectedItem is StatementChoice selected){ledgerFrom.SelectedDate=BusinessPeriod.Local(selected.Source.StartUtc).Date.AddDays(-90);ledgerThrough.SelectedDate=BusinessPeriod.Local(selected.Source.EndUtc).Date.AddDays(30);await Run(LoadLedger);}};
    body.Loaded+=async(_,_)=>await Run(async()=>
    {
      // Bank accounts load before the statements, and the first account is preselected so that an
      // import can start without choosing one.
      account.ItemsSource=await _service.BankAccountsAsync();if(account.Items.Count>0)account.SelectedIndex=0;await Refresh();
    });
    return body;
  }
}
