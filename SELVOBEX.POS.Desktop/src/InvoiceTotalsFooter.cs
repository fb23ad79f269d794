/*
 * Rebuilds a footer of caption-and-amount lines inside the given panel on every call. When there
 * is a discount, it shows the pre-discount subtotal, then the discount, then the tax if there is
 * any. A bold total line always comes last. The caller may pass its own TextBlock to be reused for
 * that total line.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

internal static class InvoiceTotalsFooter
{
    internal static void Set(
        StackPanel host,
        decimal subtotal,
        decimal discount,
        decimal tax,
        decimal total,
        TextBlock? final = null,
        bool onlyWithDiscount = false)
    {
        // Clearing first means repeated calls replace the footer instead of appending to it.
        host.Children.Clear();
        // Only the visibility depends on onlyWithDiscount; the total line is still built while the
        // panel is collapsed.
        host.Visibility = onlyWithDiscount && discount == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (discount != 0)
        {
            // A zero subtotal is derived backwards from the other amounts, e.g. total 115, tax 15
            // and discount 10 give 110.
            if (subtotal == 0) subtotal = total - tax + discount;
            Add(
                "InvoiceBeforeDiscount",
                tax == 0
                    ? UiLanguage.T("قبل الخصم", "Before discount")
                    : UiLanguage.T("قبل الخصم والضريبة", "Before discount and tax"),
                subtotal);
            Add("InvoiceDiscount", UiLanguage.T("الخصم", "Discount"), discount);
            if (tax != 0) Add("InvoiceTax", UiLanguage.T("الضريبة", "VAT"), tax);
        }

        Add(
            "InvoiceAfterDiscount",
            discount == 0
                ? UiLanguage.T("الإجمالي", "Total")
                : UiLanguage.T("الإجمالي بعد الخصم", "Total after discount"),
            total,
            true,
            final);

        void Add(
            string name,
            string caption,
            decimal value,
            bool bold = false,
            TextBlock? existing = null)
        {
            // The Name is set only on newly created blocks; a supplied block keeps its own.
            var text = existing ?? new TextBlock { Name = name };
            text.Text = $"{caption}: {value:N2} ⃁";
            text.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 2, 0, 2);
            // Resource references rather than fixed values let font size and colours follow later
            // theme changes.
            text.SetResourceReference(TextBlock.FontSizeProperty, "Ui.TableSize");
            text.SetResourceReference(
                TextBlock.ForegroundProperty,
                bold ? "PrimaryBrush" : "TextBrush");
            host.Children.Add(text);
        }
    }
}
