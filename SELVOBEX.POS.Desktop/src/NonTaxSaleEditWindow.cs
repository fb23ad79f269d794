/*
 * Builds an editable grid of a sale's lines in code, fills it once the window loads, and sends the
 * quantity, price and discount of every row back with a typed reason. Sales that carry fiscal data
 * are rejected before any rows are added, and Save stays disabled unless loading succeeds. A
 * shared saving flag stops a second save and blocks closing the window while the update call is
 * running.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;
using static SELVOBEX.POS.Desktop.UiLanguage;
namespace SELVOBEX.POS.Desktop;
internal sealed class NonTaxSaleEditWindow : Window
{
 internal NonTaxSaleEditWindow(Guid id)
 {
  Title = T("تعديل بيع غير ضريبي", "Edit non-tax sale"); Width = 850; Height = 620; MinWidth = 540; MinHeight = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner;
  var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
  var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
  bottom.Children.Add(new TextBlock { Text = T("سبب التعديل — يحفظ في سجل العمليات", "Reason — kept in the activity history") });
  var reason = new TextBox { MaxLength = 500 }; bottom.Children.Add(reason);
  var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Error}; bottom.Children.Add(status);
  var actions = new WrapPanel(); bottom.Children.Add(actions);
  var save = new Button { Content = T("حفظ التعديل", "Save changes"), IsEnabled = false };
  var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true };
  actions.Children.Add(save); actions.Children.Add(close); close.Click += (_, _) => Close();

  var body = new DockPanel(); root.Children.Add(body);
  var info = new TextBlock { Text = T("متاح للمبيعات غير الضريبية فقط وبحسب صلاحياتك. يعاد احتساب الأرصدة والمخزون وتُحفظ تفاصيل التعديل داخليًا. زيادة فاتورة نقدية تتطلب بيع الفرق منفصلًا أو عميلًا آجلًا.", "Only for non-tax sales within your permissions. Balances and stock are recalculated and changes are audited. Increasing a cash sale requires a separate sale of the difference or an on-account customer."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) };
  DockPanel.SetDock(info, Dock.Top); body.Children.Add(info);
  var grid = new DataGrid { IsReadOnly = false, AutoGenerateColumns = false, CanUserAddRows = false }; body.Children.Add(grid);
  // Adds a star-width column. PropertyChanged pushes each keystroke to the row, and
  // ValidatesOnExceptions shows a failed source update as a cell error.
  void C(string ar,string en,string path,bool readOnly=false) => grid.Columns.Add(new DataGridTextColumn { Header=T(ar,en), Binding=new System.Windows.Data.Binding(path){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged,ValidatesOnExceptions=true}, IsReadOnly=readOnly, Width=new DataGridLength(1,DataGridLengthUnitType.Star), MinWidth=85 });
  var rows = new ObservableCollection<EditRow>(); grid.ItemsSource = rows;
  C("الصنف","Item","Name",true); C("الكمية","Qty","Quantity"); C("السعر","Price","Price"); C("الخصم","Discount","Discount");
  var service = AppServices.Get<IDocumentService>(); bool saving = false;
  Loaded += async (_,_) => {
   try {
    var receipt = await AppServices.Get<ISalesService>().GetReceiptAsync(id);
    // Throwing here goes to the catch below, so the message appears in status and Save stays
    // disabled.
    if (receipt.Fiscal != null) throw new InvalidOperationException(T("الفاتورة الضريبية لا تُعدل", "Issued tax invoices cannot be edited"));
    foreach (var line in (await service.GetAsync(false, id)).Lines) rows.Add(new EditRow(line));
    save.IsEnabled = true;
   } catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); }
  };
  // Cancels any close, including Escape through the cancel button, while an update is in flight.
  Closing += (_,e) => { if (saving) e.Cancel = true; };
  save.Click += async (_,_) => {
   // Commits the open cell and then the row, so values still being typed reach EditRow. If either
   // commit fails, for example on an invalid number, the click stops without a message.
   if (saving) return; if (!grid.CommitEdit(DataGridEditingUnit.Cell,true) || !grid.CommitEdit(DataGridEditingUnit.Row,true)) return;
   if (string.IsNullOrWhiteSpace(reason.Text)) { status.Text = T("اكتب سبب التعديل", "Enter the reason"); return; }
   if (MessageBox.Show(this, T("سيُحدّث المخزون والأرصدة ويسجل التعديل. اعتماد؟", "Stock and balances will change and the edit will be audited. Confirm?"), Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
   saving = true; save.IsEnabled = false; close.IsEnabled = false;
   // Sends every row, changed or not. The flag is cleared before DialogResult is set because
   // setting it closes the window, and the Closing handler would otherwise cancel that close.
   try { await service.UpdateAsync(false, id, rows.Select(x=>new DocumentChange(x.Id,x.Quantity,x.Price,x.Discount)).ToList(), reason.Text, false); saving = false; DialogResult = true; }
   catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); }
   finally { saving=false; save.IsEnabled=true; close.IsEnabled=true; }
  };
 }
 private static string T(string ar, string en) => UiLanguage.T(ar, en);
 private sealed class EditRow
 {
  /// <summary>
  /// Copies the line's values into settable properties, so grid edits never touch the DocumentLine.
  /// Id and Name are read from the line.
  /// </summary>
  private readonly DocumentLine line; public EditRow(DocumentLine line) { this.line=line; Quantity=line.Quantity; Price=line.Price; Discount=line.Discount; }
  public Guid Id => line.Id;
  public string Name => line.Name;
  public decimal Quantity { get; set; }
  public decimal Price { get; set; }
  public decimal Discount { get; set; }
 }
}
