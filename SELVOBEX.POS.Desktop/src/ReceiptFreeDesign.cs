/*
 * Defines the catalogue of printable fields, conditions and item-table columns, and the rules that
 * clamp a saved free layout to the paper while keeping tax-required sales fields visible. Data
 * wraps one receipt with its merged print options and design, and supplies each field's label and
 * value text, the cached QR bitmap and an optional imported source page. Visual turns one element
 * into a fixed-size WPF Border, and Band places a band's visuals on a canvas measured in
 * millimetres. Create stacks the header band, the item table, the footer band and any leftover
 * notes into a FlowDocument. On A4 it registers a page footer that is rebuilt for every page with
 * that page's number.
 */
namespace SELVOBEX.POS.Desktop;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

/// <summary>
/// Absolute-position canvas layout for the free receipt/invoice design.
/// Elements hold millimetres; preview uses the exact converted DIP size.
/// </summary>
internal static class ReceiptFreeDesign
{
    /// <summary>
    /// One printable field. Key is the identifier stored in elements, Name* is the designer's list
    /// text and Label* is the caption printed before the value, where an empty caption means no
    /// label. Sales and Purchase mark which document direction may offer the field.
    /// </summary>
    internal sealed record FieldInfo(string Key, string NameAr, string NameEn, string LabelAr, string LabelEn,
        bool Sales, bool Purchase)
    {
        /// <summary>
        /// Chooses between the names through UiLanguage.T, so it follows the UI language rather
        /// than the receipt language.
        /// </summary>
        internal string Name => UiLanguage.T(NameAr, NameEn);
    }

    /// <summary>
    /// FieldsFor yields fields in this order, and Field looks keys up here. Any key used by
    /// Required or the presets must exist in this list, because Missing and Visual dereference
    /// Field(key)! and would throw on a key it lacks.
    /// </summary>
    internal static readonly FieldInfo[] Fields =
    [
        new("LOGO", "الشعار", "Logo", "", "", true, true),
        new("COMPANY_NAME", "اسم المنشأة", "Business name", "", "", true, true),
        new("VAT_NUMBER", "الرقم الضريبي", "VAT number", "الرقم الضريبي", "VAT No", true, true),
        new("CR", "السجل التجاري", "Commercial registration", "السجل التجاري", "CR", true, true),
        new("ADDRESS", "العنوان", "Address", "العنوان", "Address", true, true),
        new("PHONE", "الهاتف", "Phone", "الهاتف", "Phone", true, true),
        new("BRANCH", "الفرع", "Branch", "الفرع", "Branch", true, true),
        new("DOC_TITLE", "عنوان المستند", "Document title", "", "", true, true),
        new("DOC_NUMBER", "رقم المستند", "Document number", "رقم الفاتورة", "Invoice No", true, true),
        new("DOC_DATE", "التاريخ", "Date", "التاريخ", "Date", true, true),
        new("SUPPLY_DATE", "تاريخ التوريد", "Supply date", "تاريخ التوريد", "Supply date", true, false),
        new("ORDER_NUMBER", "رقم الطلب", "Order number", "رقم الطلب", "Order", true, false),
        new("ORIGINAL_NUMBER", "الفاتورة الأصلية", "Original invoice", "الفاتورة الأصلية", "Original invoice", true, true),
        new("CASHIER", "الموظف", "Employee", "الموظف", "Employee", true, false),
        new("CUSTOMER_NAME", "اسم العميل", "Customer name", "العميل", "Customer", true, false),
        new("CUSTOMER_VAT", "الرقم الضريبي للعميل", "Customer VAT", "الرقم الضريبي للعميل", "Customer VAT", true, false),
        new("CUSTOMER_ADDRESS", "عنوان العميل", "Customer address", "عنوان العميل", "Customer address", true, false),
        new("SUPPLIER_NAME", "اسم المورد", "Supplier name", "المورد", "Supplier", false, true),
        new("SUPPLIER_VAT", "الرقم الضريبي للمورد", "Supplier VAT", "الرقم الضريبي للمورد", "Supplier VAT", false, true),
        new("SUPPLIER_INVOICE", "رقم فاتورة المورد", "Supplier invoice No", "رقم فاتورة المورد", "Supplier invoice", false, true),
        new("TOTALS", "صندوق المجاميع", "Totals box", "", "", true, true),
        new("SUBTOTAL", "الإجمالي قبل الخصم", "Subtotal", "الإجمالي قبل الخصم", "Subtotal", true, true),
        new("DISCOUNT", "الخصم", "Discount", "الخصم", "Discount", true, true),
        new("TAXABLE", "الإجمالي قبل الضريبة", "Total before VAT", "الإجمالي قبل الضريبة", "Total before VAT", true, true),
        new("VAT_TOTAL", "إجمالي الضريبة", "Total VAT", "إجمالي ضريبة القيمة المضافة", "Total VAT", true, true),
        new("GRAND_TOTAL", "الإجمالي المستحق", "Total due", "الإجمالي المستحق", "Total due", true, true),
        new("PAYMENTS", "طريقة الدفع", "Payment method", "طريقة الدفع", "Payment", true, true),
        new("PAID", "المدفوع", "Paid", "المدفوع", "Paid", true, true),
        new("REMAINING", "المتبقي", "Remaining", "المتبقي", "Due", true, true),
        new("QR", "رمز QR", "QR code", "", "", true, false),
        new("NOTES", "الملاحظات", "Notes", "ملاحظات", "Notes", true, true),
        new("FOOTER_TEXT", "نص التذييل", "Footer text", "", "", true, true),
        new("PAGE_NUMBER", "رقم الصفحة", "Page number", "صفحة", "Page", true, true),
        new("ITEM_COUNT", "عدد الأصناف", "Number of items", "عدد الأصناف", "Items", true, true),
        new("ITEM_QUANTITY", "إجمالي الكمية", "Total quantity", "الكمية", "Quantity", true, true)
    ];

    /// <summary>
    /// Group keys for the designer's field list. Group assigns each field key to one of them, and
    /// any key it does not list falls into OTHER.
    /// </summary>
    internal static readonly (string Key, string Ar, string En)[] Groups =
    [
        ("BUSINESS", "المنشأة", "Business"), ("PARTY", "العميل / المورد", "Customer / supplier"),
        ("DOCUMENT", "المستند", "Document"), ("ITEMS", "الأصناف", "Items"), ("TOTALS", "الإجماليات", "Totals"),
        ("TAX", "الضريبة", "Tax"), ("PAYMENT", "الدفع", "Payment"), ("OTHER", "أخرى", "Other")
    ];

    /// <summary>
    /// An empty Value means the element always shows. Normalize resets any condition not in this
    /// list to empty, and Shows evaluates each non-empty value against the receipt.
    /// </summary>
    internal static readonly (string Value, string Ar, string En)[] Conditions =
    [
        ("", "يظهر دائمًا", "Always"),
        ("TAX_INVOICE", "إذا كانت الفاتورة ضريبية", "If it is a tax invoice"),
        ("NOT_TAX_INVOICE", "إذا لم تكن الفاتورة ضريبية", "If it is not a tax invoice"),
        ("HAS_DISCOUNT", "إذا يوجد خصم", "If there is a discount"),
        ("HAS_SERIALS", "إذا لصنف رقم تسلسلي", "If an item has a serial number"),
        ("HAS_CUSTOMER", "إذا العميل محدد", "If a customer is set"),
        ("HAS_NOTES", "إذا توجد ملاحظات", "If there are notes"),
        ("HAS_REMAINING", "إذا بقي مبلغ آجل", "If an amount remains due"),
        ("RETURN", "إذا كان المستند مرتجعًا", "If the document is a return")
    ];

    /// <summary>
    /// Short local alias used for designer placeholder texts and missing-column captions.
    /// </summary>
    private static string T(string ar, string en)
    {
        return UiLanguage.T(ar, en);
    }

    /// <summary>
    /// Item-table columns. Normalize drops saved columns whose key is not listed here, and
    /// ColumnName and Header call First on this list, so an unknown key passed to either of them
    /// throws.
    /// </summary>
    internal static readonly (string Key, string Ar, string En)[] ColumnKeys =
    [
        ("INDEX", "#", "#"), ("NAME", "الصنف", "Item"), ("UNIT", "الوحدة", "Unit"), ("QTY", "الكمية", "Qty"),
        ("PRICE", "سعر الوحدة", "Unit price"), ("DISCOUNT", "الخصم", "Discount"), ("TAXABLE", "الخاضع للضريبة", "Taxable"),
        ("RATE", "النسبة", "Rate"), ("VAT", "الضريبة", "VAT"), ("TOTAL", "الإجمالي", "Total")
    ];

    /// <summary>
    /// Band keys an element may belong to. Normalize keeps PAGE_FOOTER only on A4.
    /// </summary>
    internal static readonly string[] Bands = ["HEADER", "FOOTER", "PAGE_FOOTER"];
    /// <summary>
    /// 96 device-independent pixels per inch divided by 25.4 mm per inch gives about 3.78 DIP per
    /// mm, so 80 mm becomes about 302.4 DIP.
    /// </summary>
    internal const double DipPerMm = 96d / 25.4d;
    /// <summary>
    /// Normalize keeps only the first 150 saved elements and drops any that come after.
    /// </summary>
    internal const int MaxElements = 150;
    /// <summary>
    /// The brush is frozen so one shared instance can be reused by every visual.
    /// </summary>
    private static readonly Brush ShadeBrush = Frozen(Color.FromRgb(240, 242, 244));

