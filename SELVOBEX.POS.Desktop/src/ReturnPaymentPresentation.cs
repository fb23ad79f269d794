/*
 * Adds a bordered section to a printed return document that lists how the returned amount was
 * settled. It sums positive payments per method and adds a credit entry for any unsettled part.
 * For supplier returns it also adds a line for refunded money whose method was not recorded.
 * Receipts that are not returns, or documents already flagged as holding this section, come back
 * unchanged.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

internal static class ReturnPaymentPresentation
{
    internal static bool IsReturn(SaleReceipt receipt) =>
        receipt.DocumentKind is "CreditNote" or "PurchaseReturn";

    internal static FlowDocument Append(FlowDocument doc, SaleReceipt receipt, string language, ReceiptPurchaseInfo? purchase = null)
    {
        // The attached flag on the document makes the call return early, so a document already
        // marked as holding the return-payment section does not get a second one.
        if (!IsReturn(receipt) || (bool)doc.GetValue(ReceiptFreeSource.ReturnPaymentIncludedProperty)) return doc;
        var english = language == "en";
        // Only positive amounts count, summed per method, so cash entries of 30 and 20 become one
        // Cash line of 50; zero and negative entries are dropped.
        var paymentsDictionary = receipt.Payments
            .Where(x => x.Amount > 0)
            .GroupBy(x => x.Method)
            .ToDictionary(x => x.Key, x => x.Sum(p => p.Amount));
        // For a credit note the credit part is the grand total minus everything paid, floored at
        // zero: total 150 with 100 cash gives 50 on credit. For a supplier return it is the
        // purchase's due amount, or 0 without purchase info.
        var recordedOnCredit = receipt.DocumentKind == "CreditNote"
            ? Math.Max(0, receipt.GrandTotal - paymentsDictionary.Values.Sum())
            : purchase?.Due ?? 0;
        // An existing Credit entry keeps its recorded amount and is not overwritten by the derived
        // one.
        if (recordedOnCredit > 0 && !paymentsDictionary.ContainsKey(SELVOBEX.POS.Domain.Sales.PaymentMethod.Credit))
            paymentsDictionary[SELVOBEX.POS.Domain.Sales.PaymentMethod.Credit] = recordedOnCredit;
        var lines = paymentsDictionary.Select(p => p.Key switch
        {
            SELVOBEX.POS.Domain.Sales.PaymentMethod.Cash => (english ? "Cash" : "نقدي") + ": " + ReceiptMoney.Format(p.Value.ToString("N2"), true),
            SELVOBEX.POS.Domain.Sales.PaymentMethod.Card => (english ? "Card" : "شبكة") + ": " + ReceiptMoney.Format(p.Value.ToString("N2"), true),
            SELVOBEX.POS.Domain.Sales.PaymentMethod.Transfer => (english ? "Transfer" : "تحويل") + ": " + ReceiptMoney.Format(p.Value.ToString("N2"), true),
            SELVOBEX.POS.Domain.Sales.PaymentMethod.Installment => ReceiptPaymentLabel.WithProvider(
                receipt.Payments.First(x => x.Method == SELVOBEX.POS.Domain.Sales.PaymentMethod.Installment && x.Amount > 0),
                english ? "Installments" : "تقسيط") + ": " + ReceiptMoney.Format(p.Value.ToString("N2"), true),
            _ => (english ? "Credit reduction" : "تخفيض الآجل") + ": " + ReceiptMoney.Format(p.Value.ToString("N2"), true),
        }).ToList();
        // Paid amount (or grand total without purchase info) minus non-credit recorded refunds:
        // paid 100 with 60 recorded in cash leaves a 40 unrecorded refund line.
        var refundedCash = receipt.DocumentKind == "PurchaseReturn"
            ? Math.Max(0, (purchase?.Paid ?? receipt.GrandTotal) - paymentsDictionary.Where(x => x.Key != SELVOBEX.POS.Domain.Sales.PaymentMethod.Credit).Sum(x => x.Value))
            : 0;
        if (refundedCash > 0) lines.Add((english ? "Refund — method not recorded" : "استرداد — الطريقة غير مسجلة") + ": " + ReceiptMoney.Format(refundedCash.ToString("N2"), true));
        var section = new Section
        {
            Tag = "RETURN_PAYMENT",
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = Brushes.Black,
            Padding = new Thickness(0, 4, 0, 0),
            Margin = new Thickness(0, 4, 0, 0),
            FontFamily = MoneyTypography.Font, FontSize = doc.PageWidth > 500 ? 11 : 10,
            FlowDirection = english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
        };
        section.Blocks.Add(new Paragraph(new Run(english ? "Payment / refund method" : "طريقة الدفع / الاسترداد")) { FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        foreach (var line in lines) section.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0, 2, 0, 0) });
        doc.Blocks.Add(section);
        doc.SetValue(ReceiptFreeSource.ReturnPaymentIncludedProperty, true);
        return doc;
    }
}
