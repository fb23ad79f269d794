/*
 * Builds a dialog in code that reverses a whole value-increase debit note. On load, it shows the
 * note's invoice number and total and fills a list of refund accounts. On save, it asks for
 * confirmation, has the debit-note service issue the reversing credit note, and can print a
 * preview of that credit note. The handlers share two local flags, saving and committed: the first
 * keeps the window open while the call runs, and the second stops a second reversal once one has
 * succeeded.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed class DebitReversalWindow : Window
{
    /// <summary>
    /// One choice in the refund list: the combo box shows Name and returns Id as its selected
    /// value, and Guid.Empty stands for no refund account.
    /// </summary>
    private sealed record RefundOption(Guid Id, string Name);

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal DebitReversalWindow(Guid id)
    {
        Title = T("إرجاع تصحيح زيادة", "Reverse value increase");
        Width = 540; Height = 470; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel root = new() { Margin = new Thickness(20) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        TextBlock info = new() { TextWrapping = TextWrapping.Wrap };
        root.Children.Add(info);
        root.Children.Add(new TextBlock { Text = T("سبب الإرجاع (مطلوب)", "Reversal reason (required)"), Margin = new Thickness(0, 12, 0, 0) });
        TextBox reason = new() { MaxLength = 500 };
        root.Children.Add(reason);
        root.Children.Add(new TextBlock { Text = T("يصدر إشعار دائن بكامل قيمة التصحيح فقط، وبمرجع الإشعار المدين. تُعكس طرق دفعه والذمة دون إرجاع مخزون أو تغيير الفاتورة الأصلية.", "A credit note reverses the full increase only and references its debit note. Its payments and customer balance are reversed without changing stock or the original invoice."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        root.Children.Add(new TextBlock { Text = T("حساب الرد إذا سدد العميل التصحيح الآجل", "Refund account if the customer already paid a credit increase") });
        ComboBox refundAccount = new() { DisplayMemberPath = nameof(RefundOption.Name), SelectedValuePath = nameof(RefundOption.Id), Margin = new Thickness(0, 0, 0, 10) };
        root.Children.Add(refundAccount);
        CheckBox preview = new() { Content = T("معاينة بعد الحفظ", "Preview after saving"), IsChecked = true };
        // Users without sales.print never see this box, and the click handler checks the
        // permission again, so a hidden box never prints.
        preview.Visibility = AppServices.Get<ICurrentUser>().HasPermission("sales.print")
            ? Visibility.Visible : Visibility.Collapsed;
        root.Children.Add(preview);
        TextBlock error = new() { Foreground = ThemeBrushes.Error, TextWrapping = TextWrapping.Wrap };
        root.Children.Add(error);
        // Stays disabled until the load handler has filled the refund list, so a failed load
        // leaves nothing to submit.
        Button save = new() { Content = T("إرجاع التصحيح كاملًا", "Reverse full increase"), IsEnabled = false };
        root.Children.Add(save);
        bool saving = false; bool committed = false;
        Closing += (_, e) => { if (saving) e.Cancel = true; };
        Loaded += async (_, _) =>
        {
            try
            {
                SaleReceipt receipt = await AppServices.Get<IDebitNoteService>().GetReceiptAsync(id);
                info.Text = receipt.InvoiceNumber + "\n" + T("الإجمالي: ", "Total: ") + receipt.GrandTotal.ToString("N2") + " ⃁";
                // Only active cash, bank or digital-wallet accounts can receive a refund.
                var accounts = (await AppServices.Get<IFinanceService>().GetAccountsAsync(false)).Where(x
                    => x.IsActive && x.Type is AccountType.Cash or AccountType.Bank or AccountType.Wallet).ToList();
                // The first entry, with Guid.Empty, is selected by default; the save handler turns
                // it into null, so only the customer balance is reduced.
                refundAccount.ItemsSource = new[] { new RefundOption(Guid.Empty, T("لا يوجد — يُخفض رصيد العميل فقط", "None — reduce the customer balance only")) }
                    .Concat(accounts.Select(x => new RefundOption(x.Id, x.Name))).ToList();
                refundAccount.SelectedIndex = 0;
                save.IsEnabled = true;
            }
            catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
        };
        save.Click += async (_, _) =>
        {
            // Ignores clicks during a save and after a successful one, so the same debit note is
            // never reversed twice.
            if (saving || committed) return;
            if (string.IsNullOrWhiteSpace(reason.Text)) { error.Text = T("اكتب السبب", "Enter a reason"); return; }
            if (MessageBox.Show(this, T("هل تؤكد إرجاع مبلغ التصحيح كاملًا؟", "Confirm reversal of the full increase?"), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The finally block clears saving and re-enables the button only if nothing was
            // committed, so a failed call can be retried.
            saving = true; save.IsEnabled = false;
            try
            {
                ICurrentUser user = AppServices.Get<ICurrentUser>();
                // UserId must have a value here; a refund account is passed only when a real
                // account is selected rather than the Guid.Empty entry.
                CreditNoteResult result = await AppServices.Get<IDebitNoteService>().ReverseAsync(id,
                    reason.Text, user.UserId!.Value, refundAccount.SelectedValue is Guid account && account != Guid.Empty ? account : null);
                // Set as soon as the service returns, so a later failure in the background kick or
                // the preview cannot re-enable the button.
                committed = true;
                FiscalBackgroundSender.Kick(AppServices.Get<SELVOBEX.POS.Licensing.Services.ILicenseService>());
                if (preview.IsChecked == true && user.HasPermission("sales.print"))
                    try
                    {
                        SaleReceipt receipt = await AppServices.Get<ICreditNoteService>().GetReceiptAsync(result.Id);
                        ReceiptPrintOptions options = await ReceiptPrintOptions.LoadAsync(
                            AppServices.Get<IApplicationSettingsService>(), true);
                        ReceiptPrinter.Print(receipt, options);
                    }
                    catch (Exception printEx)
                    {
                        // Reported on its own because the credit note is already saved at this
                        // point.
                        MessageBox.Show(this, T("الإرجاع محفوظ؛ تعذرت المعاينة: ", "Reversal saved; preview failed: ") + UiLanguage.Pick(printEx.Message));
                    }
                // Cleared before DialogResult closes the window, because the Closing handler would
                // otherwise cancel the close.
                saving = false;
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
            finally { saving = false; save.IsEnabled = !committed; }
        };
    }
}
