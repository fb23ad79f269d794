/*
 * Writes a small .xlsx package in memory: one worksheet per (name, rows) pair, text as inline
 * strings and numbers as invariant-culture values, with a bold header row. The layout is exactly
 * what ProductSpreadsheetService's reader takes back (workbook.xml names each sheet, its rels file
 * maps the r:id to xl/worksheets/sheetN.xml, and every cell carries an A1-style reference).
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace SELVOBEX.POS.Persistence.Services;

internal static class ExcelWorkbook
{
    /// <summary>One cell: text (null becomes an empty cell) or a number.</summary>
    internal readonly record struct Cell(string? Text, decimal? Number);

    internal static Cell T(string? text) => new(text, null);

    internal static Cell N(decimal number) => new(null, number);

    /// <summary>Builds the package; sheet names are cut to Excel's 31 characters.</summary>
    internal static byte[] Create(params (string Name, IReadOnlyList<IReadOnlyList<Cell>> Rows)[] sheets)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Write(string entry, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(entry, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
            const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
            var types = new StringBuilder(Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
            var book = new StringBuilder(Head + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
            var rels = new StringBuilder(Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (var i = 0; i < sheets.Length; i++)
            {
                var number = i + 1;
                var name = sheets[i].Name.Length > 31 ? sheets[i].Name[..31] : sheets[i].Name;
                types.Append($"<Override PartName=\"/xl/worksheets/sheet{number}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                book.Append($"<sheet name=\"{SecurityElement.Escape(name)}\" sheetId=\"{number}\" r:id=\"rId{number}\"/>");
                rels.Append($"<Relationship Id=\"rId{number}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{number}.xml\"/>");
                Write($"xl/worksheets/sheet{number}.xml", Sheet(sheets[i].Rows));
            }
            rels.Append($"<Relationship Id=\"rId{sheets.Length + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
            Write("[Content_Types].xml", types.Append("</Types>").ToString());
            Write("_rels/.rels", Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Write("xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
            Write("xl/_rels/workbook.xml.rels", rels.ToString());
            // Style 1 is the bold header font; style 0 the default.
            Write("xl/styles.xml", Head + "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>"
                + "</styleSheet>");
        }
        return buffer.ToArray();
    }

    private static string Sheet(IReadOnlyList<IReadOnlyList<Cell>> rows)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetViews><sheetView workbookViewId=\"0\" rightToLeft=\"1\"/></sheetViews><sheetData>");
        for (var r = 0; r < rows.Count; r++)
        {
            xml.Append($"<row r=\"{r + 1}\">");
            var style = r == 0 ? " s=\"1\"" : "";
            for (var c = 0; c < rows[r].Count; c++)
            {
                var cell = rows[r][c];
                var reference = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                if (cell.Number is { } value)
                    xml.Append($"<c r=\"{reference}\"{style}><v>{value.ToString(CultureInfo.InvariantCulture)}</v></c>");
                else if (!string.IsNullOrEmpty(cell.Text))
                    xml.Append($"<c r=\"{reference}\"{style} t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(cell.Text)}</t></is></c>");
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
