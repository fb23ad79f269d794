/*
 * Collects how an invoice total is split across cash, card, transfer and credit, and returns the
 * split through Payments when the cashier confirms. Every edit to an amount box goes through
 * Amount_Changed. That handler may refill the cash box so cash covers what is left, and then
 * UpdateDifference shows the change or the amount still due. The "All" buttons fill one box with
 * the whole total and zero the others. Confirm_Click checks the four amounts, the customer's
 * credit and the access policy, then sets DialogResult.
 */
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using System.Linq;
using SELVOBEX.POS.Application.Partners;

namespace SELVOBEX.POS.Desktop;

public partial class PaymentWindow : Window
{
    private decimal _total;
    private PartnerListItem? _customer;
    /// <summary>
    /// Set while code writes box text itself, so the TextChanged that follows does not rebalance
    /// cash again.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Cash auto-balancing stays off until this is true. Only SetAll sets it.
    /// </summary>
    private bool _ready;

    public bool PrintAfterPayment
    {
        get => PrintCheck.IsChecked == true;
        set => PrintCheck.IsChecked = value;
    }

    /// <summary>
    /// The cash amount actually handed over. This can exceed the cash share recorded in Payments,
    /// and the difference is returned as CashChange.
    /// </summary>
    public decimal CashReceived { get; private set; }
    public decimal CashChange { get; private set; }

    internal SalePaymentAccess PaymentAccess { get; set; } = SalePaymentAccess.Cashier;

    public bool AutoBalanceCash { get; set; } = true;

    /// <summary>
    /// Holds only the methods with a positive amount. It is empty until Confirm succeeds.
    /// </summary>
    public IReadOnlyList<SalePaymentInput> Payments { get; private set; } = Array.Empty<SalePaymentInput>();

    public PaymentWindow()
    {
        InitializeComponent();
        // Adds quick note buttons (50, 100, 200, 500) under the cash box. Each button writes its
        // value into CashBox, so the sender is the cash box and no rebalance follows.
        if (CashBox.Parent is StackPanel host)
        {
            if (host.Children[0] is TextBlock label) label.Text = UiLanguage.T("المبلغ النقدي المستلم", "Cash received");
            var denoms = new WrapPanel();
            foreach (var amount in new decimal[] { 50, 100, 200, 500 })
            {
                var b = new Button { Content = amount.ToString("0", System.Globalization.CultureInfo.InvariantCulture), MinWidth = 42, Padding = new Thickness(4), Margin = new Thickness(2) };
                b.Click += (_, _) => CashBox.Text = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                denoms.Children.Add(b);
            }
            host.Children.Add(denoms);
        }
    }

    /// <summary>
    /// Prepares the dialog for one invoice: the total, the customer (credit is offered only with a
    /// customer and the credit permission) and the first tender the access policy allows, which
    /// starts with the whole total.
    /// </summary>
    public void SetTotal(decimal total, PartnerListItem? customer, bool canSellOnCredit)
    {
        _total = total;
        _customer = canSellOnCredit ? customer : null;
        TotalText.Text = UiLanguage.T("الإجمالي: ", "Total: ") + total.ToString("N2", CultureInfo.InvariantCulture) + " ⃁";
        CustomerText.Text = customer is null ? UiLanguage.T("عميل نقدي", "Cash customer") : customer.Name;
        CreditPanel.Visibility = IsMethodAvailable(PaymentMethod.Credit) ? Visibility.Visible : Visibility.Collapsed;
        CreditHintText.Text = _customer is null
            ? ""
            : _customer.CreditLimit > 0
                ? UiLanguage.T("الرصيد المتاح للآجل: ", "Available credit: ") + _customer.AvailableCredit.ToString("N2", CultureInfo.InvariantCulture)
                : UiLanguage.T("لا يوجد حد ائتماني لهذا العميل.", "This customer has no credit limit.");
        var first = new[] { PaymentMethod.Cash, PaymentMethod.Card, PaymentMethod.Transfer, PaymentMethod.Credit }
            .Where(IsMethodAvailable).DefaultIfEmpty(PaymentMethod.Cash).First();
        SetAll(first);
    }

