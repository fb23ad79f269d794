/*
 * Builds the ordered rows of an invoice receipt: a title block, seller identity, time and date,
 * VAT and salesperson, buyer details, an item table in one of two column layouts, a totals
 * summary, payments, policy, footer and phone, and a final QR row. Rows print in the order they
 * are appended. Documents other than invoices are passed to TableRows. Having fiscal data forces
 * the company name, address and customer blocks to appear even when the visibility tokens would
 * hide them, and its seller fields take precedence over the values in the print options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop
{
    internal static partial class AndroidReceipt
    {
/// <summary>
/// The sections flag chooses a three-column item table with section headings instead of the
/// five-column table. The english flag picks English product and option names, and reprint adds a
/// duplicate-copy banner.
/// </summary>
private static List<Row> TelecomRows(SaleReceipt r, ReceiptPrintOptions o, ReceiptLayoutSettings layout,
            bool sections, bool english, bool reprint)
        {
            // Only the "Invoice" kind gets this layout. Other kinds go to TableRows with the same
            // inputs, except that sections is not passed on.
            if (r.DocumentKind != "Invoice")
                return TableRows(r, o, layout, english, reprint);

            // Every later "token" check below is a Contains call on this value.
            var visibility = layout.Effective(o);
            var fiscal = r.Fiscal;
            // Because && binds tighter than ||, fiscal data alone makes a tax invoice. Without
            // fiscal data, both the TAX token and a positive tax total are needed. For example,
            // with no fiscal data, TAX visible and TaxTotal 0, the title is plain "Invoice".
            var taxInvoice = fiscal is not null ||
                             visibility.Contains("TAX") && r.TaxTotal > 0;
            // This single instance is appended at every rule position below.
            var divider = new Row("", 22, false, Align.Start, Decoration.Rule, null, false, null, false, "BODY");
            var rows = new List<Row>
            {
                new(Tr(taxInvoice ? "فاتورة ضريبية مبسطة" : "فاتورة",
                    taxInvoice ? "Simplified tax invoice" : "Invoice"), layout.TitleSize, true,
                    Align.Center, Decoration.None, null, false, null, false, "TITLE"),
                new(r.InvoiceNumber, 24, false, Align.Center, Decoration.None, null, false, null, false,
                    "NUMBER"),
                divider
            };
            // The duplicate-copy banner goes directly under the invoice number.
            if (reprint)
                rows.Add(new(Tr("نسخة مكررة", "Duplicate copy"), 20, true, Align.Center,
                    Decoration.None, null, false, null, false, "BODY"));
            // A simulation environment adds a warning that the receipt is a test and not an
            // official invoice.
            if (fiscal?.Environment == "simulation")
                rows.Add(new(Tr("بيئة محاكاة — للتجربة وليست فاتورة نظامية",
                    "Simulation — test only, not an official invoice"), 18, true, Align.Center,
                    Decoration.None, null, false, null, false, "BODY"));
            // With fiscal data, the seller's Arabic name is printed even when HIDE_COMPANY_NAME is
            // set. If that name is null, o.CompanyName is used instead.
            if (fiscal is not null || !visibility.Contains("HIDE_COMPANY_NAME"))
                rows.Add(new(fiscal?.Seller.NameAr ?? o.CompanyName, layout.TitleSize - 3,
                    true, Align.Center, Decoration.None, null, false, null, false, "COMPANY"));
            // Branch lines are split by their Bold flag. Bold lines print right after the company
            // name, and the others print after the CR row.
            IReadOnlyList<(string Text, bool Bold)> branchRows = visibility.Contains("BRANCH")
                ? o.BranchLines(english)
                : Array.Empty<(string Text, bool Bold)>();
            foreach (var line in branchRows.Where(x => x.Bold))
                rows.Add(new(line.Text, 21, false, Align.Center,
                    Decoration.None, null, false, null, false, "BRANCH"));
            // With fiscal data, the address is built from the seller's parts, joined with an
            // Arabic comma. Blank parts are dropped so no empty separators appear; for example,
            // only Street and City give "Street، City".
            var address = fiscal is null
                ? o.Address
                : string.Join("، ", new[]
                {
                    fiscal.Seller.Building,
                    fiscal.Seller.Street,
                    fiscal.Seller.District,
                    fiscal.Seller.City,
                    fiscal.Seller.PostalCode
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // If every part is blank, the seller's single Address field is used as a fallback.
            if (fiscal is not null && string.IsNullOrWhiteSpace(address))
                address = fiscal.Seller.Address;
            // Fiscal data forces the address row even without the ADDRESS token, but a blank
            // address is never printed.
            if ((fiscal is not null || visibility.Contains("ADDRESS")) &&
                !string.IsNullOrWhiteSpace(address))
                rows.Add(new(address, 20, false, Align.Center,
                    Decoration.None, null, false, null, false, "ADDRESS"));
            if (fiscal is not null && !string.IsNullOrWhiteSpace(fiscal.Seller.Country))
                rows.Add(new(fiscal.Seller.Country, 18, false, Align.Center,
                    Decoration.None, null, false, null, false, "COUNTRY"));
            // The CR row still needs the CR token, even when fiscal data supplies the number.
            var cr = fiscal?.Seller.CommercialRegistration ?? o.CommercialRegistration;
            if (visibility.Contains("CR") && !string.IsNullOrWhiteSpace(cr))
                rows.Add(new(Tr("السجل التجاري: ", "CR: ") + cr, 18, false, Align.Center,
                    Decoration.None, null, false, null, false, "CR"));
            foreach (var line in branchRows.Where(x => !x.Bold))
                rows.Add(new(line.Text, 18, false, Align.Center,
                    Decoration.None, null, false, null, false, "BRANCH"));
            rows.Add(divider);
            // The invariant culture keeps the time and date formats fixed whatever the thread
            // culture is.
            var invoiceDate = BusinessPeriod.Local(r.InvoiceDateUtc);
            rows.Add(new("", 20, false, Align.Start, Decoration.None, new[]
            {
                new Cell($"{Tr("الوقت: ", "Time: ")}{invoiceDate.ToString("HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture)}", 1, Align.Start,
                    null, null, "TIME"),
                new Cell(invoiceDate.ToString("yyyy / MM / dd",
                    System.Globalization.CultureInfo.InvariantCulture), 1, Align.End,
                    null, null, "DATE")
            }, false, null, false, "BODY"));
            // A fiscal seller VAT number wins. When it is null, the options' tax number is used,
            // but only on a tax invoice with ShowTaxNumber set; otherwise the value is an empty
            // string.
            var vat = fiscal?.Seller.VatNumber ??
                (taxInvoice && o.ShowTaxNumber ? o.TaxNumber : "");
            var seller = o.ShowCashier ? r.CashierName : "";
            // A header row and a value row are printed when either value is present. The other
            // cell is then printed blank.
            if (!string.IsNullOrWhiteSpace(vat) || !string.IsNullOrWhiteSpace(seller))
            {
                rows.Add(new("", 22, true, Align.Start, Decoration.None, new[]
                {
                    new Cell(Tr("الرقم الضريبي", "VAT number"), 1, Align.Center,
                        null, null, "VAT_HEADER"),
                    new Cell(Tr("اسم البائع", "Salesperson"), 1, Align.Center,
                        null, null, "SELLER_HEADER")
                }, true, null, true, "BODY"));
                rows.Add(new("", 22, false, Align.Start, Decoration.None, new[]
                {
                    new Cell(vat, 1, Align.Center, null, null, "VAT_NUMBER"),
                    new Cell(seller, 1, Align.Center, null, null, "SELLER_NAME")
                }, false, null, true, "BODY"));
            }
            // Fiscal data forces this block past ShowCustomer and HIDE_CUSTOMER. A blank customer
            // name still adds no row.
            if (fiscal is not null || (o.ShowCustomer && !visibility.Contains("HIDE_CUSTOMER")))
            {
                if (!string.IsNullOrWhiteSpace(r.CustomerName))
                    rows.Add(new(Tr("العميل: ", "Customer: ") + r.CustomerName, 20,
                        false, Align.Start, Decoration.None, null, false, null, false,
                        "CUSTOMER"));
            }
            // The buyer VAT number does not depend on the customer settings.
            if (!string.IsNullOrWhiteSpace(fiscal?.BuyerVatNumber))
                rows.Add(new(Tr("رقم المشتري الضريبي: ", "Buyer VAT: ") + fiscal.BuyerVatNumber,
                    19, false, Align.Start, Decoration.None, null, false, null, false,
                    "CUSTOMER"));
            var buyer = fiscal?.Buyer;
            // The buyer's national ID is printed only when the ID type is "NAT" and at least one
            // line carries one of these two tax reason codes.
            if (buyer?.OtherIdType == "NAT" && r.Lines.Any(x =>
                x.TaxReasonCode is "VATEX-SA-EDU" or "VATEX-SA-HEA"))
                rows.Add(new(Tr("هوية المشتري: ",
                    "Buyer national ID: ") + buyer.OtherId, 19, false,
                    Align.Start, Decoration.None, null, false, null, false, "CUSTOMER"));
            // The supply date is printed only when its date differs from the invoice's local
            // calendar date.
            if (fiscal?.SupplyDate is { } supply &&
                supply.Date != BusinessPeriod.Local(r.InvoiceDateUtc).Date)
                rows.Add(new(Tr("تاريخ التوريد: ", "Supply date: ") +
                    supply.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture), 19,
                    false, Align.Start, Decoration.None, null, false, null, false,
                    "DATE"));
            rows.Add(divider);
            if (sections)
                rows.Add(SectionHeading("تفاصيل المنتجات", "Product details", "PRODUCTS_HEADER"));
            // The price header says "excl. VAT" on tax invoices because the unit amount computed
            // below leaves out line tax.
            var rate = taxInvoice ? Tr("سعر الوحدة\nقبل الضريبة", "Unit price\nexcl. VAT")
                : Tr("سعر الوحدة", "Unit price");
            // Column weights are 0.4/2.7/1/1.5/1.5 without sections and 3/1.6/1.5 with sections.
            // The sections layout has no quantity column because quantity is placed in the name
            // cell.
            rows.Add(!sections
                ? new Row("", 18, true, Align.Start, Decoration.None, new[]
                {
                    new Cell(Tr("م", "No."), 0.4, Align.Center, null, null, "ITEM_INDEX_HEADER"),
                    new Cell(Tr("اسم المنتج", "Product"), 2.7, Align.Start, null, null, "ITEM_NAME_HEADER"),
                    new Cell(Tr("الكمية", "Qty"), 1, Align.Center, null, null, "ITEM_QTY_HEADER"),
                    new Cell(rate, 1.5, Align.Center, null, null, "ITEM_PRICE_HEADER"),
                    new Cell(Tr("الإجمالي", "Total"), 1.5, Align.End, null, null, "ITEM_TOTAL_HEADER")
                }, true, null, false, "ITEM_HEADERS")
                : new Row("", 20, true, Align.Start, Decoration.None, new[]
                {
                    new Cell(Tr("اسم المنتج", "Product"), 3, Align.Start, null, null, "ITEM_NAME_HEADER"),
                    new Cell(rate, 1.6, Align.Center, null, null, "ITEM_PRICE_HEADER"),
                    new Cell(Tr("الإجمالي", "Total"), 1.5, Align.End, null, null, "ITEM_TOTAL_HEADER")
                }, true, null, false, "ITEM_HEADERS"));
            var itemIndex = 0;
            foreach (var line in r.Lines)
            {
                var product = english && !string.IsNullOrWhiteSpace(line.ProductNameEn)
                    ? line.ProductNameEn : line.ProductName;
                // Serial numbers are cleared on the copy passed to Append so they are not added to
                // the name. They are rendered separately through serialText.
                product = ReceiptItemFields.Append(product, line with
                {
                    SerialNumbers = null
                }, o, english, ReceiptItemFields.KeepsUnit(r));
                var serialText = o.ShowSerialNumbers && line.SerialNumbers is { Count: > 0 }
                    ? string.Join("\n", line.SerialNumbers.Select(ReceiptItemFields.Serial))
                    : null;
                // With bilingual items, the English name goes under the Arabic one only when it is
                // present and differs.
                if (layout.BilingualItems && !english && !string.IsNullOrWhiteSpace(line.ProductNameEn) &&
                    line.ProductNameEn != line.ProductName)
                    product += "\n" + line.ProductNameEn;
                // Options come from ModifiersJson. An option's price is shown only when it is
                // positive.
                if (!visibility.Contains("HIDE_ITEM_DETAILS"))
                    foreach (var option in Options(line.ModifiersJson))
                        product += "\n+ " + (english && !string.IsNullOrWhiteSpace(option.NameEn)
                            ? option.NameEn : option.NameAr) +
                            (option.Price > 0 ? " (" + Money(option.Price) + ")" : "");
                if (o.ShowItemNotes && !string.IsNullOrWhiteSpace(line.LineNote))
                    product += "\n" + line.LineNote;
                // With fiscal data, lines in tax category Z, E or O show the reason text, or the
                // reason code when the text is null.
                if (fiscal is not null && line.TaxCategory is "Z" or "E" or "O")
                    product += "\n" + (line.TaxReasonText ?? line.TaxReasonCode);
                // The unit amount is net of tax and per unit. For example, Total 115, Tax 15 and
                // Quantity 2 give 50. A quantity of zero gives 0 rather than dividing by zero.
                var unitAmount = line.Quantity == 0 ? 0
                    : (line.Total - line.Tax) / line.Quantity;
                // This adds the per-unit discount back. With Discount 10 on the same line, it
                // gives 55. The sections layout shows it only when Discount > 0.
                var beforeDiscount = line.Quantity == 0 ? 0
                    : unitAmount + line.Discount / line.Quantity;
                itemIndex++;
                // Serial text uses a font size of ItemSize − 4, but never below 18. For example,
                // ItemSize 20 gives 18 and ItemSize 26 gives 22.
                rows.Add(new("", layout.ItemSize, false, Align.Start, Decoration.None,
                    !sections
                    ? new[]
                    {
                        new Cell(itemIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            0.4, Align.Center, null, null, "ITEM_INDEX"),
                        new Cell(product, 2.7, Align.Start, null, null, "ITEM_NAME",
                            null, null, serialText, "SERIAL", Math.Max(18, layout.ItemSize - 4)),
                        new Cell(Qty(line.Quantity), 1, Align.Center, null, null,
                            "ITEM_QTY"),
                        new Cell(Money(unitAmount), 1.5, Align.Center, null, null,
                            "ITEM_PRICE"),
                        new Cell(Cur(line.Total, o), 1.5, Align.End, null, null,
                            "ITEM_TOTAL")
                    }
                    : new[]
                    {
                        new Cell(product, 3, Align.Start, null, null, "ITEM_NAME",
                            "\u00A0\u200E" + Qty(line.Quantity) + " ×\u200E\u00A0", "ITEM_QTY",
                            serialText, "SERIAL", Math.Max(18, layout.ItemSize - 4)),
                        new Cell(Money(unitAmount), 1.6, Align.Center,
                            line.Discount > 0 ? Money(beforeDiscount) : null, null,
                            "ITEM_PRICE"),
                        new Cell(Cur(line.Total, o), 1.5, Align.End, null, null,
                            "ITEM_TOTAL")
                    }, false, null, false, "BODY"));
                // Either a rule follows every item, or a single rule follows the whole table,
                // never both.
                if (o.ItemSeparators) rows.Add(divider);
            }
            if (!o.ItemSeparators) rows.Add(divider);
            if (sections)
                rows.Add(SectionHeading("ملخص الفاتورة", "Invoice summary", "SUMMARY_HEADER"));
            // The item count sums quantities rather than counting lines. For example, quantities 2
            // and 0.5 give 2.5.
            rows.Add(LabelValue(Tr("إجمالي العناصر", "Total items"),
                Qty(r.Lines.Sum(x => x.Quantity)), false, null, false, "COUNT"));
            rows.Add(LabelValue(Tr("الإجمالي قبل الخصم والضريبة",
                "Subtotal before discount and VAT"), Cur(r.Subtotal, o), false, null, false, "SUBTOTAL"));
            // The discount row appears only when the discount is positive, and fiscal data shows
            // it even if ShowDiscount is off.
            if (r.DiscountTotal > 0 && (fiscal is not null || o.ShowDiscount)) rows.Add(LabelValue(Tr(
                "إجمالي الخصم", "Total discount"), Cur(r.DiscountTotal, o), false, null, false, "DISCOUNT"));
            // The net amount is derived as GrandTotal − TaxTotal, not taken from the subtotal.
            rows.Add(LabelValue(Tr("الصافي قبل الضريبة",
                "Net before VAT"), Cur(r.GrandTotal - r.TaxTotal, o), false, null, false, "NET"));
            if (taxInvoice)
            {
                // A rate is appended only when the taxed lines share exactly one distinct rate.
                // The "0.##" format turns 15 into "(15%)" and 7.5 into "(7.5%)". Mixed rates, or
                // no taxed lines, give no rate text.
                var rates = r.Lines.Where(x => x.Tax > 0).Select(x => x.TaxRate).Distinct().ToArray();
                var rateText = rates.Length == 1 ? " (" +
                    rates[0].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%)" : "";
                rows.Add(LabelValue(Tr("ضريبة القيمة المضافة", "VAT") + rateText, Cur(r.TaxTotal, o),
                    false, null, false, "TAX"));
            }
            // The sections layout puts the VAT note on a second line to fit its narrower label.
            var totalLabel = taxInvoice
                ? (sections ? Tr("الإجمالي\n(شامل الضريبة)", "Total\n(incl. VAT)")
                    : Tr("الإجمالي شامل الضريبة", "Total incl. VAT"))
                : Tr("الإجمالي", "Total");
            // The label font is capped at 30 with sections or 28 without, even if TotalSize is
            // larger.
            rows.Add(new("", layout.TotalSize, true, Align.Start, Decoration.None, new[]
            {
                new Cell(totalLabel, 2, Align.Start, null,
                    Math.Min(layout.TotalSize, sections ? 30 : 28), "TOTAL_LABEL"),
                new Cell(Cur(r.GrandTotal, o), 1.8, Align.End, null, null,
                    "TOTAL_VALUE")
            }, true, null, false, "BODY"));
            // Returns never list payments here, even with the PAYMENTS token.
            if (visibility.Contains("PAYMENTS") &&
                !ReturnPaymentPresentation.IsReturn(r))
            {
                if (sections)
                    rows.Add(SectionHeading("معلومات الدفع", "Payment information", "PAYMENTS_HEADER"));
                foreach (var payment in r.Payments)
                    rows.Add(LabelValue(ReceiptPaymentLabel.WithProvider(payment,
                        Payment(payment.Method, english)),
                        Cur(payment.Amount, o), true, null, false, "PAYMENT"));
                // Amounts paid on credit are summed. The paid-at-issue amount is the grand total
                // minus that sum; for example, a total of 200 with 80 on credit shows 120 paid and
                // 80 on credit.
                var credit = r.Payments.Where(x => x.Method == PaymentMethod.Credit).Sum(x => x.Amount);
                if (credit > 0)
                {
                    rows.Add(LabelValue(Tr("المدفوع عند الإصدار", "Paid at issue"),
                        Cur(r.GrandTotal - credit, o), false, null, false, "PAYMENT"));
                    rows.Add(LabelValue(Tr("المستحق الآجل عند الإصدار", "Credit at issue"),
                        Cur(credit, o), true, null, false, "PAYMENT"));
                }
            }
            if (o.ShowNotes && !string.IsNullOrWhiteSpace(r.Notes))
                rows.Add(new(Tr("ملاحظات: ", "Notes: ") + r.Notes, 20, false,
                    Align.Start, Decoration.None, null, false, null, false,
                    "NOTES"));
            rows.Add(divider);
            // The return policy shares the FOOTER token with the footer text and gets its own
            // heading row.
            if (visibility.Contains("FOOTER") &&
                !string.IsNullOrWhiteSpace(o.ReturnPolicy))
            {
                rows.Add(SectionHeading("سياسة الاستبدال والاسترجاع",
                    "Exchange and return policy", "POLICY_HEADER"));
                rows.Add(new(o.ReturnPolicy, 21, false, Align.Center, Decoration.None,
                    null, false, null, false, "POLICY"));
            }
            if (visibility.Contains("FOOTER") && !string.IsNullOrWhiteSpace(o.Footer))
                rows.Add(new(o.Footer, 21, false, Align.Center, Decoration.None,
                    null, false, null, false, "FOOTER"));
            if (visibility.Contains("PHONE") && !string.IsNullOrWhiteSpace(o.Phone))
                rows.Add(new(Tr("هاتف: ", "Phone: ") + o.Phone, 23, false, Align.Center,
                    Decoration.None, null, false, null, false, "PHONE"));
            // When a QR payload is present, the QR row is always the last row, after the phone
            // line.
            if (!string.IsNullOrWhiteSpace(fiscal?.QrPayload))
                rows.Add(new("", 22, false, Align.Start, Decoration.None, null, false,
                    fiscal.QrPayload, false, "BODY"));
            return rows;

            // The receipt language picks one of the two texts.
            string Tr(string ar, string en) => english ? en : ar;

            // A label and its amount on one line; the keys of the two cells end in _LABEL and
            // _VALUE so each can be styled on its own.
            Row LabelValue(string label, string value, bool bold, string? role, bool shaded, string key) =>
                new("", 20, bold, Align.Start, Decoration.None, new[]
                {
                    new Cell(label, 2, Align.Start, Key: key + "_LABEL"),
                    new Cell(value, 1.2, Align.End, Key: key + "_VALUE")
                }, shaded, null, false, key, null, 0, role);

            // A shaded section heading of the sections layout.
            Row SectionHeading(string ar, string en, string key) =>
                new(Tr(ar, en), 21, true, Align.Center, Decoration.None, null, true, null, false, key);
        }
    }
}
