/*
 * Shows the lines of an existing invoice in an editable grid so the cashier can enter a net
 * increase per line, then sends those increases, one payment and a reason to the debit note
 * service to issue the note. Each Row works out its own VAT and total and raises change events,
 * which refresh the running total at the bottom. Loading checks the debit permission and fills the
 * rows before Save is enabled. Saving runs the checks, asks for confirmation, issues the note,
 * triggers fiscal sending and can then print a preview, while two flags block repeated saves and
 * closing mid-save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Desktop;
internal sealed class DebitNoteWindow : Window
{
    /// <summary>
    /// True while a save request is in flight; the Closing handler cancels any close while it is
    /// set.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set once the note is created, so Save stays disabled and a second click does nothing, even
    /// if a later step throws.
    /// </summary>
    private bool _committed;

    /// <summary>
    /// Returns the Arabic or English text, chosen by UiLanguage.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal DebitNoteWindow(Guid invoiceId)
    {
        Title = T("تصحيح زيادة قيمة — إشعار مدين", "Value increase — debit note"); Width = 900; Height = 680; MinWidth = 580; MinHeight = 460; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        DockPanel root = new() { Margin = new Thickness(20) }; Content = root;
        StackPanel header = new() { }; DockPanel.SetDock(header, Dock.Bottom); root.Children.Add(header);
        var reason = new TextBox { MaxLength = 500 };
        header.Children.Add(new TextBlock { Text = T("سبب التصحيح (مطلوب)", "Correction reason (required)") }); header.Children.Add(reason);
        var payment = new ComboBox { ItemsSource = new[] { T("نقدي", "Cash"), T("شبكة", "Card"), T("تحويل", "Transfer"), T("آجل على العميل", "On customer account") }, SelectedIndex = 0 };
        header.Children.Add(new TextBlock { Text = T("تحصيل مبلغ الزيادة فقط", "Payment of the increase only") }); header.Children.Add(payment);
        var total = new TextBlock { FontSize = 19, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) }; header.Children.Add(total);
        var preview = new CheckBox { Content = T("معاينة الإشعار بعد الحفظ", "Preview after saving"), IsChecked = true }; header.Children.Add(preview);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Error }; header.Children.Add(error);
        var buttons = new WrapPanel(); header.Children.Add(buttons);
        var save = new Button { Content = T("إصدار الإشعار المدين", "Issue debit note"), IsEnabled = false }; var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true };
        buttons.Children.Add(save); buttons.Children.Add(close); close.Click += (_, _) => Close();

        DockPanel body = new(); root.Children.Add(body);
        TextBlock note = new() { Text = T("اكتب الزيادة في القيمة قبل الضريبة لكل صنف يحتاج تصحيحًا. لا تُغيّر الفاتورة الأصلية ولا كميات المخزون. هذا ليس مرتجعًا ولا بيع كمية جديدة.", "Enter the additional net value for each corrected item. The original invoice and inventory quantities stay unchanged. This is not a return or an additional quantity sale."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(note, Dock.Top); body.Children.Add(note);
        var grid = new DataGrid { IsReadOnly = false, AutoGenerateColumns = false, CanUserAddRows = false, RowHeight = double.NaN };
        body.Children.Add(grid);
        grid.Columns.Add(new DataGridTextColumn { Header = T("الصنف الأصلي", "Original item"), Binding = new Binding("Name"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 160 });
        grid.Columns.Add(new DataGridTextColumn { Header = T("زيادة قبل الضريبة", "Net increase"), Binding = new Binding(nameof(Row.Net)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnExceptions = true }, Width = 150 });
        grid.Columns.Add(new DataGridTextColumn { Header = T("الضريبة", "VAT"), Binding = new Binding(nameof(Row.Tax)) { StringFormat = "N2" }, IsReadOnly = true, Width = 100 });
        grid.Columns.Add(new DataGridTextColumn { Header = T("الإجمالي", "Total"), Binding = new Binding(nameof(Row.Total)) { StringFormat = "N2" }, IsReadOnly = true, Width = 110 });
        ObservableCollection<Row> rows = new();
        TextBlock total_ref = total; ObservableCollection<Row> rows_ref = rows; Button save_ref = save; CheckBox preview_ref = preview; TextBlock error_ref = error; DataGrid grid_ref = grid; TextBox reason_ref = reason; Button close_ref = close;
        // Made once per window, so every Save attempt from this dialog, including a retry after a
        // failure, sends the same request id.
        Guid requestId = Guid.NewGuid();
        grid.ItemsSource = rows;
        // Sums every row's Total, VAT included, so the label always matches what will be charged.
        void Refresh() => total_ref.Text = T("إجمالي الزيادة: ", "Total increase: ") + rows_ref.Sum(x => x.Total).ToString("N2") + " ⃁";
        Loaded += async (_, _) => {
            // Any failure here, including the permission check, shows its message and leaves Save
            // disabled, because Save is enabled only at the end of this block.
            try
            {
                var user = AppServices.Get<ICurrentUser>();
                if (!user.HasPermission("sales.debit")) throw new UnauthorizedAccessException(T("لا تملك صلاحية الإشعار المدين", "Debit note permission required"));
                await AppServices.Get<ISalesService>().GetReceiptAsync(invoiceId);
                var source = await AppServices.Get<IDebitNoteService>().GetLinesAsync(invoiceId);
                foreach (DebitSourceLine line in source)
                {
                    var row = new Row(line.Id, line.Name, line.TaxRate);
                    // Each row raises Net, Tax and Total events on every edit, so the running
                    // total is recalculated on each keystroke.
                    row.PropertyChanged += (_, _) => Refresh();
                    rows.Add(row);
                }
                // The preview box is hidden without print permission, and the save path checks
                // that permission again before printing.
                Refresh(); save_ref.IsEnabled = true; preview_ref.Visibility = user.HasPermission("sales.print") ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
        };
        save.Click += async (_, _) =>
        {
            if (_saving || _committed) return;
            // Commits the pending cell edit and then the row edit, so a value still being typed
            // reaches Row.Net. A commit returns false when the binding rejects the text, for
            // example non-numeric input, and the save stops.
            if (!grid_ref.CommitEdit(DataGridEditingUnit.Cell, true) || !grid_ref.CommitEdit(DataGridEditingUnit.Row, true)) { error_ref.Text = T("صحح المبالغ أولًا", "Correct the amounts first"); return; }
            // Only lines with a positive increase become adjustments. Lines left at zero are left
            // out of the note.
            List<DebitAdjustment> adjustments = rows_ref.Where(x => x.Net > 0).Select(x => new DebitAdjustment(x.Id, x.Net)).ToList();
            // Taken before the check below, but used only once it passes. By then no row is
            // negative, so this equals the sum of the kept adjustments with VAT.
            decimal gross = rows_ref.Sum(x => x.Total);
            if (adjustments.Count == 0 || rows_ref.Any(x => x.Net < 0) || string.IsNullOrWhiteSpace(reason_ref.Text)) { error_ref.Text = T("حدد مبلغ زيادة موجبًا وسبب التصحيح", "Enter a positive increase and its reason"); return; }
            if (MessageBox.Show(this, T("سيصدر إشعار مدين مستقل لزيادة المبلغ، دون تعديل الأصل أو المخزون. هل تؤكد؟", "A separate debit note increases the amount without changing the original or stock. Confirm?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Close is disabled too, and the Closing handler also blocks Escape and the title-bar
            // close while the request runs.
            _saving = true; save_ref.IsEnabled = false; close_ref.IsEnabled = false;
            try
            {
                var user = AppServices.Get<ICurrentUser>(); var svc = AppServices.Get<IDebitNoteService>();
                // The payment method is cast from the combo box index, so the list order above
                // must match the PaymentMethod enum values. The single payment always covers the
                // whole gross increase.
                DebitNoteResult result = await svc.CreateAsync(new DebitNoteInput(requestId, invoiceId, adjustments, new[] { new SalePaymentInput((SELVOBEX.POS.Domain.Sales.PaymentMethod)payment.SelectedIndex, gross) }, reason.Text.Trim()), user.UserId!.Value);
                _committed = true;
                // Runs only after the note is committed, so fiscal sending never starts for a note
                // that was not saved.
                FiscalBackgroundSender.Kick(AppServices.Get<ILicenseService>());
                if (preview.IsChecked == true && user.HasPermission("sales.print"))
                    try
                    {
                        var receipt = await svc.GetReceiptAsync(result.Id);
                        // If the note is still waiting for fiscal clearance, it is sent at once
                        // and the receipt is loaded again, so the printout shows the updated
                        // fiscal state.
                        if (receipt.Fiscal?.AwaitingClearance == true)
                        {
                            await FiscalBackgroundSender.SendNowAsync(AppServices.Get<ILicenseService>());
                            receipt = await svc.GetReceiptAsync(result.Id);
                        }
                        var options = await ReceiptPrintOptions.LoadAsync(AppServices.Get<IApplicationSettingsService>(), true);
                        ReceiptPrinter.Print(receipt, options);
                    }
                    catch (Exception ex) { MessageBox.Show(this, T("الإشعار محفوظ؛ تعذرت المعاينة: ", "Note saved; preview failed: ") + UiLanguage.Pick(ex.Message)); }
                // _saving is cleared before DialogResult is set, because setting DialogResult
                // closes the window and the Closing handler would cancel that close while _saving
                // is true.
                _saving = false; DialogResult = true;
            }
            catch (Exception ex) { error_ref.Text = UiLanguage.Pick(ex.Message); }
            finally { _saving = false; save_ref.IsEnabled = !_committed; close_ref.IsEnabled = true; }
        };
        Closing += (_, e) => { if (_saving) e.Cancel = true; };
    }

    /// <summary>
    /// One grid line: the invoice line's id and name, its VAT rate and the net increase the cashier
    /// edits.
    /// </summary>
    private sealed class Row : INotifyPropertyChanged
    {
        private readonly decimal _rate;
        private decimal _net;

        public event PropertyChangedEventHandler? PropertyChanged;

        public Row(Guid id, string name, decimal rate) { Id = id; Name = name; _rate = rate; }
        public Guid Id { get; }
        public string Name { get; }
        public decimal Net
        {
            get => _net;
            // Tax and Total are computed from Net, so their change events are raised here for the
            // grid columns and the running total to update.
            set { _net = value; PropertyChanged?.Invoke(this, new(nameof(Net))); PropertyChanged?.Invoke(this, new(nameof(Tax))); PropertyChanged?.Invoke(this, new(nameof(Total))); }
        }
        /// <summary>
        /// The rate is a percentage, rounded to two places with midpoint away from zero. For
        /// example, Net 100 at 15 gives 15.00, and Net 33.33 at 15 gives 4.9995, which rounds to
        /// 5.00.
        /// </summary>
        public decimal Tax => Math.Round(Net * _rate / 100, 2, MidpointRounding.AwayFromZero);
        public decimal Total => Net + Tax;
    }
}