    private void Amount_Changed(object sender, TextChangedEventArgs e)
    {
        // Rebalances cash only when the edited box is not the cash box and the other three boxes
        // all parse. For example, with a total of 100 and card 30, cash becomes 70.00. With card
        // 120, Math.Max keeps cash at 0.
        if (_ready && !_updating && AutoBalanceCash && SalePaymentPolicy.Allows(PaymentAccess, PaymentMethod.Cash) && !ReferenceEquals(sender, CashBox) && TryRead(CardBox, out var card) && TryRead(TransferBox, out var transfer) && TryRead(CreditBox, out var credit))
        {
            _updating = true;
            try
            {
                CashBox.Text = Math.Max(0, _total - card - transfer - credit).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
            finally
            {
                _updating = false;
            }
        }

        UpdateDifference();
    }

    private void UpdateDifference()
    {
        // Returns early when the handler runs before DifferenceText has been assigned.
        if (DifferenceText == null)
        {
            return;
        }

        var nonCash = Read(CardBox) + Read(TransferBox) + Read(CreditBox);
        // Example: total 100, cash 50, card 30 gives a difference of -20, shown as "Remaining:
        // 20.00". Cash 100 with card 30 gives "Change: 30.00". Unparsable boxes count as 0 here.
        var difference = Read(CashBox) + nonCash - _total;
        DifferenceText.Text = nonCash > _total
            ? UiLanguage.T("مبالغ الشبكة والتحويل والآجل تتجاوز الفاتورة", "Non-cash payments exceed the invoice")
            : difference >= 0 ? UiLanguage.T($"الباقي للعميل: {difference:N2} ⃁", $"Change: {difference:N2} ⃁") : UiLanguage.T($"المتبقي: {-difference:N2} ⃁", $"Remaining: {-difference:N2} ⃁");
        DifferenceText.Foreground = difference >= 0 && nonCash <= _total ? ThemeBrushes.Success : ThemeBrushes.Warning;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // TryRead fails on empty or negative text, so every box must hold a number, even 0, before
        // confirming.
        if (!TryRead(CashBox, out var cash) || !TryRead(CardBox, out var card) || !TryRead(TransferBox, out var transfer) || !TryRead(CreditBox, out var credit))
        {
            ErrorText.Text = UiLanguage.T("تحقق من مبالغ طرق الدفع؛ يجب أن تكون أرقامًا موجبة أو صفرًا.", "Payment amounts must be valid positive numbers or zero.");
            return;
        }

        if (credit > 0 && _customer == null)
        {
            ErrorText.Text = UiLanguage.T("الدفع الآجل يتطلب اختيار عميل.", "Credit payment requires a customer.");
            return;
        }

        // A credit limit of 0 skips the available-credit check.
        if (credit > 0 && _customer!.CreditLimit > 0 && credit > _customer.AvailableCredit)
        {
            ErrorText.Text = $"المبلغ الآجل أكبر من الائتمان المتاح ({_customer.AvailableCredit:N2} ⃁).";
            return;
        }

        try
        {
            // Takes the tendered cash and the non-cash sum, and returns the cash share that counts
            // toward the invoice plus the change. Only that share is stored as the cash payment.
            var (effectiveCash, change) = CashTender.Calculate(_total, cash, card + transfer + credit);
            CashReceived = cash;
            CashChange = change;
            cash = effectiveCash;
        }
        catch (ArgumentException ex)
        {
            ErrorText.Text = UiLanguage.Pick(ex.Message);
            return;
        }

        var inputs = new[]
        {
            new SalePaymentInput(PaymentMethod.Cash, cash, null),
            new SalePaymentInput(PaymentMethod.Card, card, null),
            new SalePaymentInput(PaymentMethod.Transfer, transfer, null),
            new SalePaymentInput(PaymentMethod.Credit, credit, null)
        }.Where(x => x.Amount > 0).ToList();
        if (inputs.Any(value => !SalePaymentPolicy.Allows(PaymentAccess, value.Method)))
        {
            ErrorText.Text = UiLanguage.T("طريقة الدفع غير مسموحة.", "Payment method is not allowed.");
            return;
        }

        // Rounds to 2 decimals before the comparison, so fractional noise in the sum does not
        // block an exact total.
        if (inputs.Count == 0 || Math.Round(inputs.Sum(x => x.Amount), 2) != _total)
        {
            ErrorText.Text = UiLanguage.T("إجمالي طرق الدفع يجب أن يساوي إجمالي الفاتورة.", "Payments must equal the invoice total.");
            return;
        }

        Payments = inputs;
        DialogResult = true;
    }

    private void AllCash_Click(object sender, RoutedEventArgs e) => SetAll(PaymentMethod.Cash);
    private void AllCard_Click(object sender, RoutedEventArgs e) => SetAll(PaymentMethod.Card);
    private void AllTransfer_Click(object sender, RoutedEventArgs e) => SetAll(PaymentMethod.Transfer);
    private void AllCredit_Click(object sender, RoutedEventArgs e) => SetAll(PaymentMethod.Credit);

    /// <summary>
    /// Does nothing if the method is not allowed, or if it is credit and no customer is set.
    /// Otherwise it writes the total into one box and "0" into the rest under _updating, so none of
    /// these writes rebalance cash.
    /// </summary>
    private void SetAll(PaymentMethod method)
    {
        if (!SalePaymentPolicy.Allows(PaymentAccess, method) || (method == PaymentMethod.Credit && _customer == null))
        {
            return;
        }

        _updating = true;
        try
        {
            CashBox.Text = method == PaymentMethod.Cash ? _total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "0";
            CardBox.Text = method == PaymentMethod.Card ? _total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "0";
            TransferBox.Text = method == PaymentMethod.Transfer ? _total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "0";
            CreditBox.Text = method == PaymentMethod.Credit ? _total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "0";
        }
        finally
        {
            _updating = false;
            // The first "All" click turns on auto-balancing for later edits.
            _ready = true;
        }

        UpdateDifference();
    }

    /// <summary>
    /// Tries invariant format first, then the current culture, so "12.50" parses whatever the local
    /// decimal separator is. A value that parses but is negative still returns false.
    /// </summary>
    private static bool TryRead(TextBox box, out decimal value)
        => (decimal.TryParse(box?.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value) || decimal.TryParse(box?.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value)) && value >= 0;

    /// <summary>
    /// Same parsing as TryRead, but failures and blanks give 0 and negatives pass through, because
    /// it only feeds the on-screen difference.
    /// </summary>
    private static decimal Read(TextBox box)
        => decimal.TryParse(box?.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) || decimal.TryParse(box?.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value) ? value : 0;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private bool IsMethodAvailable(PaymentMethod method)
        => SalePaymentPolicy.Allows(PaymentAccess, method) && (method != PaymentMethod.Credit || _customer != null);
}
