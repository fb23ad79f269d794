/*
 * Turns one prepared `Facts` value into the ordered list of receipt rows for one of four layouts,
 * each built by its own method. Each method reads seller, invoice, customer, cashier, order, item,
 * total and payment data from `Facts` and appends rows top to bottom. The order of the list is the
 * printed order. The methods share the same helpers for separators, cells, labelled pairs and the
 * closing section. No state is kept between calls, so each call returns a new list.
 */
namespace SELVOBEX.POS.Desktop;

internal static partial class AndroidReceipt
{
    private static List<Row> ClassicRows(Facts f)
    {
        var rows = new List<Row>();
        // Computed once and handed to both `Seller` and `Tail`, so the header and the closing
        // section receive the same value.
        var optional = Optional(f);
        // The capitalised string tags what the row shows, and the later `ROLE:` string is stored
        // in `Role`, as the `with { Role = ... }` forms in the compact layout show.
        if (f.Seller is { } seller) rows.Add(new(seller, f.L.TitleSize, true, Align.Center, Decoration.None, null, false, null, false, "COMPANY", null, 0, "ROLE:TITLE"));
        if (f.SellerEn is { } sellerEn) rows.Add(new(sellerEn, 20, true, Align.Center, Decoration.None, null, false, null, false, "COMPANY"));
        Seller(rows, f, optional, 18, true);
        rows.Add(Line(Decoration.Double));
        rows.Add(new(f.Title, 23, true, Align.Center, Decoration.None, null, false, null, false, "TITLE"));
        rows.Add(new(f.R.InvoiceNumber, 24, true, Align.Center, Decoration.None, null, false, null, false, "NUMBER"));
        rows.Add(new(f.T("التاريخ والوقت: ", "Date & time: ") + f.Date, 18, false, Align.Center, Decoration.None, null, false, null, false, "DATE"));
        if (f.Cashier is { } cashier) rows.Add(Cashier(f, cashier, 18, Align.Center));
        if (f.Customer is { } customer) rows.Add(new(f.Party + customer, 21, true, Align.Center, Decoration.None, null, false, null, false, "CUSTOMER"));
        Order(rows, f, 34);
        Notices(rows, f, Align.Center, 19);
        rows.Add(Line(Decoration.Rule));
        // An index loop, not a foreach, because the dotted separator needs to know whether another
        // item follows.
        for (var i = 0; i < f.Items.Count; i++)
        {
            var item = f.Items[i];
            rows.Add(new(item.Name, f.L.ItemSize, true, Align.Center, Decoration.None, null, false, null, false, "ITEM_NAME", null, 0, "ROLE:ITEM"));
            // The `{ Length: > 0 }` pattern skips both a null and an empty result, so items
            // without extra text add no blank row.
            if (ItemText(item) is { Length: > 0 } variants) rows.Add(new(variants, 19, false, Align.Center, Decoration.None, null, false, null, false, "ITEM_NAME"));
            rows.Add(Parts(22, false, Align.Center, QtyPrice(item, " × ", f.Cur(item.Total))));
            // Separators go only between items: three items give two dotted rows, and a single
            // item gives none.
            if (i + 1 < f.Items.Count) rows.Add(new("•  •  •", 16, false, Align.Center, Decoration.None, null, false, null, false, "BODY"));
        }
        rows.Add(Line(Decoration.Rule));
        foreach (var (label, arabic, english) in f.Totals) rows.Add(Labeled(label, arabic, english, 21, false, Align.Center));
        // `Grand` is a pair: `Item1` is the label and `Item2` the value, each on its own row here.
        rows.Add(new(f.Grand.Item1, 24, true, Align.Center, Decoration.None, null, false, null, false, "TOTAL_LABEL"));
        // Sized above the layout's total size: a `TotalSize` of 30 prints the value at 36.
        rows.Add(new(f.Grand.Item2, f.L.TotalSize + 6, true, Align.Center, Decoration.None, null, false, null, false, "TOTAL_VALUE", null, 0, "ROLE:TOTAL"));
        // The `important` flag goes into the same argument slot that totals fill with `false`.
        foreach (var (label, value, important) in f.Payments) rows.Add(Labeled(label, value, "PAYMENT", 21, important, Align.Center));
        rows.Add(Line(Decoration.Double));
        Tail(rows, f, optional, 23);
        return rows;
    }

