/*
 * Event handlers and helpers for the purchase window. Closing is blocked while a save or an entry
 * is in progress, and otherwise needs confirmation whenever invoice lines exist. Changing the
 * supplier refreshes the balance tooltip and the available payment methods.
 */
using System.Windows;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
    /// <summary>
    /// Creates a new brush for each color on every call, so the button never shares a brush object
    /// with other controls.
    /// </summary>
    internal static void ApplyButtonColors(System.Windows.Controls.Button button, Color back, Color line, Color text)
    {
        button.Background = new SolidColorBrush(back);
        button.BorderBrush = new SolidColorBrush(line);
        button.Foreground = new SolidColorBrush(text);
    }

    internal static string Localize(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// A save or entry in progress always blocks closing. A close caused by an expired idle session
    /// skips the prompt and discards the lines.
    /// </summary>
    private void PurchaseWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_savingPurchase || _purchaseEntryBusy) { e.Cancel = true; return; }
        // The dialog defaults to No, so pressing Enter keeps the window open. Any answer other
        // than Yes cancels the close.
        if (!IdleSession.ClosingExpiredSession && _lines.Count > 0 && MessageBox.Show(UiLanguage.T("توجد أصناف في فاتورة المشتريات، هل أنت متأكد من العودة وإلغاء الفاتورة؟", "There are items in the purchase invoice. Are you sure you want to exit and discard them?"),
            UiLanguage.T("تأكيد العودة", "Confirm Exit"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) e.Cancel = true;
    }

    /// <summary>
    /// Changes raised while _refreshingSuppliers is set are ignored, so repopulating the list does
    /// not rerun this logic.
    /// </summary>
    private void SupplierBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!_refreshingSuppliers) { SupplierLabel.Text = UiLanguage.T("المورد", "Supplier");
        // The balance explanation appears only when the selected partner's balance is non-zero.
        // Otherwise the tooltip is cleared.
        SupplierLabel.ToolTip = SupplierBox.SelectedItem is SELVOBEX.POS.Application.Partners.PartnerListItem partner && partner.CurrentBalance != 0 ? SELVOBEX.POS.Application.Finance.BalanceExplanation.PartyText(partner.CurrentBalance, true, UiLanguage.English) : null;
        UpdatePurchasePaymentMethods(); } }
}
