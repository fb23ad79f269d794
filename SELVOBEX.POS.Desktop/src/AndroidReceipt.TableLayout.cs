/*
 * Turns a sale or purchase receipt into an ordered list of Row records to print, working strictly
 * top to bottom: seller header, title, order and customer block, item table, totals, payments,
 * quantity count, QR and footer. Most choices test the token set `visible`, and when fiscal data
 * is present many of those choices are forced on. The local helpers Tr, Line and Total use the
 * method's own `english`, `widths` and `item` values. As a result, every row shares one language
 * and one column layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using static System.Globalization.CultureInfo;

namespace SELVOBEX.POS.Desktop;

internal static partial class AndroidReceipt
{
    /// <summary>
    /// Builds the rows and returns them in print order. Rows tagged with segment ids such as
    /// "COMPANY" or "ITEM_QTY", and with Role values, let the caller find particular cells again.
    /// </summary>
    private static List<Row> TableRows(SaleReceipt r, ReceiptPrintOptions o, ReceiptLayoutSettings layout, bool english, bool reprint)
    {
        // The effective set of enabled tokens from the layout and options. Later tests match exact
        // strings such as "TAX", "BRANCH" or "HIDE_CUSTOMER".
        var visible = layout.Effective(o);
        var fiscal = r.Fiscal;
        var creditNote = r.DocumentKind == "CreditNote";
        var debitNote = r.DocumentKind == "DebitNote";
        var item = layout.ItemSize;
        // Any receipt with fiscal data counts as VAT. Without fiscal data, VAT needs "TAX" to be
        // visible and a positive TaxTotal. For example, a non-fiscal receipt with TaxTotal 0 gets
        // the plain "Invoice" title, Price/Total headers and no VAT number.
        var vat = fiscal != null || (visible.Contains("TAX") && r.TaxTotal > 0);
        // A single separator row, added to the list again every time a divider is needed.
        var normal = new Row("", 22, false, Align.Start, Decoration.Separator);
        var rows = new List<Row>();
        // When fiscal data exists the seller's Arabic name is used, even for English output.
        var company = fiscal?.Seller.NameAr ?? o.CompanyName;
        // Fiscal receipts always print the company name, even if HIDE_COMPANY_NAME is set.
        if (fiscal != null || !visible.Contains("HIDE_COMPANY_NAME"))
            rows.Add(new Row(company, layout.TitleSize, true, Align.Center, Decoration.None, null, false, null, false, "COMPANY", Role: "ROLE:TITLE"));
        // Branch lines are split into two groups: bold lines go right under the company name at
        // size 21, and plain lines follow the CR line at size 18.
        IReadOnlyList<(string Text, bool Bold)> branch = visible.Contains("BRANCH") ? o.BranchLines(english) : System.Array.Empty<(string Text, bool Bold)>();
        foreach (var x in branch.Where(x => x.Bold))
            rows.Add(new Row(x.Text, 21, true, Align.Center, Decoration.None, null, false, null, false, "BRANCH"));
        // For fiscal receipts the address is built from the seller's parts, skipping blank ones
        // and joining the rest with the Arabic comma. For example, Building "12", a blank Street
        // and City "Riyadh" give "12، Riyadh".
        var address = fiscal != null ? string.Join("، ", new[] { fiscal.Seller.Building, fiscal.Seller.Street, fiscal.Seller.District, fiscal.Seller.City, fiscal.Seller.PostalCode }.Where(x => !string.IsNullOrWhiteSpace(x))) : o.Address;
        // If every fiscal part is blank, the seller's single Address field is used instead.
        if (fiscal != null && string.IsNullOrWhiteSpace(address))
            address = fiscal.Seller.Address;
        if (fiscal != null || visible.Contains("ADDRESS"))
        {
            // An empty address adds no row, even when the block is forced or enabled.
            if (address.Length > 0)
                rows.Add(new Row(address, 18, false, Align.Center, Decoration.None, null, false, null, false, "ADDRESS"));
        }
        if (visible.Contains("PHONE") && o.Phone.Length > 0)
            rows.Add(new Row(Tr("هاتف: ", "Phone: ") + o.Phone, 18, false, Align.Center, Decoration.None, null, false, null, false, "PHONE"));
        // The fiscal seller's registration is used first, then the one in the options.
        var registration = fiscal?.Seller.CommercialRegistration ?? o.CommercialRegistration;
        if (visible.Contains("CR") && registration.Length > 0)
            rows.Add(new Row(Tr("السجل التجاري: ", "CR: ") + registration, 18, false, Align.Center, Decoration.None, null, false, null, false, "CR"));
        foreach (var x in branch.Where(x => !x.Bold))
            rows.Add(new Row(x.Text, 18, false, Align.Center, Decoration.None, null, false, null, false, "BRANCH"));
        // The fiscal seller's VAT number is used first. Without it, the option's tax number is
        // used only when the receipt is VAT, ShowTaxNumber is set and the number is not empty.
        var vatNumber = fiscal?.Seller.VatNumber ?? (vat && o.ShowTaxNumber && o.TaxNumber.Length > 0 ? o.TaxNumber : null);
        if (vatNumber != null)
            rows.Add(Parts(21, true, Align.Center,
                new Part(Tr("الرقم الضريبي ", "VAT No "), "VAT_HEADER"),
                new Part(vatNumber, "VAT_NUMBER")));
        // Checks run in this order: purchase kinds, quote and request, debit note, credit note.
        // Only ordinary sales reach the last test, where VAT picks the simplified tax invoice
        // title.
        var title = r.DocumentKind == "PurchaseReturn" ? Tr("مرتجع مشتريات — نسخة داخلية", "Purchase return — internal copy")
            : r.DocumentKind == "PurchaseInvoice" ? Tr("نسخة مشتريات داخلية", "Internal purchase copy")
            : r.DocumentKind == "Quote" ? Tr("عرض سعر", "Quotation")
            : r.DocumentKind == "PurchaseRequest" ? Tr("طلب شراء", "Purchase request")
            : debitNote ? Tr("إشعار مدين — تصحيح زيادة", "Debit note — value increase")
            : creditNote ? Tr("مرتجع مبيعات — إشعار دائن", "Sales return — Credit note")
            : vat ? Tr("فاتورة ضريبية مبسطة", "Simplified tax invoice") : Tr("فاتورة", "Invoice");
        rows.Add(new Row(reprint ? title + Tr(" - إعادة طباعة", " - reprint") : title, 23, true, Align.Center, Decoration.None, null, false, null, false, "TITLE"));

        // Purchase documents print their notes right under the title. Credit and debit notes print
        // theirs further down, after a "Reason" label.
        if (r.DocumentKind is "PurchaseInvoice" or "PurchaseReturn" && !string.IsNullOrWhiteSpace(r.Notes))
            rows.Add(new Row(r.Notes!, 18, false, Align.Start, Decoration.None, null, false, null, false, "NOTES"));
        // Needs a positive order number. The box and lines badge styles use size 36; every other
        // style prints at 26 with no decoration.
        if (o.ShowOrderNumber && r.OrderNumber is int orderBadge && orderBadge > 0 && !visible.Contains("HIDE_SHIFT_ORDER"))
        {
            var order = o.OrderLabel.Length > 0 ? o.OrderLabel : Tr("الطلب", "Order");
            var badge = layout.OrderNumberStyle switch { "BOX" => Decoration.Box, "LINES" => Decoration.Lines, _ => Decoration.None };
            rows.Add(new Row(order + "# " + orderBadge, badge == Decoration.None ? 26 : 36, true, Align.Center, badge, null, false, null, false, "ORDER"));
        }
        // A reprint also prints the current time, passed through BusinessPeriod.Local. This is
        // separate from the invoice date printed below.
        if (reprint)
            rows.Add(new Row(Tr("وقت الطباعة: ", "Printed: ") + BusinessPeriod.Local(System.DateTime.UtcNow).ToString("yyyy/MM/dd HH:mm:ss", InvariantCulture), 19, false, Align.Center, Decoration.None, null, false, null, false, "DATE"));
        // A warning line is printed only when the fiscal environment is exactly "simulation".
        if (fiscal?.Environment == "simulation")
            rows.Add(new Row(Tr("بيئة محاكاة — للتجربة وليست فاتورة نظامية", "Simulation — test only, not an official invoice"), 18, true, Align.Center, Decoration.None, null, false, null, false, "NOTES"));
        rows.Add(normal);
        // A two-cell row with widths 2:1. The number prefix depends on the document kind, and the
        // order-type cell stays empty for anything other than TAKEAWAY or DINE_IN.
        rows.Add(new Row("", 21, true, Align.Start, Decoration.None, new[]
        {
            new Cell((r.DocumentKind == "Quote" ? Tr("عرض سعر# ", "Quotation# ")
                : r.DocumentKind == "PurchaseRequest" ? Tr("طلب شراء# ", "Request# ")
                : Tr("فاتورة# ", "Invoice# ")) + r.InvoiceNumber, 2, Align.Start, null, null, "NUMBER"),
            new Cell(r.OrderType == "TAKEAWAY" ? Tr("سفري", "Takeaway") : r.OrderType == "DINE_IN" ? Tr("محلي", "Dine-in") : "", 1, Align.End, null, null, "ORDER")
        }));
        if (r.OrderType == "DINE_IN" && !string.IsNullOrWhiteSpace(r.DiningLabel))
            rows.Add(new Row(r.DiningLabel!, 22, true, Align.Start, Decoration.None, null, false, null, false, "ORDER"));
        // Dates use the invariant culture, so the digits and the yyyy/MM/dd HH:mm:ss pattern stay
        // the same whatever the UI language.
        rows.Add(new Row(BusinessPeriod.Local(r.InvoiceDateUtc).ToString("yyyy/MM/dd HH:mm:ss", InvariantCulture), 19, false, Align.Start, Decoration.None, null, false, null, false, "DATE"));
        if (o.ShowCashier && !string.IsNullOrWhiteSpace(r.CashierName))
            rows.Add(Parts(19, false, Align.Start,
                new Part(Tr("الموظف: ", "Employee: "), "SELLER_HEADER"),
                new Part(r.CashierName!, "SELLER_NAME")));
        // The fiscal customer block is part of the VAT invoice print and cannot be hidden from it.
        if (fiscal != null || o.ShowCustomer && !visible.Contains("HIDE_CUSTOMER"))
        {
            // Purchase documents label the counterparty as supplier. All other kinds label it as
            // customer.
            if (!string.IsNullOrWhiteSpace(r.CustomerName))
                rows.Add(new Row((r.DocumentKind is "PurchaseInvoice" or "PurchaseReturn" ? Tr("المورد: ", "Supplier: ") : Tr("العميل: ", "Customer: ")) + r.CustomerName, 20, false, Align.Start, Decoration.None, null, false, null, false, "CUSTOMER"));
        }
        if (fiscal != null && !string.IsNullOrWhiteSpace(fiscal.BuyerVatNumber))
            rows.Add(new Row(Tr("رقم المشتري الضريبي: ", "Buyer VAT: ") + fiscal.BuyerVatNumber, 19, false, Align.Start, Decoration.None, null, false, null, false, "CUSTOMER"));
        // The buyer's national ID is printed only when the buyer's OtherIdType is "NAT" and at
        // least one line has one of the two listed TaxReasonCode values.
        if (fiscal?.Buyer is { OtherIdType: "NAT" } buyer && r.Lines.Any(x => x.TaxReasonCode is "VATEX-SA-EDU" or "VATEX-SA-HEA"))
            rows.Add(new Row(Tr("هوية المشتري: ", "Buyer national ID: ") + buyer.OtherId, 19, false, Align.Start, Decoration.None, null, false, null, false, "CUSTOMER"));
        // The supply date is printed only when it falls on a different day from the local invoice
        // date.
        if (fiscal?.SupplyDate is DateTime supplyDate && supplyDate.Date != BusinessPeriod.Local(r.InvoiceDateUtc).Date)
            rows.Add(new Row(Tr("تاريخ التوريد: ", "Supply date: ") + supplyDate.ToString("yyyy-MM-dd", InvariantCulture), 19, false, Align.Start, Decoration.None, null, false, null, false, "DATE"));
        // Only credit and debit notes print the original invoice number, and only when it is not
        // empty.
        if ((creditNote || debitNote) && r.OriginalInvoiceNumber is { Length: > 0 } originalNumber)
            rows.Add(new Row(Tr("مرجع الفاتورة: ", "Invoice ref: ") + originalNumber, 20, false, Align.Start, Decoration.None, null, false, null, false, "NUMBER", Role: "ROLE:ORIGINAL_NUMBER"));
        if ((creditNote || debitNote) && !string.IsNullOrWhiteSpace(r.Notes))
            rows.Add(new Row(Tr("السبب: ", "Reason: ") + r.Notes, 19, false, Align.Start, Decoration.None, null, false, null, false, "NOTES"));
        rows.Add(normal);
        // Relative widths for the four item columns: qty, name, price and total. They add up to
        // 7.0, so the name column gets 3/7 of the line.
        var widths = new[] { .8, 3.0, 1.5, 1.7 };
        // With VAT the price headers become "Unit price" and "Incl. VAT".
        rows.Add(Line(new[] { Tr("الكمية", "Qty"), Tr("المنتج", "Item"), vat ? Tr("سعر الوحدة", "Unit price") : Tr("السعر", "Price"), vat ? Tr("شامل الضريبة", "Incl. VAT") : Tr("الإجمالي", "Total") }, true, 18, new[] { "ITEM_QTY_HEADER", "ITEM_NAME_HEADER", "ITEM_PRICE_HEADER", "ITEM_TOTAL_HEADER" }, "ITEM_HEADERS"));
        rows.Add(normal);
        var details = !visible.Contains("HIDE_ITEM_DETAILS");
        foreach (var l in r.Lines)
        {
            // The English name is used only in English mode and only when it is not blank.
            // Otherwise the Arabic ProductName is used.
            var name = !english || string.IsNullOrWhiteSpace(l.ProductNameEn) ? l.ProductName : l.ProductNameEn!;
            name = ReceiptItemFields.Append(name, l, o, english, ReceiptItemFields.KeepsUnit(r));
            // Bilingual mode adds the English name as a second line under Arabic output, unless it
            // matches the Arabic name.
            if (layout.BilingualItems && !english && !string.IsNullOrWhiteSpace(l.ProductNameEn) && l.ProductNameEn != l.ProductName)
                name += "\n" + l.ProductNameEn;
            // Each modifier adds a line starting with "+ ". A price is shown in brackets only when
            // it is positive.
            if (details)
                foreach (var m in Options(l.ModifiersJson)) name += "\n+ " + ((!english || string.IsNullOrWhiteSpace(m.NameEn) ? m.NameAr : m.NameEn) + (m.Price > 0 ? " (" + Money(m.Price) + ")" : ""));
            if (o.ShowItemNotes && !string.IsNullOrWhiteSpace(l.LineNote)) name += "\n(" + l.LineNote + ")";
            // On fiscal receipts, lines in tax category Z, E or O also print their tax reason
            // text.
            if (fiscal != null && l.TaxCategory is "Z" or "E" or "O") name += "\n" + l.TaxReasonText;
            // With VAT: (Total − Tax) / Quantity, so Total 23, Tax 3, Qty 2 gives 10.00. Without
            // VAT: (Total + Discount) / Quantity, so Total 18, Discount 2, Qty 4 gives 5.00. Both
            // round to 2 places, away from zero. A zero Quantity throws, because decimal division
            // by zero does.
            var unitPriceWithVat = vat ? decimal.Round((l.Total - l.Tax) / l.Quantity, 2, MidpointRounding.AwayFromZero) : decimal.Round((l.Total + l.Discount) / l.Quantity, 2, MidpointRounding.AwayFromZero);
            rows.Add(Line(new[] { Qty(l.Quantity), name, Money(unitPriceWithVat), Cur(l.Total, o) }, false, item, new[] { "ITEM_QTY", "ITEM_NAME", "ITEM_PRICE", "ITEM_TOTAL" }, "BODY") with { Role = "ROLE:ITEM" });
            // Either a separator after every item, or a single separator after the whole table
            // (see below).
            if (o.ItemSeparators) rows.Add(normal);
        }
        if (!o.ItemSeparators) rows.Add(normal);
        // Net is derived, never read from the receipt. For example, GrandTotal 115 and TaxTotal 15
        // give 100.
        var net = r.GrandTotal - r.TaxTotal;
        if (fiscal != null)
        {
            // The fiscal layout always shows subtotal, net, VAT and total. A discount row appears
            // only when the discount is positive.
            rows.Add(Total(Tr("الإجمالي قبل الخصم", "Subtotal before discount"), Cur(r.Subtotal, o), "SUBTOTAL"));
            if (r.DiscountTotal > 0 && (fiscal != null || o.ShowDiscount)) rows.Add(Total(Tr("الخصم", "Discount"), Cur(r.DiscountTotal, o), "DISCOUNT"));
            rows.Add(Total(Tr("الإجمالي قبل الضريبة", "Total before VAT"), Cur(net, o), "NET"));
            rows.Add(Total(Tr("ضريبة القيمة المضافة", "VAT"), Cur(r.TaxTotal, o), "TAX"));
            rows.Add(normal);
            rows.Add(Total(Tr("المجموع شامل الضريبة", "Total incl. VAT"), Cur(r.GrandTotal, o), "TOTAL", layout.TotalSize, true) with { Role = "ROLE:TOTAL" });
            // The refunded amount adds up every payment except CreditSale. For example, cash 50
            // plus a credit sale of 20 prints Refunded 50.
            if (creditNote)
                rows.Add(Total(Tr("المبلغ المسترد", "Refunded"),
                    Cur(r.Payments.Where(p => p.Method != PaymentMethod.Credit).Sum(p => p.Amount), o),
                    "PAYMENT", item, true));
        }
        else
        {
            // Outside the fiscal layout, a discount row needs a positive discount and
            // ShowDiscount.
            if (r.DiscountTotal > 0 && (fiscal != null || o.ShowDiscount)) rows.Add(Total(Tr("الخصم", "Discount"), Cur(r.DiscountTotal, o), "DISCOUNT"));
            if (vat)
            {
                rows.Add(Total(Tr("المجموع قبل الضريبة", "Total before VAT"), Cur(net, o), "NET"));
                rows.Add(Total(Tr("الضريبة", "VAT"), Cur(r.TaxTotal, o), "TAX"));
            }
            rows.Add(normal);
            rows.Add(Total(vat ? Tr("المجموع شامل الضريبة", "Total incl. VAT") : Tr("الإجمالي", "Total"), Cur(r.GrandTotal, o), "TOTAL", layout.TotalSize, true) with { Role = "ROLE:TOTAL" });
        }
        // Returns never list payments here, even when PAYMENTS is visible.
        if (visible.Contains("PAYMENTS") && !ReturnPaymentPresentation.IsReturn(r))
        {
            foreach (var p in r.Payments) rows.Add(Total(Tr("الدفع - ", "Payment - ") + ReceiptPaymentLabel.WithProvider(p, Payment(p.Method, english)), Cur(p.Amount, o), "PAYMENT"));
            // Any credit-sale part is repeated at the end as the amount still owed at issue.
            var credit = r.Payments.Where(x => x.Method == PaymentMethod.Credit).Sum(x => x.Amount);
            if (credit > 0) rows.Add(Total(Tr("المستحق الآجل عند الإصدار", "Credit at issue"), Cur(credit, o), "PAYMENT", item, true));
        }
        rows.Add(normal);
        // Adds up the raw quantities of all lines. For example, 2 and 0.5 give 2.5, formatted by
        // Qty.
        rows.Add(Parts(21, true, Align.Center,
            new Part(Tr("الكمية ", "Qty "), "COUNT_LABEL"),
            new Part(Qty(r.Lines.Sum(x => x.Quantity)), "COUNT_VALUE")));
        rows.Add(normal);
        // Only fiscal receipts get the row that carries the QR payload. Its text is empty.
        if (fiscal != null)
            rows.Add(new Row("", 22, false, Align.Start, Decoration.None, null, false, fiscal.QrPayload));
        if (visible.Contains("FOOTER") && o.Footer.Length > 0)
            rows.Add(new Row(o.Footer, 22, false, Align.Center, Decoration.None, null, false, null, false, "FOOTER"));
        return rows;

        string Tr(string ar, string en) => english ? en : ar;

        // Builds one item-table row. Values are matched to `widths` by index, so at most four
        // values are allowed. The name column, index 1, aligns to the start; the other columns
        // align to the end.
        Row Line(string[] values, bool bold, double size, string[] cells, string segment)
        {
            var columns = new Cell[values.Length];
            for (var i = 0; i < values.Length; i++)
                columns[i] = new Cell(values[i], widths[i], i == 1 ? Align.Start : Align.End, null, null, cells[i]);
            return new Row("", size, bold, Align.Start, Decoration.None, columns, false, null, false, segment);
        }

        // A label and value pair with widths 2:1. The label cell's id is the value id plus
        // "_LABEL", and the size defaults to the item size.
        Row Total(string label, string value, string cell, double? size = null, bool bold = false) =>
            new Row("", size ?? item, bold, Align.Start, Decoration.None, new[]
            {
                new Cell(label, 2, Align.Start, null, null, cell + "_LABEL"),
                new Cell(value, 1, Align.End, null, null, cell)
            });
    }
}
