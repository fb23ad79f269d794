/*
 * Turns a SaleReceipt and its print options into a WPF FlowDocument for a thermal roll, a kitchen
 * ticket or an A4 page, and can send it to DocumentOutput for printing. Create is the entry point.
 * It blocks uncleared standard invoices, then resolves a saved or unsaved design and routes to one
 * of four renderers: the free-form designer, the A4 tax layout, the Android-style thermal
 * renderer, or the built-in line-by-line layout inside CreateForm. CreateA4Tax first gathers its
 * content into keyed sections. It then emits them in the design's section order, with custom
 * blocks, absolutely positioned zones and letterhead images placed between them. Paragraphs built
 * through P can carry field keys for later lookup, and ThermalClarity is applied to every result.
 */
using QRCoder;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SELVOBEX.POS.Desktop;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Holds no fields of its own, so each call builds a fresh document from its arguments and the
/// static helpers it calls.
/// </summary>
internal static class ReceiptPrinter
{
    // Only a logo with no QR/ZATCA payload may use the footer logo; fiscal layouts keep their legal QR.
    internal static void AppendFooterLogo(
        FlowDocument document,
        SaleReceipt receipt,
        ReceiptPrintOptions options)
    {
        // A receipt with no Fiscal counts as having no QR, because the null-conditional yields
        // null and IsNullOrWhiteSpace treats it as blank.
        if (!options.ShowFooterLogoWhenNoQr || !string.IsNullOrWhiteSpace(receipt.Fiscal?.QrPayload))
        {
            return;
        }

        // When the footer logo path cannot be loaded, Load returns null and the receipt is left
        // without a footer logo rather than failing.
        var logo = MediaStore.Load(options.FooterLogoPath, 320);
        if (logo is null)
        {
            return;
        }

        // Computes the printable width between the page paddings; Math.Max keeps it at least 1
        // when padding exceeds the page. For a 302-wide page with 15 on each side this gives 272,
        // so the image starts at Width = min(220, 272) = 220 before scaling.
        var width = Math.Max(1, document.PageWidth - document.PagePadding.Left - document.PagePadding.Right);
        var image = new Image
        {
            Name = "ReceiptFooterLogo",
            Source = logo,
            Width = Math.Min(220, width),
            Height = 80,
            Stretch = Stretch.Uniform
        };
        // The footer scale percent is applied with the printable width passed in as the limit, so
        // a large percentage cannot push the logo past the page edge.
        ReceiptLogoSizing.Apply(image, options.FooterLogoScalePercent, width);

        document.Blocks.Add(new BlockUIContainer(image)
        {
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        });
    }

    // ZATCA: never print or hand a standard invoice over before it is cleared.
    internal static void RequireCleared(SaleReceipt receipt)
    {
        // The comparison with true is needed because the null-conditional makes the value
        // nullable; a receipt without Fiscal, or with the flag false, passes straight through.
        if (receipt.Fiscal?.AwaitingClearance == true)
        {
            // The message text is picked by UiLanguage.T from the Arabic and English pair. Because
            // this throws before any block is built, callers of Create must catch
            // InvalidOperationException to show it.
            throw new InvalidOperationException(UiLanguage.T(
                "فاتورة ضريبية قياسية للشركات بانتظار اعتماد الهيئة؛ لا تُطبع ولا تُسلَّم للمشتري قبل الاعتماد. تأكد من الاتصال، ثم اطبعها من الفواتير السابقة بعد اعتمادها.",
                "Standard (B2B) tax invoice awaiting authority clearance; do not print or hand it over before clearance. Check the connection, then print it from the invoice history once cleared."));
        }
    }

    /// <summary>
    /// Kitchen tickets come straight from CreateForm. Customer documents are also passed through
    /// ReturnPaymentPresentation, whose language is the unsaved design's, then the saved template
    /// design's, then the language argument.
    /// </summary>
    internal static FlowDocument Create(SaleReceipt receipt, ReceiptPrintOptions options, string language = "ar", bool kitchen = false, ReceiptLayoutSettings? layout = null,
        bool reprint = false, ReceiptDesign? unsavedDesign = null, ReceiptPurchaseInfo? purchase = null)
    {
        var flow = kitchen ? CreateForm(receipt, options, language, true, layout, reprint, unsavedDesign, purchase)
            : ReturnPaymentPresentation.Append(CreateForm(receipt, options, language, false, layout, reprint, unsavedDesign, purchase),
                receipt, unsavedDesign?.Language ?? ReceiptDesigns.Find(options.Template)?.Language ?? language, purchase);
        // Every path, including A4, free designs and kitchen tickets, ends here, so ThermalClarity
        // sees the final document.
        return ThermalClarity.Apply(flow, options.ThermalClarity);
    }

