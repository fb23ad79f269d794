/*
 * Prints a saved purchase invoice or purchase return as an A4 document: number, date, supplier and
 * supplier invoice, one table row per line, the totals, paid and due amounts and the notes. With
 * preview the document opens in the shared preview window, which has its own Print button;
 * otherwise it goes straight to the invoice printer saved under Print.ReceiptPrinter, or to one the
 * user picks when none is saved.
 */
using System.Windows.Documents;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal static class PurchaseReceiptPrinting
{
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// The whole FlowDocument is built first, and only then does preview decide between showing it
    /// and printing it; owner is used only by the preview.
    /// </summary>
    internal static async Task PrintAsync(DocumentDetails document, Window owner, bool preview)
    {
        var header = document.Header;
        // The title is both the bold heading and the title passed to DocumentOutput in either
        // branch.
        string title = T("فاتورة مشتريات ", "Purchase invoice ") + header.Number;
        // 793 is the A4 width at 96 units per inch; minus 28 padding on each side, 793 − 56 = 737,
        // so ColumnWidth makes one column span the whole printable width.
        var doc = new FlowDocument
        {
            FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            FontFamily = MoneyTypography.Font, FontSize = 12, PageWidth = 793, ColumnWidth = 737, PagePadding = new Thickness(28)
        };
        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 22, FontWeight = FontWeights.Bold });
        var info = new Paragraph();
        // Adds a label and its value on a line of their own and skips blank values; the break goes
        // only between entries, so a missing supplier invoice leaves no empty label.
        void Info(string ar, string en, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (info.Inlines.Count > 0) info.Inlines.Add(new LineBreak());
            info.Inlines.Add(new Run(T(ar, en) + ": ") { FontWeight = FontWeights.SemiBold });
            info.Inlines.Add(new Run(value));
        }
        // The date goes through RiyadhTime.InRiyadh and is formatted with the invariant culture,
        // so its digits and separators do not change with the UI language.
        Info("التاريخ", "Date", RiyadhTime.InRiyadh(header.Date).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        Info("المورد", "Supplier", header.Party);
        Info("فاتورة المورد", "Supplier invoice", document.SupplierInvoiceNumber);
        doc.Blocks.Add(info);

        var table = new Table { CellSpacing = 0 };
        // The header texts also set the column count: one TableColumn per header, six in all, and
        // each line row gives six cells in the same order.
        string[] headers = [T("الصنف", "Item"), T("الكمية", "Qty"), T("السعر", "Price"), T("الخصم", "Discount"), T("الضريبة", "VAT"), T("المجموع", "Total")];
        foreach (var _ in headers) table.Columns.Add(new TableColumn());
        // The item column gets three star units, so item names get a larger share of the width.
        table.Columns[0].Width = new GridLength(3, GridUnitType.Star);
        var group = new TableRowGroup(); table.RowGroups.Add(group);
        void Row(string[] cells, bool head)
        {
            var row = new TableRow();
            foreach (var cell in cells)
                row.Cells.Add(new TableCell(new Paragraph(new Run(cell))) { Padding = new Thickness(4), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1), FontWeight = head ? FontWeights.Bold : FontWeights.Normal });
            group.Rows.Add(row);
        }
        Row(headers, true);
        foreach (var line in document.Lines)
            Row([line.Name, line.Quantity.ToString("0.###"), line.Price.ToString("N2"), line.Discount.ToString("N2"), line.Tax.ToString("N2"), line.Total.ToString("N2")], false);
        doc.Blocks.Add(table);

        var totals = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        void Total(string ar, string en, decimal value, bool bold = false)
        {
            if (totals.Inlines.Count > 0) totals.Inlines.Add(new LineBreak());
            totals.Inlines.Add(new Run(T(ar, en) + ": " + value.ToString("N2")) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        }
        // Subtotal, discount and VAT come from the document, while total, paid and due come from
        // its header; only the total is bold.
        Total("قبل الخصم والضريبة", "Subtotal", document.Subtotal);
        Total("الخصم", "Discount", document.DiscountTotal);
        Total("الضريبة", "VAT", document.TaxTotal);
        Total("الإجمالي", "Total", header.Total, true);
        Total("المدفوع", "Paid", header.Paid);
        Total("المتبقي", "Due", header.Due);
        doc.Blocks.Add(totals);
        // Notes are added only when they contain visible text.
        if (!string.IsNullOrWhiteSpace(document.Notes))
            doc.Blocks.Add(new Paragraph(new Run(T("ملاحظات: ", "Notes: ") + document.Notes)) { Margin = new Thickness(0, 12, 0, 0) });

        // The preview branch returns before the printer setting is read, so that setting is used
        // only when printing directly.
        if (preview)
        {
            DocumentOutput.Show(doc, title, owner);
            return;
        }
        var printer = await AppServices.Get<IApplicationSettingsService>().GetAsync("Print.ReceiptPrinter");
        DocumentOutput.Print(doc, title, printer);
    }
}
