/*
 * Builds the row lists for the auto-parts and supermarket templates from one Facts value. Each
 * method adds rows to a new list from top to bottom, so the order of the calls is the printed
 * order. Shared helpers such as Seller, Order, Notices, Pair and Tail add the blocks that other
 * layouts also use. Labels go through f.T, which picks the Arabic or the English text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SELVOBEX.POS.Desktop;

/// <summary>The auto-parts and supermarket layouts.</summary>
internal static partial class AndroidReceipt
{
    /// <summary>The auto-parts sheet: boxed title, date and customer cells, a part-number table, the totals and
    /// the return policy.</summary>
    static List<Row> PartsRows(Facts f)
    {
        var rows = new List<Row>();
        // The shop name prints only when one is set. Frame 1 is also passed to Seller below, so
        // the name and the seller lines carry the same frame number.
        if (f.Seller is { } seller)
            rows.Add(new Row(seller, f.L.TitleSize, true, Align.Center, Key: "COMPANY",
                Role: "ROLE:TITLE", Frame: 1));
        Seller(rows, f, Align.Center, 18, true, 1);
        // The weights are 1.5 to 1, so the title takes 60% of the width and the invoice number
        // takes 40%.
        rows.Add(Cells(20, true,
        [
            new Cell(f.Title, 1.5, Align.Center, Key: "TITLE"),
            new Cell(f.R.InvoiceNumber, 1, Align.Center, Key: "NUMBER"),
        ]) with { CellBorders = true });
        rows.Add(Cells(18, false,
        [
            new Cell(f.Date, 1.5, Align.Center, Key: "DATE"),
            new Cell(f.Cashier ?? "", 1, Align.Center, Key: "SELLER_NAME"),
        ]) with { CellBorders = true });
        if (f.Customer is { } cust)
            rows.Add(Cells(19, false,
            [
                new Cell(f.Party + cust, 1, Align.Start, Key: "CUSTOMER"),
            ]) with { CellBorders = true });
        Order(rows, f, 30);
        Notices(rows, f, Align.Start, 18);
        var widths = new double[] { 1.5, 2.6, 0.7, 1.4 };
        var head = new[] { f.T("رقم القطعة", "Part No"), f.T("الصنف", "Item"), f.T("ك", "Qty"), f.T("المبلغ", "Amount") };
        rows.Add(TableRow(head, ["ITEM_CODE_HEADER", "ITEM_NAME_HEADER", "ITEM_QTY_HEADER", "ITEM_TOTAL_HEADER"], 17, true, true, "ITEM_HEADERS"));
        // The left-to-right mark keeps a part number in its own order inside Arabic text, and a
        // missing code prints a dash. The size has a floor of 18. An ItemSize of 24 gives 22,
        // while 19 gives 18.
        foreach (var item in f.Items) rows.Add(TableRow(["\u200E" + (item.Code ?? "—"), ItemText(item, true), Qty(item.Quantity), f.Cur(item.Total)],
            ["ITEM_CODE", "ITEM_NAME", "ITEM_QTY", "ITEM_TOTAL"], Math.Max(18, f.L.ItemSize - 2), false, false, "BODY")
            with { Role = "ROLE:ITEM" });
        // The third value of each tuple is the style key for that pair.
        foreach (var (label, value, tip) in f.Totals)
            rows.Add(Pair(label, value, tip, 19, false, 2, true, false));
        rows.Add(Pair(f.Grand.Label, f.Grand.Value, "TOTAL", f.L.TotalSize, true, 2, true, false, null,
            "ROLE:TOTAL"));
        foreach (var (label, value, semi) in f.Payments)
            rows.Add(Pair(label, value, "PAYMENT", 19, semi, 2, false, false));
        // The header and the policy text below share frame 2, so they form one framed block.
        rows.Add(new Row(f.T("سياسة الاسترجاع والاستبدال", "Return and exchange policy"), 20, true, Align.Center,
            Key: "POLICY_HEADER") with { Inverted = true, Frame = 2 });
        // A policy set in f.Policy replaces the built-in text. The built-in text is used only when
        // f.Policy is null.
        rows.Add(new Row(f.Policy ?? f.T("الاسترجاع والاستبدال خلال المدة المحددة بالفاتورة الأصلية، والقطعة بحالتها وتغليفها. القطع الكهربائية بعد التركيب لا تُسترجع.",
            "Returns and exchanges within the set period with the original invoice, the part unused and in its packaging. Installed electrical parts are not returnable."),
            18, false, Align.Start, Key: "POLICY") with { Frame = 2 });
        Tail(rows, f, Align.Center, 21);
        return rows;

        // A line of the parts table in the shared column widths; the header is shaded and every
        // cell is bordered.
        Row TableRow(string[] texts, string[] keys, double size, bool bold, bool header, string key) =>
            new("", size, bold, Align.Start, Decoration.None,
                texts.Select((text, i) => new Cell(text, widths[i], i == texts.Length - 1 ? Align.End : Align.Start, Key: keys[i])).ToArray(),
                header, null, true, key);
    }

    /// <summary>The supermarket sheet: one row per item with its name, quantity by price and total, then the
    /// line and quantity count, the savings and the totals.</summary>
    static List<Row> SupermarketRows(Facts f)
    {
        var rows = new List<Row>();
        if (f.Seller is { } seller)
            rows.Add(new Row(seller, f.L.TitleSize, true, Align.Center, Key: "COMPANY",
                Role: "ROLE:TITLE"));
        // Unlike the auto-parts sheet, no frame is used: the title has none and Seller gets null.
        Seller(rows, f, Align.Center, 17, false, null);
        // The title and the number share one cell but keep separate style keys. The weights are
        // 1.7 to 1.2, so that cell takes about 59% of the row.
        rows.Add(Cells(18, true,
        [
            Parts(1.7, Align.Start,
            [
                new(f.Title + " ", "TITLE"),
                new(f.R.InvoiceNumber, "NUMBER"),
            ]),
            new Cell(f.Date, 1.2, Align.End, Key: "DATE"),
        ]));
        if (f.Customer is { } cust)
            rows.Add(new Row(f.Party + cust, 17, Key: "CUSTOMER"));
        if (f.Cashier is { } market)
            rows.Add(Cashier(f, market, 17, Align.Start, "الكاشير: ", "Cashier: "));
        Order(rows, f, 28);
        Notices(rows, f, Align.Start, 17);
        rows.Add(Line(Decoration.Rule));
        // An ItemSize of 24 gives 21, and anything at or below 21 gives 18. The quantity-by-price
        // cell is set two points smaller than the name.
        var name = Math.Max(18, f.L.ItemSize - 3);
        foreach (var item in f.Items)
            rows.Add(Cells(name, false,
            [
                new Cell(ItemText(item, true), 3.1, Align.Start, Key: "ITEM_NAME"),
                Parts(1.6, Align.Center, QtyPrice(item, "×", null)) with { Size = name - 2 },
                new Cell(f.Cur(item.Total), 1.2, Align.End, Key: "ITEM_TOTAL"),
            ]) with { Role = "ROLE:ITEM" });
        rows.Add(Line(Decoration.Rule));
        // The line count is formatted with the invariant culture, so it always prints Western
        // digits whatever the current culture is.
        rows.Add(Parts(20, true, Align.Center, new Part(f.T("عدد الأصناف: ", "Items: "), "COUNT_LABEL"),
            new(f.Lines.ToString(CultureInfo.InvariantCulture), "COUNT_VALUE"),
            new(f.T("    الكمية: ", "    Quantity: "), "COUNT_LABEL"),
            new(Qty(f.Count), "COUNT_VALUE"))
            with { Inverted = true });
        // The savings box is added only when the discount total is above zero.
        if (f.R.DiscountTotal > 0)
            rows.Add(Parts(24, true, Align.Center, new(f.T("وفّرت اليوم: ", "You saved: "), "DISCOUNT_LABEL"),
                new(f.Cur(f.R.DiscountTotal), "DISCOUNT_VALUE"))
                with { Decoration = Decoration.Box });
        foreach (var (label, value, tip) in f.Totals)
            rows.Add(Pair(label, value, tip, 18, false, 2, false, false));
        // The grand total prints 4 points larger than the layout's total size.
        rows.Add(Pair(f.Grand.Label, f.Grand.Value, "TOTAL", f.L.TotalSize + 4, true, 1.4, false, true, null,
            "ROLE:TOTAL", 21));
        foreach (var (label, value, semi) in f.Payments)
            rows.Add(Pair(label, value, "PAYMENT", 19, semi, 2, false, false));
        Tail(rows, f, Align.Center, 20);
        return rows;
    }
}
