/*
 * The tender chooser the sales screen opens from its pay button. It shows the total and one
 * button per tender the user may take (cash, card, transfer, mixed, credit, installments); a
 * click sets Method and closes with true. Cash asks for the amount handed over first and shows
 * the change, and a confirmed amount sets CashCalculatorConfirmed so payment does not ask again.
 */
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed class PaymentMethodChoiceWindow : Window
{
    /// <summary>Shows the dialog; tests replace it to answer without a screen.</summary>
    internal static Func<PaymentMethodChoiceWindow, bool?> Present = window => window.ShowDialog();

    /// <summary>The chosen tender; null stands for the mixed-payment dialog.</summary>
    internal PaymentMethod? Method { get; private set; }
    internal bool CashCalculatorConfirmed { get; private set; }

    internal PaymentMethodChoiceWindow(decimal total, bool allowCredit, SalePaymentAccess access, bool installments)
    {
        Title = UiLanguage.T("طريقة الدفع", "Payment method"); Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new Thickness(20) };
        Content = root;
        root.Children.Add(new TextBlock { Text = $"{total:N2} ⃁", FontSize = 26, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });
        var cash = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 10) };
        var received = new TextBox { FontSize = 20, Text = total.ToString("0.##", CultureInfo.InvariantCulture) };
        var change = new TextBlock { FontSize = 16, Margin = new Thickness(0, 4, 0, 4) };
        var confirm = new Button { Content = UiLanguage.T("تأكيد الدفع نقدًا", "Confirm cash payment"), MinHeight = 40, IsDefault = true };
        cash.Children.Add(new TextBlock { Text = UiLanguage.T("المبلغ المستلم", "Amount received") });
        cash.Children.Add(received);
        cash.Children.Add(change);
        cash.Children.Add(confirm);
        // The change is the amount received less the total; a short amount keeps the confirm
        // button disabled.
        void UpdateChange()
        {
            var ok = decimal.TryParse(received.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount >= total;
            change.Text = ok ? UiLanguage.T("الباقي: ", "Change: ") + (amount - total).ToString("N2") : UiLanguage.T("المبلغ أقل من الإجمالي", "Amount is below the total");
            confirm.IsEnabled = ok;
        }
        received.TextChanged += (_, _) => UpdateChange();
        confirm.Click += (_, _) => { Method = PaymentMethod.Cash; CashCalculatorConfirmed = true; DialogResult = true; };
        var buttons = new UniformGrid { Columns = 2 };
        root.Children.Add(buttons);
        root.Children.Add(cash);
        void Add(string ar, string en, bool allowed, Action click)
        {
            if (!allowed) return;
            var button = new Button { Content = UiLanguage.T(ar, en), MinHeight = 48, Margin = new Thickness(3), FontSize = 15 };
            button.Click += (_, _) => click();
            buttons.Children.Add(button);
        }
        Add("نقدًا", "Cash", access.Allows(PaymentMethod.Cash), () =>
        {
            cash.Visibility = Visibility.Visible; UpdateChange(); received.Focus(); received.SelectAll();
        });
        Add("بطاقة", "Card", access.Allows(PaymentMethod.Card), () => Choose(PaymentMethod.Card));
        Add("تحويل", "Transfer", access.Allows(PaymentMethod.Transfer), () => Choose(PaymentMethod.Transfer));
        Add("دفع متعدد", "Mixed", access.Allows(null), () => Choose(null));
        Add("آجل", "On credit", allowCredit && access.Allows(PaymentMethod.Credit), () => Choose(PaymentMethod.Credit));
        Add("تقسيط", "Installments", installments, () => Choose(PaymentMethod.Installment));
        var cancel = new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true, Margin = new Thickness(3, 10, 3, 0) };
        root.Children.Add(cancel);
    }

    private void Choose(PaymentMethod? method)
    {
        Method = method;
        DialogResult = true;
    }
}
