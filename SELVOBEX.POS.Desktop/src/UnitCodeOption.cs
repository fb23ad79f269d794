/*
 * Holds a fixed list of measurement units in display order, each with a code and its Arabic and
 * English names.
 */
namespace SELVOBEX.POS.Desktop;

/// <summary>Standard measurement-unit codes with their Arabic and English names.</summary>
public sealed record UnitCodeOption(string Code, string Arabic, string English)
{
    /// <summary>
    /// Joins all three parts into one display string, for example "KGM — كيلوغرام / Kilogram".
    /// </summary>
    public string Label => $"{Code} — {Arabic} / {English}";

    /// <summary>Common units, by their UN/CEFACT recommendation 20 codes.</summary>
    public static readonly IReadOnlyList<UnitCodeOption> All =
    [
        new("PCE", "حبة / قطعة", "Piece"),
        new("C62", "وحدة", "Unit"),
        new("BX", "صندوق / بوكس", "Box"),
        new("CT", "كرتون", "Carton"),
        new("PK", "علبة / باكيت", "Pack"),
        new("BG", "كيس", "Bag"),
        new("BO", "قارورة / زجاجة", "Bottle"),
        new("CA", "علبة معدنية", "Can"),
        new("DZN", "درزن (12)", "Dozen"),
        new("SET", "طقم", "Set"),
        new("PR", "زوج", "Pair"),
        new("RO", "لفة", "Roll"),
        new("KGM", "كيلوغرام", "Kilogram"),
        new("GRM", "غرام", "Gram"),
        new("LTR", "لتر", "Litre"),
        new("MLT", "مليلتر", "Millilitre"),
        new("MTR", "متر", "Metre"),
        new("MTK", "متر مربع", "Square metre"),
        new("HUR", "ساعة", "Hour"),
        new("DAY", "يوم", "Day")
    ];
}
