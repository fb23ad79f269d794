/*
 * Checks barcode label jobs before printing. It checks the label and gap sizes, works out how many
 * labels fit on a sheet, checks copy counts per product and for the whole job, and checks barcode
 * text. Fit calls Validate first, so a bad layout throws before any grid is computed.
 * ValidateBarcodeWidth runs the text check before counting Code 128 modules. BarcodeLabelContent
 * builds the caption line separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELVOBEX.POS.Domain.Catalog;

/// <summary>Deliberately narrow grid for barcode labels. It never invents geometry or changes identifier content.</summary>
public sealed record BarcodeLabelLayout(
    double WidthMm,
    double HeightMm,
    double HorizontalGapMm = 0,
    double VerticalGapMm = 0)
{
    public const int MaximumCopiesPerProduct = 10_000;
    public const int MaximumJobCopies = 10_000;

    public void Validate()
    {
        // NaN or infinity fails the IsFinite test before the range checks run.
        if (!double.IsFinite(WidthMm) || !double.IsFinite(HeightMm)
            || WidthMm < 25 || WidthMm > 300 || HeightMm < 20 || HeightMm > 300)
            throw new ArgumentException("المقاس المدعوم من 25 إلى 300 مم عرضًا، ومن 20 إلى 300 مم ارتفاعًا.");
        if (!double.IsFinite(HorizontalGapMm) || !double.IsFinite(VerticalGapMm)
            || HorizontalGapMm is < 0 or > 30 || VerticalGapMm is < 0 or > 30)
            throw new ArgumentException("المسافات بين الملصقات من صفر إلى 30 مم.");
    }

    /// <summary>
    /// Adding one gap to the available size makes room for n labels with n−1 gaps. For example, 50
    /// mm labels with 2 mm gaps on 210 mm give floor(212/52) = 4 columns, and 30 mm labels with no
    /// gap on 297 mm give 9 rows.
    /// </summary>
    public (int Columns, int Rows) Fit(double widthMm, double heightMm)
    {
        Validate();
        // The 0.000001 mm slack lets an area exactly equal to the label size pass despite
        // floating-point error.
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm)
            || widthMm + 0.000001 < WidthMm || heightMm + 0.000001 < HeightMm)
            throw new ArgumentException("مقاس الملصق أكبر من المساحة المتاحة؛ اختر ورقًا مناسبًا أو مقاسًا أصغر.");
        return ((int)Math.Floor((widthMm + HorizontalGapMm + .000001) / (WidthMm + HorizontalGapMm)),
            (int)Math.Floor((heightMm + VerticalGapMm + .000001) / (HeightMm + VerticalGapMm)));
    }

    /// <summary>
    /// Summed in a long so a long list cannot overflow before the cap is checked. A single product
    /// may have zero copies, but an empty list or all zeros throws, because the total must be 1 to
    /// 10000.
    /// </summary>
    public static int ValidateCopies(IEnumerable<int> copies)
    {
        long total = 0;
        foreach (var c in copies)
        { if (c is < 0 or > MaximumCopiesPerProduct) throw new ArgumentException("عدد نسخ الصنف من صفر إلى 10000."); total += c; }
        if (total is < 1 or > MaximumJobCopies) throw new ArgumentException("حدد من ملصق واحد إلى 10000 ملصق في عملية الطباعة.");
        return (int)total;
    }

    public static void ValidateBarcode(string? barcode)
    {
        // Allows only printable ASCII from space to tilde, so tabs, newlines and non-Latin
        // characters throw.
        if (string.IsNullOrWhiteSpace(barcode) || barcode.Length > 80 || barcode.Any(c => c < ' ' || c > '~'))
            throw new ArgumentException("الباركود يجب أن يكون من 1 إلى 80 حرفًا أو رقمًا إنجليزيًا قابلًا للطباعة؛ لا يُستبدل المحتوى تلقائيًا.");
    }
    public static void ValidateBarcodeWidth(string? barcode, double availableWidthMm)
    {
        ValidateBarcode(barcode); var modules = Code128Encoding.Modules(barcode!);
        // Each module must get at least 0.2 mm. For example, 50 mm over 200 modules gives 0.25 and
        // passes, and 30 mm gives 0.15 and throws.
        if (!double.IsFinite(availableWidthMm) || availableWidthMm / modules < .2)
            throw new ArgumentException("الباركود طويل لهذا العرض؛ اختر ملصقًا أعرض أو كودًا أقصر بدل تصغير الشرائط إلى مقاس غير مقروء.");
    }
}

/// <summary>Shared human-readable identifier line for barcode labels.</summary>
public static class BarcodeLabelContent
{
    public static string Identifiers(string barcode, string productCode, bool showBarcode, bool showCode)
    {
        var items = new List<string>();
        if (showBarcode) items.Add(barcode);
        // The product code is skipped when it equals a barcode already shown. Barcode "123" with
        // code "A7" gives "123  |  A7", and both flags off give an empty string.
        if (showCode && (!showBarcode || productCode != barcode)) items.Add(productCode);
        return string.Join("  |  ", items);
    }
}
