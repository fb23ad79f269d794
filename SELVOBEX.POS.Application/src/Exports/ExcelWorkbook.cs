/*
 * Writes .xlsx packages for the reports and the product spreadsheet: one worksheet per sheet, text
 * as inline strings, numbers and money as invariant-culture values (money shown with two
 * decimals), dates as Excel serial days shown as yyyy-mm-dd hh:mm, the first row bold, optional
 * column widths and right-to-left sheets. workbook.xml names each sheet, its rels file maps the
 * r:id to xl/worksheets/sheetN.xml, and every cell carries an A1-style reference, which is what
 * ProductSpreadsheetService's reader takes back.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace SELVOBEX.POS.Application.Exports;

public static class ExcelWorkbook
{
    /// <summary>One cell: text, or a number (Money marks two decimals), or a date; all null is empty.</summary>
    public readonly record struct Cell(string? Text, decimal? Number, bool Money, DateTime? Date);

    public sealed record Sheet(string Name, IReadOnlyList<IReadOnlyList<Cell>> Rows, IReadOnlyList<double>? Widths = null);

    public static Cell T(string? text) => new(text, null, false, null);
    public static Cell N(decimal number) => new(null, number, false, null);
    public static Cell M(decimal money) => new(null, money, true, null);
    public static Cell D(DateTime date) => new(null, null, false, date);

    /// <summary>Writes the package to path (replacing it).</summary>
    public static void Write(string path, IEnumerable<Sheet> sheets, bool rightToLeft)
    {
        using var stream = File.Create(path);
        Write(stream, sheets, rightToLeft);
    }

    /// <summary>The package in memory, right to left, one sheet per (name, rows) pair.</summary>
    public static byte[] Create(params (string Name, IReadOnlyList<IReadOnlyList<Cell>> Rows)[] sheets)
    {
        using var buffer = new MemoryStream();
        Write(buffer, sheets.Select(x => new Sheet(x.Name, x.Rows)), rightToLeft: true);
        return buffer.ToArray();
    }

    /// <summary>Sheet names are cut to Excel's 31 characters and made unique.</summary>
    private static void Write(Stream stream, IEnumerable<Sheet> sheets, bool rightToLeft)
    {
        var list = sheets.ToList();
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        void Entry(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }
        const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var types = new StringBuilder(Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        var book = new StringBuilder(Head + $"<workbook xmlns=\"{Main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
        var rels = new StringBuilder(Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < list.Count; i++)
        {
            var number = i + 1;
            var name = new string(list[i].Name.Select(c => "[]:*?/\\".Contains(c) ? ' ' : c).ToArray()).Trim();
            if (name.Length == 0) name = "Sheet" + number;
            if (name.Length > 31) name = name[..31];
            for (var n = 2; !used.Add(name); n++) name = (name.Length > 27 ? name[..27] : name) + " (" + n + ")";
            types.Append($"<Override PartName=\"/xl/worksheets/sheet{number}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            book.Append($"<sheet name=\"{SecurityElement.Escape(name)}\" sheetId=\"{number}\" r:id=\"rId{number}\"/>");
            rels.Append($"<Relationship Id=\"rId{number}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{number}.xml\"/>");
            Entry($"xl/worksheets/sheet{number}.xml", SheetXml(list[i], rightToLeft));
        }
        rels.Append($"<Relationship Id=\"rId{list.Count + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
        Entry("[Content_Types].xml", types.Append("</Types>").ToString());
        Entry("_rels/.rels", Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Entry("xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
        Entry("xl/_rels/workbook.xml.rels", rels.ToString());
        // Styles: 0 default, 1 bold header, 2 money (#,##0.00), 3 date, 4 plain number.
        Entry("xl/styles.xml", Head + $"<styleSheet xmlns=\"{Main}\"><numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd hh:mm\"/></numFmts>"
            + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + "<cellXfs count=\"5\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
            + "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/><xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/></cellXfs></styleSheet>");
    }

    private static string SheetXml(Sheet sheet, bool rightToLeft)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
            + $"<sheetViews><sheetView workbookViewId=\"0\"{(rightToLeft ? " rightToLeft=\"1\"" : "")}/></sheetViews>");
        if (sheet.Widths is { Count: > 0 } widths)
        {
            xml.Append("<cols>");
            for (var c = 0; c < widths.Count; c++)
                xml.Append($"<col min=\"{c + 1}\" max=\"{c + 1}\" width=\"{widths[c].ToString(CultureInfo.InvariantCulture)}\" customWidth=\"1\"/>");
            xml.Append("</cols>");
        }
        xml.Append("<sheetData>");
        for (var r = 0; r < sheet.Rows.Count; r++)
        {
            xml.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < sheet.Rows[r].Count; c++)
            {
                var cell = sheet.Rows[r][c];
                var reference = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                if (cell.Text is null && cell.Number is { } value)
                    xml.Append($"<c r=\"{reference}\" s=\"{(r == 0 ? 1 : cell.Money ? 2 : 4)}\"><v>{value.ToString(CultureInfo.InvariantCulture)}</v></c>");
                else if (cell.Text is null && cell.Date is { } date)
                    xml.Append($"<c r=\"{reference}\" s=\"3\"><v>{date.ToOADate().ToString(CultureInfo.InvariantCulture)}</v></c>");
                else if (!string.IsNullOrEmpty(cell.Text))
                    xml.Append($"<c r=\"{reference}\"{(r == 0 ? " s=\"1\"" : "")} t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(cell.Text)}</t></is></c>");
            }
            xml.Append("</row>");
        }
        return xml.Append("</sheetData></worksheet>").ToString();
    }

    /// <summary>Zero-based column index to letters: 0 is A, 26 is AA.</summary>
    private static string Column(int index)
    {
        var name = "";
        for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }
}