    /// <summary>
    /// Every position and size on the canvas passes through this millimetre-to-DIP conversion; Mm
    /// is its inverse.
    /// </summary>
    internal static double Dip(double mm) => mm * DipPerMm;
    internal static double Mm(double dip) => dip / DipPerMm;

    /// <summary>
    /// Converts typographic points to DIP at 72 points per inch, so 9 pt becomes 12 DIP.
    /// </summary>
    private static double Pt(double points) => points * 96d / 72d;

    // Non-finite input becomes zero; values keep one decimal.
    internal static double Round1(double value) => Math.Round(double.IsFinite(value) ? value : 0, 1);

    /// <summary>
    /// Column font sizes are optional. A finite value is rounded to one decimal and clamped to
    /// 5–24, so 30.04 becomes 24 and 4.96 becomes 5. Null, NaN or infinity yield null, and
    /// ColumnSize then falls back to the table font.
    /// </summary>
    internal static double? FontSizeOrNull(double? size) => size is double value && double.IsFinite(value)
        ? Math.Clamp(Math.Round(value, 1), 5, 24)
        : null;

    /// <summary>
    /// Returns null for any key not in the catalogue, including an empty string.
    /// </summary>
    internal static FieldInfo? Field(string key) => Fields.FirstOrDefault(x => x.Key == key);

    /// <summary>
    /// The field list as the designer's toolbox searches it: group, key and both names.
    /// </summary>
    internal static IEnumerable<(string Group, string Key, string Ar, string En)> Catalog
        => Fields.Select(x => (Group(x.Key), x.Key, x.NameAr, x.NameEn));

    /// <summary>The element Image returns; null when no picture is set.</summary>
    internal sealed record ImageElement(ReceiptFreeElement? Element);

    /// <summary>
    /// A new picture or stamp element at x, y in band, starting from the company logo of the
    /// settings; without a logo it starts empty and the picture is chosen in the element panel.
    /// The box is 30 mm wide and keeps the picture's aspect ratio, at most 30 mm tall.
    /// </summary>
    internal static async System.Threading.Tasks.Task<ImageElement> Image(SELVOBEX.POS.Application.Settings.IApplicationSettingsService settings, string band, double x, double y, Func<string, string, string> text)
    {
        var path = await settings.GetAsync("Company.LogoPath") ?? "";
        double height = 18;
        if (MediaStore.Load(path, 240) is { PixelWidth: > 0 } image)
            height = Math.Clamp(Round1(30 * image.PixelHeight / (double)image.PixelWidth), 5, 30);
        return new(new ReceiptFreeElement
        {
            Kind = "IMAGE", Band = band, X = x, Y = y, Width = 30, Height = height,
            ImagePath = path, Name = text("صورة", "Image"),
        });
    }
    /// <summary>
    /// Used for designer grouping only. VAT_NUMBER belongs to TAX rather than BUSINESS, and keys
    /// such as NOTES, PAGE_NUMBER or FOOTER_TEXT fall through to OTHER.
    /// </summary>
    internal static string Group(string key) => key switch
    {
        "LOGO" or "COMPANY_NAME" or "CR" or "ADDRESS" or "PHONE" or "BRANCH" => "BUSINESS",
        "CUSTOMER_VAT" or "SUPPLIER_VAT" or "CUSTOMER_NAME" or "SUPPLIER_NAME" or "CUSTOMER_ADDRESS" or "SUPPLIER_INVOICE" => "PARTY",
        "ORDER_NUMBER" or "CASHIER" or "DOC_TITLE" or "DOC_NUMBER" or "DOC_DATE"
            or "SUPPLY_DATE" or "ORIGINAL_NUMBER" => "DOCUMENT",
        "ITEM_QUANTITY" or "ITEM_COUNT" => "ITEMS",
        "TOTALS" or "SUBTOTAL" or "DISCOUNT" or "GRAND_TOTAL" => "TOTALS",
        "QR" or "TAXABLE" or "VAT_TOTAL" or "VAT_NUMBER" => "TAX",
        "PAID" or "REMAINING" or "PAYMENTS" => "PAYMENT",
        _ => "OTHER"
    };

    /// <summary>A condition is evaluated from the receipt. An unknown condition is treated as visible.</summary>
    internal static bool Shows(ReceiptFreeElement element, Data data)
    {
        // The Hidden flag wins over any condition.
        if (element.Hidden)
        {
            return false;
        }

        var receipt = data.Receipt;
        // HAS_CUSTOMER also counts a fiscal buyer that has no name. HAS_REMAINING uses
        // RemainingDue, which for sales is the sum of credit-method payments rather than grand
        // total minus paid. Any unrecognised condition evaluates to true.
        return element.Condition switch
        {
            "TAX_INVOICE" => receipt.Fiscal is not null,
            "NOT_TAX_INVOICE" => receipt.Fiscal is null,
            "HAS_DISCOUNT" => receipt.DiscountTotal > 0,
            "HAS_SERIALS" => receipt.Lines.Any(x => x.SerialNumbers is { Count: > 0 }),
            "HAS_CUSTOMER" => !string.IsNullOrWhiteSpace(receipt.CustomerName) || receipt.Fiscal?.Buyer is not null,
            "HAS_NOTES" => !string.IsNullOrWhiteSpace(receipt.Notes),
            "HAS_REMAINING" => data.RemainingDue > 0,
            "RETURN" => receipt.DocumentKind is "CreditNote" or "PurchaseReturn",
            _ => true
        };
    }

    /// <summary>
    /// Only the design's upper-case kind decides the direction; the receipt's own DocumentKind is
    /// not consulted here.
    /// </summary>
    internal static bool Purchase(ReceiptDesign design) => design.DocumentKind is "PURCHASE" or "PURCHASE_RETURN";

    /// <summary>Fields available for the design's sales or purchase direction.</summary>
    internal static IEnumerable<FieldInfo> FieldsFor(ReceiptDesign design)
    {
        var purchase = Purchase(design);
        // Filters the catalogue by the matching direction flag. A purchase design therefore omits
        // CUSTOMER_NAME and QR but keeps SUPPLIER_NAME.
        return Fields.Where(x => purchase ? x.Purchase : x.Sales);
    }

    internal static (double Width, double Height) Paper(ReceiptDesign design)
    {
        // Sizes are in millimetres: A4 portrait is 210×297 and landscape 297×210. A roll is 58 or
        // 80 wide, with any Roll value other than 58mm counting as 80, and its height of 0 means
        // there is no fixed page length.
        return design.A4 ? design.Orientation == "LANDSCAPE" ? (297, 210) : (210, 297) : (design.Roll == "58mm" ? 58 : 80, 0);
    }

    /// <summary>
    /// Rolls have no margin. A4 uses the saved margin, or 10 mm when no free layout exists.
    /// </summary>
    internal static double Margin(ReceiptDesign design) { if (!design.A4) return 0; return design.Free?.MarginMm ?? 10; }

    internal static double Printable(ReceiptDesign design)
    {
        // An imported source with a positive width narrows the printable area. Any other state
        // yields −1, which skips the branch below.
        var mapped = design.Free is { SourceDesign: not null, SourceWidthMm: > 0 } imported ? imported.SourceWidthMm : -1d;
        if (mapped > 0)
        {
            // A 60 mm source on an 80 mm roll prints 60 mm wide. A 200 mm source on A4 portrait
            // with 10 mm margins is capped at 190.
            return Math.Min(mapped, design.A4 ? Paper(design).Width - 2 * Margin(design) : design.Roll == "58mm" ? 48 : 72);
        }
        // Roll printable widths are fixed at 48 and 72 mm, narrower than the 58 and 80 mm paper.
        if (!design.A4) return design.Roll == "58mm" ? 48 : 72;
        return Paper(design).Width - 2 * Margin(design);
    }

    internal static double BandHeight(ReceiptDesign design, string band)
    {
        var free = design.Free;
        // Without a free layout every band has zero height, which makes Create's AddBand skip it.
        if (free is null) return 0;
        // Page footer only on A4.
        return band switch
        {
            "HEADER" => free.HeaderMm,
            "FOOTER" => free.FooterMm,
            _ => design.A4 ? free.PageFooterMm : 0
        };
    }