    /// <summary>
    /// Works out the effective design, layout, options and language, returns early from the
    /// specialised renderers, and otherwise builds a paragraph-and-table document itself using the
    /// local helpers defined at its end.
    /// </summary>
    private static FlowDocument CreateForm(SaleReceipt receipt, ReceiptPrintOptions options, string language, bool kitchen, ReceiptLayoutSettings? layout,
        bool reprint = false, ReceiptDesign? unsavedDesign = null, ReceiptPurchaseInfo? purchase = null)
    {
        if (!kitchen)
        {
            // Kitchen tickets skip the clearance check, so a kitchen order can still print while
            // its invoice waits for clearance.
            RequireCleared(receipt);
        }
        // Kitchen tickets never use a design; otherwise an unsaved design being previewed wins
        // over the saved design looked up by template code.
        var design = kitchen ? null : unsavedDesign ?? ReceiptDesigns.Find(options.Template);
        // Design settings are merged into the options before any later branch reads them, so the
        // later overrides in this method win over the design.
        options = ReceiptDesigns.Apply(options, design);
        if (kitchen)
        {
            // Item-level discounts are never shown on kitchen output.
            options = options with { ShowItemDiscount = false };
        }
        // A free design renders itself only if the receipt is non-fiscal or the design contains
        // every field that ReceiptFreeDesign.Missing requires for this receipt.
        if (design?.Mode == "FREE" && (receipt.Fiscal is null || ReceiptFreeDesign.Missing(design, receipt).Count == 0))
        {
            return ReceiptFreeDesign.Create(receipt, options, design, purchase);
        }
        if (design?.Mode == "FREE")
        {
            // A free design that lacks required fiscal fields falls back to its base template.
            // Paper becomes A4 for an A4 design; if the current paper is A4 but the design is not,
            // it switches to the design's roll; otherwise it stays as it is. For example, paper
            // "A4" with a non-A4 design whose Roll is "80mm" becomes "80mm".
            options = options with { Template = design.BaseTemplate, PaperSize = design.A4 ? "A4" : options.PaperSize == "A4" ? design.Roll : options.PaperSize };
            // Clearing layout and design here makes the built-in renderers below handle the
            // fallback, as if no design had been chosen.
            layout = null;
            design = null;
        }
        // A thermal design supplies its own layout, and the language is forced to "en" or "ar"; a
        // design set to "both" prints with Arabic labels here, while ThermalLayoutOf turns on
        // bilingual items for it.
        if (design is not null && !design.A4)
        {
            layout = ThermalLayoutOf(design);
            language = design.Language == "en" ? "en" : "ar";
        }
        else if (design is { A4: true } && options.PaperSize == "A4")
        {
            // An A4 design on A4 paper ignores thermal layouts; its logo shows only if both the
            // options and the design allow it, and its scale percents replace the option values.
            layout = null;
            options = options with { ShowLogo = options.ShowLogo && !design.HideLogo, LogoScalePercent = design.LogoScalePercent, FooterLogoScalePercent = design.FooterLogoScalePercent };
        }
        // A layout whose effective element list has no LOGO entry hides the header logo even when
        // the options enable it.
        if (layout is not null && !layout.Effective().Contains("LOGO"))
        {
            options = options with { ShowLogo = false };
        }
        if (layout is not null)
        {
            // Scale percents are clamped to 25–200, so a stored 300 prints at 200 and a stored 0
            // prints at 25.
            options = options with { LogoScalePercent = Math.Clamp(layout.LogoScalePercent, 25, 200), FooterLogoScalePercent = Math.Clamp(layout.FooterLogoScalePercent, 25, 200) };
        }
        // Only a non-fiscal receipt with zero tax drops the VAT lines and VAT number; a fiscal
        // receipt keeps them even when the tax is zero.
        if (receipt.Fiscal is null && receipt.TaxTotal == 0)
        {
            options = options with { ShowTax = false, ShowTaxNumber = false };
        }
        if (!kitchen)
        {
            if (options.PaperSize == "A4")
            {
                // An A4 design always goes to the A4 tax layout under its base template, and the
                // language comes from the design instead of the argument.
                if (design is { A4: true }) return CreateA4Tax(receipt, options with { Template = design.BaseTemplate }, design);
                // Without a design, A4 output uses the tax layout for A4Tax* templates or any
                // fiscal receipt; other A4 templates on a non-fiscal receipt fall through to the
                // generic layout below with a 793-wide page.
                if (options.Template.StartsWith("A4Tax", StringComparison.Ordinal) || receipt.Fiscal is not null)
                {
                    return CreateA4Tax(receipt, options, null, language);
                }
            }
            else
            {
                // Every non-kitchen thermal document returns from this branch. The generic code
                // after this block therefore runs only for kitchen tickets and for non-fiscal A4
                // receipts whose template does not start with A4Tax.
                var template = design is { A4: false } ? design.BaseTemplate : AndroidReceipt.Normalize(options.Template);
                var receiptLayout = layout ?? ReceiptLayoutSettings.Defaults(template);
                if (language == "both")
                {
                    // Language "both" turns on bilingual item names in the layout, while the
                    // renderer still gets english false and so keeps Arabic labels.
                    receiptLayout = receiptLayout with { BilingualItems = true };
                }
                return AndroidReceipt.Create(receipt, options, receiptLayout, template, language == "en", reprint, design is { A4: false } ? design : null);
            }
        }
        // Only "en" switches to English labels and left-to-right flow; "both" and any other value
        // render as Arabic here.
        var english = language == "en";
        var fiscalDocument = receipt.Fiscal is not null && !kitchen;
        // Page widths are in WPF units of 1/96 inch: 58 mm paper gives 219, A4 gives 793 (about
        // 210 mm), and any other size falls back to 302, which is about 80 mm.
        var width = options.PaperSize == "58mm" ? 219.0 : options.PaperSize == "A4" ? 793.0 : 302.0;
        var margin = options.PaperSize == "A4" ? 35.0 : options.PaperSize == "58mm" ? 12.0 : 15;
        // The document language stays en-US whatever the text direction, while flow direction
        // follows english. Font size is 9 for Compact, 10 on 58 mm paper, and 12 otherwise.
        var doc = new FlowDocument
        {
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"),
            FlowDirection = english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            FontFamily = MoneyTypography.Font,
            FontSize = options.Template == "Compact" ? 9 : options.PaperSize == "58mm" ? 10 : 12,
            PagePadding = new Thickness(margin, options.PaperSize == "A4" ? 35 : 10, margin, options.PaperSize == "A4" ? 35 : 10),
            PageWidth = width,
            ColumnWidth = width
        };
        // Since the left and right padding both equal margin, width - 2 * margin is the printable
        // width, and it is used as both the logo's MaxWidth and the scaling limit. The height
        // comes from LogoSize, defaulting to 65.
        if (options.ShowLogo && MediaStore.Load(options.LogoPath, 320) is { } logo)
            {
                doc.Blocks.Add(new BlockUIContainer(ReceiptLogoSizing.Apply(new Image
                {
                    Name = "ReceiptHeaderLogo",
                    Source = logo,
                    Height = options.LogoSize switch { "Small" => 45, "Large" => 95, _ => 65 },
                    MaxWidth = width - 2 * margin,
                    Stretch = Stretch.Uniform
                }, options.LogoScalePercent, width - 2 * margin))
                { TextAlignment = TextAlignment.Center });
            }
        // The bilingual kitchen ticket is a separate short form that returns early: invoice and
        // order numbers, then each item in both languages with its modifiers, with no table,
        // totals or header lines.
        if (kitchen && options.Template == "KitchenBilingual")
        {
            Line("رقم الفاتورة / Invoice: " + receipt.InvoiceNumber, true);
            if (options.ShowOrderNumber) Line("رقم الطلب / Order: " + (receipt.OrderNumber?.ToString(CultureInfo.InvariantCulture) ?? "—"), true);
            foreach (var line in receipt.Lines)
            {
                Line(line.ProductName, true);
                // Appending item fields to an empty name leaves only the extra fields; after
                // trimming, the meta line prints only if something was added.
                var meta = ReceiptItemFields.Append("", line, options, english, false).Trim();
                if (meta.Length > 0) Line(meta);
                if (!string.IsNullOrWhiteSpace(line.ProductNameEn)) Line(line.ProductNameEn, true);
                if (string.IsNullOrWhiteSpace(line.ModifiersJson)) continue;
                // Modifiers are stored as JSON and bound to PrintedModifier; a JSON null gives an
                // empty list, while malformed JSON makes System.Text.Json throw and aborts the
                // document.
                foreach (var modifier in JsonSerializer.Deserialize<List<PrintedModifier>>(line.ModifiersJson) ?? [])
                {
                    Line("+ " + modifier.NameAr);
                    if (!string.IsNullOrWhiteSpace(modifier.NameEn)) Line("+ " + modifier.NameEn);
                }
            }
            return doc;
        }
        // Setting the document weight matters because Line uses doc.FontWeight for non-bold lines,
        // so BoldText turns every plain line semi-bold.
        if (options.BoldText) doc.FontWeight = FontWeights.SemiBold;
        // These template flags are all false for kitchen tickets, so kitchen output never uses the
        // retail, service or tabular row styles.
        var tabular = !kitchen && options.Template is "Tabular" or "A4Professional";
        var retailRows = !kitchen && options.Template == "Retail";
        var serviceRows = !kitchen && options.Template == "Services";
        if (!kitchen && receipt.Fiscal is { } fiscal)
        {
            // Tax-compliant thermal output: legal identity and required VAT fields are mandatory.
            options = options with
            {
                CompanyName = fiscal.Seller.NameAr, Address = fiscal.Seller.Address, TaxNumber = fiscal.Seller.VatNumber,
                ShowAddress = true, ShowTaxNumber = true, ShowCustomer = true, ShowDiscount = true, ShowTax = true
            };
        }
        // The company name always opens the document as a centered bold line.
        Line(
            options.CompanyName + (english && receipt.Fiscal is { Seller.NameEn: not null } k && !string.IsNullOrWhiteSpace(k.Seller.NameEn) ? "\n" + k.Seller.NameEn : ""),
            true, true);
        // Purchase documents get internal-copy titles. Other kinds are titled by DocumentKind, and
        // any kitchen ticket is titled as a kitchen order whatever its kind.
        if (receipt.DocumentKind is "PurchaseInvoice" or "PurchaseReturn")
            Line(receipt.DocumentKind == "PurchaseReturn" ? Bi("مرتجع مشتريات — نسخة داخلية", "Purchase return — internal copy") : Bi("نسخة مشتريات داخلية", "Internal purchase copy"), true, true);
        else
            Line(kitchen ? Bi("طلب مطبخ — ليس فاتورة ضريبية", "Kitchen order — not a tax invoice") : receipt.DocumentKind == "DebitNote" ? Bi("إشعار مدين — تصحيح زيادة", "Debit note — value increase") : receipt.DocumentKind == "CreditNote" ? Bi("مرتجع مبيعات — إشعار دائن", "Sales return — Credit note") : receipt.DocumentKind == "Quote" ? Bi("عرض سعر", "Quotation") : receipt.DocumentKind == "PurchaseRequest" ? Bi("طلب شراء", "Purchase request") : receipt.Fiscal is null ? Bi("فاتورة مبيعات", "Sales invoice") : receipt.Fiscal.Type == Domain.Sales.TaxInvoiceType.Simplified ? "فاتورة ضريبية مبسطة / Simplified tax invoice" : "فاتورة ضريبية / Tax invoice", true, true);
        // Address, branch lines and VAT number belong to customer copies only and are never
        // printed on kitchen tickets.
        if (!kitchen && options.ShowAddress) Line(options.Address + "\n" + options.Phone);
        if (!kitchen) foreach (var branch in options.BranchLines(english)) Line(branch.Text, branch.Name, branch.Name);
        if (!kitchen && options.ShowTaxNumber) Line(Bi("الرقم الضريبي: ", "VAT number: ") + options.TaxNumber);
        // Credit and debit notes always name the original invoice, on kitchen output too.
        if (receipt.DocumentKind is "CreditNote" or "DebitNote") Line("الفاتورة الأصلية / Original invoice: " + receipt.OriginalInvoiceNumber);
        // Kitchen tickets show an order number whenever the receipt has one; customer copies show
        // it only when ShowOrderNumber is set. Cafe and Restaurant templates print it as a large
        // centered number (24 on 58 mm, 30 otherwise).
        if ((kitchen || options.ShowOrderNumber) && receipt.OrderNumber is { } order)
        {
            if (options.Template is "Cafe" or "Restaurant")
            {
                doc.Blocks.Add(new Paragraph(new Run(Bi("رقم الطلب", "Order") + " " + order.ToString()))
                {
                    FontSize = options.PaperSize == "58mm" ? 24 : 30,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 6)
                });
            }
            else
            {
                Line(Bi("طلب #", "Order #") + order, true, true);
            }
        }
        // The invoice time is converted by BusinessPeriod.Local and formatted with the invariant
        // culture, so the date digits and separators do not change with the machine's culture.
        Line(Bi("رقم: ", "No: ") + receipt.InvoiceNumber + "\n" + BusinessPeriod.Local(receipt.InvoiceDateUtc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), true);
        // Purchase documents label the counterparty as supplier; a null customer name prints the
        // cash-customer label.
        if (options.ShowCustomer) Line((receipt.DocumentKind is "PurchaseInvoice" or "PurchaseReturn" ? Bi("المورد: ", "Supplier: ") : Bi("العميل: ", "Customer: ")) + (receipt.CustomerName ?? Bi("نقدي", "Cash customer")));
        if (!kitchen && receipt.Fiscal is { } buyerFacts)
        {
            if (!string.IsNullOrWhiteSpace(buyerFacts.BuyerAddress)) Line("عنوان المشتري / Buyer address: " + buyerFacts.BuyerAddress);
            if (!string.IsNullOrWhiteSpace(buyerFacts.BuyerVatNumber)) Line("رقم المشتري الضريبي / Buyer VAT: " + buyerFacts.BuyerVatNumber);
        }
        if (receipt.Fiscal?.SupplyDate is { } supplyDate) Line(Bi("تاريخ التوريد: ", "Supply date: ") + supplyDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (options.ShowCashier) Line((serviceRows ? Bi("مقدم الخدمة: ", "Served by: ") : Bi("الموظف: ", "Cashier: ")) + receipt.CashierName);
        var detailedRows = !kitchen && options.Template == "Detailed";
        var compactRows = !kitchen && options.Template is "Simple" or "Compact";
        var modern = options.Template == "Modern";
        var table = new Table { CellSpacing = 0 };
        // Header sets match the row sets built later: two columns for kitchen, six for Detailed (a
        // hidden discount or VAT keeps an empty column), three for Simple/Compact, and four
        // otherwise.
        string[] headers = kitchen
            ? [serviceRows ? Bi("الخدمة", "Service") : Bi("الصنف", "Item"), Bi("الكمية", "Qty")]
            : detailedRows
                ? [Bi("الصنف", "Item"), Bi("الكمية", "Qty"), Bi("السعر", "Price"), options.ShowDiscount ? Bi("الخصم", "Discount") : "", options.ShowTax ? Bi("الضريبة", "VAT") : "", Bi("الإجمالي", "Total")]
                : compactRows && receipt.Fiscal is null ? [Bi("الصنف", "Item"), Bi("الكمية", "Qty"), Bi("الإجمالي", "Total")]
                : [Bi("الصنف", "Item"), Bi("الكمية", "Qty"), Bi("السعر", "Price"), Bi("الإجمالي", "Total")];
        // One table column is created per header, so every row passed to Data must carry the same
        // number of values.
        foreach (var _ in headers) table.Columns.Add(new());
        var printable = doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right;
        // The item column takes 42% of the printable width when there are more than three columns,
        // otherwise 55%, and the rest is split evenly. On A4 (723 printable) with four columns:
        // item 303.66, and each other column (723 − 303.66) / 3 = 139.78.
        var itemWidth = printable * (headers.Length > 3 ? .42 : .55);
        table.Columns[0].Width = new GridLength(itemWidth);
        for (var c = 1; c < headers.Length; c++) table.Columns[c].Width = new GridLength((printable - itemWidth) / (headers.Length - 1));
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        // The header row is bold, and on the Modern template it is also shaded light gray through
        // the captured modern flag.
        Data(headers, true);
        foreach (var line in receipt.Lines)
        {
            // The English name is used only in English mode and only when it is not blank;
            // otherwise the Arabic product name prints.
            var name = english && !string.IsNullOrWhiteSpace(line.ProductNameEn) ? line.ProductNameEn : line.ProductName;
            // Unit and other item fields are appended, and units are kept only on customer copies
            // of receipts that ReceiptItemFields.KeepsUnit accepts.
            name = ReceiptItemFields.Append(name, line, options, english, ReceiptItemFields.KeepsUnit(receipt) && !kitchen);
            if (!kitchen && receipt.Fiscal is not null) name += $"\nضريبة / VAT {line.TaxRate:0.##}%: {line.Tax:N2}";
            // In English mode the Arabic product name is added below whenever the built name
            // differs from it, which includes when item fields were appended.
            if (!kitchen && english && name != line.ProductName) name += "\n" + line.ProductName;
            if (!string.IsNullOrWhiteSpace(line.ModifiersJson))
            {
                foreach (var modifier in JsonSerializer.Deserialize<List<PrintedModifier>>(line.ModifiersJson) ?? [])
                {
                    // Each modifier goes on its own indented line, with its price on customer
                    // copies and without a price on kitchen tickets.
                    name += "\n + " + (english && !string.IsNullOrWhiteSpace(modifier.NameEn) ? modifier.NameEn : modifier.NameAr) + (kitchen ? "" : $" ({modifier.Price:N2})");
                }
            }
            // A tax exemption reason code and text go under the item on customer copies.
            if (!kitchen && !string.IsNullOrWhiteSpace(line.TaxReasonCode)) name += "\n" + line.TaxReasonCode + ": " + line.TaxReasonText;
            // Line notes always print on kitchen tickets and otherwise only when ShowItemNotes is
            // set.
            if ((kitchen || options.ShowItemNotes) && !string.IsNullOrWhiteSpace(line.LineNote)) name += "\n" + Bi("ملاحظة: ", "Note: ") + line.LineNote;
            // Non-A4 pages without a tabular template print each item as paragraphs; the row table
            // stays unattached in that case.
            if (options.PaperSize != "A4" && !tabular)
            {
                if (retailRows)
                {
                    // Retail packs the item onto one line, for example "Tea   2 × 5.00 = 10.00"
                    // with the currency formatting from Money.
                    Line($"{name}   {line.Quantity:0.####} × {line.UnitPrice:N2} = {Money(line.Total)}");
                }
                else
                {
                    Line(name, true);
                    // Kitchen tickets show the quantity alone; customer copies show quantity ×
                    // unit price = line total.
                    Line(kitchen ? Bi("الكمية: ", "Quantity: ") + line.Quantity.ToString("0.####") : $"{line.Quantity:0.####} × {line.UnitPrice:N2} = {Money(line.Total)}");
                    if (detailedRows)
                    {
                        if (options.ShowDiscount) Line(Bi("الخصم: ", "Discount: ") + line.Discount.ToString("N2"));
                        if (options.ShowTax) Line(Bi("الضريبة: ", "VAT: ") + line.Tax.ToString("N2"));
                    }
                }
            }
            else
            {
                // Each row shape mirrors the matching header set above, so the two conditions must
                // stay in step or cells will fall into the wrong columns.
                Data(kitchen ? [name, line.Quantity.ToString("0.####")]
                    : detailedRows ? [name, line.Quantity.ToString("0.####"), line.UnitPrice.ToString("N2"), options.ShowDiscount ? line.Discount.ToString("N2") : "", options.ShowTax ? line.Tax.ToString("N2") : "", Money(line.Total)]
                    : compactRows && receipt.Fiscal is null ? [name, line.Quantity.ToString("0.####"), Money(line.Total)]
                    : [name, line.Quantity.ToString("0.####"), line.UnitPrice.ToString("N2"), Money(line.Total)], false);
            }
        }
        // The item table is attached only for A4 or tabular output, matching the branch above that
        // filled it instead of writing paragraphs.
        if (options.PaperSize == "A4" || tabular) doc.Blocks.Add(table);
        if (!kitchen)
        {
        Line(Bi("قبل الخصم والضريبة: ", "Subtotal: ") + Money(receipt.Subtotal));
        if (options.ShowDiscount) Line(Bi("الخصم: ", "Discount: ") + Money(receipt.DiscountTotal));
        // The net is computed here as Subtotal − DiscountTotal rather than read from the receipt:
        // 100.00 with a 10.00 discount prints 90.00.
        Line(Bi("الصافي قبل الضريبة: ", "Net before VAT: ") + Money(receipt.Subtotal - receipt.DiscountTotal));
        if (options.ShowTax) Line(Bi("الضريبة: ", "VAT: ") + Money(receipt.TaxTotal));
        Line(Bi("الإجمالي: ", "Total: ") + Money(receipt.GrandTotal), true);
        // Returns skip payment lines because ReturnPaymentPresentation adds its own. English
        // labels use the enum name; Arabic labels come from the switch, where any method not
        // listed falls to the last label.
        if (options.ShowPayments && !ReturnPaymentPresentation.IsReturn(receipt)) foreach (var payment in receipt.Payments) Line(ReceiptPaymentLabel.WithProvider(payment, english ? (payment.Method == Domain.Sales.PaymentMethod.Installment ? "Installments" : payment.Method.ToString()) : payment.Method switch { Domain.Sales.PaymentMethod.Cash => "نقدي", Domain.Sales.PaymentMethod.Card => "شبكة", Domain.Sales.PaymentMethod.Transfer => "تحويل", Domain.Sales.PaymentMethod.Installment => "تقسيط", _ => "آجل" }) + ": " + Money(payment.Amount));
        }
        // Receipt notes always print on kitchen tickets and otherwise only when ShowNotes is set.
        if (!string.IsNullOrWhiteSpace(receipt.Notes) && (kitchen || options.ShowNotes)) Line(Bi("ملاحظات: ", "Notes: ") + receipt.Notes, true);
        if (!kitchen && receipt.Fiscal is { } fiscalReceipt)
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(fiscalReceipt.QrPayload, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            using var stream = new MemoryStream(png.GetGraphic(6));
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
            doc.Blocks.Add(new BlockUIContainer(new Image { Source = image, Width = options.PaperSize == "58mm" ? 125 : 155, Height = options.PaperSize == "58mm" ? 125 : 155, Stretch = Stretch.Uniform }) { TextAlignment = TextAlignment.Center });
        }
        // The footer text and footer logo are customer-copy only and come after the totals, with
        // the logo placed last.
        if (!kitchen && options.ShowFooter) Line(options.Footer, false, true);
        if (!kitchen)
        {
            AppendFooterLogo(doc, receipt, options);
        }
        return doc;

        // Bi returns Arabic unless english is set; in English it pairs both languages for fiscal
        // documents and gives English alone otherwise.
        string Bi(string ar, string en) => english ? (fiscalDocument ? ar + " / " + en : en) : ar;
        // Amounts are formatted N2 under the current culture and then passed to ReceiptMoney with
        // the ShowCurrency flag.
        string Money(decimal value) => ReceiptMoney.Format(value.ToString("N2"), options.ShowCurrency);
        // Every text line is its own paragraph; non-bold lines inherit doc.FontWeight, so they
        // follow BoldText.
        void Line(string text, bool bold = false, bool center = false)
        {
            doc.Blocks.Add(new Paragraph(new Run(text)) { FontWeight = bold ? FontWeights.Bold : doc.FontWeight, TextAlignment = center ? TextAlignment.Center : TextAlignment.Left, Margin = new Thickness(0, 1.5, 0, 1.5) });
        }
        // Rows are added to the captured group, which is created before the first Data call; each
        // value becomes one bottom-ruled cell.
        void Data(IEnumerable<string> values, bool bold = false)
        {
            var row = new TableRow();
            foreach (var value in values)
            {
                row.Cells.Add(new TableCell(new Paragraph(new Run(value)))
                {
                    Padding = new Thickness(2),
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    Background = bold && modern ? Brushes.LightGray : Brushes.White,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }
            group!.Rows.Add(row);
        }
    }

    /// <summary>
    /// Builds a preview or print for a specific design. Paper becomes A4 for an A4 design, the
    /// design's roll for a free thermal design, and otherwise keeps 58 mm or else falls back to 80
    /// mm. For example, current paper "A4" with a non-free thermal design becomes "80mm".
    /// </summary>
    internal static FlowDocument CreateWithDesign(SaleReceipt receipt, ReceiptPrintOptions options, ReceiptDesign design, ReceiptPurchaseInfo? purchase = null) =>
        Create(receipt, options with
        {
            PaperSize = design.A4 ? "A4" : design.Mode == "FREE" ? design.Roll : options.PaperSize == "58mm" ? "58mm" : "80mm",
            Template = ReceiptDesigns.Code(design)
        }, unsavedDesign: design, purchase: purchase);

    /// <summary>
    /// Decodes the design's stored thermal layout against its base template and turns on bilingual
    /// items for designs set to "both".
    /// </summary>
    internal static ReceiptLayoutSettings ThermalLayoutOf(ReceiptDesign design)
    {
        var layout = ReceiptLayoutSettings.Decode(design.ThermalLayout, design.BaseTemplate);
        return design.Language == "both" ? layout with { BilingualItems = true } : layout;
    }

    /// <summary>
    /// Prints a customer copy in Arabic using the template from the options, showing it through
    /// DocumentOutput under the invoice number and the chosen printer.
    /// </summary>
    public static void Print(SaleReceipt receipt, ReceiptPrintOptions options)
    {
        DocumentOutput.Show(Create(receipt, options), receipt.InvoiceNumber, null, options.PrinterName, true, null, null);
    }

    /// <summary>
    /// Shape of the entries in a line's ModifiersJson; under default serializer options, properties
    /// bind by exact name.
    /// </summary>
    private sealed record PrintedModifier(Guid Id, string NameAr, string NameEn, decimal Price);

    /// <summary>
    /// Lays out an A4 invoice in a fixed 721-wide printable area (793 minus 36 on each side).
    /// Content is built into keyed sections first and then emitted in the design's order, which
    /// lets a design reorder, hide, restyle or surround sections.
    /// </summary>
    private static FlowDocument CreateA4Tax(SaleReceipt receipt, ReceiptPrintOptions options, ReceiptDesign? design = null, string? requestedLanguage = null)
    {
        var doc = new FlowDocument
        {
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"),
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = MoneyTypography.Font,
            FontSize = 11,
            PagePadding = new Thickness(36),
            PageWidth = 793,
            ColumnWidth = 793
        };
        // On preprinted paper, the top and bottom space from the design is added to the padding
        // instead of printing letterheads. For example, 20 mm adds about 75.6 units, giving a top
        // padding near 111.6.
        if (design is not null && design.PreprintedPaper)
        {
            doc.PagePadding = new Thickness(36, 36 + Millimetres(design.TopSpaceMm), 36, 36 + Millimetres(design.BottomSpaceMm));
        }
        var mono = options.Template == "A4TaxMono";
        var compact = options.Template == "A4TaxCompact";
        var blue = options.Template == "A4TaxBlue";
        // A non-empty design accent string, parsed by BrushConverter, overrides the template
        // colour; Mono, Blue and the default template each have their own accent, rule and shade
        // colours.
        var accent = design?.Accent is { Length: > 0 } value ? (Brush)new BrushConverter().ConvertFromString(value)!
            : new SolidColorBrush(mono ? Colors.Black : blue ? Color.FromRgb(29, 78, 137) : Color.FromRgb(23, 94, 82));
        var rule = new SolidColorBrush(mono ? Colors.Gray : Color.FromRgb(201, 214, 210));
        var shade = new SolidColorBrush(mono ? Color.FromRgb(241, 241, 241) : blue ? Color.FromRgb(234, 241, 250) : Color.FromRgb(238, 244, 242));
        var fiscal = receipt.Fiscal;
        var seller = fiscal?.Seller;
        // Without a design, only "ar", "en" or "both" are accepted and anything else becomes
        // "both"; with a design, ReceiptDesigns chooses. A fiscal document requested in English
        // alone is raised to "both".
        var language = design is null
            ? requestedLanguage is "ar" or "en" or "both" ? requestedLanguage : "both"
            : ReceiptDesigns.LanguageFor(design, fiscal is not null);
        if (fiscal is not null && language == "en") language = "both";
        // T joins both languages with a slash for inline labels, while Head stacks them on two
        // lines for the narrow item-column headers.
        string T(string ar, string en) => language switch { "ar" => ar, "en" => en, _ => ar + " / " + en };
        string Head(string ar, string en) => language switch { "ar" => ar, "en" => en, _ => ar + "\n" + en };
        var title = receipt.DocumentKind == "PurchaseReturn" ? T("مرتجع مشتريات — نسخة داخلية", "Purchase Return — Internal Copy")
            : receipt.DocumentKind == "PurchaseInvoice" ? T("نسخة مشتريات داخلية", "Internal Purchase Copy")
            : receipt.DocumentKind == "DebitNote" ? T("إشعار مدين — تصحيح زيادة", "Debit Note")
            : receipt.DocumentKind == "CreditNote" ? T("مرتجع مبيعات — إشعار دائن", "Sales Return — Credit Note")
            : fiscal is null ? T("فاتورة مبيعات", "Sales Invoice")
            : fiscal.Type == Domain.Sales.TaxInvoiceType.Simplified ? T("فاتورة ضريبية مبسطة", "Simplified Tax Invoice")
            : T("فاتورة ضريبية", "Tax Invoice");
        // Blocks gathered here are not added to the document until the section loop near the end,
        // so the order in which sections are filled does not decide their printed order.
        var sections = new Dictionary<string, List<Block>>();
        // The logo position defaults to INFO. Each of CENTER, START and INFO is checked once, so
        // at most one header logo prints, and any other value prints none.
        var placement = design?.LogoPlacement ?? "INFO";
        if (placement == "CENTER" && Logo() is { } centeredLogo)
        {
            Section("HEADER").Add(new BlockUIContainer(centeredLogo) { Margin = new Thickness(0, 0, 0, 8) });
        }
        // The two header columns, 430 and 291, add up to the 721 printable width.
        var header = new Table { CellSpacing = 0 };
        header.Columns.Add(new() { Width = new GridLength(430) });
        header.Columns.Add(new() { Width = new GridLength(291) });
        var headerGroup = new TableRowGroup();
        header.RowGroups.Add(headerGroup);
        var headerRow = new TableRow();
        headerGroup.Rows.Add(headerRow);
        var company = new TableCell();
        if (placement == "START" && Logo() is { } startLogo)
        {
            startLogo.HorizontalAlignment = HorizontalAlignment.Left;
            company.Blocks.Add(new BlockUIContainer(startLogo) { Margin = new Thickness(0, 0, 0, 6) });
        }
        // The seller's Arabic name takes priority over the configured company name; English-only
        // output switches to the seller's English name when one exists.
        var companyName = seller?.NameAr ?? options.CompanyName;
        if (language == "en" && !string.IsNullOrWhiteSpace(seller?.NameEn)) companyName = seller.NameEn!;
        company.Blocks.Add(P(companyName, 18, true, TextAlignment.Left, accent, "COMPANY_NAME"));
        if (language == "both" && !string.IsNullOrWhiteSpace(seller?.NameEn))
            company.Blocks.Add(P(seller.NameEn!, 12, true, TextAlignment.Left, accent, "COMPANY_NAME"));
        // The seller address is built from its non-blank parts joined with an Arabic comma, and
        // falls back to seller.Address when every part is blank.
        var address = seller is null ? options.Address
                : string.Join("، ", new[] { seller.Building, seller.Street, seller.District, seller.City, seller.PostalCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (seller is not null && string.IsNullOrWhiteSpace(address)) address = seller.Address;
        if (seller is not null || options.ShowAddress)
            if (!string.IsNullOrWhiteSpace(address)) company.Blocks.Add(P(address, 11));
        // Because && binds tighter than ||, a seller always prints its VAT number, while without a
        // seller the line needs ShowTaxNumber and a non-blank number.
        if (seller is not null || options.ShowTaxNumber && !string.IsNullOrWhiteSpace(options.TaxNumber))
            company.Blocks.Add(P(T("الرقم الضريبي", "VAT No") + ": " + (seller?.VatNumber ?? options.TaxNumber), 11, true, TextAlignment.Left, null, "VAT_NUMBER"));
        if (!string.IsNullOrWhiteSpace(seller?.CommercialRegistration))
            company.Blocks.Add(P(T("السجل التجاري", "CR") + ": " + seller!.CommercialRegistration, 11));
        if (!string.IsNullOrWhiteSpace(options.Phone)) company.Blocks.Add(P(T("الهاتف", "Phone") + ": " + options.Phone, 11));
        foreach (var branch in options.BranchLines(language == "en"))
            company.Blocks.Add(P(branch.Text, branch.Name ? 12 : 11, branch.Name));
        headerRow.Cells.Add(company);
        var documentCell = new TableCell { Background = shade, Padding = new Thickness(12) };
        if (placement == "INFO" && Logo() is { } infoLogo)
        {
            documentCell.Blocks.Add(new BlockUIContainer(infoLogo) { TextAlignment = TextAlignment.Center });
        }
        documentCell.Blocks.Add(P(title, 14, true, TextAlignment.Center, accent, "DOC_TITLE"));
        documentCell.Blocks.Add(P(T("رقم الفاتورة", "No") + ": " + receipt.InvoiceNumber, 11, true, TextAlignment.Left, null, "DOC_NUMBER"));
        documentCell.Blocks.Add(P(T("التاريخ", "Date") + ": " + BusinessPeriod.Local(receipt.InvoiceDateUtc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), 11, false, TextAlignment.Left, null, "DOC_DATE"));
        if (fiscal?.SupplyDate is { } supply) documentCell.Blocks.Add(P(T("تاريخ التوريد", "Supply date") + ": " + supply.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 11));
        if (receipt.DocumentKind is "CreditNote" or "DebitNote") documentCell.Blocks.Add(P(T("الفاتورة الأصلية", "Original") + ": " + receipt.OriginalInvoiceNumber, 11, true, TextAlignment.Left, null, "ORIGINAL_NUMBER"));
        if (options.ShowOrderNumber && receipt.OrderNumber is { } orderNumber) documentCell.Blocks.Add(P(T("رقم الطلب", "Order") + ": " + orderNumber, 11));
        headerRow.Cells.Add(documentCell);
        Section("HEADER").Add(header);
        var customer = new Section { BorderBrush = rule, BorderThickness = new Thickness(1), Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 12) };
        // The customer name falls back to the fiscal buyer's name and then to the cash-customer
        // label; fiscal documents always show it.
        if (fiscal is not null || options.ShowCustomer)
            customer.Blocks.Add(P((receipt.DocumentKind is "PurchaseInvoice" or "PurchaseReturn" ? T("المورد", "Supplier") : T("العميل", "Customer")) + ": " + (receipt.CustomerName ?? fiscal?.Buyer?.Name ?? T("عميل نقدي", "Cash customer")), 11, true));
        if (!string.IsNullOrWhiteSpace(fiscal?.BuyerVatNumber)) customer.Blocks.Add(P(T("الرقم الضريبي للعميل", "Customer VAT") + ": " + fiscal.BuyerVatNumber, 11));
        if (!string.IsNullOrWhiteSpace(fiscal?.BuyerAddress)) customer.Blocks.Add(P(T("العنوان", "Address") + ": " + fiscal.BuyerAddress, 11));
        if (options.ShowCashier && !string.IsNullOrWhiteSpace(receipt.CashierName))
            customer.Blocks.Add(P(T("الموظف", "Employee") + ": " + receipt.CashierName, 11));
        // The customer box is added only if at least one line went into it, so an empty bordered
        // frame never prints.
        if (customer.Blocks.Count > 0) Section("CUSTOMER").Add(customer);
        string[] columnNames =
        [
            "#",
            Head("الوصف", "Description"),
            Head("الكمية", "Qty"),
            Head("سعر الوحدة", "Unit price"),
            Head("الخصم", "Discount"),
            Head("الخاضع للضريبة", "Taxable"),
            Head("النسبة", "Rate"),
            Head("الضريبة", "VAT"),
            Head("الإجمالي", "Total")
        ];
        // The widths are relative weights that happen to sum to 721, and they are rescaled below
        // to whichever columns survive.
        double[] widths = [26, 250, 50, 70, 60, 75, 45, 65, 80];
        // Fiscal documents always keep the discount and VAT columns, whatever the options say.
        var printDiscount = fiscal is not null || options.ShowDiscount;
        var printVat = fiscal is not null || options.ShowTax;
        // Index 4 is the discount column and indexes 5–7 are taxable, rate and VAT. A non-fiscal
        // receipt with VAT hidden keeps columns 0, 1, 2, 3, 4 and 8.
        int[] columns = [.. Enumerable.Range(0, columnNames.Length)
            .Where(i => (i != 4 || printDiscount) &&
                (i is < 5 or > 7 || printVat))];
        var items = new Table { CellSpacing = 0 };
        var widthSum = columns.Sum(c => widths[c]);
        // Surviving widths are scaled to fill 721. With discount and VAT both hidden, the weights
        // sum to 26+250+50+70+80 = 476, so the description gets 250 × 721 / 476 ≈ 378.7.
        foreach (var i in columns) items.Columns.Add(new() { Width = new GridLength(widths[i] * 721.0 / widthSum) });
        var rows = new TableRowGroup();
        items.RowGroups.Add(rows);
        Row(columnNames, true);
        var counter = 0;
        foreach (var line in receipt.Lines)
        {
            // "both" stacks the Arabic and English names when an English name exists; "en" falls
            // back to the Arabic name when the English one is blank.
            var description = language == "ar" ? line.ProductName
                : language == "en" ? (!string.IsNullOrWhiteSpace(line.ProductNameEn) ? line.ProductNameEn : line.ProductName)
                : !string.IsNullOrWhiteSpace(line.ProductNameEn) ? line.ProductName + "\n" + line.ProductNameEn
                : line.ProductName;
            description += string.IsNullOrWhiteSpace(line.TaxReasonCode) ? "" : "\n" + line.TaxReasonCode + ": " + line.TaxReasonText;
            if (options.ShowItemNotes && !string.IsNullOrWhiteSpace(line.LineNote))
                description += "\n" + (language == "en" ? "Note: " : "ملاحظة: ") + line.LineNote;
            description = ReceiptItemFields.Append(
                description,
                line,
                options,
                language == "en",
                ReceiptItemFields.KeepsUnit(receipt));
            // All nine cells are always built and Row picks only the visible indexes from them.
            // Taxable is line Total − Tax: a 115.00 line with 15.00 VAT shows 100.00.
            string[] cells =
            [
                (++counter).ToString(),
                description,
                line.Quantity.ToString("0.####"),
                line.UnitPrice.ToString("N2"),
                line.Discount.ToString("N2"),
                (line.Total - line.Tax).ToString("N2"),
                line.TaxRate.ToString("0.##") + "%",
                line.Tax.ToString("N2"),
                Money(line.Total)
            ];
            Row(cells, false);
        }
        Section("ITEMS").Add(items);
        // The totals box and the QR cell share a 400 + 321 row that again fills the 721 width.
        var totalsTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 14, 0, 0) };
        totalsTable.Columns.Add(new() { Width = new GridLength(400) });
        totalsTable.Columns.Add(new() { Width = new GridLength(321) });
        var totalsGroup = new TableRowGroup();
        totalsTable.RowGroups.Add(totalsGroup);
        var totalsRow = new TableRow();
        totalsGroup.Rows.Add(totalsRow);
        var totals = new TableCell { BorderBrush = accent, BorderThickness = new Thickness(1.5), Padding = new Thickness(12) };
        Total("SUBTOTAL", T("الإجمالي قبل الخصم", "Subtotal"), receipt.Subtotal);
        if (printDiscount) Total("DISCOUNT", T("الخصم", "Discount"), receipt.DiscountTotal);
        if (printVat)
        {
            // The taxable total is derived here as Subtotal − DiscountTotal instead of being read
            // from the receipt.
            Total("TAXABLE", T("الإجمالي قبل الضريبة", "Total before VAT"), receipt.Subtotal - receipt.DiscountTotal);
            Total("VAT_TOTAL", T("إجمالي ضريبة القيمة المضافة", "Total VAT"), receipt.TaxTotal);
        }
        Total("GRAND_TOTAL", T("الإجمالي المستحق", "Total due"), receipt.GrandTotal, strong: true);
        totalsRow.Cells.Add(totals);
        var qr = new TableCell();
        // The QR is drawn from the fiscal payload at error-correction level M, with 6 pixels per
        // module in the PNG. OnLoad caching lets the stream be disposed at the end of this block,
        // and Freeze makes the image read-only.
        if (fiscal is not null)
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(fiscal.QrPayload, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            using var stream = new MemoryStream(png.GetGraphic(6));
            var qrImage = new BitmapImage();
            qrImage.BeginInit(); qrImage.CacheOption = BitmapCacheOption.OnLoad; qrImage.StreamSource = stream; qrImage.EndInit(); qrImage.Freeze();
            var qrBlock = new BlockUIContainer(new Image { Source = qrImage, Width = 150, Height = 150 }) { TextAlignment = TextAlignment.Center };
            // Tagging the QR block with FIELD:QR lets free-design tools find it, just as P tags
            // keyed text fields.
            ReceiptFreeSource.Key(qrBlock, "FIELD:QR");
            qr.Blocks.Add(qrBlock);
        }
        totalsRow.Cells.Add(qr);
        Section("TOTALS").Add(totalsTable);
        // All payments are joined on one line, each with its provider label and amount. Returns
        // are skipped, and any method not listed in the switches is labelled as credit.
        if (options.ShowPayments && receipt.Payments.Count > 0 && !ReturnPaymentPresentation.IsReturn(receipt))
            Section("PAYMENTS").Add(P(T("طريقة الدفع", "Payment") + ": " + string.Join("، ", receipt.Payments.Select(p => ReceiptPaymentLabel.WithProvider(p, T(p.Method switch { Domain.Sales.PaymentMethod.Cash => "نقدي", Domain.Sales.PaymentMethod.Card => "شبكة", Domain.Sales.PaymentMethod.Transfer => "تحويل", Domain.Sales.PaymentMethod.Installment => "تقسيط", _ => "آجل" }, p.Method == Domain.Sales.PaymentMethod.Cash ? "Cash" : p.Method == Domain.Sales.PaymentMethod.Card ? "Card" : p.Method == Domain.Sales.PaymentMethod.Transfer ? "Transfer" : p.Method == Domain.Sales.PaymentMethod.Installment ? "Installments" : "Credit")) + " " + Money(p.Amount)))));
        // Credit and debit notes always print their notes; other documents need ShowNotes.
        if ((options.ShowNotes || receipt.DocumentKind is "CreditNote" or "DebitNote") && !string.IsNullOrWhiteSpace(receipt.Notes))
            Section("NOTES").Add(P(T("ملاحظات", "Notes") + ": " + receipt.Notes));
        if (options.ShowFooter && !string.IsNullOrWhiteSpace(options.Footer))
            Section("FOOTER").Add(P(options.Footer, 11, false, TextAlignment.Center));

        // The top letterhead prints only on plain paper; preprinted paper relies on the extra
        // padding set at the start.
        if (design is not null && !design.PreprintedPaper)
        {
            if (MediaStore.Load(design.LetterheadTop, 1600) is { } top)
            {
                doc.Blocks.Add(Letterhead(top, new Thickness(0, 0, 0, 10)));
            }
        }
        // The final order is: top letterhead, header zone, TOP blocks, each section followed by
        // its AFTER_ blocks, footer logo, BOTTOM blocks, footer zone, and bottom letterhead.
        AddZone(doc, design, "HEADER_ZONE", rule, shade);
        AddBlocks(doc, design, "TOP", rule, shade);
        // Without a design, every A4 section is visible in the default order at 100% size with no
        // alignment override.
        var sectionOrder = design?.Sections ?? [.. ReceiptDesigns.A4Sections.Select(x => new ReceiptDesignSection(x, true, "", 100))];
        foreach (var setting in sectionOrder)
        {
            // A hidden or empty section still gets the custom blocks anchored after it, so those
            // blocks stay where the designer placed them.
            if (setting.Visible && sections.TryGetValue(setting.Key, out var block))
            {
                foreach (var item in block)
                {
                    Style(item, setting);
                    // The section tag replaces any Tag already on the block, so later code can
                    // tell which section each top-level block came from.
                    item.Tag = "SECTION:" + setting.Key;
                    doc.Blocks.Add(item);
                }
            }
            AddBlocks(doc, design, "AFTER_" + setting.Key, rule, shade);
        }
        AppendFooterLogo(doc, receipt, options);
        AddBlocks(doc, design, "BOTTOM", rule, shade);
        AddZone(doc, design, "FOOTER_ZONE", rule, shade);
        if (design is not null && !design.PreprintedPaper)
        {
            if (MediaStore.Load(design.LetterheadBottom, 1600) is { } bottom)
            {
                doc.Blocks.Add(Letterhead(bottom, new Thickness(0, 12, 0, 0)));
            }
        }
        return doc;

        string Money(decimal amount) => ReceiptMoney.Format(amount.ToString("N2"), options.ShowCurrency);

        // Creates a section's block list the first time it is requested, so sections that received
        // no content never appear in the dictionary and are skipped.
        List<Block> Section(string key)
        {
            if (!sections.TryGetValue(key, out var blocks))
            {
                sections[key] = blocks = [];
            }
            return blocks;
        }

        // A new Image is built on every call because one element can have only one parent; each
        // placement check then holds its own instance.
        Image? Logo()
        {
            if (!options.ShowLogo || MediaStore.Load(options.LogoPath, 320) is not { } logo)
            {
                return null;
            }
            var image = new Image
            {
                Name = "ReceiptHeaderLogo",
                Source = logo,
                Height = options.LogoSize switch { "Small" => 42, "Large" => 85, _ => 60 },
                MaxWidth = 250,
                Stretch = Stretch.Uniform
            };
            return ReceiptLogoSizing.Apply(image, options.LogoScalePercent, 250);
        }

        // Only the indexes in columns are turned into cells, so values must always hold all nine
        // entries, and header and body rows stay aligned.
        void Row(string[] values, bool isHeader)
        {
            var row = new TableRow();
            foreach (var c in columns)
            {
                // Header cells use white bold text on the accent colour; the compact template
                // shrinks both the font and the vertical padding.
                row.Cells.Add(new TableCell(P(values[c], compact ? 9 : isHeader ? 10 : 11, isHeader, TextAlignment.Center, isHeader ? Brushes.White : null))
                {
                    Padding = new Thickness(3, compact ? 2 : 4, 3, compact ? 2 : 4),
                    Background = isHeader ? accent : Brushes.White,
                    BorderBrush = rule,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }
            rows.Rows.Add(row);
        }

        void Total(string key, string label, decimal amount, bool strong = false)
        {
            totals.Blocks.Add(P(label + ": " + Money(amount), strong ? 14 : 11, strong, TextAlignment.Left, strong ? accent : null, key));
        }
    }
    /// <summary>
    /// Converts millimetres to WPF units at 96 per inch and 25.4 mm per inch, so 10 mm gives about
    /// 37.8.
    /// </summary>
    private static double Millimetres(int mm) => mm * 96d / 25.4;

    /// <summary>
    /// Letterheads are scaled to the full 721 printable width, keeping their aspect ratio.
    /// </summary>
    private static BlockUIContainer Letterhead(BitmapSource image, Thickness margin)
    {
        return new BlockUIContainer(new Image { Source = image, Width = 721, Stretch = Stretch.Uniform })
        {
            Margin = margin,
            Tag = "LETTERHEAD"
        };
    }

    /// <summary>
    /// END maps to a fixed right alignment, and any other value, including blank, maps to left.
    /// </summary>
    private static TextAlignment Alignment(string align) => align switch
    {
        "CENTER" => TextAlignment.Center,
        "END" => TextAlignment.Right,
        _ => TextAlignment.Left
    };

    private static HorizontalAlignment Horizontal(string align) => align switch
    {
        "CENTER" => HorizontalAlignment.Center,
        "END" => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Left
    };

    /// <summary>
    /// Applies a section's font percent and alignment to every paragraph reachable through nested
    /// Sections and Table cells; blocks such as BlockUIContainer are not entered.
    /// </summary>
    private static void Style(Block block, ReceiptDesignSection section)
    {
        IEnumerable<Block> Walk(Block item)
        {
            if (item is Section s)
            {
                return new[] { item }.Concat(s.Blocks.SelectMany(Walk));
            }
            if (item is Table t)
            {
                return new[] { item }.Concat(t.RowGroups.SelectMany(x => x.Rows)
                    .SelectMany(x => x.Cells)
                    .SelectMany(x => x.Blocks)
                    .SelectMany(Walk));
            }
            return [item];
        }

        var scale = section.FontPercent / 100d;
        foreach (var paragraph in Walk(block).OfType<Paragraph>())
        {
            // Sizes are left alone when the scale is within 0.001 of 100%, so the default setting
            // never touches font sizes.
            if (Math.Abs(scale - 1) > .001)
            {
                paragraph.FontSize *= scale;
            }
            // Alignment is not applied when the section's root is a Table, so the header and
            // totals tables keep their per-cell alignment, while Section roots such as the
            // customer box are realigned.
            if (section.Align.Length > 0 && block is not Table)
            {
                paragraph.TextAlignment = Alignment(section.Align);
            }
        }
    }

    /// <summary>
    /// Adds every custom block anchored at the given anchor in list order, each wrapped in its own
    /// Section tagged with the block id; it does nothing without a design.
    /// </summary>
    private static void AddBlocks(FlowDocument doc, ReceiptDesign? design, string anchor,
        Brush? line, Brush? shade)
    {
        if (design is null)
        {
            return;
        }
        foreach (var item in design.Blocks.Where(x => x.Anchor == anchor))
        {
            Block block;
            if (item.Kind == "IMAGE")
            {
                // Images are decoded at twice their display width but never below 320; a missing
                // image is skipped without a placeholder.
                var image = MediaStore.Load(item.ImagePath, Math.Max(320, item.ImageWidth * 2));
                if (image is null)
                {
                    continue;
                }
                block = new BlockUIContainer(new Image
                {
                    Source = image,
                    Width = item.ImageWidth,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = Horizontal(item.Align)
                });
            }
            else if (item.Kind == "SIGNATURES")
            {
                var labels = ReceiptDesigns.SignatureLabels(item);
                // Signature blocks become a single-row table, one spaced column per label, with
                // tall top padding that leaves room to sign above a rule.
                var table = new Table { CellSpacing = 18 };
                foreach (var _ in labels) table.Columns.Add(new());
                var group = new TableRowGroup();
                var row = new TableRow();
                group.Rows.Add(row);
                table.RowGroups.Add(group);
                foreach (var label in labels)
                {
                    var text = new Paragraph(new Run(label))
                    {
                        TextAlignment = TextAlignment.Center,
                        FontSize = item.FontSize,
                        FontWeight = item.Bold ? FontWeights.Bold : FontWeights.Normal,
                        Margin = new Thickness(0)
                    };
                    row.Cells.Add(new TableCell(text)
                    {
                        Padding = new Thickness(0, 46, 0, 4),
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(0)
                    }.WithTopRule());
                }
                block = table;
            }
            else
            {
                var section = new Section();
                // Carriage returns are removed first, so CRLF text splits on the line feeds alone,
                // giving one paragraph per line.
                foreach (var text in item.Text.Replace("\r", "").Split('\n'))
                {
                    section.Blocks.Add(new Paragraph(new Run(text))
                    {
                        FontSize = item.FontSize,
                        FontWeight = item.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextAlignment = Alignment(item.Align),
                        Margin = new Thickness(0, 1, 0, 1)
                    });
                }
                block = section;
            }

            var wrapper = new Section(block)
            {
                Margin = new Thickness(0, 8, 0, 8),
                Tag = "BLOCK:" + item.Id
            };
            // Border and shade share the same padding of 8, set only once when both are on.
            if (item.Border)
            {
                wrapper.BorderBrush = line;
                wrapper.BorderThickness = new Thickness(1);
                wrapper.Padding = new Thickness(8);
            }
            if (item.Shade)
            {
                wrapper.Background = shade;
                if (!item.Border)
                {
                    wrapper.Padding = new Thickness(8);
                }
            }
            doc.Blocks.Add(wrapper);
        }
    }

    /// <summary>
    /// Builds an absolutely positioned zone: each block sits at its X and Y on a 721-wide canvas,
    /// which is wrapped as one document block; it returns early when no block uses this anchor.
    /// </summary>
    private static void AddZone(FlowDocument doc, ReceiptDesign? design, string anchor,
        Brush? line, Brush? shade)
    {
        if (design is null || design.Blocks.All(x => x.Anchor != anchor))
        {
            return;
        }
        var canvas = new Canvas { Width = 721, Tag = "ZONE:" + anchor, ClipToBounds = true };
        var height = 20.0;
        foreach (var item in design.Blocks.Where(x => x.Anchor == anchor))
        {
            var element = ZoneElement(item, line, shade);
            if (element is null)
            {
                continue;
            }
            element.Tag = "BLOCK:" + item.Id;
            // Each element may extend only to the right edge, but at least 20 wide; an X of 710
            // still gets 20 and is then clipped by the canvas.
            element.MaxWidth = Math.Max(20, 721 - item.X);
            // Measuring is needed so DesiredSize is known before layout, which the height
            // calculation below relies on.
            element.Measure(new Size(element.MaxWidth, double.PositiveInfinity));
            Canvas.SetLeft(element, item.X);
            Canvas.SetTop(element, item.Y);
            canvas.Children.Add(element);
            // The canvas grows to the lowest element plus 4: a block at Y 100 measuring 30 tall
            // gives a height of 134, and the minimum is 20.
            height = Math.Max(height, item.Y + element.DesiredSize.Height + 4);
        }
        // The zone height is capped at 460, and ClipToBounds hides anything placed lower.
        canvas.Height = Math.Min(460, height);
        doc.Blocks.Add(new BlockUIContainer(canvas) { Margin = new Thickness(0, 4, 0, 8), Tag = "ZONE:" + anchor });
    }

    /// <summary>
    /// Builds the free-standing element for one positioned block: an image, a row of signature
    /// boxes, or wrapped text with an optional border and shade. It returns null when the image
    /// cannot be loaded.
    /// </summary>
    internal static FrameworkElement? ZoneElement(ReceiptDesignBlock block, Brush? line, Brush? shade)
    {
        var weight = block.Bold ? FontWeights.Bold : FontWeights.Normal;
        if (block.Kind == "IMAGE")
        {
            var image = MediaStore.Load(block.ImagePath, Math.Max(320, block.ImageWidth * 2));
            return image is null ? null : new Image { Source = image, Width = block.ImageWidth, Stretch = Stretch.Uniform };
        }
        if (block.Kind == "SIGNATURES")
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var label in ReceiptDesigns.SignatureLabels(block))
            {
                // Each signature box is 150 wide: a 40-tall blank, then a black rule, then the
                // centred label.
                var cell = new StackPanel { Width = 150, Margin = new Thickness(0, 0, 24, 0) };
                cell.Children.Add(new Border { Height = 40 });
                cell.Children.Add(new Border
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(8, 0, 8, 3)
                });
                cell.Children.Add(new TextBlock
                {
                    Text = label,
                    TextAlignment = TextAlignment.Center,
                    FontSize = block.FontSize,
                    FontWeight = weight
                });
                panel.Children.Add(cell);
            }
            return panel;
        }
        var text = new TextBlock
        {
            Text = block.Text.Replace("\r", ""),
            FontSize = block.FontSize,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = Alignment(block.Align)
        };
        // Plain text with neither border nor shade is returned without a wrapping Border.
        if (!block.Border && !block.Shade)
        {
            return text;
        }
        return new Border
        {
            Child = text,
            BorderBrush = block.Border ? line : null,
            BorderThickness = block.Border ? new Thickness(1) : new Thickness(0),
            Background = block.Shade ? shade : null,
            Padding = new Thickness(8)
        };
    }

    /// <summary>
    /// Puts a thin black rule above the cell's first block, using a 1-unit paragraph with a bottom
    /// border; it relies on the cell already holding its label paragraph.
    /// </summary>
    private static TableCell WithTopRule(this TableCell cell)
    {
        var blocks = cell.Blocks;
        var first = cell.Blocks.FirstBlock;
        blocks.InsertBefore(first, new Paragraph
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(10, 0, 10, 4),
            FontSize = 1,
            LineHeight = 1
        });
        return cell;
    }

    /// <summary>
    /// Builds a single-run paragraph in black unless a colour is given; a non-null key tags it as
    /// FIELD:key through ReceiptFreeSource so designs can refer to that field.
    /// </summary>
    internal static Paragraph P(string text, double size = 11, bool bold = false, TextAlignment align = TextAlignment.Left, Brush? color = null, string? key = null)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = align,
            Margin = new Thickness(0, 1, 0, 1),
            Foreground = color ?? Brushes.Black
        };
        if (key is not null)
        {
            ReceiptFreeSource.Key(paragraph, "FIELD:" + key);
        }
        return paragraph;
    }
}