    private static List<Row> CompactRows(Facts f)
    {
        var rows = new List<Row>();
        // Item rows are three points below `ItemSize` but never under 19: an `ItemSize` of 26
        // gives 23, and 20 gives 19.
        var itemSize = Math.Max(19, f.L.ItemSize - 3);
        // A missing seller becomes an empty cell rather than no cell, so the date keeps its place
        // in the right-hand column.
        rows.Add(Cells(Math.Max(22, f.L.TitleSize - 6), true, new Cell(f.Seller ?? "", 2, Align.Start, role: "COMPANY"), new Cell(f.Date, 1.4, Align.End, size: 18, role: "DATE")) with { Role = "ROLE:TITLE" });
        // Without a VAT number, an empty cell with the same 1.4 share stands in, so both header
        // rows split their columns the same way.
        rows.Add(Cells(18, false, Parts(2, Align.Start, [new(f.Title + " ", "TITLE"), new(f.R.InvoiceNumber, "NUMBER")]), f.Vat is { } v ? Parts(1.4, Align.End, [new(f.T("الضريبي ", "VAT "), "VAT_HEADER"), new(v, "VAT_NUMBER")]) : new("", 1.4, Align.End)));
        if (f.Address is { } address) rows.Add(new(address, 18, false, Align.Start, Decoration.None, null, false, null, false, "ADDRESS"));
        foreach (var (text, bold) in f.Branch) rows.Add(new(text, bold ? 19 : 17, bold, Align.Start, Decoration.None, null, false, null, false, "BRANCH"));
        if (f.Customer is { } customer) rows.Add(new(f.Party + customer, 18, false, Align.Start, Decoration.None, null, false, null, false, "CUSTOMER"));
        if (f.Cashier is { } compactCashier) rows.Add(Cashier(f, compactCashier, 18, Align.Start));
        // The order type is appended after a bullet only when present, for example "12 •
        // Takeaway"; otherwise the order text stands alone.
        if (f.Order is { } order) rows.Add(new(order + (f.OrderType is null ? "" : " • " + f.OrderType), 20, true, Align.Start, Decoration.None, null, false, null, false, "ORDER"));
        Notices(rows, f, Align.Start, 17);
        rows.Add(Line(Decoration.Dashed));
        foreach (var item in f.Items)
        {
            // One row per item with name, quantity and total side by side, unlike the other
            // layouts, which spread an item over several rows.
            rows.Add(Cells(itemSize, false, new Cell(ItemText(item, true), 3, Align.Start, role: "ITEM_NAME"), new Cell("×" + Qty(item.Quantity), .8, Align.Center, role: "ITEM_QTY"), new Cell(f.Cur(item.Total), 1.3, Align.End, role: "ITEM_TOTAL")) with { Role = "ROLE:ITEM" });
        }
        rows.Add(Line(Decoration.Dashed));
        foreach (var (label, arabic, english) in f.Totals) rows.Add(Pair(label, arabic, english, 19, false));
        // Floored at 24 points: a `TotalSize` of 30 gives 28, and 22 gives 24.
        rows.Add(Pair(f.Grand.Item1, f.Grand.Item2, "TOTAL", Math.Max(24, f.L.TotalSize - 2), true, role: "ROLE:TOTAL"));
        // All payments share one row. Every label after the first is prefixed with a bullet, so
        // cash 10 and card 5 become the parts "cash ", "10", " • card ", "5". The count check
        // avoids an empty row when nothing was paid.
        if (f.Payments.Count > 0) rows.Add(Parts(18, false, Align.Start, f.Payments.SelectMany((x, i) => new Part[] { new((i > 0 ? " • " : "") + x.Label + " ", "PAYMENT_LABEL"), new(x.Value, "PAYMENT_VALUE") }).ToArray()));
        // This layout never calls `Tail`, so the QR code is added here as an empty-text row
        // carrying the code in its eighth argument.
        if (f.Qr is { } qr) rows.Add(new("", 22, false, Align.Start, Decoration.None, null, false, qr, false, "BODY"));
        return rows;
    }