    internal static ReceiptFreeLayout Normalize(ReceiptDesign design, ReceiptFreeLayout layout)
    {
        // Recomputes the paper size and printable width from the layout argument rather than from
        // design.Free. A layout can therefore be validated before it is attached to the design.
        var a4 = design.A4;
        var (paperWidth, paperHeight) = a4
            ? design.Orientation == "LANDSCAPE" ? (297d, 210d) : (210d, 297d)
            : (design.Roll == "58mm" ? 58d : 80d, 0d);
        // The A4 margin is kept between 3 and 30 mm; rolls ignore the saved margin.
        var margin = a4 ? Math.Clamp(Round1(layout.MarginMm), 3d, 30d) : 0;
        // Applies the same width rule as Printable, but reads the incoming layout's source width
        // and the margin just clamped.
        var width = layout.SourceDesign is not null && layout.SourceWidthMm > 0
            ? Math.Min(layout.SourceWidthMm, a4 ? paperWidth - 2 * margin : design.Roll == "58mm" ? 48 : 72)
            : a4 ? paperWidth - 2 * margin : design.Roll == "58mm" ? 48 : 72;
        // The page footer ranges from 0 to 60 mm on A4 and is always 0 on rolls.
        var pageFooter = a4 ? Math.Clamp(Round1(layout.PageFooterMm), 0, 60) : 0;
        // Usable height is what remains of the page after both margins and the page footer.
        // Portrait A4 with 10 mm margins and a 12 mm page footer leaves 297 − 20 − 12 = 265 mm.
        // The caps below use a flat 300 mm on rolls and never read the roll value.
        var usable = a4 ? paperHeight - 2 * margin - pageFooter : 400;
        // The header leaves at least 30 mm of usable height and the footer at least 20 mm. With
        // 265 usable mm, the header tops out at 235 and the footer at 245. Each band is capped on
        // its own, not against the other.
        var header = Math.Clamp(Round1(layout.HeaderMm), 0, a4 ? usable - 30 : 300);
        var footer = Math.Clamp(Round1(layout.FooterMm), 0, a4 ? usable - 20 : 300);

        // Returns the clamped band heights, so element sizes below are bounded by the band heights
        // that will actually be saved.
        double NormalizedBand(string band) => band switch
        {
            "HEADER" => header,
            "FOOTER" => footer,
            _ => pageFooter
        };

        // Unknown field/band entries and paper overflow must not become phantom print content.
        var elements = (layout.Elements ?? [])
            .Take(MaxElements)
            .Select(element =>
            {
                // An unknown band, or PAGE_FOOTER on a roll, moves the element to FOOTER instead
                // of dropping it.
                var band = Bands.Contains(element.Band) && (a4 || element.Band != "PAGE_FOOTER") ? element.Band : "FOOTER";
                // Unknown kinds become TEXT, which renders only the element's Text.
                var kind = element.Kind is "FIELD" or "TEXT" or "IMAGE" or "LINE" or "BOX" or "SOURCE" ? element.Kind : "TEXT";
                var bandHeight = NormalizedBand(band);
                // Width ranges from 1 mm up to the printable width. Height ranges from 0.2 mm up
                // to the band height, and the 0.2 floor holds even in a zero-height band, so a 5
                // mm element in a 0 mm footer becomes 0.2 mm.
                var elementWidth = Math.Clamp(Round1(element.Width), 1, width);
                var elementHeight = Math.Clamp(Round1(element.Height), 0.2, Math.Max(0.2, bandHeight));
                // Copies the element with every field sanitised. A blank Id gets a new GUID. A
                // FIELD with an unknown key falls back to COMPANY_NAME, while other kinds get an
                // empty Field. Strings are cut to fixed lengths. SourceFields keep only known,
                // distinct keys, up to 40. X and Y are clamped so the box stays inside the width
                // and band, so a 70 mm wide element on a 72 mm roll gets an X between 0 and 2. An
                // unknown Align becomes START, and a Language other than ar, en or both becomes
                // empty, which means the document language.
                return element with
                {
                    Id = string.IsNullOrWhiteSpace(element.Id) ? Guid.NewGuid().ToString("N") : element.Id,
                    Band = band,
                    Kind = kind,
                    Field = kind is "FIELD" or "SOURCE" && Field(element.Field) is not null
                        ? element.Field
                        : kind == "FIELD" ? "COMPANY_NAME" : "",
                    SourceKey = (element.SourceKey ?? "")[..Math.Min(400, (element.SourceKey ?? "").Length)],
                    Name = (element.Name ?? "")[..Math.Min(100, (element.Name ?? "").Length)],
                    SourceFields = (element.SourceFields ?? [])
                        .Where(f => Field(f) is not null)
                        .Distinct()
                        .Take(40)
                        .ToList(),
                    FontFamily = (element.FontFamily ?? "")[..Math.Min(200, (element.FontFamily ?? "").Length)],
                    LabelOverride = element.LabelOverride is null
                        ? null : element.LabelOverride[..Math.Min(100, element.LabelOverride.Length)],
                    Text = (element.Text ?? "").Length <= 2000 ? element.Text ?? "" : element.Text![..2000],
                    ImagePath = element.ImagePath ?? "",
                    Width = elementWidth,
                    Height = elementHeight,
                    X = Math.Clamp(Round1(element.X), 0, Math.Max(0, width - elementWidth)),
                    Y = Math.Clamp(Round1(element.Y), 0, Math.Max(0, bandHeight - elementHeight)),
                    FontSize = Math.Clamp(Round1(element.FontSize), 5, 72),
                    Align = element.Align is "START" or "CENTER" or "END" ? element.Align : "START",
                    Language = element.Language is "ar" or "en" or "both" ? element.Language : "",
                    Condition = Conditions.Any(c => c.Value == element.Condition) ? element.Condition ?? "" : "",
                    TotalFontSize = element.TotalFontSize is { } total && double.IsFinite(total)
                        ? Math.Clamp(Round1(total), 5, 72)
                        : null
                };
            })
            // Required fields are always shown.
            .Select(element => !(element.Kind == "FIELD" && IsRequired(design, element.Field)) ? element : element with { Hidden = false, Condition = "" })
            .ToList();
        // Columns keep only known keys and only the first entry per key. Widths range from 3 mm to
        // the printable width, and font sizes are normalised through FontSizeOrNull.
        var columns = (layout.Columns ?? [])
            .Where(x => ColumnKeys.Any(c => c.Key == x.Key))
            .GroupBy(x => x.Key)
            .Select(x => x.First() with
            {
                WidthMm = Math.Clamp(Round1(x.First().WidthMm), 3, width),
                FontSize = FontSizeOrNull(x.First().FontSize),
                HeaderFontSize = FontSizeOrNull(x.First().HeaderFontSize)
            })
            .ToList();
        // A table without a NAME column is replaced entirely by the paper's default columns, and
        // the other saved columns are discarded.
        if (columns.All(x => x.Key != "NAME")) columns = DefaultColumns(design);
        // The nested source design is normalised as a flow design with Free set to null, so it
        // never carries a free layout of its own. The items font is clamped to 5–24.
        return layout with
        {
            MarginMm = margin,
            HeaderMm = header, FooterMm = footer, PageFooterMm = pageFooter,
            Elements = elements, Columns = columns,
            SourceDesign = layout.SourceDesign is { } source
                ? ReceiptDesigns.Normalize(source with { Mode = "FLOW", Free = null })
                : null,
            ItemsFontSize = Math.Clamp(Round1(layout.ItemsFontSize), 5, 24)
        };
    }

    /// <summary>
    /// Widths are relative, because Items divides the printable width by their sum. A4's nine
    /// columns total 192 shares, the 58 mm roll's three total 48 and the 80 mm roll's four total
    /// 72.
    /// </summary>
    internal static List<ReceiptFreeColumn> DefaultColumns(ReceiptDesign design) => design.A4
        ? [new("INDEX",8,null,null),new("NAME",62,null,null),new("QTY",14,null,null),new("PRICE",20,null,null),new("DISCOUNT",16,null,null),new("TAXABLE",20,null,null),new("RATE",12,null,null),new("VAT",18,null,null),new("TOTAL",22,null,null)]
        : design.Roll == "58mm"
            ? [new("NAME", 24, null, null), new("QTY", 8, null, null), new("TOTAL", 16, null, null)]
            : [new("NAME", 34, null, null), new("QTY", 10, null, null), new("PRICE", 13, null, null), new("TOTAL", 15, null, null)];

    internal static IReadOnlyList<string> Required(ReceiptDesign design, SaleReceipt? receipt)
    {
        // Purchases require nothing. Sales always need the seller, title, number, date, VAT total,
        // grand total and QR fields. A standard tax invoice adds the address and the buyer fields,
        // and credit or debit notes add the original invoice number. With a null receipt only the
        // base list applies, which is how IsRequired calls it.
        if (Purchase(design)) return [];
        List<string> required = ["COMPANY_NAME", "VAT_NUMBER", "DOC_TITLE", "DOC_NUMBER", "DOC_DATE", "VAT_TOTAL", "GRAND_TOTAL", "QR"];
        if (receipt?.Fiscal?.Type == TaxInvoiceType.Standard) required.AddRange(["ADDRESS", "CUSTOMER_NAME", "CUSTOMER_VAT", "CUSTOMER_ADDRESS"]);
        if (receipt?.DocumentKind is "CreditNote" or "DebitNote") required.Add("ORIGINAL_NUMBER");
        return required;
    }

    internal static IReadOnlyList<string> RequiredColumns(SaleReceipt? receipt)
    {
        // A standard tax invoice must print the quantity, price, taxable, rate, VAT and total
        // columns. Any other receipt, including a null one, needs only quantity and total.
        if (receipt?.Fiscal?.Type == TaxInvoiceType.Standard)
            return ["QTY", "PRICE", "TAXABLE", "RATE", "VAT", "TOTAL"];
        return ["QTY", "TOTAL"];
    }

