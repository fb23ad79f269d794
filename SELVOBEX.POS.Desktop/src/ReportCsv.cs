/*
 * Turns one report workbook cell into a CSV field: numbers and dates in invariant form, text
 * quoted when it holds a comma, quote or line break (quotes doubled), and text that a spreadsheet
 * would read as a formula (=, +, -, @) prefixed with an apostrophe.
 */
using SELVOBEX.POS.Application.Exports;

namespace SELVOBEX.POS.Desktop;

internal static class ReportCsv
{
    internal static string Cell(ExcelWorkbook.Cell cell)
    {
        if (cell.Text is null && cell.Number is { } number)
            return number.ToString(cell.Money ? "0.00" : "0.######", CultureInfo.InvariantCulture);
        if (cell.Text is null && cell.Date is { } date)
            return date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var text = cell.Text ?? "";
        if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@') text = "'" + text;
        return text.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
