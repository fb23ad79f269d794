/*
 * Defines per-element text styles for printed receipts and the catalogue of element keys they
 * apply to. Each style is clamped into accepted ranges whenever it is read. Stored style maps are
 * filtered against the catalogue. A lookup resolves a style by trying the element's own entry
 * first, then a caller-supplied parent key, then the "BODY" entry, and finally a default style.
 * The catalogue also carries an Arabic and an English label for each element, and a separate set
 * marks the keys treated as mandatory.
 */
namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Style for one receipt element. A null Size means no size of its own, "DEFAULT" means no specific
/// font, and a Weight of 0 means no explicit weight.
/// </summary>
sealed record ReceiptTextStyle(
    double? Size = null,
    string Font = "DEFAULT",
    int Weight = 0,
    bool Hidden = false,
    bool Shade = false,
    bool Plain = false)
{
    /// <summary>
    /// Returns a normalized copy and leaves this instance unchanged. A Size of 80 becomes 72, 10
    /// becomes 14, and NaN or infinity becomes null. Any font outside the three listed names falls
    /// back to "DEFAULT". A weight outside 100–900, such as 950, becomes 0. Plain is cleared
    /// whenever Shade is set, so the two flags are never both true.
    /// </summary>
    internal ReceiptTextStyle Normalize() => this with
    {
        Size = Size is { } s && double.IsFinite(s) ? Math.Clamp(s, 14, 72) : null,
        Font = Font is "Noto" or "Cairo" or "Tajawal" ? Font : "DEFAULT",
        Weight = Weight is >= 100 and <= 900 ? Weight : 0,
        Plain = Plain && !Shade,
    };
}

static class ReceiptTextFields
{
    /// <summary>
    /// Returns null when the input is null. Otherwise it keeps only entries whose key appears in
    /// All and whose value is not null, normalizing each one. An unknown key such as "LOGO" is
    /// dropped silently.
    /// </summary>
    internal static Dictionary<string, ReceiptTextStyle>? Normalize(IReadOnlyDictionary<string, ReceiptTextStyle>? styles)
        => styles?.Where(x => All.Any(f => f.Key == x.Key) && x.Value is not null)
            .ToDictionary(x => x.Key, x => x.Value.Normalize());

    /// <summary>
    /// Values are normalized on every read, so stored styles need not already be in range. Example:
    /// for key "ITEM_QTY_HEADER" with parent "ITEM_HEADERS", if only "ITEM_HEADERS" is stored, that
    /// style is returned. If neither is stored, the "BODY" style is used. If nothing is stored, or
    /// TextStyles is null, a fresh default style is returned.
    /// </summary>
    internal static ReceiptTextStyle Get(ReceiptLayoutSettings layout, string key, string? parent = null)
    {
        // A null key is looked up as "BODY".
        if (layout.TextStyles?.TryGetValue(key ?? "BODY", out var own) == true)
            return own.Normalize();
        // The parent is consulted only when one is passed and the key itself has no entry.
        if (parent is not null && layout.TextStyles?.TryGetValue(parent, out var p) == true)
            return p.Normalize();
        if (layout.TextStyles?.TryGetValue("BODY", out var b) == true)
            return b.Normalize();
        return new();
    }

    /// <summary>
    /// Keys flagged as mandatory. "BODY" and elements such as "FOOTER" or "PHONE" are absent.
    /// </summary>
    internal static readonly HashSet<string> Mandatory =
    [
        "COMPANY", "ADDRESS", "VAT_HEADER", "VAT_NUMBER", "TITLE", "NUMBER",
        "DATE", "CUSTOMER", "ITEM_NAME", "ITEM_QTY", "ITEM_PRICE", "ITEM_TOTAL",
        "NET_LABEL", "NET_VALUE", "TAX_LABEL", "TAX_VALUE", "TOTAL_LABEL", "TOTAL_VALUE",
        "DISCOUNT_LABEL", "DISCOUNT_VALUE", "SUBTOTAL_LABEL", "SUBTOTAL_VALUE", "NOTES",
    ];

    /// <summary>
    /// A catalogue entry pairing a style key with its Arabic and English display texts.
    /// </summary>
    internal sealed record Field(string Key, string Ar, string En)
    {
        /// <summary>
        /// Computed on each access by passing both texts to UiLanguage.T.
        /// </summary>
        public string Label => UiLanguage.T(Ar, En);
    }

