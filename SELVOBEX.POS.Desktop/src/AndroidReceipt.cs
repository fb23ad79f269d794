/*
 * Turns a sale into a WPF FlowDocument for printing. Create asks Rows for printer-neutral rows,
 * which come from a builder chosen by fiscal type and template. It then marks alternating item
 * blocks, drops hidden sections, inserts design blocks, tags the invoice reference row, adds or
 * removes the notes row, renders, and appends a footer logo. A row's section keys can sit on the
 * row, on its cells, or on keyed parts, and KeysOf, Hide and TextKeys each read all three places.
 * TextKeys runs the same builders to list the keys a receipt actually produces.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

/// <summary>Builds receipt documents from printer-neutral receipt rows.</summary>
internal static partial class AndroidReceipt
{
    /// <summary>
    /// Known template codes pass through unchanged, and the names "Tabular", "Compact" and "Cafe"
    /// map to built-in codes. Any other name is looked up as a custom design: a non-A4 design
    /// yields its base template, while an A4 design or no match yields "CLASSIC".
    /// </summary>
    internal static string Normalize(string template) => template switch
    {
        "CLASSIC" or "COMPACT" or "TABLE" or "LARGE" or "SIGNATURE" or "MARKET" or
        "TELECOM_CLASSIC" or "TELECOM_SECTIONS" or "COMPUTER" or "ROASTERY" or
        "AUTO_PARTS" or "SUPERMARKET" => template,
        "Tabular" => "TABLE", "Compact" => "COMPACT", "Cafe" => "SIGNATURE",
        _ => ReceiptDesigns.Find(template) is { A4: false } custom ? custom.BaseTemplate : "CLASSIC",
    };

#if ANDROID_RECEIPT_RECORDS_V1
    // Another version of the Part, Cell and Row records (AndroidReceipt.Templates.cs holds the built ones);
    // kept for reference.
    /// <summary>
    /// A piece of row or cell text with its own section key, so Hide can remove one piece and keep
    /// its neighbours.
    /// </summary>
    private sealed record Part(string Key, string Text, bool Strike, bool Underline, bool Italic);
    /// <summary>
    /// One column of a tabular row. Text defaults to empty, Weight to 1 and Align to Start, and a
    /// null Key falls back to the row's key in KeysOf and TextKeys.
    /// </summary>
    private sealed record Cell
    {
        public string? Key { get; init; }
        public string Text { get; init; } = "";
        public double Weight { get; init; } = 1;
        public Align Align { get; init; } = Align.Start;
        public string? ImagePath { get; init; }
        public double? ImageWidth { get; init; }
        public string? Prefix { get; init; }
        public string? PrefixKey { get; init; }
        /// <summary>
        /// Hide counts Prefix or Details as visible content even when Text is empty; TextKeys lists
        /// PrefixKey or DetailsKey only when both the text and its key are set.
        /// </summary>
        public string? Details { get; init; }
        public string? DetailsKey { get; init; }
        public double? DetailsSize { get; init; }
        public string? DetailSuffix { get; init; }
        public IReadOnlyList<Part>? Parts { get; init; }
    }

    /// <param name="Parts">When non-null, the separately keyed pieces that make up the text.</param>
    private sealed record Row(
        string Text, double Size, bool Bold, Align Align, Decoration Decoration,
        IReadOnlyList<Cell>? Cells = null, bool Shade = false, string? Qr = null,
        bool Dotted = false, string Key = "BODY", string? Image = null, double ImageWidth = 0, string? Role = null, bool Reverse = false, int? HeadingLevel = null,
        IReadOnlyList<Part>? Parts = null, bool ReverseTextOnly = false)
    {
        /// <summary>
        /// Shorthand for a plain text row with no cells, key BODY and every other option at its
        /// default.
        /// </summary>
        public Row(string text, double size, bool bold, Align align, Decoration decoration) :
            this(text, size, bold, align, decoration, null)
        { }
    }

#endif

    /// <summary>
    /// Text is built by joining the parts, so Text and Parts agree from the start; Hide rebuilds
    /// Text the same way when it drops parts.
    /// </summary>
    private static Row Parts(double size, bool bold, Align align, params Part[] parts) =>
        new(string.Concat(parts.Select(x => x.Text)), size, bold, align, Decoration.None, null, false, null, false, "BODY", null, 0, null, false, null, parts);
    /// <summary>
    /// Cell version of the same helper, taking a width weight instead of a font size.
    /// </summary>
    private static Cell Parts(double weight, Align align, params Part[] parts) =>
        new(string.Concat(parts.Select(x => x.Text)), weight, align, Parts: parts);

    internal static FlowDocument Create(SaleReceipt receipt, ReceiptPrintOptions options,
        ReceiptLayoutSettings layout, string template, bool english, bool reprint, ReceiptDesign? design = null)
    {
        ReceiptPrinter.RequireCleared(receipt);
        // Fiscal receipts always print in Arabic, whatever the caller asked, which also picks the
        // Arabic labels matched below.
        if (receipt.Fiscal is not null) english = false;
        // Alternate runs on the full row list, so striping counts every item block before Hide
        // removes anything. Design blocks go in afterwards, so they are never striped or hidden.
        var rows = Hide(Alternate(Rows(receipt, options, layout, template, english, reprint), layout), layout, receipt.Fiscal is not null);
        if (design is not null) InsertDesignBlocks(rows, design);
        // The prefix must match the builders' invoice reference label exactly, ordinally, in the
        // chosen language for the role to be set.
        for (var i = 0; i < rows.Count; i++)
            if (rows[i].Text.StartsWith(english ? "Invoice ref: " : "مرجع الفاتورة: ", StringComparison.Ordinal))
                rows[i] = rows[i] with { Role = "ROLE:ORIGINAL_NUMBER" };
        // A notes row is added only when notes are on and non-blank and no existing row already
        // contains them, so notes never print twice.
        if (options.ShowNotes && !string.IsNullOrWhiteSpace(receipt.Notes) && !rows.Any(x => x.Text.Contains(receipt.Notes, StringComparison.Ordinal)))
            rows.Add(new Row((english ? "Notes: " : "ملاحظات: ") + receipt.Notes, 18, false, Align.Start, Decoration.None, null, false, null, false, "NOTES"));
        // With notes off, NOTES rows holding the notes text are removed, except on credit and
        // debit notes. A null Notes becomes "\0" so Contains gets a non-null argument.
        if (!options.ShowNotes && receipt.DocumentKind is not ("CreditNote" or "DebitNote"))
            rows.RemoveAll(x => x.Key == "NOTES" && x.Text.Contains(receipt.Notes ?? "\0", StringComparison.Ordinal));
        var flow = Render(rows, options, layout, english, template);
        ReceiptPrinter.AppendFooterLogo(flow, receipt, options);
        return flow;
    }

    /// <summary>Section keys a row carries. A row may carry several (expandable cells).</summary>
    private static IEnumerable<string> KeysOf(Row row)
    {
        // Keyed parts take precedence, and the row's own key is then ignored.
        if (row.Parts is { } keyed) return keyed.Select(x => x.Key);
        // The four section headers also carry SECTIONS, so hiding SECTIONS removes all of them.
        if (row.Cells is not { } cells)
            return row.Key is "PRODUCTS_HEADER" or "SUMMARY_HEADER" or "PAYMENTS_HEADER" or "POLICY_HEADER" ? [row.Key, "SECTIONS"] : [row.Key];
        // A BODY row key is not counted. Each cell adds its part keys, otherwise its own key,
        // otherwise the row key. Example: a BODY row with cells keyed ITEM_NAME and null gives
        // ITEM_NAME, BODY.
        return (row.Key == "BODY" ? [] : new[] { row.Key })
            .Concat(cells.SelectMany(cell => cell.Parts is { } parts ? parts.Select(x => x.Key) : [cell.Key ?? row.Key]));
    }

    /// <summary>Marks every second item block, its continuation lines (item lines holding nothing else) included, when alternating rows are on.</summary>
    private static List<Row> Alternate(List<Row> rows, ReceiptLayoutSettings layout)
    {
        bool Starts(Row row) => row.Role == "ROLE:ITEM" || row.Cells?.Any(cell => cell.Key == "ITEM_NAME") == true;
        // && binds tighter than ||, so a key qualifies when it is an ITEM_ key that is not a
        // header, or is SERIAL or BODY.
        bool Continues(Row row) => row.Decoration == Decoration.None && row.Qr is null && row.Image is null &&
            KeysOf(row).All(k => k.StartsWith("ITEM_", StringComparison.Ordinal) && !k.EndsWith("_HEADER", StringComparison.Ordinal) || k is "SERIAL" or "BODY");
        if (!layout.AlternateRows) return rows;
        // Starting at -1 makes the first block number 0, so blocks 0, 2, 4 are dotted. With three
        // item blocks, the first and third are marked.
        var item = -1;
        var inItem = false;
        for (var i = 0; i < rows.Count; i++)
        {
            if (Starts(rows[i])) { item++; inItem = true; }
            else if (!inItem || !Continues(rows[i])) { inItem = false; continue; }
            if (item % 2 == 0) rows[i] = rows[i] with { Dotted = true };
        }
        return rows;
    }

    /// <summary>Removes the receipt sections the layout marks hidden. Separators, images and the QR stay.</summary>
    private static List<Row> Hide(List<Row> rows, ReceiptLayoutSettings layout, bool fiscal)
    {
        // A key is hidden when HiddenKeys.Hideable accepts it for this fiscal flag and its style
        // is not visible. Null TextStyles gives null, and the rows come back unchanged.
        var hidden = layout.TextStyles?.Where(x => HiddenKeys.Hideable(x.Key, fiscal) && x.Value.Hidden).Select(x => x.Key).ToHashSet();
        if (hidden is not { Count: > 0 }) return rows;
        var visible = new List<Row>();
        foreach (var row in rows)
        {
            if (row.Qr is not null || row.Image is not null || row.Decoration is Decoration.Top or Decoration.Bottom or Decoration.Rule or Decoration.Band)
                visible.Add(row); // separators and the QR anchor the arrangement, so they are never removed
            else if (row.Parts is { } parts)
            {
                // The row is dropped only when every part is hidden; otherwise its Text is rebuilt
                // from the parts that remain.
                var kept = parts.Where(x => !hidden.Contains(x.Key)).ToList();
                if (kept.Count > 0) visible.Add(row with { Text = string.Concat(kept.Select(x => x.Text)), Parts = kept });
            }
            else if (row.Cells is { } cols)
            {
                // A cell row with its own non-BODY key that is hidden is removed whole.
                if (row.Key != "BODY" && hidden.Contains(row.Key)) continue;
                var kept = cols.Select(cell => cell.Parts is not { } cellParts
                    ? cell.Key is { } own && hidden.Contains(own) ? cell with { Text = "", PreviousPrice = null } : cell
                    : cell with
                    {
                        Parts = cellParts.Where(x => !hidden.Contains(x.Key)).ToList(),
                        Text = string.Concat(cellParts.Where(x => !hidden.Contains(x.Key)).Select(x => x.Text)),
                    }).ToList();
                // The row survives if any cell still has text, a prefix or details.
                if (kept.Any(c => c.Text.Length > 0 || c.Prefix is not null || c.Details is not null))
                    visible.Add(row with { Cells = kept });
            }
            else if (!KeysOf(row).Any(hidden.Contains)) visible.Add(row);
        }
        return visible;
    }

    private static List<Row> Rows(SaleReceipt receipt, ReceiptPrintOptions options, ReceiptLayoutSettings layout,
        string template, bool english, bool reprint)
    {
        var fiscal = receipt.Fiscal;
        // Only a fiscal standard-type invoice counts here; other fiscal documents take the special
        // builders below.
        var standardTax = fiscal is not null && fiscal.Type == TaxInvoiceType.Standard && receipt.DocumentKind == "Invoice";
        // Telecom templates use TelecomRows, templates that OwnForm accepts use FormRows, and the
        // rest use TableRows.
        if (fiscal is not null && !standardTax)
        {
            if (IsTelecom(template)) return TelecomRows(receipt, options, layout, template == "TELECOM_SECTIONS", english, reprint);
            return OwnForm(template) ? FormRows(template, receipt, options, layout, english, reprint)
                : TableRows(receipt, options, layout, english, reprint);
        }
        // MARKET turns item separators off on a copy made with "with", leaving the caller's
        // options unchanged.
        var plain = template == "MARKET" ? options with { ItemSeparators = false } : options;
        return TableRows(receipt, plain, layout, english, reprint);
    }

    /// <summary>Section keys the rows of a receipt carry.</summary>
    internal static IReadOnlyCollection<string> TextKeys(SaleReceipt receipt, ReceiptPrintOptions options,
        ReceiptLayoutSettings layout, string template)
    {
        var keys = new HashSet<string>();
        // Rows are built with Arabic text, not as a reprint, and without Alternate or Hide, so
        // hidden sections are still listed.
        foreach (var row in Rows(receipt, options, layout, template, false, false))
        {
            // Skips the same separator, image and QR rows that Hide always keeps.
            if (row.Qr is not null || row.Image is not null || row.Decoration is Decoration.Top or Decoration.Bottom or Decoration.Rule or Decoration.Band) continue;
            // Only parts whose text is non-blank count, so an empty placeholder part adds no key.
            if (row.Parts is { } parts) keys.UnionWith(parts.Where(x => x.Text.Trim().Length > 0).Select(x => x.Key));
            else if (row.Cells is not { } cells) { if (row.Text.Length > 0) keys.Add(row.Key); }
            else
            {
                if (row.Key != "BODY") keys.Add(row.Key);
                foreach (var cell in cells)
                {
                    if (cell.Parts is not null)
                        keys.UnionWith(cell.Parts.Where(x => x.Text.Trim().Length > 0).Select(x => x.Key));
                    else if (cell.Text.Trim().Length > 0) keys.Add(cell.Key ?? row.Key);
                    if (cell.Prefix is not null && cell.PrefixKey is not null) keys.Add(cell.PrefixKey);
                    if (cell.Details is not null && cell.DetailsKey is not null) keys.Add(cell.DetailsKey);
                }
            }
            // Header rows add SECTIONS, matching KeysOf.
            if (row.Key is "PRODUCTS_HEADER" or "SUMMARY_HEADER" or "PAYMENTS_HEADER" or "POLICY_HEADER") keys.Add("SECTIONS");
        }
        return keys;
    }

    /// <summary>Inserts the design's blocks at their anchors.</summary>
    private static void InsertDesignBlocks(List<Row> rows, ReceiptDesign design)
    {
        // The first separator row marks the header anchor, and its index is used as the insert
        // point.
        var header = rows.FindIndex(x => x.Decoration is Decoration.Top or Decoration.Bottom or Decoration.Rule or Decoration.Band);
        var qr = rows.FindIndex(x => x.Qr is not null);
        var slots = new Dictionary<string, int>
        {
            ["TOP"] = 0, ["AFTER_HEADER"] = header < 0 ? rows.Count : header,
            ["BEFORE_QR"] = qr < 0 ? rows.Count : qr, ["BOTTOM"] = rows.Count,
        };
        // Anchors are filled from the bottom up, so each insert only shifts rows after the slots
        // still to be filled. Example: 10 rows, separator at 2, QR at 8: inserts go at 10, 8, 2,
        // then 0. When the separator or QR is missing, that slot falls to the end, before the
        // BOTTOM blocks.
        foreach (var anchor in new[] { "BOTTOM", "BEFORE_QR", "AFTER_HEADER", "TOP" })
        {
            var generated = new List<Row>();
            foreach (var block in design.Blocks.Where(x => x.Anchor == anchor))
            {
                // Any alignment other than CENTER or END becomes Start.
                var align = block.Align switch { "CENTER" => Align.Center, "END" => Align.End, _ => Align.Start };
                // Font size is doubled for rows; a block size of 9 gives 18.
                var size = block.FontSize * 2;
                if (block.Kind == "IMAGE")
                {
                    // An image block with a blank path adds nothing.
                    if (!string.IsNullOrWhiteSpace(block.ImagePath)) generated.Add(new Row("", 22, false, align,
                        Decoration.None, null, false, null, false, "BODY", block.ImagePath, block.ImageWidth, "BLOCK:" + block.Id));
                }
                else if (block.Kind == "SIGNATURES")
                {
                    // Each signature label gets a rule row and then a "label: ____________" line.
                    foreach (var label in ReceiptDesigns.SignatureLabels(block))
                    {
                        generated.Add(new Row("", 22, false, Align.Start, Decoration.Rule, null, false, null, false, "BODY", null, 0, "BLOCK:" + block.Id));
                        generated.Add(new Row(label + ": ____________", size, block.Bold, align, Decoration.None, null, false, null, false, "BODY", null, 0, "BLOCK:" + block.Id));
                    }
                }
                else
                {
                    // Carriage returns are removed, and blank text adds no row. Border selects the
                    // boxed decoration.
                    var text = block.Text.Replace("\r", "");
                    if (text.Trim().Length > 0) generated.Add(new Row(text, size, block.Bold, align, block.Border ? Decoration.Box : Decoration.None, null, block.Shade, null, false, "BODY", null, 0, "BLOCK:" + block.Id));
                }
            }
            rows.InsertRange(slots[anchor], generated);
        }
    }

    /// <summary>
    /// Always two decimals with a comma group separator, whatever the culture: 1234.5 gives
    /// "1,234.50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
    private static string Cur(decimal value, ReceiptPrintOptions options) => ReceiptMoney.Format(Money(value), options.ShowCurrency);
    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2.500 gives "2.5" and 3 gives "3".
    /// </summary>
    private static string Qty(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any method not listed prints as Credit.
    /// </summary>
    private static string Payment(PaymentMethod method, bool english) => method switch
    {
        PaymentMethod.Cash => english ? "Cash" : "نقدي",
        PaymentMethod.Card => english ? "Card" : "شبكة",
        PaymentMethod.Transfer => english ? "Transfer / Bank" : "تحويل/بنك",
        PaymentMethod.Installment => english ? "Installments" : "تقسيط",
        _ => english ? "Credit" : "آجل",
    };
    /// <summary>
    /// Blank input, malformed JSON or a null result gives an empty list; exceptions other than
    /// JsonException still propagate.
    /// </summary>
    private static List<Option> Options(string json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<Option>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
}
