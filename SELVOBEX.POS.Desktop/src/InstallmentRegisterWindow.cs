/*
 * Shows a modal WPF window where a user may pick an instalment provider and review its open
 * receivables, recent settlements and linked fee invoices. From there the user can post
 * settlements or link provider fee invoices through IInstallmentAdministration. Every load and
 * write goes through the shared _loading flag and ends by re-reading one RegisterAsync report into
 * all three grids. The settlement dialog splits the selected invoices' total into a withheld fee
 * and a bank net, taken from the amount the bank received. Document previews run under a separate
 * _openingDocument flag and are re-checked against the current user after each await.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

sealed class InstallmentRegisterWindow : Window
{
 /// <summary>
 /// _actor is the user id captured when the window opened. It is passed to every service call, and
 /// CanPreview compares it with the current user.
 /// </summary>
 private readonly Guid _actor; private readonly IInstallmentAdministration _service;
 private readonly ComboBox _providers; private readonly DataGrid _open, _history, _feeInvoices; private readonly TextBlock _summary;
 /// <summary>
 /// _loading is one busy flag shared by provider loading, register reads, settling and fee linking.
 /// While it is true, provider selection changes are ignored and the action buttons stay disabled.
 /// </summary>
 private readonly Button _settle, _recordFeeInvoice; private bool _loading;
 /// <summary>
 /// _openingDocument blocks only the preview buttons and preview calls. The settle and link buttons
 /// look at _loading alone.
 /// </summary>
 private readonly Button _openDocument, _settlementDocuments; private bool _openingDocument;

 /// <summary>
 /// Opening requires a local client, a non-null UserId and the installments.settle permission.
 /// </summary>
 internal static bool CanOpen(ICurrentUser user) => !CentralClientRuntime.IsRemote && user.UserId is { } id && user.HasPermission("installments.settle");
 internal static void Open(Window owner, ICurrentUser user)
 {
  // Open re-checks access and takes the actor from UserId, returning silently when either fails.
  // ShowDialog blocks until the window closes.
  if (!CanOpen(user) || user.UserId is not { } actor) return;
  new InstallmentRegisterWindow(actor) { Owner = owner }.ShowDialog();
 }

 /// <summary>
 /// The constructor builds the whole UI in code. No data is loaded until the Loaded event fires.
 /// </summary>
 internal InstallmentRegisterWindow(Guid actor)
 {
  _service=AppServices.Get<IInstallmentAdministration>();
  _providers=new ComboBox { Name="InstallmentRegisterProviders", MinWidth=245, DisplayMemberPath="Name" };
  // Columns bind by property name: the open grid binds to InstallmentOpenItem, the history grid to
  // SettlementRow, and the fee invoice grid to FeeInvoiceRow.
  _open=InstallmentGrid.Create();
  _history=InstallmentGrid.Create();
  _feeInvoices=InstallmentGrid.Create();
  _summary=new TextBlock { TextWrapping=TextWrapping.Wrap, VerticalAlignment=VerticalAlignment.Center };
  // Action buttons start disabled. UpdateAction enables them from the current selection and busy
  // state.
  _settle=new Button { Name="SettleInstallmentItemsButton", IsEnabled=false };
  _recordFeeInvoice=new Button { Name="RecordInstallmentFeeInvoiceButton", IsEnabled=false };
  _openDocument=new Button { Name="OpenInstallmentInvoice", IsEnabled=false, HorizontalAlignment=HorizontalAlignment.Left };
  _settlementDocuments=new Button { Name="OpenSettlementInvoices", IsEnabled=false };
  _actor=actor; Title=UiLanguage.T("تسويات التقسيط","Installment settlements");
  Width=980; Height=690; MinWidth=720; MinHeight=470; WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var root=new DockPanel { Margin=new Thickness(14) };
  var toolbar=new WrapPanel();
  _settle.Content=UiLanguage.T("تسجيل تسوية المحدد","Settle selected items");
  _recordFeeInvoice.Content=UiLanguage.T("ربط فاتورة رسوم","Link fee invoice");
  var refresh=new Button { Content=UiLanguage.T("تحديث","Refresh") };
  toolbar.Children.Add(_providers); toolbar.Children.Add(_settle); toolbar.Children.Add(refresh); toolbar.Children.Add(_summary);
  DockPanel.SetDock(toolbar,Dock.Top); root.Children.Add(toolbar);
  // Extended selection lets several invoices be settled together, or several settlements be linked
  // to one fee invoice.
  _open.SelectionMode=DataGridSelectionMode.Extended; _history.SelectionMode=DataGridSelectionMode.Extended;
  InstallmentGrid.Column(_open,UiLanguage.T("الفاتورة","Invoice"),"Invoice",110,null);
  InstallmentGrid.Column(_open,UiLanguage.T("مرجع المزود","Provider reference"),"Reference",new(1,DataGridLengthUnitType.Star),null);
  InstallmentGrid.Column(_open,UiLanguage.T("أصل المستحق","Original receivable"),"Gross",135,"N2");
  InstallmentGrid.Column(_open,UiLanguage.T("المتبقي","Outstanding"),"Outstanding",110,"N2");
  InstallmentGrid.Column(_open,UiLanguage.T("الرسوم المقدرة","Estimated fee"),"EstimatedFee",135,"N2");
  InstallmentGrid.Column(_history,UiLanguage.T("مرجع الكشف","Statement reference"),"Reference",new(1,DataGridLengthUnitType.Star),null);
  InstallmentGrid.Column(_history,UiLanguage.T("وقت التسجيل","Posted"),"Time",165,null);
  InstallmentGrid.Column(_history,UiLanguage.T("الإجمالي","Gross"),"Gross",110,"N2");
  InstallmentGrid.Column(_history,UiLanguage.T("الرسوم شاملة الضريبة","Fees incl. VAT"),"Fee",115,"N2");
  InstallmentGrid.Column(_history,UiLanguage.T("ضريبة الرسوم","Fee VAT"),"FeeVat",95,"N2");
  InstallmentGrid.Column(_history,UiLanguage.T("المدخلات للمراجعة","Input VAT for review"),"Recoverable",105,"N2");
  InstallmentGrid.Column(_history,UiLanguage.T("فاتورة الرسوم","Fee invoice"),"FeeInvoice",125,null);
  InstallmentGrid.Column(_history,UiLanguage.T("الصافي للبنك","Bank net"),"Net",115,"N2");
  InstallmentGrid.Column(_feeInvoices,UiLanguage.T("فاتورة الرسوم","Fee invoice"),"Reference",new(1,DataGridLengthUnitType.Star),null);
  InstallmentGrid.Column(_feeInvoices,UiLanguage.T("وقت التسجيل","Posted"),"Time",160,null);
  InstallmentGrid.Column(_feeInvoices,UiLanguage.T("عدد التسويات","Settlements"),"Settlements",105,null);
  InstallmentGrid.Column(_feeInvoices,UiLanguage.T("ضريبة الرسوم","Fee VAT"),"Vat",100,"N2");
  InstallmentGrid.Column(_feeInvoices,UiLanguage.T("المدخلات للمراجعة","Input VAT for review"),"Recoverable",120,"N2");
  var history=new DockPanel();
  var history_actions=new WrapPanel { Children={ _settlementDocuments, _recordFeeInvoice, new TextBlock { Text=UiLanguage.T("اختر التسويات التي تغطيها فاتورة المزود.","Select the settlements covered by the provider invoice."), VerticalAlignment=VerticalAlignment.Center } } };
  DockPanel.SetDock(history_actions,Dock.Top); history.Children.Add(history_actions); history.Children.Add(_history);
  var receivables=new DockPanel();
  DockPanel.SetDock(_openDocument,Dock.Top);
  receivables.Children.Add(_openDocument);
  receivables.Children.Add(_open);
  root.Children.Add(new TabControl { Items={
   new TabItem { Header=UiLanguage.T("المستحقات","Receivables"), Content=receivables },
   new TabItem { Header=UiLanguage.T("أحدث التسويات","Recent settlements"), Content=history },
   new TabItem { Header=UiLanguage.T("فواتير الرسوم المرتبطة","Linked fee invoices"), Content=_feeInvoices }
  }});
  Content=root;
  // The first load and the Refresh button both refetch the provider list, which also re-reads the
  // register.
  Loaded+=async(_,_)=>await LoadProvidersAsync();
  // Changes are skipped while _loading is true because LoadProvidersAsync sets ItemsSource and
  // SelectedItem itself and then reads once on its own.
  _providers.SelectionChanged+=async(_,_)=>{ if(!_loading) await ReadAsync(); };
  refresh.Click+=async(_,_)=>await LoadProvidersAsync();
  _open.SelectionChanged+=(_,_)=>UpdateAction();
  _history.SelectionChanged+=(_,_)=>UpdateAction();
  _settle.Click+=async(_,_)=>await SettleAsync();
  _recordFeeInvoice.Click+=async(_,_)=>await RecordFeeInvoiceAsync();
  // Wires the preview buttons and double-click handlers, and sets their initial visibility.
  InstallDocumentActions();
 }

 private async Task LoadProvidersAsync()
 {
  // A second call while busy does nothing. Otherwise the combo and buttons are disabled until the
  // finally block.
  if(_loading)return; _loading=true; _providers.IsEnabled=false; UpdateAction();
  try{ try{
   // The previous provider id is remembered before ItemsSource is replaced. The new list is then
   // matched by Id, falling back to the first provider. An empty list leaves no selection, and
   // ReadRegisterAsync then shows the add-a-provider message.
   var previous=(_providers.SelectedItem as InstallmentProviderView)?.Id;
   var providers=await _service.ProvidersAsync(_actor);_providers.ItemsSource=providers;
   _providers.SelectedItem=providers.FirstOrDefault(x=>x.Id==previous)??providers.FirstOrDefault();
   // Failures are written to the summary text rather than shown in a dialog. The finally block
   // always clears the flag and re-enables the combo.
   await ReadRegisterAsync(); }catch(Exception ex){_summary.Text=UiLanguage.Pick(ex.Message);}
  }finally{_loading=false;_providers.IsEnabled=true;UpdateAction();}
 }

 private async Task ReadAsync()
 {
  // Same guard and cleanup as LoadProvidersAsync, but the existing provider list is kept.
  if(_loading)return; _loading=true; _providers.IsEnabled=false; UpdateAction();
  try{ await ReadRegisterAsync(); }catch(Exception ex){_summary.Text=UiLanguage.Pick(ex.Message);}
  finally{_loading=false;_providers.IsEnabled=true;UpdateAction();}
 }

 /// <summary>
 /// ReadRegisterAsync does not set _loading itself. Every caller has already set it, so selection
 /// events raised here are ignored.
 /// </summary>
 private async Task ReadRegisterAsync()
 {
  // The grids are cleared first, so a failed read never leaves another provider's rows visible and
  // selectable.
  _feeInvoices.ItemsSource=null;
  _history.ItemsSource=_open.ItemsSource=null;
  if(_providers.SelectedItem is not InstallmentProviderView provider){_summary.Text=UiLanguage.T("لم يُضف مزود بعد.","Add a provider in Settings first.");return;}
  var report=await _service.RegisterAsync(provider.Id,_actor);_open.ItemsSource=report.Open;
  // Settlements become SettlementRow values with a formatted posting time. A null
  // FeeInvoiceReference marks a settlement that is not yet linked, which UpdateAction relies on.
  _history.ItemsSource=report.Settlements.Select(x=>new SettlementRow(x.Id,BusinessPeriod.Stamp(x.PostedAtUtc,"yyyy-MM-dd HH:mm"),x.Reference,x.Gross,x.Fee,x.Net,x.FeeVat,x.RecoverableFeeVat,x.FeeInvoiceReference)).ToList();
  _feeInvoices.ItemsSource=report.FeeInvoices.Select(x=>new FeeInvoiceRow(x.Reference,BusinessPeriod.Stamp(x.PostedAtUtc,"yyyy-MM-dd HH:mm"),x.FeeVat,x.RecoverableVat,x.SettlementCount)).ToList();
  // The summary totals Outstanding over the open items. For example, items of 1,200.00 and 300.50
  // give "Outstanding 1,500.50".
  _summary.Text=report.Open.Count==0?UiLanguage.T("لا توجد مستحقات مفتوحة.","No outstanding receivables."):UiLanguage.T($"المتبقي {report.Open.Sum(x=>x.Outstanding):N2} ⃁",$"Outstanding {report.Open.Sum(x=>x.Outstanding):N2} ⃁");
 }

 private void UpdateAction()
 {
  // Settling needs at least one selected open item and no load in progress.
  _settle.IsEnabled=!_loading && _open.SelectedItems.Count>0;
  // Linking needs every selected settlement to have a positive fee and no fee invoice. One row
  // with Fee 0 or an existing link disables it. The Count check is needed because All returns true
  // on an empty selection.
  _recordFeeInvoice.IsEnabled=!_loading && _history.SelectedItems.Count>0 && _history.SelectedItems.OfType<SettlementRow>().All(x=>x.Fee>0 && x.FeeInvoice is null);
  UpdateDocumentActions();
 }

 private async Task RecordFeeInvoiceAsync()
 {
  // Re-checks the enabled state and provider, so the handler does nothing if state changed before
  // the click ran.
  if(!_recordFeeInvoice.IsEnabled || _providers.SelectedItem is not InstallmentProviderView provider)return;
  var rows=_history.SelectedItems.OfType<SettlementRow>().ToArray();
  // The dialog runs before _loading is set. Cancelling returns null and nothing changes.
  var input=ChooseFeeInvoice(provider.Id,rows);if(input is null)return;
  _loading=true;UpdateAction();
  try{await _service.RecordFeeInvoiceAsync(input,_actor);await ReadRegisterAsync();}
  catch(Exception ex){_summary.Text=UiLanguage.Pick(ex.Message);}
  finally{_loading=false;UpdateAction();}
 }
 private InstallmentFeeInvoiceInput? ChooseFeeInvoice(Guid provider,IReadOnlyList<SettlementRow> rows)
 {
  // The withheld fees of the selected settlements become the exact total that the fee invoice must
  // match.
  var fees=rows.Sum(x=>x.Fee);
  var dialog=new Window {Owner=this,Title=UiLanguage.T("ربط فاتورة رسوم المزود","Link provider fee invoice"),Width=510,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,FlowDirection=FlowDirection};
  dialog.SetResourceReference(Control.BackgroundProperty,"BackgroundBrush");
  // The same VAT fields are used here with required=true, so VAT details cannot be left blank.
  var fields=new FeeVatFields();
  var box=new StackPanel{Margin=new Thickness(14)};
  box.Children.Add(new TextBlock{Text=UiLanguage.T($"التسويات المحددة {rows.Count} · الرسوم المخصومة {fees:N2} ر.س.",$"Selected settlements {rows.Count} · fees withheld {fees:N2} SAR"),TextWrapping=TextWrapping.Wrap});
  var inclusiveTotal=new TextBox();NumericTouchInput.SetMode(inclusiveTotal,"Decimal");
  box.Children.Add(InstallmentGrid.Field("إجمالي فاتورة الرسوم شامل الضريبة","Fee invoice total including VAT",inclusiveTotal,325));
  box.Children.Add(fields.Content);
  var error=new TextBlock{Foreground=ThemeBrushes.Error,TextWrapping=TextWrapping.Wrap};box.Children.Add(error);
  var save=new Button { Content=UiLanguage.T("حفظ وربط","Save and link"), IsDefault=true };
  box.Children.Add(new WrapPanel { Children={save,new Button{ Content=UiLanguage.T("إلغاء","Cancel"), IsCancel=true}} });
  dialog.Content=box;
  InstallmentFeeInvoiceInput? result=null;
  // The entered total must equal the summed fees exactly: fees of 12.50 and 7.50 require a total
  // of 20.00. Read then checks the VAT against the same 20.00. An ArgumentException only shows its
  // message and keeps the dialog open, while setting DialogResult closes it.
  save.Click+=(_,_)=>{try{var total=InstallmentGrid.Money(inclusiveTotal.Text);if(total!=fees)throw new ArgumentException("إجمالي فاتورة الرسوم يجب أن يطابق التسويات المختارة / The invoice total must match the selected settlement fees");result=new(provider,fields.Read(fees,true),total,rows.Select(x=>x.Id).ToArray());dialog.DialogResult=true;}catch(ArgumentException ex){error.Text=UiLanguage.Pick(ex.Message);}};
  // The input is returned only when Save succeeded. Closing or cancelling yields null.
  return dialog.ShowDialog()==true?result:null;
 }

 private async Task SettleAsync()
 {
  // Only InstallmentOpenItem rows are collected, and nothing happens when none are selected.
  if(_loading || _providers.SelectedItem is not InstallmentProviderView provider)return; var rows=_open.SelectedItems.OfType<InstallmentOpenItem>().ToList();if(rows.Count==0)return;
  _loading=true;UpdateAction();
  try
  {
   // Only accounts of type Bank from the finance service are offered. Having none raises an error
   // that the catch block shows in a message box.
   var banks=(await AppServices.Get<IFinanceService>().GetAccountsAsync(false)).Where(x=>x.Type==SELVOBEX.POS.Domain.Finance.AccountType.Bank).ToList();
   if(banks.Count==0)throw new InvalidOperationException("لا يوجد حساب بنك فعّال / No active bank account");
   var input=ChooseSettlement(provider,rows,banks);
   // Returning here on cancel still runs the finally block, which clears _loading.
   if(input is null)return;
   await _service.SettleAsync(input,_actor);
   // The register is re-read after posting, so the grids reflect what the service stored.
   await ReadRegisterAsync();
  }catch(Exception ex){MessageBox.Show(this,UiLanguage.Pick(ex.Message));}
  finally{_loading=false;UpdateAction();}
 }

 /// <summary>
 /// Builds the settlement dialog and returns the validated input, or null if it was cancelled.
 /// </summary>
 internal InstallmentSettlementInput? ChooseSettlement(InstallmentProviderView provider,IReadOnlyList<InstallmentOpenItem> rows,IReadOnlyList<SELVOBEX.POS.Application.Finance.AccountItem> banks)
 {
  var dialog=new Window
  {
   Name="InstallmentSettlementDialog",
   Owner=this,
   Title=UiLanguage.T("تسجيل تسوية — ","Record settlement — ")+provider.Name,
   Width=545,
   MaxHeight=SystemParameters.WorkArea.Height*0.85,
   SizeToContent=SizeToContent.Height,
   ResizeMode=ResizeMode.NoResize,
   WindowStartupLocation=WindowStartupLocation.CenterOwner,
   FlowDirection=FlowDirection
  };
  dialog.SetResourceReference(Control.BackgroundProperty,"BackgroundBrush");
  var root=new DockPanel{Margin=new Thickness(16)};
  var box=new StackPanel();
  // The bank is preselected only when there is exactly one. With several banks the user must
  // choose, and post stays disabled until then. Synchronization with the current item is off so
  // the -1 selection holds.
  var bank=new ComboBox { Name="SettlementBank", ItemsSource=banks, DisplayMemberPath="DisplayName", SelectedIndex=banks.Count==1?0:-1, IsSynchronizedWithCurrentItem=false };
  var reference=new TextBox { Name="SettlementReference",MaxLength=100 };
  // The bank amount uses left-to-right flow and Signed mode because a bank debit is entered as a
  // negative number.
  var bankNet=new TextBox{Name="SettlementBankNet",FlowDirection=FlowDirection.LeftToRight};
  NumericTouchInput.SetMode(bankNet,"Signed");
  var grossValue=new TextBlock { Name="SettlementGross" };
  var feeValue=new TextBlock { Name="SettlementTotalFee" };
  var netValue=new TextBlock { Name="SettlementNet" };
  var netLabel=new TextBlock();
  var summary=new UniformGrid { Columns=3, Margin=new(0,0,0,10) };
  // Stat adds a bordered label and value card to the three-column summary, with the value in the
  // money font.
  void Stat(TextBlock label,TextBlock value)
  {
   value.FontFamily=MoneyTypography.Font;value.FontSize=18;value.FontWeight=FontWeights.Bold;
   var panel=new Border { Padding=new(8),Margin=new(0,0,6,0),CornerRadius=new(6),BorderThickness=new(1),Child=new StackPanel{Children={label,value}}};
   panel.SetResourceReference(Border.BorderBrushProperty,"LineBrush");
   summary.Children.Add(panel);
  }
  Stat(new TextBlock{Text=UiLanguage.T("المبلغ المستحق","Amount due")},grossValue);
  Stat(new TextBlock{Text=UiLanguage.T("إجمالي الرسوم","Total fees")},feeValue);
  Stat(netLabel,netValue);
  netValue.SetResourceReference(TextBlock.ForegroundProperty,"PrimaryBrush");
  box.Children.Add(summary);
  box.Children.Add(InstallmentGrid.Field("حساب البنك","Bank account",bank,505));
  box.Children.Add(InstallmentGrid.Field("المبلغ الواصل للبنك (ر.س.)","Amount received by the bank (SAR)",bankNet,505));
  box.Children.Add(new TextBlock{Text=UiLanguage.T("إذا خُصم مبلغ من البنك، أدخله بالسالب.","For a bank debit, enter a negative amount."),TextWrapping=TextWrapping.Wrap});
  box.Children.Add(InstallmentGrid.Field("مرجع كشف المزود (اختياري)","Provider statement reference (optional)",reference,505));
  var vatFields = new FeeVatFields();
  // amounts is parallel to rows by index, and Lines depends on that order.
  var items=new WrapPanel(); var amounts=new List<TextBox>(rows.Count);
  foreach(var row in rows)
  {
   // Each allocation is prefilled with the full outstanding amount in invariant "0.00" form, so
   // untouched rows settle completely.
   var edit=new TextBox{Text=row.Outstanding.ToString("0.00",CultureInfo.InvariantCulture)};
   // Rows with zero or negative outstanding get no Decimal mode, because their allocation must
   // carry the same sign as the outstanding amount.
   if(row.Outstanding > 0) NumericTouchInput.SetMode(edit,"Decimal");
   amounts.Add(edit);
   items.Children.Add(InstallmentGrid.Field($"الفاتورة {row.Invoice} · المتبقي {row.Outstanding:N2}",$"Invoice {row.Invoice} · outstanding {row.Outstanding:N2}",edit,225));
  }
  box.Children.Add(new Expander{Header=UiLanguage.T("تسوية جزئية حسب الفاتورة","Partial settlement by invoice"),Content=items,Margin=new(0,6,0,0)});
  box.Children.Add(new Expander{Header=UiLanguage.T("ضريبة الرسوم من فاتورة المزود","Fee VAT from provider invoice"),Content=vatFields.Content,Margin=new(0,6,0,0)});
  var status=new TextBlock { Foreground=ThemeBrushes.Error, TextWrapping=TextWrapping.Wrap };
  var post=new Button { Name="PostInstallmentSettlement", Content=UiLanguage.T("اعتماد التسوية","Post settlement") };
  var dialogBottom=new StackPanel{Margin=new(0,10,0,0),Children={status,new WrapPanel{Children={post,new Button{Content=UiLanguage.T("إلغاء","Cancel"),IsCancel=true}}}}};
  DockPanel.SetDock(dialogBottom,Dock.Bottom);
  root.Children.Add(dialogBottom);
  root.Children.Add(new ScrollViewer{Content=box,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  dialog.Content=root;
  // Lines builds one line per invoice from the allocation boxes. Each amount must have the same
  // sign as its outstanding amount, must not exceed it in size, and may have at most two decimals.
  // With 500.00 outstanding, 200.00 passes, while 0, 600.00 and 200.005 fail. With -80.00
  // outstanding, -30.00 passes and 30.00 fails.
  IReadOnlyList<InstallmentSettlementLine> Lines()
  {
   var lines=new List<InstallmentSettlementLine>(rows.Count);
   for(var index=0;index<rows.Count;index++)
   {
    var row=rows[index];var amount=InstallmentGrid.Money(amounts[index].Text);
    if(Math.Sign(amount)!=Math.Sign(row.Outstanding) || Math.Abs(amount)>Math.Abs(row.Outstanding) || decimal.Round(amount,2)!=amount) throw new ArgumentException("راجع المبلغ المخصص لكل فاتورة / Check the allocated amount for each invoice");
    lines.Add(new InstallmentSettlementLine(row.Id,amount));
   }
   return lines;
  }
  (decimal Fee,decimal Net) Split(decimal gross)
  {
   var net=InstallmentGrid.Money(LatinDigitsInput.Latin(bankNet.Text));
   if(Math.Abs(net)>999999999999m || decimal.Round(net,2)!=net)throw new ArgumentException("أدخل مبلغ البنك بمنزلتين عشريتين / Enter the bank amount with up to two decimal places");
   var fee=gross-net;if(fee<0 || fee>999999999999m)throw new ArgumentException("المبلغ الواصل يتجاوز المستحق. راجع الفواتير المحددة ومبلغ البنك / The bank amount exceeds the amount due. Check the selected invoices and bank amount");
   return (fee,net);
  }
  void Refresh()
  {
   // The display is reset and post disabled first, so any exception or early return leaves posting
   // unavailable.
   post.IsEnabled=false; status.Text="";grossValue.Text=feeValue.Text=netValue.Text="—"; netLabel.Text=UiLanguage.T("صافي البنك","Net to bank");
   try
   {
    var gross=Lines().Sum(x=>x.Gross);
    grossValue.Text=ReceiptMoney.Format(gross.ToString("N2"),true);
    // With no bank amount entered, only the gross is shown and post stays disabled.
    if(string.IsNullOrWhiteSpace(bankNet.Text))return;
    var (fee,net)=Split(gross);
    feeValue.Text=ReceiptMoney.Format(fee.ToString("N2"),true);
    // A negative net is labelled as a bank debit and displayed as its absolute value.
    netLabel.Text=net<0?UiLanguage.T("خصم من البنك","Bank debit"):UiLanguage.T("صافي البنك","Net to bank");
    netValue.Text=ReceiptMoney.Format(Math.Abs(net).ToString("N2"),true);
    // Post is enabled only when all amounts are valid and a bank account is chosen.
    post.IsEnabled=bank.SelectedItem is SELVOBEX.POS.Application.Finance.AccountItem;
   }
   catch(ArgumentException ex){status.Text=UiLanguage.Pick(ex.Message);}
  }
  // Any edit to the bank amount, the bank choice or an allocation recalculates the summary.
  bankNet.TextChanged += (_,_)=>Refresh();
  bank.SelectionChanged += (_,_)=>Refresh();
  dialog.Loaded += (_,_)=>{
   if(bank.SelectedItem is null)bank.Focus();
   else bankNet.Focus();
  };
  TextChangedEventHandler recalculate=(_,_)=>Refresh();
  foreach(var fee in amounts)fee.TextChanged+=recalculate;
  // The initial call shows the gross from the prefilled allocations before the user types
  // anything.
  Refresh();
  InstallmentSettlementInput? input=null;
  post.Click += (_,_) =>
  {
   try
   {
    // Posting recomputes lines, fee and net instead of trusting the displayed values, and it
    // requires a bank.
    if(bank.SelectedItem is not SELVOBEX.POS.Application.Finance.AccountItem selected)throw new ArgumentException("اختر حساب البنك / Select the bank account");
    var lines=Lines();
    var (fee,net)=Split(lines.Sum(x=>x.Gross));
    // VAT details are optional here: Read returns null when they are left blank. The statement
    // reference is passed as typed and may be empty.
    input=new InstallmentSettlementInput(provider.Id,selected.Id,reference.Text,fee,net,lines,vatFields.Read(fee));dialog.DialogResult=true;
   }
   catch(ArgumentException ex){status.Text=UiLanguage.Pick(ex.Message);}
  };
  return dialog.ShowDialog()==true?input:null;
 }

 /// <summary>
 /// FeeVatFields holds the fee invoice number, the provider VAT number, the VAT included in fees
 /// and the recoverable VAT, and is used by both dialogs.
 /// </summary>
 private sealed class FeeVatFields
 {
  private readonly TextBox _tax,_recoverable,_invoice,_supplier;
  internal WrapPanel Content{get;}
  internal FeeVatFields()
  {
   // The tax fields default to "0.00", so untouched fields count as empty in an optional read.
   _tax=new TextBox{Text="0.00"};_recoverable=new TextBox{Text="0.00"};
   _invoice=new TextBox{MaxLength=100};_supplier=new TextBox{MaxLength=15,FlowDirection=FlowDirection.LeftToRight};
   NumericTouchInput.SetMode(_tax,"Decimal");NumericTouchInput.SetMode(_recoverable,"Decimal");
   Content=new WrapPanel{Children={InstallmentGrid.Field("رقم فاتورة الرسوم","Fee invoice number",_invoice,200),
    InstallmentGrid.Field("الرقم الضريبي للمزود","Provider VAT number",_supplier,200),
    InstallmentGrid.Field("الضريبة ضمن الرسوم","VAT included in fees",_tax,200),
    InstallmentGrid.Field("القابل للخصم للمراجعة","Recoverable VAT for review",_recoverable,200)}};
  }
  internal InstallmentFeeVat? Read(decimal fees,bool required=false)
  {
   var tax=InstallmentGrid.Money(_tax.Text);var recoverable=InstallmentGrid.Money(_recoverable.Text);
   // In an optional read, all-zero amounts with blank texts mean no VAT details, and null is
   // returned.
   if(!required && tax==0 && recoverable==0 && string.IsNullOrWhiteSpace(_invoice.Text) && string.IsNullOrWhiteSpace(_supplier.Text))return null;
   // Otherwise the VAT must be above zero and below the fees, recoverable VAT must be between 0
   // and the VAT, the invoice number is required, and the trimmed VAT number must pass
   // TaxPolicy.ValidVat. With fees of 20.00, a VAT of 2.61 with 2.61 recoverable passes, while a
   // VAT of 20.00 fails.
   if(tax<=0 || tax>=fees || recoverable<0 || recoverable>tax || string.IsNullOrWhiteSpace(_invoice.Text) || !TaxPolicy.ValidVat(_supplier.Text.Trim())) throw new ArgumentException("راجع ضريبة الرسوم ورقم الفاتورة ورقم تسجيل المزود / Check fee VAT, invoice number and provider VAT registration");
   return new(tax,recoverable,_invoice.Text,_supplier.Text);
  }
 }
 /// <summary>
 /// Property names match the history grid's bindings. Id identifies the settlement for linking and
 /// for document lookups.
 /// </summary>
 private sealed record SettlementRow(
  Guid Id,string Time,string Reference,decimal Gross,decimal Fee,decimal Net,
  decimal FeeVat,decimal Recoverable,string? FeeInvoice);
 /// <summary>
 /// Row for the linked fee invoice grid, bound by property name.
 /// </summary>
 private sealed record FeeInvoiceRow(string Reference,string Time,decimal Vat,decimal Recoverable,int Settlements);

 /// <summary>
 /// The current user is read on every call. Previews need that user to still be the actor, to pass
 /// CanOpen, and to hold sales.history.view.
 /// </summary>
 private bool CanPreview()
 {
  var user=AppServices.Get<ICurrentUser>();return user.UserId==_actor && CanOpen(user) && user.HasPermission("sales.history.view");
 }
 private void UpdateDocumentActions()
 {
  // Without preview rights the buttons are collapsed rather than only disabled.
  var visible=CanPreview();_openDocument.Visibility=_settlementDocuments.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
  var canOpen=visible && !_loading && !_openingDocument && _providers.SelectedItem is InstallmentProviderView;
  // Each preview button needs exactly one selected row in its grid.
  _openDocument.IsEnabled=canOpen && _open.SelectedItems.Count==1;
  _settlementDocuments.IsEnabled=canOpen && _history.SelectedItems.Count==1;
 }
 private void InstallDocumentActions()
 {
  _openDocument.Content=UiLanguage.T("معاينة الفاتورة / المرتجع","Preview invoice / return");
  _settlementDocuments.Content=UiLanguage.T("الفواتير المرتبطة","Linked invoices");
  UiStyle.SetIcon(_openDocument,"search");
  UiStyle.SetIcon(_settlementDocuments,"receipt");
  _openDocument.Click+=async(_,_)=>await PreviewOpenAsync(_open.SelectedItem as InstallmentOpenItem);
  _settlementDocuments.Click+=async(_,_)=>await OpenSettlementDocumentsAsync(_history.SelectedItem as SettlementRow);
  // Double-clicks resolve the row under the pointer, so clicks on headers or empty space open
  // nothing.
  _open.MouseDoubleClick+=async(_,e)=>{if(ClickedRow<InstallmentOpenItem>(_open,e.OriginalSource) is {} row)await PreviewOpenAsync(row);};
  _history.MouseDoubleClick+=async(_,e)=>{if(ClickedRow<SettlementRow>(_history,e.OriginalSource) is {} row)await OpenSettlementDocumentsAsync(row);};
  UpdateDocumentActions();
 }
 /// <summary>
 /// Returns the item of the DataGridRow containing the clicked element. It returns null outside a
 /// row or when the item is of another type.
 /// </summary>
 private static T? ClickedRow<T>(DataGrid grid,object? source) where T:class =>
  source is DependencyObject element && ItemsControl.ContainerFromElement(grid,element) is
  DataGridRow row ? row.Item as T : null;
 private Task PreviewOpenAsync(InstallmentOpenItem? item) => item is null ? Task.CompletedTask : OpenRegisterDocumentAsync(provider => PreviewAsync(this,provider,item.Id));
 /// <summary>
 /// Fetches the settlement's invoices, then shows them only if the window is still loaded and the
 /// user may still preview.
 /// </summary>
 private Task OpenSettlementDocumentsAsync(SettlementRow? row) => row is null ? Task.CompletedTask : OpenRegisterDocumentAsync(async provider=>{
  var items=await _service.SettlementInvoicesAsync(provider,row.Id,_actor);
  if(!IsLoaded || !CanPreview())return;ShowSettlementDocuments(provider,row,items);
 });
 /// <summary>
 /// Shared guard for both preview paths: it passes the selected provider's id and holds
 /// _openingDocument during the call. Errors are shown only while the window is still loaded.
 /// </summary>
 private async Task OpenRegisterDocumentAsync(Func<Guid,Task> open)
 {
  if(_loading || _openingDocument || !CanPreview() || _providers.SelectedItem is not InstallmentProviderView provider)return;
  _openingDocument=true;UpdateAction();
  try{await open(provider.Id);}
  catch(Exception ex){if(IsLoaded)MessageBox.Show(this,UiLanguage.Pick(ex.Message),Title);}
  finally{_openingDocument=false;UpdateAction();}
 }
 private void ShowSettlementDocuments(Guid provider,SettlementRow row,IReadOnlyList<InstallmentSettledInvoice> items)
 {
  var dialog=DetailsWindow(this,UiLanguage.T("الفواتير المرتبطة بالتسوية","Invoices linked to the settlement"),"InstallmentSettlementDocuments");
  var panel=(DockPanel)dialog.Content;
  // The heading shows the posting time, followed by the statement reference when one exists.
  var summary=$"{row.Time}{(row.Reference.Length>0?" · "+row.Reference:"")}";
  var heading=new TextBlock{Text=summary,Margin=new Thickness(0,0,0,8)};DockPanel.SetDock(heading,Dock.Top);panel.Children.Add(heading);
  // The footer and status are docked to the bottom before the grid is added, so the grid, added
  // last, fills the remaining space.
  var footer=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,8,0,0)};DockPanel.SetDock(footer,Dock.Bottom);panel.Children.Add(footer);
  var preview=new Button { Name="PreviewSettledInvoice",Content=UiLanguage.T("معاينة الفاتورة / المرتجع","Preview invoice / return") };
  var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=ThemeBrushes.Error};footer.Children.Add(preview);
  DockPanel.SetDock(status,Dock.Bottom);panel.Children.Add(status);
  var grid=InstallmentGrid.Create();
  grid.Name="LinkedInstallmentInvoices";
  InstallmentGrid.Column(grid,UiLanguage.T("المستند","Document"),"Invoice",150,null);
  InstallmentGrid.Column(grid,UiLanguage.T("نوع المستند","Document type"),"Kind",new(1,DataGridLengthUnitType.Star),null);
  InstallmentGrid.Column(grid,UiLanguage.T("المبلغ في هذه التسوية","Amount applied in this settlement"),"Applied",185,"N2");
  // The document kind label comes from IsReturn.
  grid.ItemsSource=items.Select(item=>new SettledDocumentRow(item,item.IsReturn?UiLanguage.T("مرتجع","Return"):UiLanguage.T("فاتورة بيع","Sales invoice")));
  // busy guards this dialog's own previews separately from the main window's flags.
  panel.Children.Add(grid);bool busy=false;
  void UpdateActions()=>preview.IsEnabled=!busy && grid.SelectedItem is SettledDocumentRow && CanPreview();
  async Task PreviewSelectedAsync(SettledDocumentRow? document)
  {
   if(busy || document is null || !CanPreview())return;
   busy=true;status.Text="";UpdateActions();
   // The preview is owned by this dialog and looked up by the receivable id. Errors go to the
   // status line while the dialog stays loaded.
   try{await PreviewAsync(dialog,provider,document.Item.ReceivableId);}
   catch(Exception ex){if(dialog.IsLoaded)status.Text=UiLanguage.Pick(ex.Message);}finally{busy=false;UpdateActions();}
  }
  grid.SelectionChanged+=(_,_)=>UpdateActions();
  grid.MouseDoubleClick+=async(_,e)=>await PreviewSelectedAsync(ClickedRow<SettledDocumentRow>(grid,e.OriginalSource));
  preview.Click+=async(_,_)=>await PreviewSelectedAsync(grid.SelectedItem as SettledDocumentRow);

  // The first row is preselected so preview is available at once. An empty list shows a message
  // instead.
  if(items.Count>0)grid.SelectedIndex=0;else status.Text=UiLanguage.T("لا توجد فواتير مرتبطة بهذه التسوية.","No invoices are linked to this settlement.");
  UpdateActions();dialog.ShowDialog();
 }

 /// <summary>
 /// Fetches the receipt, then stops if the owner has closed or preview rights have lapsed during
 /// the await.
 /// </summary>
 private async Task PreviewAsync(Window owner,Guid provider,Guid receivable)
 {
  var receipt=await _service.ReceiptAsync(provider,receivable,_actor);
  if(!owner.IsLoaded || !CanPreview())return;
  // A document kind of CreditNote is titled as a sales return. Any other kind is titled as a sales
  // invoice.
  var title=receipt.DocumentKind=="CreditNote" ? UiLanguage.T("مرتجع مبيعات","Sales return") : UiLanguage.T("فاتورة بيع","Sales invoice");
  // Add skips blank values, so fields that are absent produce no line.
  void Add(string label,string? value,StackPanel panel)
  {
   if(string.IsNullOrWhiteSpace(value))return;
   panel.Children.Add(new TextBlock{Text=label+" · "+value,TextWrapping=TextWrapping.Wrap,Margin=new(0,2,0,2)});
  }
  var dialog=DetailsWindow(owner,title+" "+receipt.InvoiceNumber,"InstallmentInvoicePreview");
  var panel=(DockPanel)dialog.Content;
  var receiptDetails=new StackPanel{Margin=new(0,0,0,8)};
  Add(title,receipt.InvoiceNumber,receiptDetails);
  Add(UiLanguage.T("التاريخ","Date"),BusinessPeriod.Stamp(receipt.InvoiceDateUtc,"yyyy-MM-dd HH:mm"),receiptDetails);
  // A missing customer name falls back to the cash customer label.
  Add(UiLanguage.T("العميل","Customer"),receipt.CustomerName ?? UiLanguage.T("عميل نقدي","Cash customer"),receiptDetails);
  Add(UiLanguage.T("الموظف","Employee"),receipt.CashierName,receiptDetails);
  Add(UiLanguage.T("الفاتورة الأصلية","Original invoice"),receipt.OriginalInvoiceNumber,receiptDetails);
  Add(UiLanguage.T("الملاحظات","Notes"),receipt.Notes,receiptDetails);
  // Only the first deferred payment is listed, labelled together with its provider.
  if(receipt.Payments.FirstOrDefault(p=>p.Method==PaymentMethod.Installment) is { } method)
   Add(UiLanguage.T("طريقة الدفع","Payment method"),ReceiptPaymentLabel.WithProvider(method,UiLanguage.T("تقسيط","Installments")),receiptDetails);
  var details=new ScrollViewer { Content=receiptDetails, MaxHeight=165, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
  DockPanel.SetDock(details,Dock.Top);panel.Children.Add(details);
  var totals=new StackPanel{Margin=new(0,4,0,6)};
  // The totals are docked to the bottom before the line grid is added, so the grid fills the
  // middle.
  InvoiceTotalsFooter.Set(totals,receipt.Subtotal,receipt.DiscountTotal,receipt.TaxTotal,receipt.GrandTotal);DockPanel.SetDock(totals,Dock.Bottom);panel.Children.Add(totals);
  var grid=InstallmentGrid.Create();
  grid.Name="InstallmentInvoiceLines";
  InstallmentGrid.Column(grid,UiLanguage.T("الصنف","Item"),"ProductName",new(1,DataGridLengthUnitType.Star),null);
  InstallmentGrid.Column(grid,UiLanguage.T("الكمية","Quantity"),"Quantity",80,"0.###");
  InstallmentGrid.Column(grid,UiLanguage.T("السعر","Price"),"UnitPrice",100,"N2");
  InstallmentGrid.Column(grid,UiLanguage.T("الخصم","Discount"),"Discount",85,"N2");
  InstallmentGrid.Column(grid,UiLanguage.T("الإجمالي","Total"),"Total",105,"N2");
  grid.ItemsSource=receipt.Lines;panel.Children.Add(grid);
  dialog.ShowDialog();
 }
 /// <summary>
 /// DetailsWindow builds a resizable modal shell whose DockPanel content already holds a Close
 /// button docked to the bottom. Callers cast Content back to DockPanel and add their children, and
 /// the last child fills the space.
 /// </summary>
 private static Window DetailsWindow(Window owner,string title,string name)
 {
  var panel=new DockPanel{Margin=new Thickness(14)};
  var dialog=new Window{Name=name,Owner=owner,Title=title,Content=panel,Width=680,Height=520,MinWidth=470,MinHeight=350,WindowStartupLocation=WindowStartupLocation.CenterOwner,FlowDirection=owner.FlowDirection};
  dialog.SetResourceReference(Control.BackgroundProperty,"BackgroundBrush");
  var close=new Button{Content=UiLanguage.T("إغلاق","Close"),IsCancel=true,HorizontalAlignment=HorizontalAlignment.Left};
  close.Click+=(_,_)=>dialog.Close();
  DockPanel.SetDock(close,Dock.Bottom);panel.Children.Add(close);return dialog;
 }
 /// <summary>
 /// Exposes Invoice and Applied from the settled invoice for the grid columns, alongside the
 /// translated kind.
 /// </summary>
 private sealed record SettledDocumentRow(InstallmentSettledInvoice Item,string Kind)
 {
  public string Invoice=>Item.Invoice;
  public decimal Applied=>Item.Applied;
 }
}