    internal static IReadOnlyList<string> Missing(ReceiptDesign design, SaleReceipt? receipt = null)
    {
        // Returns the display names of required fields and columns that the design does not
        // guarantee to print. An empty result means the design passes or has no free layout at
        // all.
        var free = design.Free;
        if (free is null) return [];
        if (free.SourceDesign is not null)
        {
            // An imported source counts the fields that each visible object binds.
            var fields = free.Elements
                .Where(x => x.Kind is "FIELD" or "SOURCE" && !x.Hidden && x.Condition.Length == 0
                    && x.Width >= 1 && x.Height >= 1)
                .SelectMany(BoundFields).ToHashSet();
            // The totals box prints the grand total and VAT, so binding it satisfies both of those
            // requirements.
            if (fields.Contains("TOTALS")) { fields.Add("GRAND_TOTAL"); fields.Add("VAT_TOTAL"); }
            var absent = new List<string>();
            // Unlike the plain branch below, source mode does not check band heights, and its
            // column entries carry no Column prefix.
            absent.AddRange(Required(design, receipt).Where(key => !fields.Contains(key)).Select(key => Field(key)!.Name));
            if (!Purchase(design))
                absent.AddRange(RequiredColumns(receipt).Where(key => free.Columns.All(c => c.Key != key)).Select(ColumnName));
            return absent;
        }

        // Visible, unconditional fields in a non-empty band only.
        var present = free.Elements.Where(x => x.Kind == "FIELD" && !x.Hidden && x.Condition.Length == 0
                && x.Width >= 1 && x.Height >= 1
                && BandHeight(design, x.Band) > 0)
            .Select(x => x.Field).ToHashSet();
        // The totals box counts here just as in source mode. An element with any Condition never
        // counts, because it could be hidden at print time.
        if (present.Contains("TOTALS"))
        {
            present.Add("VAT_TOTAL");
            present.Add("GRAND_TOTAL");
        }

        // A standard tax-invoice sale that places only COMPANY_NAME reports every other required
        // field, plus each tax column absent from the table.
        List<string> missing = Required(design, receipt).Where(x => !present.Contains(x)).Select(x => Field(x)!.Name).ToList();
        // Purchase designs skip the column check entirely.
        if (!Purchase(design))
            missing.AddRange(RequiredColumns(receipt).Where(x => free.Columns.All(c => c.Key != x))
                .Select(x => T("عمود ", "Column ") + ColumnName(x)));
        return missing;
    }

    /// <summary>
    /// Evaluated without a receipt, so only the base sales list plus the totals box count.
    /// Normalize uses this to force those fields visible and unconditional.
    /// </summary>
    internal static bool IsRequired(ReceiptDesign design, string field) =>
        Required(design, null).Contains(field) || (field == "TOTALS" && !Purchase(design));

    /// <summary>
    /// A totals field also binds its two required totals. A SOURCE element binds its SourceFields
    /// plus its main Field, which may be empty. Any other element binds only its Field.
    /// </summary>
    internal static IEnumerable<string> BoundFields(ReceiptFreeElement element) => element.Field == "TOTALS"
        ? ["TOTALS", "GRAND_TOTAL", "VAT_TOTAL"]
        : element.Kind == "SOURCE" ? element.SourceFields.Append(element.Field) : [element.Field];

    /// <summary>
    /// True when a source object binds any base required sales field, including through the totals
    /// expansion.
    /// </summary>
    internal static bool SourceRequired(ReceiptFreeElement element) =>
        element.Kind == "SOURCE" && BoundFields(element).Any(field => field is "COMPANY_NAME" or "DOC_TITLE"
            or "VAT_TOTAL" or "DOC_NUMBER" or "VAT_NUMBER" or "DOC_DATE" or "GRAND_TOTAL" or "QR");

    /// <summary>Column key -> displayed header.</summary>
    internal static string ColumnName(string key)
    {
        // Throws for a key not in ColumnKeys, because First has no default.
        var x = ColumnKeys.First(x => x.Key == key);
        return UiLanguage.T(x.Ar, x.En);
    }

    /// <summary>Sales/purchase preset.</summary>
    internal static ReceiptFreeLayout Starter(ReceiptDesign design)
    {
        // Builds a fresh layout for the design's paper and direction. All coordinates are
        // millimetres within their band, with x measured from the left of the printable area.
        var purchase = Purchase(design);
        List<ReceiptFreeElement> list = [];

        // Local helper that appends one FIELD element. ShowLabel defaults to true, so each field
        // prints its caption unless label is false.
        void F(string band, string field, double x, double y, double w, double h,
            double size = 9, bool bold = false, string align = "START", bool label = true, bool border = false)
            => list.Add(new ReceiptFreeElement { Band = band, Kind = "FIELD", Field = field, X = x, Y = y, Width = w, Height = h, FontSize = size, Bold = bold, Align = align, ShowLabel = label, Border = border });

        if (design.A4)
        {
            // A4 preset inside 10mm margins.
            var width = Paper(design).Width - 20;
            // Half-width column, capped at 95 mm. Portrait gives a width of 190 and a half of 93;
            // landscape gives a width of 277 and a half of 95.
            var half = Math.Min(95, width / 2 - 2);
            // The business block sits on the right half, starting at width − half, while the logo
            // and the document block take the left half.
            F("HEADER", "COMPANY_NAME", width - half, 0, half, 13, 15, true);
            F("HEADER", "ADDRESS", width - half, 14, half, 5);
            F("HEADER", "VAT_NUMBER", width - half, 19, half, 5, bold: true);
            F("HEADER", "CR", width - half, 24, half, 5);
            F("HEADER", "PHONE", width - half, 29, half, 5);
            F("HEADER", "LOGO", 0, 0, 38, 22);
            F("HEADER", "DOC_TITLE", 0, 23, half, 11, 12, true, "CENTER");
            F("HEADER", "DOC_NUMBER", 0, 34, half, 5, bold: true);
            F("HEADER", "DOC_DATE", 0, 39, half, 5);
            // Both return kinds show the original invoice number, on the right beside the document
            // number row.
            if (design.DocumentKind is "SALE_RETURN" or "PURCHASE_RETURN") F("HEADER", "ORIGINAL_NUMBER", width - half, 34, half, 5);
            // A framed box spans 45–62 mm behind the party rows and ends just inside the 64 mm
            // header.
            list.Add(new() { Band = "HEADER", Kind = "BOX", X = 0, Y = 45, Width = width, Height = 17 });
            // Purchase designs show the supplier block; sales show the customer block and the
            // cashier.
            if (purchase)
            {
                F("HEADER", "SUPPLIER_NAME", width - half, 47, half - 2, 5, 10, true);
                F("HEADER", "SUPPLIER_VAT", width - half, 52, half - 2, 5);
                F("HEADER", "SUPPLIER_INVOICE", 2, 47, half - 2, 5, bold: true);
            }
            else
            {
                F("HEADER", "CUSTOMER_NAME", width - half, 47, half - 2, 5, 10, true);
                F("HEADER", "CUSTOMER_VAT", width - half, 52, half - 2, 5);
                F("HEADER", "CUSTOMER_ADDRESS", width - half, 57, half - 2, 5);
                F("HEADER", "CASHIER", 2, 47, half - 2, 5);
            }
            // A bordered totals box sits on the right of the footer; its 32 mm height holds the
            // composite rows that Totals draws.
            F("FOOTER", "TOTALS", width - half, 2, half, 32, align: "START", label: true, border: true);
            // Purchases put the payment status on the left, while sales put the 32 mm QR there
            // with the payments beside it.
            if (purchase)
            {
                F("FOOTER", "PAYMENTS", 0, 2, half, 6, 10, true);
                F("FOOTER", "PAID", 0, 9, half, 5);
                F("FOOTER", "REMAINING", 0, 14, half, 5, bold: true);
            }
            else
            {
                F("FOOTER", "QR", 0, 2, 32, 32);
                F("FOOTER", "PAYMENTS", 36, 2, half - 36, 10);
            }
            F("FOOTER", "NOTES", 0, 37, width, 12);
            // A thin rule runs along the top of the page footer, followed by the centred footer
            // text and the page number at the left.
            list.Add(new() { Band = "PAGE_FOOTER", Kind = "LINE", X = 0, Y = 0, Width = width, Height = 0.3 });
            F("PAGE_FOOTER", "FOOTER_TEXT", 30, 2, width - 60, 8, 8, align: "CENTER", label: false);
            F("PAGE_FOOTER", "PAGE_NUMBER", 0, 2, 28, 5, 8);
            // Band heights match the preset: header rows end at 62 mm inside 64, and footer notes
            // end at 49 mm inside 52.
            return new() { MarginMm = 10, HeaderMm = 64, FooterMm = 52, PageFooterMm = 12, Elements = list, Columns = DefaultColumns(design), ItemsFontSize = 9 };
        }
        else
        {
            // The roll width is the printable 48 or 72 mm, or a narrower imported width.
            var width = Printable(design);
            // Compact thermal preset.
            F("HEADER", "LOGO", (width - 30) / 2, 0, 30, 14);
            // Everything below is stacked full width, mostly centred.
            F("HEADER", "COMPANY_NAME", 0, 15, width, 7, 13, true, "CENTER");
            F("HEADER", "VAT_NUMBER", 0, 22, width, 4.5, 8, false, "CENTER");
            F("HEADER", "ADDRESS", 0, 26.5, width, 4.5, 8, false, "CENTER");
            F("HEADER", "DOC_TITLE", 0, 31.5, width, 5.5, 10, true, "CENTER");
            F("HEADER", "DOC_NUMBER", 0, 37.5, width, 4.5, 8, true);
            F("HEADER", "DOC_DATE", 0, 42, width, 4.5, 8);
            F("HEADER", purchase ? "SUPPLIER_NAME" : "CUSTOMER_NAME", 0, 46.5, width, 4.5, 8);
            // The footer opens with a 24 mm totals box. A sale's QR follows at 32 mm and its
            // footer text ends at 69, inside the 70 mm footer. A purchase ends at 47, inside 48.
            F("FOOTER", "TOTALS", 0, 1, width, 24, 8.5);
            if (purchase)
            {
                F("FOOTER", "PAYMENTS", 0, 26, width, 5, 9, true);
                F("FOOTER", "PAID", 0, 31, width, 4.5, 8);
                F("FOOTER", "REMAINING", 0, 35.5, width, 4.5, 8);
                F("FOOTER", "FOOTER_TEXT", 0, 41, width, 6, 8, align: "CENTER", label: false);
            }
            else
            {
                F("FOOTER", "PAYMENTS", 0, 26, width, 5, 8);
                // On a 48 mm roll the QR starts at x = 9.
                F("FOOTER", "QR", (width - 30) / 2, 32, 30, 30);
                F("FOOTER", "FOOTER_TEXT", 0, 63, width, 6, 8, align: "CENTER", label: false);
            }
            // Footer height depends on the direction, because only sales carry the QR.
            return new() { MarginMm = 0, HeaderMm = 52, FooterMm = purchase ? 48 : 70, PageFooterMm = 0, Elements = list, Columns = DefaultColumns(design), ItemsFontSize = 8.5 };
        }
    }

