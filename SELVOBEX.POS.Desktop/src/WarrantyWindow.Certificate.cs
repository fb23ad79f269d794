/*
 * Builds the printable warranty certificate for one sold device: the company name, a title, and
 * a two-column table of the invoice, sale date, customer and phone, item and serials, warranty
 * name, kind and provider, duration, start rule and dates, and the claim method, followed by the
 * warranty terms. Blank fields are left out by Field.
 */
using System.Windows.Documents;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class WarrantyWindow
{
    /// <summary>
    /// Assembles a FlowDocument for one warranty record in a fixed order: the company name and
    /// title, a label/value table filled row by row through Field, the optional terms, and a
    /// stamp-and-signature line that always closes the page. Text direction follows the UI
    /// language, and each label is picked through T in Arabic or English.
    /// </summary>
    internal static FlowDocument Certificate(WarrantyRecord record, string companyName)
    {
        // With 40 units of padding on each side, 713 of the 793 units are left for text, which is
        // less than ColumnWidth, so the page flows as a single column.
        var document = new FlowDocument
        {
            FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            FontFamily = MoneyTypography.Font, FontSize = 13, PageWidth = 793, ColumnWidth = 737, PagePadding = new Thickness(40)
        };
        document.Blocks.Add(new Paragraph(new Run(companyName)) { FontSize = 20, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
        document.Blocks.Add(new Paragraph(new Run(T("شهادة ضمان", "Warranty certificate"))) { FontSize = 24, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 16) });
        var table = new Table { CellSpacing = 0 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        // Star widths split the table 1:3, so labels take a quarter of the width and values take
        // three quarters.
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        // A null date becomes an empty string, which makes Field leave that row out.
        static string Day(DateTime? value) => value?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? "";
        Field(group, T("رقم الفاتورة", "Invoice number"), record.InvoiceNumber, true);
        // Invariant culture keeps the yyyy/MM/dd pattern and the Gregorian calendar whatever the
        // current culture is.
        Field(group, T("تاريخ البيع", "Sale date"), BusinessPeriod.Local(record.SoldAtUtc).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), true);
        Field(group, T("العميل", "Customer"), UiLanguage.Pick(record.Customer));
        Field(group, T("الجوال", "Phone"), record.Phone, true);
        Field(group, T("الصنف", "Item"), UiLanguage.Name(record.Product, record.ProductEn));
        // An empty serial list joins to an empty string, so no serial row appears.
        Field(group, T("الرقم التسلسلي", "Serial number"), string.Join("، ", record.Serials), true);
        Field(group, T("الضمان", "Warranty"), UiLanguage.Name(record.Warranty ?? "", record.WarrantyEn));
        Field(group, T("نوع الضمان", "Warranty kind"), string.IsNullOrWhiteSpace(record.Kind) ? "" : WarrantyText.Kind(record.Kind));
        Field(group, T("الجهة الضامنة", "Provider"), record.Provider);
        Field(group, T("المدة", "Duration"), WarrantyText.Months(record.Months));
        Field(group, T("بداية الضمان", "Warranty starts"), WarrantyText.Start(record.Start));
        Field(group, T("من", "From"), Day(record.StartsOn), true);
        // A warranty with no end date that is still waiting for activation shows a note instead of
        // a blank date. Any other missing end date drops the row.
        Field(group, T("حتى", "Until"), record.EndsOn is null && record.AwaitingActivation ? T("بعد التفعيل", "After activation") : Day(record.EndsOn), true);
        Field(group, T("طريقة المطالبة", "How to claim"), record.ClaimMethod);
        document.Blocks.Add(table);
        // The terms heading appears only when there is terms text to follow it.
        if (!string.IsNullOrWhiteSpace(record.Terms))
        {
            document.Blocks.Add(new Paragraph(new Run(T("الشروط والأحكام", "Terms and conditions"))) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 4) });
            document.Blocks.Add(new Paragraph(new Run(record.Terms)) { Margin = new Thickness(0) });
        }
        document.Blocks.Add(new Paragraph(new Run(T("الختم والتوقيع: ....................", "Stamp and signature: ...................."))) { Margin = new Thickness(0, 40, 0, 0) });
        return document;
    }
}
