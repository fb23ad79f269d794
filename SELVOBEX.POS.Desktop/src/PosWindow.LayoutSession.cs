/*
 * Carries an open sale into a freshly created window after a layout switch, and edits a cart line
 * by its pre-discount amount. ContinueLayoutFrom records the old window, and RestoreLayoutSession
 * later copies its held sales, customer, cart, notes, invoice options, employee and warehouse
 * once, then rebuilds the dependent UI. CartAmount_Commit turns an entered amount into a unit
 * price, rejecting it instead of applying an inexact result.
 */
using System.Windows.Automation;
using SELVOBEX.POS.Application.Partners;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    internal void ContinueLayoutFrom(PosWindow previous) => _previousLayout = previous;

    /// <summary>
    /// Runs at most once per handoff: the reference is cleared so a later call does nothing.
    /// </summary>
    private void RestoreLayoutSession()
    {
        var previous = _previousLayout;
        if (previous is null) return;
        _previousLayout = null;
        _heldSales = previous._heldSales;
        _requestId = previous._requestId;
        _quoteId = previous._quoteId;
        _loyalty = previous._loyalty;
        _redeemPoints = previous._redeemPoints;
        SetEarlierSale(previous._earlierSale);
        _preferredPayment = previous._preferredPayment;
        _lastReceipt = previous._lastReceipt;

        // Selection handlers are suppressed while the customer list is swapped; the finally block
        // resets the flag even if selection throws.
        _refreshingCustomers = true;
        try
        {
            if (previous.CustomerBox.SelectedItem is PartnerListItem customer)
            {
                // The previous customer is appended to the list after removing any entry with the
                // same Id, so SelectedValue can find it even if it was not loaded here.
                CustomerBox.ItemsSource = CustomerBox.Items.OfType<PartnerListItem>()
                    .Where(x => x.Id != customer.Id).Append(customer).ToArray();
                CustomerBox.SelectedValue = customer.Id;
            }
            else CustomerBox.SelectedIndex = -1;
        }
        finally { _refreshingCustomers = false; }
        // Customer-dependent labels are updated by hand because the suppressed handlers did not
        // run.
        var newCustomer = CustomerBox.SelectedItem as PartnerListItem;
        _clearCustomerButton.Visibility = newCustomer is null ? Visibility.Collapsed : Visibility.Visible;
        CustomerBalanceText.Text = newCustomer is null ? UiLanguage.T("عميل نقدي", "Cash customer") : CreditSummary(newCustomer);
        UpdateCustomerAction();
        _cart.Clear();
        // The same CartRow objects are shared with the old window, not copied.
        foreach (var item in previous._cart) _cart.Add(item);
        // Goes through RestoreInvoiceNotes so the memo is kept only if it still differs from the
        // notes.
        RestoreInvoiceNotes(previous.NotesBox.Text, previous.RetainedPrivateMemo);
        SupplyDateBox.SelectedDate = previous.SupplyDateBox.SelectedDate;
        InvoiceTypeBox.SelectedIndex = previous.InvoiceTypeBox.SelectedIndex;
        ExportInvoiceCheck.IsChecked = previous.ExportInvoiceCheck.IsChecked;
        TakeawayButton.IsChecked = previous.TakeawayButton.IsChecked;
        DineInButton.IsChecked = previous.DineInButton.IsChecked;
        DiningLabelBox.Text = previous.DiningLabelBox.Text;
        _saleEmployee = previous._saleEmployee;
        UpdateEmployeeLabel();
        if (previous._saleWarehouse.WarehouseId is { } warehouseId) _saleWarehouse.Select(warehouseId);
        UpdateCreditPayOptions();
        UpdateInvoiceOptionsBadge();
        RefreshCart();
        // Totals are recalculated only after every input they depend on has been restored.
        Recalculate();
        UpdateHeldSaleButtons();
    }

    private void CartAmount_Commit(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box || box.Tag is not CartRow row || box.IsReadOnly) return;
        try
        {
            // Scale-label lines and users without price permission are rejected before parsing.
            if (row.ScaleBarcode is not null || !_currentUser.HasPermission("sales.changePrice")) throw new UnauthorizedAccessException(
                    UiLanguage.T("تعديل المجموع يحتاج صلاحية تعديل السعر؛ ملصق الميزان مقفل.", "Amount editing needs price permission; scale labels stay locked."));
            if (!ReadDecimal(box.Text, out var amount)) throw new ArgumentException(
                    UiLanguage.T("أدخل مجموعًا صحيحًا بمنزلتين عشريتين.", "Enter a valid amount with at most two decimal places."));
            var converted = SELVOBEX.POS.Domain.Sales.LinePriceFromAmount.Calculate(row.Quantity, amount);
            // Any nonzero rounding difference cancels the edit rather than storing a line that
            // does not add up to the typed amount.
            if (converted.RoundingDifference != 0m)
                throw new ArgumentException(UiLanguage.T(
                    $"لا يمكن تمثيل هذا المجموع بدقة سعر 6 منازل. الناتج {converted.ReconstructedAmount:N2} والفرق {converted.RoundingDifference:N2}؛ لم يُطبق التعديل.",
                    $"Six-decimal unit-price precision produces {converted.ReconstructedAmount:N2}, a difference of {converted.RoundingDifference:N2}; no change applied."));
            var price = converted.UnitPrice;
            // If the computed price were 4.50 for quantity 2, an existing discount of 10.00
            // exceeds 9.00 and the edit is rejected.
            if (price < row.OptionPrice || row.Discount > row.Quantity * price)
                throw new ArgumentException(UiLanguage.T("المجموع أقل من قيمة الإضافات أو الخصم الحالي.", "Amount is below modifiers or the current discount."));
            row.UnitPrice = price;
            Recalculate(); RefreshCart();
            box.ToolTip = _pricesIncludeTax
                ? UiLanguage.T("المجموع قبل الخصم شامل الضريبة؛ لا يغير سعر الصنف المحفوظ.", "Pre-discount amount including VAT; stored product price is unchanged.")
                : UiLanguage.T("المجموع قبل الخصم والضريبة؛ لا يغير سعر الصنف المحفوظ.", "Pre-discount, pre-tax amount; stored product price is unchanged.");
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or OverflowException)
        {
            box.Text = row.GrossAmount.ToString("0.00");
            MessageBox.Show(this, UiLanguage.Pick(ex.Message), UiLanguage.T("تعذر تعديل المجموع", "Cannot change amount"));
        }
    }

    private void LoadMenuLayoutButton()
    {
        MenuLayoutToggle.ToolTip = UiLanguage.T("ترتيب المنيو", "Menu layout");
        AutomationProperties.SetName(MenuLayoutToggle, UiLanguage.T("ترتيب المنيو", "Menu layout"));
    }

    private void MenuLayoutToggle_Click(object sender, RoutedEventArgs e) => MenuLayout_Click(MenuLayoutToggle, e);
}