    /// <summary>
    /// Lists each known style key once. Normalize treats this array as its whitelist, matching keys
    /// with an exact, case-sensitive comparison.
    /// </summary>
    internal static readonly Field[] All =
    [
        new("BODY", "النص العام", "General text"),
        new("TITLE", "عنوان الفاتورة", "Invoice title"),
        new("NUMBER", "رقم الفاتورة", "Invoice number"),
        new("COMPANY", "اسم المنشأة", "Company name"),
        new("BRANCH", "الفرع", "Branch"),
        new("ADDRESS", "العنوان", "Address"),
        new("COUNTRY", "الدولة", "Country"),
        new("CR", "السجل التجاري", "Commercial registration"),
        new("DATE", "التاريخ", "Date"),
        new("TIME", "الوقت", "Time"),
        new("VAT_HEADER", "عنوان الرقم الضريبي", "VAT number heading"),
        new("VAT_NUMBER", "قيمة الرقم الضريبي", "VAT number"),
        new("SELLER_HEADER", "عنوان اسم البائع", "Salesperson heading"),
        new("SELLER_NAME", "اسم البائع", "Salesperson name"),
        new("CUSTOMER", "بيانات العميل", "Customer information"),
        new("SECTIONS", "عناوين الأقسام", "Section headings"),
        new("PRODUCTS_HEADER", "عنوان تفاصيل المنتجات", "Product details heading"),
        new("SUMMARY_HEADER", "عنوان ملخص الفاتورة", "Invoice summary heading"),
        new("PAYMENTS_HEADER", "عنوان معلومات الدفع", "Payment information heading"),
        new("ITEM_HEADERS", "عناوين جدول الأصناف", "Item column headings"),
        new("ITEM_INDEX_HEADER", "عنوان تسلسل الصنف", "Item number heading"),
        new("ITEM_NAME_HEADER", "عنوان اسم المنتج", "Item name heading"),
        new("ITEM_QTY_HEADER", "عنوان كمية الصنف", "Quantity heading"),
        new("ITEM_PRICE_HEADER", "عنوان سعر الصنف", "Unit price heading"),
        new("ITEM_TOTAL_HEADER", "عنوان إجمالي الصنف", "Item total heading"),
        new("ITEM_INDEX", "رقم تسلسل السطر", "Item row number"),
        new("ITEM_NAME", "اسم الصنف وتفاصيله", "Item name and details"),
        new("SERIAL", "الأرقام التسلسلية تحت الصنف", "Serial numbers below item"),
        new("ITEM_QTY", "كمية الصنف", "Item quantity"),
        new("ITEM_PRICE", "سعر الوحدة", "Unit price"),
        new("ITEM_TOTAL", "إجمالي الصنف", "Item total"),
        new("COUNT_LABEL", "عنوان إجمالي العناصر", "Item count label"),
        new("COUNT_VALUE", "قيمة إجمالي العناصر", "Item count value"),
        new("SUBTOTAL_LABEL", "عنوان الإجمالي الفرعي", "Subtotal label"),
        new("SUBTOTAL_VALUE", "قيمة الإجمالي الفرعي", "Subtotal value"),
        new("DISCOUNT_LABEL", "عنوان الخصم", "Discount label"),
        new("DISCOUNT_VALUE", "قيمة الخصم", "Discount value"),
        new("NET_LABEL", "عنوان الصافي", "Net label"),
        new("NET_VALUE", "قيمة الصافي", "Net value"),
        new("TAX_LABEL", "عنوان الضريبة", "VAT label"),
        new("TAX_VALUE", "قيمة الضريبة", "VAT value"),
        new("TOTAL_LABEL", "عنوان الإجمالي النهائي", "Grand total label"),
        new("TOTAL_VALUE", "قيمة الإجمالي النهائي", "Grand total value"),
        new("PAYMENT_LABEL", "طريقة الدفع", "Payment method"),
        new("PAYMENT_VALUE", "مبلغ الدفع", "Payment amount"),
        new("NOTES", "الملاحظات", "Notes"),
        new("POLICY_HEADER", "عنوان سياسة الاستبدال", "Return policy heading"),
        new("POLICY", "نص سياسة الاستبدال", "Return policy text"),
        new("FOOTER", "التذييل", "Footer"),
        new("PHONE", "الهاتف", "Phone"),
        new("ORDER", "رقم الطلب ونوعه", "Order number and type"),
        new("ITEM_CODE", "كود الصنف / الموديل", "Item code / model"),
        new("ITEM_CODE_HEADER", "عنوان رقم القطعة", "Part number heading"),
    ];
}
