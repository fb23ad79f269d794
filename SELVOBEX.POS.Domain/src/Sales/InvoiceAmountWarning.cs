/*
 * The optional POS warning for unusually large invoices (settings POS.InvoiceAmountWarning.Enabled
 * and .Threshold). The threshold is a positive amount with at most two decimals, in the invariant
 * culture; an invoice whose final total (VAT included) is above it asks the cashier to review.
 */
using System.Globalization;

namespace SELVOBEX.POS.Domain.Sales;

public sealed record InvoiceAmountWarning(bool Enabled, decimal Threshold)
{
    public static readonly InvoiceAmountWarning Off = new(false, 0m);

    public static bool TryThreshold(string? text, out decimal threshold)
    {
        threshold = 0m;
        if (!decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value <= 0 || decimal.Round(value, 2) != value)
            return false;
        threshold = value;
        return true;
    }

    /// Off unless the flag reads true and the threshold is valid.
    public static InvoiceAmountWarning Read(string? enabled, string? threshold)
        => bool.TryParse(enabled, out var on) && on && TryThreshold(threshold, out var amount) ? new(true, amount) : Off;

    public bool Exceeded(decimal total) => Enabled && total > Threshold;
}