    /// <summary>Switch direction while keeping the positions of the mapped fields.</summary>
    internal static ReceiptFreeLayout SwitchKind(ReceiptFreeLayout layout, bool purchase)
    {
        // The mapping runs one way only. Going from sales to purchase also turns CASHIER into PAID
        // and QR into REMAINING, but switching back restores only the three party fields, so those
        // two stay as payment fields. Only FIELD elements are remapped. Unmapped fields keep their
        // keys even if the new direction does not offer them.
        var map = purchase
            ? new Dictionary<string, string>
            {
                ["CUSTOMER_NAME"] = "SUPPLIER_NAME", ["CUSTOMER_VAT"] = "SUPPLIER_VAT",
                ["CUSTOMER_ADDRESS"] = "SUPPLIER_INVOICE", ["CASHIER"] = "PAID", ["QR"] = "REMAINING"
            }
            : new Dictionary<string, string>
            {
                ["SUPPLIER_NAME"] = "CUSTOMER_NAME", ["SUPPLIER_VAT"] = "CUSTOMER_VAT",
                ["SUPPLIER_INVOICE"] = "CUSTOMER_ADDRESS"
            };
        return layout with
        {
            Elements = layout.Elements
                .Select(x => x.Kind == "FIELD" && map.TryGetValue(x.Field, out var target)
                    ? x with { Field = target }
                    : x)
                .ToList()
        };
    }

    /// <summary>
    /// Freezing makes the brush immutable so one instance can be shared.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// An unknown value aligns like START.
    /// </summary>
    private static TextAlignment Alignment(string align) => align switch
    {
        "CENTER" => TextAlignment.Center,
        "END" => TextAlignment.Right,
        _ => TextAlignment.Left
    };

    /// <summary>
    /// True for a roll sale with no fiscal data and zero tax. Visual, Totals and Band use it to
    /// hide and squeeze out tax-only content.
    /// </summary>
    private static bool PlainThermalSale(Data data) =>
        !data.Design.A4 && !Purchase(data.Design) && !data.Fiscal && data.Receipt.TaxTotal == 0;

    /// <summary>
    /// Fields treated as tax-only when Band decides which strips can be squeezed out.
    /// </summary>
    private static bool TaxField(string field) =>
        field is "VAT_NUMBER" or "CUSTOMER_VAT" or "TAXABLE" or "VAT_TOTAL" or "QR" or "SUPPLY_DATE";

