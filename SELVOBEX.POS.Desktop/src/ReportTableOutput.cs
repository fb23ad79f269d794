/*
 * Turns a sheet of typed cells into a printable flow document, with row 0 styled as the header.
 * Wide sheets become several tables, each on its own page. A bold summary and an optional small
 * notice follow the tables. The document is then registered with ReportPageChrome so that printing
 * adds the caption and page numbers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SELVOBEX.POS.Application.Exports;

namespace SELVOBEX.POS.Desktop;

/// Converts a typed report sheet into a flowing, Unicode page for printing.
internal static class ReportTableOutput
{
    internal static FlowDocument Document(string company, string title, string context,
        ExcelWorkbook.Sheet sheet, string summary, string notice)
    {
        // The padding leaves 95 units at the top and 42 at the bottom for the caption and page
        // counter that ReportPageChrome paints.
        var document = new FlowDocument
        {
            FontFamily = MoneyTypography.Font, FontSize = 10,
            FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            PageWidth = 1122, PageHeight = 793, ColumnWidth = 1066,
            PagePadding = new(28, 95, 28, 42)
        };
        // The column count comes from the first row; an empty sheet yields 1, giving a single
        // one-column table with no rows.
        var columns = sheet.Rows.FirstOrDefault()?.Count ?? 1;
        // Wide registers split into blocks of six columns, carrying the first two columns into every
        // continuation; each block starts on a new page.
        var sections = columns <= 8 ? [Enumerable.Range(0, columns).ToArray()]
            : Enumerable.Range(0, (int)Math.Ceiling((columns - 2) / 6.0))
                .Select(block => new[] { 0, 1 }.Concat(Enumerable.Range(2 + block * 6,
                    Math.Min(6, columns - 2 - block * 6))).ToArray()).ToArray();
        // With 15 columns, ceil(13 / 6) = 3 sections are built: {0,1,2–7}, {0,1,8–13} and
        // {0,1,14}. Sheets with 8 or fewer columns stay as one table.
        for (var part = 0; part < sections.Length; part++) {
            // Tables are always laid out left to right, and right-to-left column order is produced
            // by reversing the indices instead.
            var table = new Table { CellSpacing = 0, Margin = new(0, 0, 0, 12),
                BreakPageBefore = part > 0, FlowDirection = FlowDirection.LeftToRight };
            foreach (var _ in sections[part]) table.Columns.Add(new TableColumn());
            var group = new TableRowGroup(); table.RowGroups.Add(group);
            for (var row = 0; row < sheet.Rows.Count; row++) {
                // The header row is tinted blue-grey, even data rows a paler grey and odd rows
                // white.
                var rendered = new TableRow {
                    Background = row == 0 ? new SolidColorBrush(Color.FromRgb(230, 239, 246))
                    : row % 2 == 0 ? new SolidColorBrush(Color.FromRgb(247, 249, 251)) : Brushes.White
                };
                // Outside English the indices are reversed, so column 0 ends up on the right.
                foreach (var index in UiLanguage.English ? sections[part] : Enumerable.Reverse(sections[part])) {
                    // Rows shorter than the column index get an empty text cell, so every row has
                    // the same number of cells.
                    var cellValue = index < sheet.Rows[row].Count ? sheet.Rows[row][index] : ExcelWorkbook.T("");
                    // Text takes priority over a number, and a number over a date. Money values
                    // show two decimals with grouping, and other numbers up to six decimals
                    // without grouping.
                    var text = cellValue.Text ?? cellValue.Number?.ToString(cellValue.Money ? "N2" : "0.######",
                        CultureInfo.CurrentCulture) ?? cellValue.Date?.ToString("yyyy-MM-dd HH:mm") ?? "";
                    var paragraph = new Paragraph(new Run(text)) { Margin = new(0), FontWeight = row == 0
                        ? FontWeights.Bold : FontWeights.Normal, FlowDirection = document.FlowDirection };
                    // Numbers and dates are centred and forced left to right even in an Arabic
                    // document.
                    if (cellValue.Number is not null || cellValue.Date is not null) {
                        paragraph.FlowDirection = FlowDirection.LeftToRight;
                        paragraph.TextAlignment = TextAlignment.Center;
                    }
                    rendered.Cells.Add(new TableCell(paragraph) { Padding = new(5), BorderBrush = Brushes.LightGray,
                        BorderThickness = new(0, 0, 0, .5) });
                }
                group.Rows.Add(rendered);
            }
            document.Blocks.Add(table);
        }
        // The summary paragraph is added even when the summary is empty; the notice is added only
        // when it has visible text.
        document.Blocks.Add(new Paragraph(new Run(summary)) { FontWeight = FontWeights.Bold });
        if (!string.IsNullOrWhiteSpace(notice)) document.Blocks.Add(new Paragraph(new Run(notice)) { FontSize = 9 });
        ReportPageChrome.Register(document, company, title, context);
        return document;
    }
}
