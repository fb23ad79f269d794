/*
 * Holds the settings for printing barcode labels and checks them before use. The size and gap
 * values are passed to a BarcodeLabelLayout, whose own Validate runs first. The text settings are
 * then checked against length limits and against the allowed-value arrays. Validate throws an
 * ArgumentException with a bilingual message at the first failing setting and does nothing when
 * all of them pass.
 */
namespace SELVOBEX.POS.Domain.Catalog;

public sealed record BarcodePrinterProfile(
    string Printer = "",
    double WidthMm = 50,
    double HeightMm = 25,
    double HorizontalGapMm = 0,
    double VerticalGapMm = 0,
    bool Roll = true,
    bool ShowStore = true,
    bool ShowName = true,
    bool ShowPrice = true,
    bool ShowCode = true,
    bool ShowBarcodeNumber = true,
    string Template = "CLASSIC",
    string StoreName = "",
    int FontScale = 100,
    string Alignment = "Center",
    string PricePosition = "Bottom",
    string BorderStyle = "Single",
    string ExpiryPosition = "Code")
{
    /// <summary>
    /// These arrays are public so callers can offer the same choices. The checks below use
    /// Contains, which compares strings exactly and case-sensitively, so "center" or "classic"
    /// would be rejected.
    /// </summary>
    public static readonly string[] Templates = ["CLASSIC", "FRAME", "PRICE", "SPLIT", "MINIMAL", "ROUNDED"];
    public static readonly string[] Alignments = ["Center", "Right", "Left"];
    public static readonly string[] PricePositions = ["Bottom", "Top", "Inline"];
    public static readonly string[] BorderStyles = ["Single", "None", "Bold", "Rounded"];
    public static readonly string[] ExpiryPositions = ["Code", "Top", "Bottom"];

    public BarcodeLabelLayout Layout() => new(WidthMm, HeightMm, HorizontalGapMm, VerticalGapMm);

    public void Validate()
    {
        Layout().Validate();
        if (Printer is null || Printer.Length > 512)
        {
            throw new ArgumentException("اسم الطابعة طويل جدًا / Invalid printer name");
        }

        if (!Templates.Contains(Template))
        {
            throw new ArgumentException("نموذج ملصق غير معروف / Unknown label template");
        }

        if (StoreName is null || StoreName.Length > 200)
        {
            throw new ArgumentException("اسم المحل بحد أقصى 200 حرف / Store name is limited to 200 characters");
        }

        // The range is inclusive at both ends. The default of 100 passes.
        if (FontScale is < 50 or > 250)
        {
            throw new ArgumentException("مقياس الخط بين 50 و 250 / Font scale must be 50-250");
        }

        if (!Alignments.Contains(Alignment))
        {
            throw new ArgumentException("محاذاة غير صالحة / Invalid alignment");
        }

        if (!PricePositions.Contains(PricePosition))
        {
            throw new ArgumentException("موضع سعر غير صالح / Invalid price position");
        }

        if (!BorderStyles.Contains(BorderStyle))
        {
            throw new ArgumentException("إطار غير صالح / Invalid border style");
        }

        // Only ExpiryPosition maps null to an empty string before the lookup. No array holds an
        // empty string, so a null value still fails here.
        if (!ExpiryPositions.Contains(ExpiryPosition ?? ""))
        {
            throw new ArgumentException("موضع تاريخ الصلاحية غير صالح / Invalid expiry position");
        }
    }
}
