/*
 * The printed name of a payment line. A payment that carries a reference (the installment
 * provider and its contract number, a card approval code) prints it after the method name, so
 * the customer can match the receipt to the provider's own record.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal static class ReceiptPaymentLabel
{
    internal static string WithProvider(SalePaymentInput payment, string label) =>
        string.IsNullOrWhiteSpace(payment.Reference) ? label : label + " — " + payment.Reference.Trim();
}
