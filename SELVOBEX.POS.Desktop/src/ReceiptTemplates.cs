/*
 * Holds the fixed list of ready print layouts, each a code with an Arabic and an English name. The
 * gallery looks codes up here to caption its thumbnails, and it falls back to the raw code when a
 * code is not listed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SELVOBEX.WebManager;
namespace SELVOBEX.POS.Desktop;

/// <summary>The names of the ready prints, in one place.</summary>
internal static class ReceiptTemplates
{
    /// <summary>
    /// The order here is not the gallery's order, because the gallery takes its codes from
    /// AndroidReceipt.Templates and ReceiptDesigns.A4Bases. A code that appears there but not here
    /// is captioned with the code itself, and matching is exact and case-sensitive.
    /// </summary>
    internal static readonly Template[] All =
    {
        new("CLASSIC", "كلاسيكي — كل شيء في الوسط بين خطين مزدوجين", "Classic — centred between double rules"),
        new("TABLE", "جدولي — مثل الفاتورة الضريبية", "Table — like the tax invoice"),
        new("LARGE", "كبير ومريح — خطوط عريضة وإجمالي في صندوق", "Large & clear — big type, boxed total"),
        new("MARKET", "متجر — جدول بعنوان أسود وخطوط مزدوجة", "Market — table under a black heading"),
        new("TELECOM_CLASSIC", "اتصالات — جدول كلاسيكي", "Telecom — classic table"),
        new("TELECOM_SECTIONS", "اتصالات — أقسام واضحة", "Telecom — clear sections"),
        new("COMPACT", "مختصر — سطر لكل صنف وخطوط متقطعة", "Compact — one line per item, dashed rules"),
        new("SIGNATURE", "واجهة المقهى — شريط أسود ورقم طلب كبير", "Cafe front — black band, big order number"),
        new("COMPUTER", "كمبيوتر وجوالات — الموديل والأرقام التسلسلية والضمان", "Computers & phones — model, serials, warranty"),
        new("ROASTERY", "محامص — الوزن بالكيلو والجرام وسعر الكيلو", "Roastery — weight in kg and g, price per kg"),
        new("AUTO_PARTS", "قطع غيار — رقم القطعة وسياسة الاسترجاع", "Auto parts — part number and return policy"),
        new("SUPERMARKET", "سوبرماركت — سطر مكثف وعدد الأصناف والتوفير", "Supermarket — dense lines, item count, savings"),
        new("A4Professional", "A4 احترافي — رأس وجدول ومجاميع", "A4 professional — header, table and totals"),
        new("A4Tax", "A4 ضريبي — البائع والمشتري والضريبة لكل سطر وQR", "A4 tax invoice — seller, buyer, VAT per line and QR"),
        new("A4TaxBlue", "A4 ضريبي عصري — أزرق", "A4 modern tax invoice — blue"),
        new("A4TaxMono", "A4 ضريبي رسمي — أبيض وأسود", "A4 formal tax invoice — monochrome"),
        new("A4TaxCompact", "A4 ضريبي مكثف — أصناف أكثر بالصفحة", "A4 compact tax invoice — more items per page"),
    };

    /// <summary>
    /// Code is the key that LabelOf matches exactly. Label chooses between Ar and En on every read,
    /// so reads made after the screen language changes give the other name.
    /// </summary>
    internal sealed record Template(string Code, string Ar, string En)
    {
        /// <summary>The name in the screen's language.</summary>
        internal string Label => UiLanguage.T(Ar, En);
    }
}