    private static List<Row> SignatureRows(Facts f)
    {
        var rows = new List<Row>();
        // Only this title row passes the extra trailing `true` argument.
        if (f.Seller is { } sellerAr) rows.Add(new(sellerAr, f.L.TitleSize, true, Align.Center, Decoration.None, null, false, null, false, "COMPANY", null, 0, "ROLE:TITLE", true));
        if (f.SellerEn is { } sellerEn) rows.Add(new(sellerEn, 20, true, Align.Center, Decoration.None, null, false, null, false, "COMPANY"));
        Seller(rows, f, Align.Center, 17, false);
        // The order block comes before the invoice title here, while the classic layout places it
        // after the customer.
        Order(rows, f, 40);
        rows.Add(Parts(20, true, Align.Center, new Part(f.Title + " • ", "TITLE"), new Part(f.R.InvoiceNumber, "NUMBER")));
        rows.Add(new(f.Date, 18, false, Align.Center, Decoration.None, null, false, null, false, "DATE"));
        if (f.Customer is { } customerText) rows.Add(new(f.Party + customerText, 20, false, Align.Center, Decoration.None, null, false, null, false, "CUSTOMER"));
        if (f.Cashier is { } cashier) rows.Add(Cashier(f, cashier, 17, Align.Center));
        Notices(rows, f, Align.Center, 19);
        rows.Add(Line(Decoration.Dashed));
        foreach (var item in f.Items)
        {
            rows.Add(Cells(f.L.ItemSize, true, new Cell(item.Name, 3, Align.Start, role: "ITEM_NAME"), new Cell(f.Cur(item.Total), 1.2, Align.End, role: "ITEM_TOTAL")) with { Role = "ROLE:ITEM" });
            // The English name is placed at the end side under the main item row, at least 18
            // points in size.
            if (item.NameEn is { } itemEn) rows.Add(new(itemEn, Math.Max(18, f.L.ItemSize - 4), false, Align.End, Decoration.None, null, false, null, false, "ITEM_NAME"));

            var lineTwo = new List<Part>
            {
                new(f.T("الكمية: ", "Qty: "), "ITEM_QTY")
            };
            lineTwo.AddRange(QtyPrice(item, "  ×  "));
            rows.Add(Parts(18, false, Align.Center, lineTwo.ToArray()));

            // Extras come first, then the note wrapped in parentheses. A null note adds nothing,
            // and each detail is printed with a two-space indent.
            var details = item.Extras
                .Concat(item.Note is { } note ? [$"({note})"] : Array.Empty<string>());
            foreach (var detail in details) rows.Add(new($"  {detail}", 18, false, Align.Start, Decoration.None, null, false, null, false, "ITEM_NAME"));
            // Because a dashed line follows every item, including the last, the totals always
            // start below a separator.
            rows.Add(Line(Decoration.Dashed));
        }
        foreach (var (label, arabic, english) in f.Totals) rows.Add(Pair(label, arabic, english, 20, false));
        // The grand total is a single boxed row with label and value joined, instead of the two
        // separate rows used by the classic and large layouts.
        rows.Add(Parts(f.L.TotalSize, true, Align.Center, new Part(f.Grand.Item1 + "  ", "TOTAL_LABEL"), new Part(f.Grand.Item2, "TOTAL_VALUE")) with { Decoration = Decoration.Box, Role = "ROLE:TOTAL" });
        foreach (var (label, value, important) in f.Payments) rows.Add(Pair(label, value, "PAYMENT", 19, important));
        Tail(rows, f, Align.Center, 24);
        return rows;
    }

    private static List<Row> LargeRows(Facts f)
    {
        var rows = new List<Row>();
        if (f.Seller is { } seller) rows.Add(new(seller, f.L.TitleSize + 2, true, Align.Center, Decoration.None, null, false, null, false, "COMPANY", null, 0, "ROLE:TITLE"));
        Seller(rows, f, Align.Center, 20, true);
        rows.Add(Line(Decoration.Heavy));
        rows.Add(new(f.Title, 27, true, Align.Center, Decoration.None, null, false, null, false, "TITLE"));
        rows.Add(new(f.R.InvoiceNumber, 27, true, Align.Center, Decoration.None, null, false, null, false, "NUMBER"));
        rows.Add(new(f.Date, 22, false, Align.Center, Decoration.None, null, false, null, false, "DATE"));
        if (f.Customer is { } customer) rows.Add(new(f.Party + customer, 23, true, Align.Center, Decoration.None, null, false, null, false, "CUSTOMER"));
        if (f.Cashier is { } cashier) rows.Add(Cashier(f, cashier, 21, Align.Center));
        Order(rows, f, 42);
        Notices(rows, f, Align.Center, 22);
        rows.Add(Line(Decoration.Heavy));
        foreach (var item in f.Items)
        {
            rows.Add(new(item.Name, f.L.ItemSize + 2, true, Align.Start, Decoration.None, null, false, null, false, "ITEM_NAME", null, 0, "ROLE:ITEM"));
            if (ItemText(item) is { Length: > 0 } variants) rows.Add(new(variants, 21, false, Align.Start, Decoration.None, null, false, null, false, "ITEM_NAME"));
            // `QtyPrice` gets `null` as the total here because the item total fills its own
            // end-aligned cell on the same row.
            rows.Add(Cells(f.L.ItemSize, true, Parts(1.6, Align.Start, QtyPrice(item, " × ", null)), new Cell(f.Cur(item.Total), 1.2, Align.End, role: "ITEM_TOTAL")));
            rows.Add(Line(Decoration.Rule));
        }
        rows.Add(Line(Decoration.Heavy));
        foreach (var (label, arabic, english) in f.Totals) rows.Add(Pair(label, arabic, english, 24, false));
        // Only the two grand-total rows of this layout pass the trailing `1` argument.
        rows.Add(new(f.Grand.Item1, 26, true, Align.Center, Decoration.None, null, false, null, false, "TOTAL_LABEL", null, 0, null, false, 1));
        rows.Add(new(f.Grand.Item2, f.L.TotalSize + 8, true, Align.Center, Decoration.None, null, false, null, false, "TOTAL_VALUE", null, 0, "ROLE:TOTAL", false, 1));
        foreach (var (label, value, important) in f.Payments) rows.Add(Pair(label, value, "PAYMENT", 23, important));
        // `Tail` receives `Align.Center` in the slot where the classic layout passes its
        // `Optional` result.
        Tail(rows, f, Align.Center, 25);
        return rows;
    }
}