    internal sealed class Data(SaleReceipt receipt, ReceiptPrintOptions options, ReceiptDesign design,
        ReceiptPurchaseInfo? purchase, bool placeholder)
    {
        /// <summary>
        /// The print options are merged with the design once at construction; Options and Money
        /// read this merged copy.
        /// </summary>
        private readonly ReceiptPrintOptions _options = ReceiptDesigns.Apply(options, design);
        /// <summary>
        /// Cached source page. UseSource can supply one in advance; otherwise it is built on first
        /// access.
        /// </summary>
        private ReceiptFreeSource.Page? _source;
        /// <summary>
        /// The QR bitmap is built once per Data instance, on first read.
        /// </summary>
        private BitmapSource? _qr;

        internal void UseSource(ReceiptFreeSource.Page page) => _source = page;

        internal ReceiptFreeSource.Page? Source
        {
            get
            {
                // The source design is built with the current design's language, roll and item
                // display settings, together with the free layout's elements. Later reads reuse
                // the same page.
                var source = design.Free?.SourceDesign;
                if (source is null) return null;
                return _source ??= ReceiptFreeSource.Build(source with
                {
                    Language = design.Language, Roll = design.Roll,
                    HideUnit = design.HideUnit, HideCurrency = design.HideCurrency,
                    ShowItemDiscount = design.ShowItemDiscount
                }, _options, receipt, purchase, design.Free.Elements);
            }
        }

        internal SaleReceipt Receipt => receipt;
        internal ReceiptPrintOptions Options => _options;
        internal ReceiptDesign Design => design;
        internal bool Placeholder => placeholder;

        /// <summary>Fiscal (tax invoice) presentation applies to sales only.</summary>
        internal bool Fiscal => receipt.Fiscal is not null && !Purchase(design);

        /// <summary>
        /// On fiscal sales, KeepsUnit can force the UNIT column to print even when ShowUnit is off.
        /// </summary>
        internal bool KeepUnit => Fiscal && ReceiptItemFields.KeepsUnit(receipt);

        /// <summary>
        /// Decided once per instance, from the design and from whether this is a fiscal sale.
        /// </summary>
        internal string Language { get; } = ReceiptDesigns.LanguageFor(design,
            receipt.Fiscal is not null && !Purchase(design));

        /// <summary>
        /// Page and Pages feed PAGE_NUMBER. Create sets them on a fresh Data for each page footer.
        /// </summary>
        internal int Page { get; set; } = 1;
        internal int Pages { get; set; } = 1;

        internal string LanguageOf(ReceiptFreeElement element)
        {
            // An element's own language wins over the document language. On a fiscal sale an
            // English-only element is widened to bilingual, so fiscal output always carries
            // Arabic.
            var language = element.Language.Length > 0 ? element.Language : Language;
            return Fiscal && language == "en" ? "both" : language;
        }

        /// <summary>
        /// Any language other than ar or en, including both and empty, joins the two texts as "ar /
        /// en".
        /// </summary>
        internal static string L(string language, string ar, string en)
            => language switch { "ar" => ar, "en" => en, _ => ar + " / " + en };

        private string Money(decimal value) => ReceiptFreeDesign.FreeMoney(value, _options);

        /// <summary>
        /// Purchase info, when given, supplies the paid and due amounts. Otherwise paid is the sum
        /// of all receipt payments, credit ones included.
        /// </summary>
        private decimal Paid => purchase?.Paid ?? receipt.Payments.Sum(x => x.Amount);
        /// <summary>
        /// Remaining never goes negative: a 100 total with 120 paid gives 0.
        /// </summary>
        private decimal Remaining => purchase?.Due ?? Math.Max(0, receipt.GrandTotal - Paid);

        /// <summary>
        /// For sales this counts only credit-method payments. A 100 sale with only 60 cash has
        /// Remaining 40 but RemainingDue 0.
        /// </summary>
        internal decimal RemainingDue => purchase?.Due ?? receipt.Payments
            .Where(x => x.Method == PaymentMethod.Credit).Sum(x => x.Amount);

        /// <summary>
        /// Both return kinds relabel PAID as refunded.
        /// </summary>
        private bool Returned => receipt.DocumentKind is "PurchaseReturn" or "CreditNote";

        /// <summary>Built-in caption for a field; "" when it has none.</summary>
        internal string Label(string key, string language)
        {
            // Throws for a key missing from Fields, because of the null-forgiving lookup.
            var info = Field(key)!;
            // Return and purchase documents get captions that override the catalogue ones. A field
            // with an empty catalogue caption prints no label.
            if (key == "PAID" && Returned) return L(language, "المسترد", "Refunded");
            if (key == "REMAINING" && receipt.DocumentKind == "PurchaseReturn")
                return L(language, "تخفيض الآجل", "Payable reduction");
            if (key == "DOC_NUMBER" && receipt.DocumentKind is "PurchaseInvoice" or "PurchaseReturn")
                return L(language, "رقم المستند", "Document No");
            return info.LabelAr.Length == 0 ? "" : L(language, info.LabelAr, info.LabelEn);
        }

        internal string Title(string language)
        {
            var fiscal = receipt.Fiscal;
            // The title follows the receipt's DocumentKind. Any other kind falls back to sales
            // invoice, tax invoice or simplified tax invoice, depending on the fiscal type.
            return receipt.DocumentKind switch
            {
                "PurchaseReturn" => L(language, "مرتجع مشتريات — نسخة داخلية", "Purchase Return — Internal Copy"),
                "PurchaseInvoice" => L(language, "فاتورة مشتريات — نسخة داخلية", "Purchase Invoice — Internal Copy"),
                "DebitNote" => L(language, "إشعار مدين — تصحيح زيادة", "Debit Note"),
                "CreditNote" => L(language, "مرتجع مبيعات — إشعار دائن", "Sales Return — Credit Note"),
                _ => fiscal is null
                    ? L(language, "فاتورة مبيعات", "Sales Invoice")
                    : fiscal.Type == TaxInvoiceType.Standard
                        ? L(language, "فاتورة ضريبية", "Tax Invoice")
                        : L(language, "فاتورة ضريبية مبسطة", "Simplified Tax Invoice")
            };
        }

        /// <summary>
        /// Dates use fixed invariant patterns, so the separators never follow the machine culture.
        /// ITEM_QUANTITY shows at most three decimals, so quantities of 2.5 and 1.25 print 3.75.
        /// </summary>
        internal string? Value(string key, string language)
        {
            // Returns null when a field has nothing to print or an option switches it off; Visual
            // then draws nothing outside the designer. Fiscal seller data takes precedence over
            // the shop options.
            var fiscal = receipt.Fiscal;
            var seller = fiscal?.Seller;
            // Only exactly "en" counts as English for the branch lines, so "both" passes false.
            var english = language == "en";
            // With language "both", COMPANY_NAME is the Arabic or option name plus the English
            // name on a second line. ADDRESS joins the seller's non-blank parts with an Arabic
            // comma, falling back to the seller's single Address. When shown, CUSTOMER_NAME falls
            // back to cash customer. PAYMENTS reports full, partial or credit status for
            // purchases, lists each payment with its amount for sales, and is null on returns.
            return key switch
            {
                "COMPANY_NAME" => language switch
                {
                    "en" => Nullable(seller?.NameEn) ?? Nullable(seller?.NameAr) ?? Nullable(options.CompanyName),
                    "both" => (Nullable(seller?.NameAr) ?? Nullable(options.CompanyName))
                        + (Nullable(seller?.NameEn) is { } nameEn ? "\n" + nameEn : ""),
                    _ => Nullable(seller?.NameAr) ?? Nullable(options.CompanyName)
                },
                "VAT_NUMBER" => Nullable(seller?.VatNumber) ?? (options.ShowTaxNumber ? Nullable(options.TaxNumber) : null),
                "CR" => Nullable(seller?.CommercialRegistration) ?? Nullable(options.CommercialRegistration),
                "ADDRESS" => seller is not null
                    ? Nullable(string.Join("، ", new[] { seller.Building, seller.Street, seller.District, seller.City, seller.PostalCode }
                        .Where(x => !string.IsNullOrWhiteSpace(x)))) ?? Nullable(seller.Address)
                    : options.ShowAddress ? Nullable(options.Address) : null,
                "PHONE" => Nullable(options.Phone),
                "BRANCH" => Nullable(string.Join(" — ", options.BranchLines(english).Select(x => x.Item1))),
                "DOC_TITLE" => Title(language),
                "DOC_NUMBER" => Nullable(receipt.InvoiceNumber),
                "DOC_DATE" => BusinessPeriod.Local(receipt.InvoiceDateUtc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "SUPPLY_DATE" => fiscal?.SupplyDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "ORDER_NUMBER" => options.ShowOrderNumber ? receipt.OrderNumber?.ToString() : null,
                "ORIGINAL_NUMBER" => Nullable(receipt.OriginalInvoiceNumber),
                "CASHIER" => options.ShowCashier ? Nullable(receipt.CashierName) : null,
                "CUSTOMER_NAME" => fiscal is not null || options.ShowCustomer
                    ? Nullable(receipt.CustomerName) ?? Nullable(fiscal?.Buyer?.Name) ?? L(language, "عميل نقدي", "Cash customer")
                    : null,
                "CUSTOMER_VAT" => Nullable(fiscal?.BuyerVatNumber),
                "CUSTOMER_ADDRESS" => Nullable(fiscal?.BuyerAddress),
                "SUPPLIER_NAME" => Nullable(purchase?.Supplier) ?? Nullable(receipt.CustomerName),
                "SUPPLIER_VAT" => Nullable(purchase?.SupplierVat),
                "SUPPLIER_INVOICE" => Nullable(purchase?.SupplierInvoice),
                "TOTALS" => null, // composite — rendered by Totals()
                "SUBTOTAL" => Money(receipt.Subtotal),
                "DISCOUNT" => fiscal is not null || options.ShowDiscount ? Money(receipt.DiscountTotal) : null,
                "TAXABLE" => Money(receipt.Subtotal - receipt.DiscountTotal),
                "VAT_TOTAL" => fiscal is not null || options.ShowTax ? Money(receipt.TaxTotal) : null,
                "GRAND_TOTAL" => Money(receipt.GrandTotal),
                "PAYMENTS" => !options.ShowPayments || ReturnPaymentPresentation.IsReturn(receipt) ? null
                    : purchase is not null || receipt.DocumentKind is "PurchaseInvoice" or "PurchaseReturn" ? Remaining == 0
                        ? L(language, "مدفوعة بالكامل", "Paid in full")
                        : Paid == 0 ? L(language, "آجل", "On credit")
                        : L(language, "مدفوعة جزئيًا", "Partly paid")
                        : receipt.Payments.Count == 0 ? null
                        : string.Join("، ", receipt.Payments.Select(p => ReceiptPaymentLabel.WithProvider(p, p.Method switch
                        {
                            PaymentMethod.Cash => L(language, "نقدي", "Cash"),
                            PaymentMethod.Card => L(language, "شبكة", "Card"),
                            PaymentMethod.Transfer => L(language, "تحويل", "Transfer"),
                            PaymentMethod.Installment => L(language, "تقسيط", "Installments"),
                            _ => L(language, "آجل", "Credit")
                        }) + " " + Money(p.Amount))),
                "PAID" => Money(Paid),
                "REMAINING" => Money(Remaining),
                "NOTES" => options.ShowNotes || receipt.DocumentKind is "CreditNote" or "DebitNote"
                    ? Nullable(receipt.Notes) : null,
                "FOOTER_TEXT" => options.ShowFooter ? Nullable(options.Footer) : null,
                // Isolated so the digits stay left-to-right inside right-to-left text.
                "PAGE_NUMBER" => "\u2066" + Page + " / " + Pages + "\u2069",
                "ITEM_COUNT" => receipt.Lines.Count.ToString(CultureInfo.InvariantCulture),
                "ITEM_QUANTITY" => receipt.Lines.Sum(x => x.Quantity).ToString("0.###", CultureInfo.InvariantCulture),
                _ => null
            };
        }

        internal BitmapSource? Qr
        {
            get
            {
                var fiscal = receipt.Fiscal;
                // Built only for sales with a non-empty fiscal payload, at error-correction level
                // M and 8 pixels per module. A missing payload returns null and is checked again
                // on the next read.
                if (_qr is null && fiscal is { QrPayload.Length: > 0 } && !Purchase(design))
                {
                    using var generator = new QRCoder.QRCodeGenerator();
                    using var data = generator.CreateQrCode(fiscal.QrPayload, QRCoder.QRCodeGenerator.ECCLevel.M);
                    using var code = new QRCoder.PngByteQRCode(data);
                    using var stream = new MemoryStream(code.GetGraphic(8));
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so disposing the stream at the
                    // end of the scope leaves the image intact.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    // The bitmap is frozen so the cached instance can be shared by every visual
                    // that uses it.
                    image.Freeze();
                    _qr = image;
                }
                return _qr;
            }
        }

        /// <summary>
        /// Blank or whitespace-only text counts as absent, which lets the ?? chains in Value fall
        /// through to the next source.
        /// </summary>
        private static string? Nullable(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Visual for a saved element. Returns null when the element is hidden or not applicable
    /// for the current receipt state.</summary>
    internal static FrameworkElement? Visual(ReceiptFreeElement element, Data data)
    {
        // A grey box with a caption, used only in designer previews so that empty elements stay
        // visible and selectable.
        FrameworkElement Placeholder(string text) => new Border
        {
            Background = ShadeBrush,
            Child = new TextBlock { Text = text, FontSize = 9, Foreground = Brushes.Gray,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }
        };
        // In designer mode every element is drawn, regardless of Hidden or its condition.
        if (!data.Placeholder && !Shows(element, data)) return null;

        // A plain thermal sale without tax hides the tax-only fields.
        if (!data.Placeholder && PlainThermalSale(data) && element.Kind == "FIELD"
            && (element.Field is "VAT_TOTAL" or "TAXABLE" || (element.Field == "VAT_NUMBER" && !data.Options.ShowTaxNumber)))
            return null;

        // Notes are hidden when the option is off, except on credit and debit notes, which matches
        // the rule in Value.
        if (element.Field == "NOTES" && !data.Options.ShowNotes && !data.Placeholder && data.Receipt.DocumentKind is not "CreditNote" and not "DebitNote")
            return null;

        // Arabic and bilingual content runs right to left; only pure English runs left to right.
        var language = data.LanguageOf(element);
        var direction = language == "en" ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var weight = element.Bold ? FontWeights.Bold : FontWeights.Normal;
        FrameworkElement? inner = null;

        switch (element.Kind)
        {
            case "SOURCE":
                // A source element renders the source node whose key matches. With no match it
                // draws nothing, even in the designer.
                if (data.Source?.Nodes.FirstOrDefault(x => x.Key == element.SourceKey) is { } node)
                    inner = data.Source.Visual(node, element);
                break;
            case "LINE":
                // A line is a filled rectangle, so its thickness is the element height, such as
                // 0.3 mm.
                inner = new Rectangle { Fill = Brushes.Black };
                break;
            case "BOX":
                // A box draws a 0.75 DIP outline and uses the shade fill only when Shade is set;
                // otherwise it is transparent.
                var box = new Rectangle { Stroke = Brushes.Black, StrokeThickness = .75, Fill = element.Shade ? ShadeBrush : Brushes.Transparent };
                inner = box;
                break;
            case "IMAGE":
                // The size hint passed to MediaStore.Load is at least 240, or three times the DIP
                // width when larger, so a 30 mm element passes 340.
                if (MediaStore.Load(element.ImagePath, (int)Math.Max(240, Dip(element.Width) * 3)) is { } image)
                    inner = new System.Windows.Controls.Image { Source = image, Stretch = Stretch.Uniform };
                else if (data.Placeholder) inner = Placeholder(T("صورة", "Image"));
                break;
            case "TEXT":
                // Carriage returns are stripped, so CRLF text breaks only on the line feed.
                if (element.Text.Length > 0)
                    inner = Text(element.Text.Replace("\r", ""));
                else if (data.Placeholder) inner = Placeholder(T("نص", "Text"));
                break;
            default:
                if (element.Field == "LOGO")
                {
                    // On print the logo obeys ShowLogo, but in the designer it shows whenever the
                    // file loads.
                    if ((data.Options.ShowLogo || data.Placeholder)
                        && MediaStore.Load(data.Options.LogoPath, (int)Math.Max(240, Dip(element.Width) * 3)) is { } logo)
                        inner = new System.Windows.Controls.Image { Source = logo, Stretch = Stretch.Uniform };
                    else if (data.Placeholder) inner = Placeholder(T("الشعار", "Logo"));
                }
                else if (element.Field == "QR")
                {
                    // A null Qr, as on purchases or on receipts without a payload, leaves the QR
                    // area empty on print.
                    if (data.Qr is { } qr)
                        inner = new System.Windows.Controls.Image { Source = qr, Stretch = Stretch.Uniform };
                    else if (data.Placeholder) inner = Placeholder("QR");
                }
                else if (element.Field == "TOTALS")
                {
                    inner = Totals(element, data, language, direction, weight);
                }
                else
                {
                    // Plain fields print "Label: value". A LabelOverride, even an empty one,
                    // replaces the catalogue caption, and turning ShowLabel off drops the label
                    // entirely.
                    var text = data.Value(element.Field, language);
                    if (text is null)
                    {
                        if (data.Placeholder) inner = Placeholder(Field(element.Field)!.Name);
                    }
                    else
                    {
                        var label = element.ShowLabel ? element.LabelOverride ?? data.Label(element.Field, language) : "";
                        inner = Text(label.Length > 0 ? label + ": " + text : text);
                    }
                }
                break;
        }

        // An element with nothing to draw takes no space on the band.
        if (inner is null) return null;

        // Local text factory that applies the element's font, style, alignment and direction. An
        // empty FontFamily falls back to the money font, and inverted elements draw white text.
        TextBlock Text(string text, Brush? color = null) => new()
        {
            Text = text,
            FontFamily = element.FontFamily.Length > 0 ? new FontFamily(element.FontFamily) : MoneyTypography.Font,
            FontSize = Pt(element.FontSize), FontWeight = weight,
            FontStyle = element.Italic ? FontStyles.Italic : FontStyles.Normal,
            TextDecorations = element.Underline ? TextDecorations.Underline : null,
            TextWrapping = TextWrapping.Wrap, TextAlignment = Alignment(element.Align),
            FlowDirection = direction,
            Foreground = color ?? (element.Invert ? Brushes.White : Brushes.Black)
        };

        // The host fixes the element's millimetre box in DIP and clips any overflow, so a long
        // value is cut off instead of pushing other elements.
        var host = new Border { Width = Dip(element.Width), Height = Dip(element.Height), Child = inner, ClipToBounds = true, SnapsToDevicePixels = true, Opacity = Math.Clamp(element.Opacity, 0, 1) };

        // Lines and boxes draw their own frame, so border, shade and invert apply only to content
        // elements.
        if (element.Kind is not ("LINE" or "BOX"))
        {
            if (element.Border)
            {
                host.BorderBrush = Brushes.Black;
                host.BorderThickness = new Thickness(.75);
                host.Padding = new Thickness(Dip(.8));
            }

            if (element.Shade)
            {
                host.Background = ShadeBrush;
                if (!element.Border) host.Padding = new Thickness(Dip(.8));
            }

            // Invert is applied last, so it overrides a shade background and uses tighter vertical
            // padding.
            if (element.Invert)
            {
                host.Background = Brushes.Black;
                host.Padding = new Thickness(Dip(.8), Dip(.3), Dip(.8), Dip(.3));
            }
        }

        return host;
    }

    /// <summary>Subtotal / Discount / (VAT) / Total box. The total line uses the separate total font
    /// size, or 120% of the element font size when none is set.</summary>
    private static FrameworkElement Totals(ReceiptFreeElement element, Data data, string language,
        FlowDirection direction, FontWeight weight)
    {
        // Labels take the stretching column and values their natural width. Because the grid
        // inherits the text direction, the label sits on the right for Arabic.
        var grid = new Grid { FlowDirection = direction };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Plain thermal sales drop the taxable and VAT rows; the designer always shows all five.
        var rows = !data.Placeholder && PlainThermalSale(data)
            ? new[] { "SUBTOTAL", "DISCOUNT", "GRAND_TOTAL" }
            : new[] { "SUBTOTAL", "DISCOUNT", "TAXABLE", "VAT_TOTAL", "GRAND_TOTAL" };
        for (var i = 0; i < rows.Length; i++)
        {
            var strong = rows[i] == "GRAND_TOTAL";
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(Cell(data.Label(rows[i], language), 0));
            // A row whose value is null, such as a discount switched off, still prints its label
            // with an empty value.
            grid.Children.Add(Cell(data.Value(rows[i], language) ?? "", 1));
            TextBlock Cell(string text, int column)
            {
                // The grand total uses TotalFontSize when set, otherwise 1.2 × the element size,
                // so a 9 pt element gives 10.8 pt, about 14.4 DIP.
                var cell = new TextBlock
                {
                    Text = text, FontFamily = MoneyTypography.Font,
                    FontSize = Pt(strong ? element.TotalFontSize ?? element.FontSize * 1.2 : element.FontSize),
                    FontWeight = strong ? FontWeights.Bold : weight,
                    Margin = new Thickness(0, 0, 0, Dip(.6)), TextWrapping = TextWrapping.Wrap,
                    Foreground = element.Invert ? Brushes.White : Brushes.Black
                };
                // The local function captures the loop index i, which places each cell in the
                // current row.
                Grid.SetRow(cell, i);
                Grid.SetColumn(cell, column);
                return cell;
            }
        }
        return grid;
    }

    /// <summary>Renders one band as an absolute-position canvas of its configured height.</summary>
    internal static Canvas Band(ReceiptDesign design, string band, Data data)
    {
        // Each element is paired with its visual once; a null visual marks an element that will
        // not print.
        var height = BandHeight(design, band);
        var elements = design.Free.Elements.Where(x => x.Band == band)
            .Select(x => (Element: x, View: Visual(x, data))).ToList();
        // On a plain thermal sale, strips that only held hidden tax fields are squeezed out.
        var intervals = new List<(double Start, double End)>();
        // The band is cut at every element's top and bottom edge. An interval is removed when some
        // tax-only element overlapping it produced no visual and no overlapping element produced
        // one.
        if (!data.Placeholder && PlainThermalSale(data))
        {
            var spans = elements.Select(r => (
                Start: Math.Clamp(r.Element.Y, 0, height), End: Math.Clamp(r.Element.Y + r.Element.Height, 0, height),
                HasMaterial: r.View is not null,
                TaxOnly: BoundFields(r.Element).Where(f => f.Length > 0).ToList() is { Count: > 0 } fields
                    && fields.All(TaxField))).ToList();
            // Elements at 0–5 with text and at 5–10 holding only a hidden VAT_TOTAL give edges 0,
            // 5 and 10. Only 5–10 is removed, so a 10 mm band shrinks to 5 mm.
            var edges = spans.SelectMany(r => new[] { r.Start, r.End }).Distinct().Order().ToArray();
            for (var i = 1; i < edges.Length; i++)
            {
                var (from, to) = (edges[i - 1], edges[i]);
                var overlapping = spans.Where(r => r.Start < to && r.End > from).ToList();
                if (overlapping.Any(x => !x.HasMaterial && x.TaxOnly) && !overlapping.Any(x => x.HasMaterial))
                    intervals.Add((from, to));
            }
        }
        // Squeeze(y) is the number of removed millimetres above y. Subtracting it shifts later
        // elements up, so with a 5–10 gap an element at 12 moves to 7.
        double Squeeze(double y) => intervals.Sum(r => Math.Clamp(y - r.Start, 0, r.End - r.Start));

        // The canvas is always left to right so that X counts from the left edge; each visual sets
        // its own text direction.
        var parent = new Canvas
        {
            Width = Dip(Printable(design)),
            Height = Dip(height - Squeeze(height)),
            FlowDirection = FlowDirection.LeftToRight,
            ClipToBounds = true,
            Tag = "BAND:" + band
        };
        foreach (var row in elements)
        {
            var (element, child) = row;
            if (child is null) continue; // hidden by condition, or placeholder suppressed
            // The tag identifies each placed visual by its element id.
            child.Tag = "ELEMENT:" + element.Id;
            Canvas.SetLeft(child, Dip(element.X));
            Canvas.SetTop(child, Dip(element.Y - Squeeze(element.Y)));
            parent.Children.Add(child);
        }
        return parent;
    }

    internal static string ItemName(ReceiptLine item, ReceiptPrintOptions options, string language, bool fiscal)
    {
        // The bilingual name puts the English name on a second line only when one exists. A tax
        // reason code adds a further line with its text.
        var hasEnglish = !string.IsNullOrWhiteSpace(item.ProductNameEn);
        var name = language switch
        {
            "ar" => item.ProductName,
            "en" => hasEnglish ? item.ProductNameEn! : item.ProductName,
            _ => item.ProductName + (hasEnglish ? "\n" + item.ProductNameEn : "")
        } + (string.IsNullOrWhiteSpace(item.TaxReasonCode) ? ""
            : "\n" + item.TaxReasonCode + ": " + item.TaxReasonText);
        // The note prefix is English only for "en"; Arabic and bilingual output use the Arabic
        // prefix.
        if (options.ShowItemNotes && !string.IsNullOrWhiteSpace(item.LineNote))
            name += "\n" + (language == "en" ? "Note: " : "ملاحظة: ") + item.LineNote;
        return ReceiptItemFields.Append(name, item, options, language == "en", fiscal);
    }

    /// <summary>
    /// Quantity shows up to four decimals and rate up to two. PRICE, DISCOUNT, TAXABLE and VAT use
    /// N2 in the current culture. Any other key, TOTAL included, goes through FreeMoney. TAXABLE is
    /// the line total minus its tax, so 115 − 15 gives 100.
    /// </summary>
    internal static string Cell(string key, ReceiptLine item, int index, ReceiptPrintOptions options, string language, bool fiscal) => key switch
    {
        "INDEX" => index.ToString(),
        "NAME" => ItemName(item, options, language, fiscal),
        "UNIT" => item.UnitSnapshot?.Name ?? item.UnitCode ?? "",
        "QTY" => item.Quantity.ToString("0.####"),
        "PRICE" => item.UnitPrice.ToString("N2"),
        "DISCOUNT" => item.Discount.ToString("N2"),
        "TAXABLE" => (item.Total - item.Tax).ToString("N2"),
        "RATE" => item.TaxRate.ToString("0.##") + "%",
        "VAT" => item.Tax.ToString("N2"),
        _ => FreeMoney(item.Total, options)
    };

    /// <summary>
    /// Formats with two decimals and group separators in the current culture before ReceiptMoney
    /// adds or omits the currency.
    /// </summary>
    internal static string FreeMoney(decimal value, ReceiptPrintOptions options)
        => ReceiptMoney.Format(value.ToString("N2"), options.ShowCurrency);

    /// <summary>
    /// The UNIT column prints only when ShowUnit is set or a fiscal sale keeps units; every other
    /// saved column always prints.
    /// </summary>
    internal static IReadOnlyList<ReceiptFreeColumn> PrintedColumns(ReceiptFreeLayout free, Data data)
        => free.Columns.Where(x => x.Key != "UNIT" || data.Options.ShowUnit || data.KeepUnit).ToList();

    /// <summary>
    /// Uses the column's header or body size, falling back to the table's items font size.
    /// </summary>
    internal static double ColumnSize(ReceiptFreeLayout free, ReceiptFreeColumn column, bool header)
        => (header ? column.HeaderFontSize : column.FontSize) ?? free.ItemsFontSize;

    /// <summary>Column header for the language; bilingual headers show both when they differ.</summary>
    internal static string Header(string key, string language)
    {
        // A column whose labels are identical in both languages, such as "#", prints its label
        // only once.
        var info = ColumnKeys.First(x => x.Key == key);
        return language switch
        {
            "ar" => info.Ar,
            "en" => info.En,
            _ => info.Ar == info.En ? info.Ar : info.Ar + "\n" + info.En
        };
    }

    private static Table Items(ReceiptDesign design, Data data)
    {
        var free = design.Free;
        // Column widths are shares of the printable width. With the 80 mm roll defaults, NAME gets
        // 34/72 of 72 mm, which is 34 mm.
        var width = Dip(Printable(design));
        var columns = PrintedColumns(free, data);
        var total = columns.Sum(x => x.WidthMm);
        var shade = Frozen(Color.FromRgb(201, 206, 211));
        // A non-empty accent is parsed as a colour string and fills the header when
        // ItemsHeaderShade is set; without an accent the light shade is used.
        var accent = design.Accent.Length > 0 ? (Brush)new BrushConverter().ConvertFromString(design.Accent)! : ShadeBrush;
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, Dip(1), 0, Dip(1)), Tag = "ITEMS" };
        foreach (var column in columns) table.Columns.Add(new TableColumn { Width = new GridLength(width * column.WidthMm / total) });
        var rows = new TableRowGroup();
        table.RowGroups.Add(rows);

        // Adds one row, pairing values with columns by position. NAME is left-aligned and the
        // other columns centred, and every cell gets a thin bottom rule.
        void Add(IEnumerable<string> values, bool header)
        {
            var row = new TableRow();
            foreach (var (value, column) in values.Zip(columns))
                row.Cells.Add(new TableCell(new Paragraph(new Run(value))
                {
                    FontSize = Pt(ColumnSize(free, column, header)),
                    FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
                    TextAlignment = column.Key == "NAME" ? TextAlignment.Left : TextAlignment.Center,
                    Margin = new Thickness(0),
                    Foreground = header && free.ItemsHeaderShade && design.Accent.Length > 0 ? Brushes.White : Brushes.Black
                })
                {
                    Padding = new Thickness(Dip(.7), Dip(.6), Dip(.7), Dip(.6)),
                    Background = header && free.ItemsHeaderShade ? accent : null,
                    BorderBrush = shade,
                    BorderThickness = new Thickness(0, 0, 0, .75)
                });
            rows.Rows.Add(row);
        }

        // The header and the item rows use the document language, not any per-element language.
        Add(columns.Select(x => Header(x.Key, data.Language)), true);

        var index = 0;
        // The index counts from 1, in receipt line order.
        foreach (var item in data.Receipt.Lines)
        {
            index++;
            Add(columns.Select(x => Cell(x.Key, item, index, data.Options, data.Language, data.KeepUnit)), false);
        }
        return table;
    }

    internal static FlowDocument Create(SaleReceipt receipt, ReceiptPrintOptions options,
        ReceiptDesign design, ReceiptPurchaseInfo? purchase)
    {
        // When the original-layout rule applies, printing goes to the standard printer with the
        // original source design, and the free layout is not used at all. Return receipts are
        // flagged as already including their payment block.
        if (ReceiptFreeSource.IsOriginalLayout(design, options))
        {
            var ownerArtwork = ReceiptPrinter.CreateWithDesign(receipt, options,
                ReceiptFreeSource.Original(design), purchase);
            if (ReturnPaymentPresentation.IsReturn(receipt))
                ownerArtwork.SetValue(ReceiptFreeSource.ReturnPaymentIncludedProperty, true);
            return ownerArtwork;
        }

        var free = design.Free;
        var data = new Data(receipt, options, design, purchase, placeholder: false);
        var (paperWidth, paperHeight) = Paper(design);
        var margin = Margin(design);
        // Rolls use the printable width as the page width, except that an imported source adds its
        // side margins back, so a 70 mm source with 4 mm sides makes a 78 mm page.
        var documentWidth = design.A4 ? paperWidth : free.SourceDesign is not null
            ? free.SourceWidthMm + 2 * free.SourceSideMm : Printable(design);
        // The flow direction follows the receipt language. On A4 the bottom padding also reserves
        // the page-footer height, so body content stops above the strip where the footer is drawn.
        var doc = new FlowDocument
        {
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"),
            FlowDirection = data.Language == "en" ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            FontFamily = MoneyTypography.Font,
            FontSize = Pt(free.ItemsFontSize),
            PageWidth = Dip(documentWidth), ColumnWidth = Dip(documentWidth),
            PagePadding = design.A4
                ? new Thickness(Dip(margin), Dip(margin), Dip(margin), Dip(margin + free.PageFooterMm))
                : free.SourceDesign is not null ? new Thickness(Dip(free.SourceSideMm), Dip(free.SourceTopMm), Dip(free.SourceSideMm), 10) : new Thickness(0)
        };
        // Zero-height bands are skipped entirely.
        void AddBand(string band)
        {
            if (BandHeight(design, band) > 0)
                doc.Blocks.Add(new BlockUIContainer(Band(design, band, data)) { Margin = new Thickness(0), Tag = "BAND:" + band });
        }
        AddBand("HEADER");
        // An imported source can supply its own cropped item rows in place of the generated table.
        if (free.UseSourceItems && data.Source is { } itemSource)
        {
            foreach (var row in itemSource.ItemRows)
                doc.Blocks.Add(new BlockUIContainer(itemSource.Crop(row))
                {
                    Margin = new Thickness(0)
                });
        }
        else doc.Blocks.Add(Items(design, data));
        AddBand("FOOTER");
        // The flag is set only if Shows passes for the element, so a return-payment block that is
        // hidden or whose condition fails leaves it unset.
        if (free.Elements.Any(e => e.Kind == "SOURCE" && e.SourceKey.Contains("RETURN_PAYMENT", StringComparison.Ordinal) && Shows(e, data)))
            doc.SetValue(ReceiptFreeSource.ReturnPaymentIncludedProperty, true);
        // Notes print as a trailing paragraph only when no element already binds NOTES, so they
        // never appear twice.
        if (options.ShowNotes && !string.IsNullOrWhiteSpace(receipt.Notes)
            && !free.Elements.Any(x => x.Field == "NOTES" || x.SourceKey.Contains("NOTES", StringComparison.Ordinal)))
            doc.Blocks.Add(new Paragraph(new Run(Data.L(data.Language, "ملاحظات: ", "Notes: ") + receipt.Notes))
            { Margin = new Thickness(0, 4, 0, 4), FontSize = Pt(free.ItemsFontSize), Tag = "INVOICE_NOTES" });
        // Only A4 gets a fixed page height; rolls leave the page height unset.
        if (design.A4)
        {
            doc.PageHeight = Dip(paperHeight);
            // The page footer occupies the strip between the bottom margin and the page-footer
            // height. Each page builds a fresh Data so that page numbers never carry over between
            // pages, and adds 1 to the page argument. With a zero height or no page-footer
            // elements, no factory is passed.
            ReportPageChrome.RegisterPage(doc, new Rect(
                Dip(margin), Dip(paperHeight - margin - free.PageFooterMm),
                Dip(Printable(design)), Dip(free.PageFooterMm)),
                free.PageFooterMm > 0 && free.Elements.Any(x => x.Band == "PAGE_FOOTER")
                    ? (page, pages) => Band(design, "PAGE_FOOTER", new Data(receipt, options, design, purchase, false)
                    { Page = page + 1, Pages = pages })
                    : null);
        }
        return doc;
    }
}
