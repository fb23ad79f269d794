/*
 * Turns a sale, return, quote or purchase document into one Facts object, then hands it to the row
 * builder for the chosen template. Describe resolves visibility from the layout's effective field
 * set and the print options, picks Arabic or English text per string, and collects header facts,
 * notices, items, totals and payments. FormRows is the entry point: it calls Describe with
 * per-template flags for product codes and serials, then passes the facts to one template's
 * builder. The helpers below add shared blocks (seller header, notices, order, tail) and cell/part
 * rows to a caller's row list, in a fixed order.
 */
namespace SELVOBEX.POS.Desktop;

using System.Globalization;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

internal static partial class AndroidReceipt
{
    /// <summary>
    /// True exactly for the template names that FormRows lays out itself; CLASSIC has no arm there
    /// and reaches FormRows' default arm, which is also ClassicRows.
    /// </summary>
    private static bool OwnForm(string template) => template
        is "CLASSIC" or "COMPACT" or "SIGNATURE"
        or "LARGE" or "MARKET" or "COMPUTER"
        or "ROASTERY" or "AUTO_PARTS" or "SUPERMARKET";

    /// <summary>Turns the sale into one neutral set of facts that each
    /// template lays out.</summary>
    private static Facts Describe(SaleReceipt r, ReceiptPrintOptions o, ReceiptLayoutSettings layout, bool english, bool reprint, bool codes,
        bool serials)
    {
        // Picks the English text when english is set, otherwise the Arabic first argument; every
        // label below goes through this.
        string T(string to, string act) => english ? act : to;
        // The set of enabled field keys; every Contains check below, such as TAX, ADDRESS or
        // HIDE_CUSTOMER, reads it.
        var fields = layout.Effective(o);
        var fiscal = r.Fiscal;
        var credit = r.DocumentKind == "CreditNote";
        var debit = r.DocumentKind == "DebitNote";
        // && binds tighter than ||, so a fiscal document always counts as taxed, while a plain one
        // needs both the TAX field and a positive tax total.
        var tax = fiscal != null || fields.Contains("TAX") && r.TaxTotal > 0m;
        // For fiscal documents the address is built from the seller's parts, skipping blank ones,
        // joined with an Arabic comma; otherwise the printed option's address is used as is.
        var address = fiscal != null
            ? string.Join("، ", new[] { fiscal.Seller.Building, fiscal.Seller.Street,
                fiscal.Seller.District, fiscal.Seller.City, fiscal.Seller.PostalCode }
                .Where(x => !string.IsNullOrWhiteSpace(x)))
            : o.Address;
        // If every fiscal address part is blank, the seller's single address field is used
        // instead.
        if (fiscal != null && string.IsNullOrWhiteSpace(address)) address = fiscal.Seller.Address;
        var cr = fiscal?.Seller.CommercialRegistration ?? o.CommercialRegistration;
        // Named document kinds get fixed titles; any other kind, such as a plain sale, becomes a
        // simplified tax invoice when taxed and a plain invoice otherwise.
        var title = r.DocumentKind switch
        {
            "Quote" => T("عرض سعر", "Quotation"),
            "PurchaseRequest" => T("طلب شراء", "Purchase request"),
            "PurchaseInvoice" => T("نسخة مشتريات داخلية", "Internal purchase copy"),
            "PurchaseReturn" => T("مرتجع مشتريات — نسخة داخلية", "Purchase return — internal copy"),
            "CreditNote" => T("مرتجع مبيعات — إشعار دائن", "Sales return — Credit note"),
            "DebitNote" => T("إشعار مدين — تصحيح زيادة", "Debit note — value increase"),
            _ => tax ? T("فاتورة ضريبية مبسطة", "Simplified tax invoice") : T("فاتورة", "Invoice"),
        };
        // Fiscal documents ignore HIDE_COMPANY_NAME and HIDE_CUSTOMER and always print the address
        // and customer name when present. The English seller name is only added to Arabic receipts
        // with bilingual items. The order line needs ShowOrderNumber, a positive order number and
        // no HIDE_SHIFT_ORDER. A custom OrderLabel replaces the default label.
        var f = new Facts
        {
            R = r, O = o, L = layout, English = english, Fields = fields, Tax = tax, Title = title,
            Seller = fiscal is null && fields.Contains("HIDE_COMPANY_NAME") ? null : NullIfBlank(fiscal?.Seller.NameAr ?? o.CompanyName),
            SellerEn = layout.BilingualItems && !english ? NullIfBlank(fiscal?.Seller.NameEn) : null,
            Address = fiscal is not null || fields.Contains("ADDRESS") ? NullIfBlank(address) : null,
            Phone = fields.Contains("PHONE") ? NullIfBlank(o.Phone) : null, Cr = fields.Contains("CR") ? NullIfBlank(cr) : null,
            Vat = NullIfBlank(fiscal?.Seller.VatNumber) ?? (tax && o.ShowTaxNumber ? NullIfBlank(o.TaxNumber) : null),
            Branch = !fields.Contains("BRANCH") ? [] : o.BranchLines(english),
            Customer = (fiscal is null && (!o.ShowCustomer || fields.Contains("HIDE_CUSTOMER")))
                || string.IsNullOrWhiteSpace(r.CustomerName) ? null : r.CustomerName,
            Cashier = o.ShowCashier ? NullIfBlank(r.CashierName) : null,
            Order = o.ShowOrderNumber && r.OrderNumber is > 0 and var sale && !fields.Contains("HIDE_SHIFT_ORDER")
                ? $"{(o.OrderLabel.Length > 0 ? o.OrderLabel : T("رقم الطلب", "Order"))} #{sale}"
                : null,
            OrderType = r.OrderType switch
            {
                "TAKEAWAY" => T("سفري", "Takeaway"),
                "DINE_IN" => T("محلي", "Dine-in") + (string.IsNullOrWhiteSpace(r.DiningLabel) ? "" : " — " + r.DiningLabel),
                _ => null,
            },
            Footer = fields.Contains("FOOTER") ? NullIfBlank(o.Footer) : null,
            Policy = NullIfBlank(o.ReturnPolicy),
            Grand = ((tax ? T("الإجمالي شامل الضريبة", "Total incl. VAT") : T("الإجمالي", "Total")), Cur(r.GrandTotal, o)),
        };
        // Notices print in the order they are added here, so the duplicate mark always comes
        // first.
        if (reprint) f.Notices.Add(T("نسخة مكررة", "Duplicate copy"));
        if (fiscal?.Environment == "simulation")
            f.Notices.Add(T("بيئة محاكاة — للتجربة وليست فاتورة نظامية",
                "Simulation — test only, not an official invoice"));
        if (r.DocumentKind == "Quote")
            f.Notices.Add(T("عرض سعر — ليس فاتورة ولا يعتبر بيعًا",
                "Quotation — not an invoice or a sale"));
        if (r.DocumentKind is "PurchaseInvoice" or "PurchaseReturn" && NullIfBlank(r.Notes) is { } supplier)
            f.Notices.Add(supplier);
        if (!string.IsNullOrWhiteSpace(fiscal?.BuyerVatNumber))
            f.Notices.Add(T("رقم المشتري الضريبي: ", "Buyer VAT: ") + fiscal.BuyerVatNumber);
        if (fiscal?.Buyer is { } buyer && buyer.OtherIdType == "NAT" && r.Lines.Any(x => x.TaxReasonCode is
                "VATEX-SA-EDU" or "VATEX-SA-HEA"))
            f.Notices.Add(T("هوية المشتري: ", "Buyer national ID: ") + buyer.OtherId);
        // The supply date is only printed when its day differs from the invoice's local date.
        if (fiscal?.SupplyDate is { } supply && supply.Date != BusinessPeriod.Local(r.InvoiceDateUtc).Date)
            f.Notices.Add(T("تاريخ التوريد: ", "Supply date: ")
                + supply.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Credit and debit notes cite the original invoice and a reason. The reason comes from
        // Notes, which for purchase documents holds the supplier text instead.
        if ((credit || debit) && r.OriginalInvoiceNumber is { Length: > 0 } originalInvoice)
            f.Notices.Add(T("مرجع الفاتورة: ", "Invoice ref: ") + originalInvoice);
        if ((credit || debit) && NullIfBlank(r.Notes) is { } reason)
            f.Notices.Add(T("السبب: ", "Reason: ") + reason);
        // HIDE_ITEM_DETAILS drops modifier options only; tax exemption reasons below are still
        // added.
        var include = !fields.Contains("HIDE_ITEM_DETAILS");

        foreach (var line in r.Lines)
        {
            // English receipts use the English product name when it is not blank, otherwise the
            // Arabic name.
            var name = english && !string.IsNullOrWhiteSpace(line.ProductNameEn) ? line.ProductNameEn! : line.ProductName;
            // When serials or codes are set, they are stripped from what gets appended to the
            // name, so they are not shown twice; Item still carries them through its own fields
            // below.
            name = ReceiptItemFields.Append(name, serials ? line with { SerialNumbers = null } : line,
                codes ? o with { ShowProductCode = false } : o, english, ReceiptItemFields.KeepsUnit(r));
            var extras = new List<string>();
            // Each modifier option becomes a "+ name" line; its price is appended in brackets only
            // when above zero.
            if (include)
                foreach (var option in Options(line.ModifiersJson))
                    extras.Add("+ " + (english && !string.IsNullOrWhiteSpace(option.NameEn) ? option.NameEn : option.NameAr)
                        + (option.Price > 0m ? $" ({Money(option.Price)})" : ""));
            // Zero-rated, exempt and out-of-scope lines on fiscal documents get a reason line,
            // falling back to the code and then to an empty line.
            if (fiscal is not null && line.TaxCategory is "Z" or "E" or "O")
                extras.Add(line.TaxReasonText ?? line.TaxReasonCode ?? "");
            // Zero quantity gives a zero unit price instead of a division by zero. Taxed: (Total −
            // Tax) / Quantity, e.g. (23 − 3) / 3 = 6.666… rounds to 6.67. Untaxed: (Total +
            // Discount) / Quantity, e.g. (18 + 2) / 4 = 5.00.
            var unitPrice = line.Quantity == 0 ? 0m
                : tax ? decimal.Round((line.Total - line.Tax) / line.Quantity, 2, MidpointRounding.AwayFromZero)
                : decimal.Round((line.Total + line.Discount) / line.Quantity, 2, MidpointRounding.AwayFromZero);
            // The second name only appears on Arabic bilingual receipts when it differs from the
            // first. Unit name and standard code both fall back to the line's unit code.
            f.Items.Add(new Item(name,
                layout.BilingualItems && !english
                    && !string.IsNullOrWhiteSpace(line.ProductNameEn) && line.ProductNameEn != line.ProductName
                    ? line.ProductNameEn : null, extras.ToList(),
                o.ShowProductCode ? NullIfBlank(line.UnitSnapshot?.ProductCode) : null,
                o.ShowSerialNumbers ? (line.SerialNumbers ?? []) : [],
                line.UnitSnapshot?.Name ?? line.UnitCode, line.UnitSnapshot?.StandardCode ?? line.UnitCode, line.Quantity,
                unitPrice, line.Total, line.Discount, o.ShowItemNotes ? NullIfBlank(line.LineNote) : null));
        }

        // Net amount derived from the grand total, e.g. 115 − 15 = 100.
        var beforeTax = r.GrandTotal - r.TaxTotal;
        // Fiscal documents always print subtotal, discount when positive, net and VAT, in that
        // order. Plain ones print the discount only with ShowDiscount, and net and VAT only when
        // taxed.
        if (fiscal is not null)
        {
            f.Totals.Add((T("الإجمالي قبل الخصم", "Subtotal before discount"), Cur(r.Subtotal, o), "SUBTOTAL"));
            if (r.DiscountTotal > 0m && (fiscal is not null || o.ShowDiscount))
                f.Totals.Add((T("الخصم", "Discount"), Cur(r.DiscountTotal, o), "DISCOUNT"));
            f.Totals.Add((T("الإجمالي قبل الضريبة", "Total before VAT"), Cur(beforeTax, o), "NET"));
            f.Totals.Add((T("ضريبة القيمة المضافة", "VAT"), Cur(r.TaxTotal, o), "TAX"));
        }
        else
        {
            if (r.DiscountTotal > 0m && (fiscal is not null || o.ShowDiscount))
                f.Totals.Add((T("الخصم", "Discount"), Cur(r.DiscountTotal, o), "DISCOUNT"));
            if (tax)
            {
                f.Totals.Add((T("المجموع قبل الضريبة", "Total before VAT"), Cur(beforeTax, o), "NET"));
                f.Totals.Add((T("الضريبة", "VAT"), Cur(r.TaxTotal, o), "TAX"));
            }
        }

        // Credit notes skip the payment list and print a single refunded row instead.
        if (fields.Contains("PAYMENTS") && !credit)
        {
            foreach (var p in r.Payments)
                f.Payments.Add((ReceiptPaymentLabel.WithProvider(p, Payment(p.Method, english)), Cur(p.Amount, o), false));
            // Deferred payments are split out: with a grand total of 100 and 40 deferred, "Paid at
            // issue" shows 60 and "Credit at issue" shows 40, with the third flag set.
            var deferred = r.Payments.Where(x => x.Method == PaymentMethod.Credit).Sum(x => x.Amount);
            if (deferred > 0m)
            {
                f.Payments.Add((T("المدفوع عند الإصدار", "Paid at issue"), Cur(r.GrandTotal - deferred, o), false));
                f.Payments.Add((T("المستحق الآجل عند الإصدار", "Credit at issue"), Cur(deferred, o), true));
            }
        }

        if (credit)
            f.Payments.Add((T("المبلغ المسترد", "Refunded"), Cur(r.GrandTotal, o), true));
        return f;
    }

    /// <summary>
    /// COMPUTER asks Describe to hold back both codes and serials from the item name, and
    /// AUTO_PARTS only codes. Every other template appends both to the name.
    /// </summary>
    private static List<Row> FormRows(string template, SaleReceipt r, ReceiptPrintOptions o, ReceiptLayoutSettings layout, bool english, bool reprint) => template switch
    {
        "COMPACT" => CompactRows(Describe(r, o, layout, english, reprint, false, false)),
        "SIGNATURE" => SignatureRows(Describe(r, o, layout, english, reprint, false, false)),
        "LARGE" => LargeRows(Describe(r, o, layout, english, reprint, false, false)),
        "MARKET" => MarketRows(Describe(r, o, layout, english, reprint, false, false)),
        "COMPUTER" => ComputerRows(Describe(r, o, layout, english, reprint, true, true)),
        "ROASTERY" => RoasteryRows(Describe(r, o, layout, english, reprint, false, false)),
        "AUTO_PARTS" => PartsRows(Describe(r, o, layout, english, reprint, true, false)),
        "SUPERMARKET" => SupermarketRows(Describe(r, o, layout, english, reprint, false, false)),
        _ => ClassicRows(Describe(r, o, layout, english, reprint, false, false)),
    };

    /// <summary>
    /// An empty-text row that carries only a decoration, such as a separator.
    /// </summary>
    private static Row Line(Decoration decoration) => new("", 22, false, Align.Start, decoration);

    /// <summary>A row of cells at a fixed size.</summary>
    private static Row Cells(double size, bool bold, params Cell[] cells) => new("", size, bold, Align.Start, Decoration.None, cells);

    /// <summary>Where the receipt's optional lines sit, by the layout's setting.</summary>
    private static Align Optional(Facts f) => f.L.OptionalAlign switch
    {
        "LEFT" => f.English ? Align.Start : Align.End,
        "RIGHT" => f.English ? Align.End : Align.Start,
        _ => Align.Center,
    };

    /// <summary>An item's name, English name, extras and note, one per
    /// line.</summary>
    /// <param name="strip">Only the names, without extras and note, for one-line columns.</param>
    private static string ItemText(Item item, bool name = true, bool strip = false) => string.Join("\n",
        (name ? new[] { item.Name } : []).Concat(item.NameEn is null ? [] : [item.NameEn]).Concat(strip ? [] : item.Extras)
        .Concat(item.Note is null || strip ? [] : ["(" + item.Note + ")"]));

    /// <summary>Blank text counts as missing, so a header line is left out rather than printed empty.</summary>
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Quantity, multiplier sign and unit price as parts; with
    /// <paramref name="total"/>, an equals sign and the total follow.</summary>
    private static Part[] QtyPrice(Item item, string times = " × ", string? total = null) => total is null
        ? [new(Qty(item.Quantity), "ITEM_QTY"), new(times, "ITEM_QTY"), new(Money(item.UnitPrice), "ITEM_PRICE")]
        : [new(Qty(item.Quantity), "ITEM_QTY"), new(times, "ITEM_QTY"), new(Money(item.UnitPrice), "ITEM_PRICE"),
            new("  =  ", "ITEM_PRICE"), new(total, "ITEM_TOTAL")];

    /// <summary>
    /// The default employee label can be replaced in either language through ar and en.
    /// </summary>
    private static Row Cashier(Facts f, string cashier, double size, Align align = Align.Start, string? ar = null, string? en = null) => Parts(size, false, align,
        new Part(f.T(ar ?? "الموظف: ", en ?? "Employee: "), "SELLER_HEADER"), new Part(cashier, "SELLER_NAME"));

    /// <summary>The seller's header block: branch, address, phone, CR and
    /// VAT number, each optionally framed; the VAT number sits slightly
    /// bigger than the rest.</summary>
    private static void Seller(List<Row> rows, Facts f, Align align, double size = 18, bool vatBold = true, int? frame = null)
    {
        // Bold branch lines lead the block, three points larger. Non-bold branch lines follow the
        // CR line, so their position between address and VAT is fixed.
        foreach (var (text, _) in f.Branch.Where(x => x.Bold))
            rows.Add(new Row(text, size + 3, true, align, Key: "BRANCH", Frame: frame));
        if (f.Address is { } address) rows.Add(new Row(address, size, false, align, Key: "ADDRESS", Frame: frame));
        if (f.Phone is { } phone) rows.Add(new Row(f.T("هاتف: ", "Phone: ") + phone, size, false, align, Key: "PHONE", Frame: frame));
        if (f.Cr is { } cr) rows.Add(new Row(f.T("السجل التجاري: ", "CR: ") + cr, size, false, align, Key: "CR", Frame: frame));
        foreach (var (text, _) in f.Branch.Where(x => !x.Bold))
            rows.Add(new Row(text, size, false, align, Key: "BRANCH", Frame: frame));
        // The VAT row is two points larger than the rest and takes the frame through a with-copy,
        // because Parts builds the row.
        if (f.Vat is { } vat) rows.Add(Parts(size + 2, vatBold, align,
            new Part(f.T("الرقم الضريبي: ", "VAT No: "), "VAT_HEADER"), new Part(vat, "VAT_NUMBER")) with { Frame = frame });
    }

    /// <summary>The notices (duplicate copy, simulation, quotation) as bold
    /// centred lines.</summary>
    private static void Notices(List<Row> rows, Facts f, Align align = Align.Center, double size = 19)
    {
        // Each notice is one row keyed NOTES, printed in the order Describe added them.
        foreach (var text in f.Notices) rows.Add(new Row(text, size, true, align, Key: "NOTES"));
    }

    /// <summary>The order number and type.</summary>
    private static void Order(List<Row> rows, Facts f, double size = 30)
    {
        if (f.Order is { } order)
        {
            var style = f.L.OrderNumberStyle switch
            {
                "BOX" => Decoration.Box,
                "LINES" => Decoration.Lines,
                _ => Decoration.None,
            };
            // A plain order number prints six points smaller than a boxed or lined one: with the
            // default size 30, that is 24 against 30.
            rows.Add(new Row(order, style == Decoration.None ? size - 6 : size, true, Align.Center, style,
                Key: "ORDER"));
        }
        // The order type always prints at a fixed size and ignores the size argument.
        if (f.OrderType is { } orderType) rows.Add(new Row(orderType, 22, true, Align.Center, Key: "ORDER"));
    }

    /// <summary>The ZATCA code and footer.</summary>
    private static void Tail(List<Row> rows, Facts f, Align footer = Align.Center, double size = 22)
    {
        // The barcode goes on its own empty-text row, before the footer.
        if (f.Qr is { } qr) rows.Add(new Row("", 22, false, Align.Start, Decoration.None, Barcode: qr));
        if (f.Footer is { } foot) rows.Add(new Row(foot, size, false, footer, Key: "FOOTER"));
    }

    /// <summary>A label and its value as two cells, keyed with the given key
    /// plus "_LABEL" and "_VALUE".</summary>
    private static Row Pair(string label, string value, string key, double size, bool bold = false, double labelWeight = 2,
        bool borders = false, bool inverted = false, int? frame = null, string? role = null, double? labelSize = null)
        => new("", size, bold, Align.Start, Decoration.None,
            [new(label, labelWeight, Key: key + "_LABEL", FontSize: labelSize),
                new(value, 1.2, Align.End, Key: key + "_VALUE")],
            Borders: borders, Role: role, Inverted: inverted, Frame: frame);

    /// <summary>A label, colon and value as one row of two parts.</summary>
    private static Row Labeled(string label, string value, string key, double size, bool bold = false, Align align = Align.Center) => Parts(size,
        bold, align, new Part(label + ": ", key + "_LABEL"), new Part(value, key + "_VALUE"));
}
