/*
 * Turns one Facts object into the ordered rows of a receipt in one of three layouts. Each builder
 * starts a fresh list, appends rows in print order, and returns it. The shared sections come from
 * Seller, Order, Notices and Tail, and single rows come from Cells, Pair, CellRow and Line. Each row
 * carries text, size, alignment and a Key such as ITEM_TOTAL. Roles (ROLE:TITLE, ROLE:ITEM,
 * ROLE:TOTAL) mark the main rows, and Frame numbers tie rows that belong in one box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Sales-invoice layouts for the Android terminal, built from the shared
/// receipt facts. Each layout gives a visibly different store:
///   • MARKET   — chain shop: item grid (name | qty | price | total) and a
///                totals band.
///   • COMPUTER — details grid, every item in its own framed card with model
///                code and serial numbers, warranty footer.
///   • ROASTERY — specialty-coffee shop: bilingual brand, weights shown in kg
///                AND grams when sold by weight, dashed separators.
/// </summary>
internal static partial class AndroidReceipt
{
    // ---------------------------------------------------------- MARKET

    static List<Row> MarketRows(Facts f)
    {
        // 4-column grid: item name, qty, price, total; widths sum to 6.6 units.
        var widths = new[] { 3.0, 0.9, 1.3, 1.4 };
        List<Row> rows = new();
        // The company title row appears only when Seller is non-null, but the Seller helper on the
        // next line runs either way.
        if (f.Seller is { } s) rows.Add(new Row(s, f.L.TitleSize, Bold: true, Align: Align.Center, Role: "ROLE:TITLE", Key: "COMPANY"));
        Seller(rows, f, Align.Center, 17, true);
        rows.Add(Line(Decoration.Double));
        // Title and invoice number share one row, split in the ratio 1.6 to 1.2, and the date and
        // cashier row below uses the same split.
        rows.Add(Cells(20, true,
            new Cell(f.Title, 1.6, Align.Start, Key: "TITLE"),
            new Cell(f.R.InvoiceNumber, 1.2, Align.End, Key: "NUMBER")));
        rows.Add(Cells(18, false,
            new Cell(f.Date, 1.6, Align.Start, Key: "DATE"),
            new Cell(f.Cashier ?? "", 1.2, Align.End, Key: "SELLER_NAME")));
        if (f.Customer is { } customer) rows.Add(new Row(f.Party + customer, 18, Key: "CUSTOMER"));
        Order(rows, f, 30);
        Notices(rows, f, Align.Start);
        // The header and the item rows take the same widths array, so their four columns line up.
        rows.Add(CellRow([f.T("الصنف", "Item"), f.T("كمية", "Qty"), f.T("السعر", "Price"), f.T("المبلغ", "Amount")],
            ["ITEM_NAME_HEADER", "ITEM_QTY_HEADER", "ITEM_PRICE_HEADER", "ITEM_TOTAL_HEADER"],
            18, true, header: true, rowKey: "ITEM_HEADERS", widths: widths));
        foreach (var it in f.Items)
            rows.Add(CellRow([ItemText(it, strip: true), Qty(it.Quantity), Money(it.UnitPrice), f.Cur(it.Total)],
                ["ITEM_NAME", "ITEM_QTY", "ITEM_PRICE", "ITEM_TOTAL"],
                Math.Max(18, f.L.ItemSize - 2), false, header: false, rowKey: "BODY", widths: widths) with { Role = "ROLE:ITEM" });
        rows.Add(Line(Decoration.Double));
        // Shows two different counts: Lines is the number of item lines, and Count is the summed
        // quantity formatted by Qty.
        rows.Add(Cells(19, true,
            Parts(1, Align.Start, new Part($"{f.T("عدد الأصناف: ", "Lines: ")}", "COUNT_LABEL"),
                new Part(f.Lines.ToString(CultureInfo.InvariantCulture), "COUNT_VALUE")),
            Parts(1, Align.End, new Part($"{f.T("الكمية: ", "Qty: ")}", "COUNT_LABEL"),
                new Part(Qty(f.Count), "COUNT_VALUE"))));
        foreach (var (label, value, key) in f.Totals) rows.Add(Pair(label, value, key, 20));
        rows.Add(Pair(f.Grand.Label, f.Grand.Value, "TOTAL", f.L.TotalSize, bold: true, role: "ROLE:TOTAL"));
        // The third tuple value, paid, fills the same argument slot that the grand-total calls use
        // for bold.
        foreach (var (label, value, paid) in f.Payments) rows.Add(Pair(label, value, "PAYMENT", 19, paid));
        rows.Add(Line(Decoration.Double));
        Tail(rows, f, Align.Center, 22);
        return rows;
    }

    /// <summary>
    /// One table line: a cell per text with its own key and width. The first column starts, the
    /// last ends and the others are centred; a header line is shaded.
    /// </summary>
    private static Row CellRow(string[] texts, string[] keys, double size, bool bold, bool header, string rowKey, double[] widths) =>
        new("", size, bold, Align.Start, Decoration.None,
            texts.Select((text, i) => new Cell(text, widths[i], i == 0 ? Align.Start : i == texts.Length - 1 ? Align.End : Align.Center, Key: keys[i])).ToArray(),
            header, null, false, rowKey);

    // ---------------------------------------------------------- COMPUTER

    static List<Row> ComputerRows(Facts f)
    {
        // two-up details grid (label | value) with bordered cells.
        Row Grid(string label, string value, string labelKey, string valueKey) =>
            Cells(19, false,
                new Cell(label, 1, Align.Start, Size: 18, Key: labelKey),
                new Cell(value, 2, Align.Start, Key: valueKey)) with { CellBorders = true };

        List<Row> rows = new();
        if (f.Seller is { } s) rows.Add(new Row(s, f.L.TitleSize, true, Key: "COMPANY", Role: "ROLE:TITLE"));
        Seller(rows, f, Align.Start, 18, true);
        rows.Add(new Row(f.Title, 22, true, Align.Center, Key: "TITLE", Centered: true));
        // Label keys are reused from other sections, so the invoice-number label is styled under
        // TITLE.
        rows.Add(Grid(f.T("رقم الفاتورة", "Invoice No"), f.R.InvoiceNumber, "TITLE", "NUMBER"));
        rows.Add(Grid(f.T("التاريخ", "Date"), f.Date, "DATE", "DATE"));
        if (f.Customer is { } c)
            rows.Add(Grid(f.R.DocumentKind is "PurchaseInvoice" or "PurchaseReturn" ? f.T("المورد", "Supplier") : f.T("العميل", "Customer"), c, "CUSTOMER", "CUSTOMER"));
        if (f.Cashier is { } cash) rows.Add(Grid(f.T("الموظف", "Employee"), cash, "SELLER_HEADER", "SELLER_NAME"));
        Order(rows, f, 30);
        Notices(rows, f, Align.Start);
        // every item gets its own framed card; model / serial appear only
        // when present.
        int itemIx = 10;
        foreach (var it in f.Items)
        {
            itemIx++;
            rows.Add(new Row(it.Name, f.L.ItemSize, true, Key: "ITEM_NAME", Role: "ROLE:ITEM", Frame: itemIx));
            if (it.Code is { } code)
                rows.Add(new Row(f.T("الموديل / الكود: ", "Model / code: ") + "\u200E" + code, 19, true, Key: "ITEM_CODE", Frame: itemIx));
            foreach (var serial in it.Serials)
                rows.Add(new Row("S/N: \u200E" + serial, 19, Key: "SERIAL", Frame: itemIx));
            // The extra item line is added only when ItemText returns a non-empty string.
            if (ItemText(it, false) is { Length: > 0 } note)
                rows.Add(new Row(note, 18, Key: "ITEM_NAME", Frame: itemIx));
            rows.Add(Cells(f.L.ItemSize - 1, true,
                Parts(1.5, Align.Start, QtyPrice(it, " × ")),
                new Cell(f.Cur(it.Total), 1.2, Align.End, Key: "ITEM_TOTAL")) with { Frame = itemIx });
        }
        // Totals and the grand total share frame 2, so they print as one box. Payments are left
        // unframed.
        foreach (var (label, value, key) in f.Totals) rows.Add(Pair(label, value, key, 20, frame: 2));
        rows.Add(Pair(f.Grand.Label, f.Grand.Value, "TOTAL", f.L.TotalSize, true, role: "ROLE:TOTAL", frame: 2));
        foreach (var (label, value, paid) in f.Payments) rows.Add(Pair(label, value, "PAYMENT", 19, paid));
        rows.Add(new Row(f.T("الضمان", "Warranty"), 21, true, Align.Center, Key: "POLICY_HEADER", Centered: true, Frame: 3));
        // With no Policy, a fixed bilingual warranty sentence is printed. Header and text share
        // frame 3.
        rows.Add(new Row(f.Policy ?? f.T("الضمان حسب سياسة المتجر. احتفظ بهذه الفاتورة والأرقام التسلسلية لخدمة الضمان.", "Warranty per store policy. Keep this invoice and the serial numbers for warranty service."), 19, false, Align.Center, Key: "POLICY", Frame: 3));
        Tail(rows, f, Align.Center, 21);
        return rows;
    }

    // ---------------------------------------------------------- ROASTERY

    static bool Kilo(Item it) => it.UnitCode is "KGM" or "KG" ||
        it.UnitName is not null &&
        (it.UnitName.Contains("كيلو") || it.UnitName.Contains("كجم") || it.UnitName.Contains("كغ")
         || it.UnitName.Trim().Equals("kg", StringComparison.OrdinalIgnoreCase)
         || it.UnitName.Contains("kilo", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Kilo is tested first, so a name like "kilogram", which also contains "gram", counts as
    /// kilograms and never as grams.
    /// </summary>
    static bool Gram(Item it) => !Kilo(it) && (it.UnitCode == "GRM" ||
        it.UnitName is { } n && (n.Contains("جرام") || n.Contains("غرام") ||
        n.Trim() is "جم" or "g" or "G" || n.Contains("gram", StringComparison.OrdinalIgnoreCase)));

    static List<Row> RoasteryRows(Facts f)
    {
        // Specialty-coffee shop: centered brand with an optional second line,
        // weights in kg and grams with a per-kg price, dashed separators.
        List<Row> rows = new();
        // Decoration.Lines sets the brand off with rules. An English brand line, if present,
        // follows with the same COMPANY key.
        if (f.Seller is { } s) rows.Add(new Row(s, f.L.TitleSize, true, Align.Center, Decoration.Lines, Key: "COMPANY", Role: "ROLE:TITLE"));
        if (f.SellerEn is { } se) rows.Add(new Row(se, 20, true, Align.Center, Key: "COMPANY"));
        Seller(rows, f, Align.Center, 18, true);
        rows.Add(new Row(f.Title, 23, true, Align.Center, Key: "TITLE"));
        rows.Add(Cells(19, true,
            new Cell(f.R.InvoiceNumber, 1, Align.Start, Key: "NUMBER"),
            new Cell(f.Date, 1.2, Align.End, Key: "DATE")));
        if (f.Customer is { } c) rows.Add(new Row(f.Party + c, 19, Key: "CUSTOMER"));
        if (f.Cashier is { } cashier) rows.Add(Cashier(f, cashier, 18, Align.Start));
        Order(rows, f, 32);
        Notices(rows, f, Align.Center, 19);
        // One dashed line opens the item list, and each item then closes with its own dashed line.
        rows.Add(Line(Decoration.Dashed));
        foreach (var it in f.Items)
        {
            rows.Add(new Row(it.Name, f.L.ItemSize, true, Key: "ITEM_NAME", Role: "ROLE:ITEM"));
            if (it.Note is { } note)
                rows.Add(new Row("« " + note + " »", 20, Key: "ITEM_NAME"));
            // Extras print first, then the English name if there is one, each on a smaller line.
            foreach (var extra in it.Extras.Concat(it.NameEn is { } en ? [en] : []))
                rows.Add(new Row(extra, 18, Key: "ITEM_NAME"));
            if (Kilo(it) || Gram(it))
            {
                // Gram quantities and prices are converted to per-kilogram values. For example,
                // 250 g at 0.12 per gram gives kg = 0.250 and perKg = 120.
                decimal kg = Gram(it) ? it.Quantity / 1000m : it.Quantity;
                decimal perKg = Gram(it) ? it.UnitPrice * 1000m : it.UnitPrice;
                // Weight is shown to three decimals plus whole grams, such as "0.250 kg (250 g)".
                // A kilo item with Quantity 1.5 prints "1.500 kg (1500 g)".
                rows.Add(new Row(f.T("الوزن: ", "Weight: ") + "\u200E" + kg.ToString("0.000", CultureInfo.InvariantCulture) + f.T(" كجم", " kg") + "  (" + (kg * 1000m).ToString("0", CultureInfo.InvariantCulture) + f.T(" جم", " g") + ")", 20, true, Key: "ITEM_QTY"));
                rows.Add(Cells(20, false,
                    Parts(1.6, Align.Start, new Part($"{f.T("سعر الكيلو: ", "Per kg: ")}", "ITEM_PRICE"), new Part(Money(perKg), "ITEM_PRICE")),
                    new Cell(f.Cur(it.Total), 1, Align.End, Key: "ITEM_TOTAL", Size: f.L.ItemSize)));
            }
            else
            {
                // Items without a weight unit fall back to the quantity × price line. Both
                // branches print the total at item size.
                rows.Add(Cells(20, false,
                    Parts(1.6, Align.Start, QtyPrice(it, " × ")),
                    new Cell(f.Cur(it.Total), 1, Align.End, Key: "ITEM_TOTAL", Size: f.L.ItemSize)));
            }
            rows.Add(Line(Decoration.Dashed));
        }
        foreach (var (label, value, key) in f.Totals) rows.Add(Pair(label, value, key, 20));
        // The roastery grand total passes a fixed size of 22 along with its other positional
        // options.
        rows.Add(Pair(f.Grand.Label, f.Grand.Value, "TOTAL", f.L.TotalSize, true, 1.6, false, true, role: "ROLE:TOTAL", labelSize: 22));
        foreach (var (label, value, paid) in f.Payments) rows.Add(Pair(label, value, "PAYMENT", 19, paid));
        rows.Add(Line(Decoration.Dashed));
        Tail(rows, f, Align.Center, 23);
        return rows;
    }

}
