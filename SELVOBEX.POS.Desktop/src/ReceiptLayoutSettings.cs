/*
 * Describes how one receipt template prints: font sizes, spacing, alignment, order-number style
 * and which sections appear. Defaults maps a template name to a preset record. Effective then
 * narrows that template's section set by the shop's print options, so callers build the settings
 * first and ask for the visible sections when printing.
 */
namespace SELVOBEX.POS.Desktop;

// Per-template controls for the receipt/delivery print. FIELDS is a comma list of
// the receipt pieces to print.
internal sealed partial record ReceiptLayoutSettings(
    int TitleSize = 30,
    int ItemSize = 24,
    int TotalSize = 28,
    int SpacingPercent = 100,
    bool AlternateRows = false,
    string OptionalAlign = "CENTER",
    string OrderNumberStyle = "PLAIN",
    bool BilingualItems = false,
    bool Bold = false,
    string Fields = ReceiptLayoutSettings.DefaultFields)
{
    public const string DefaultFields = "LOGO,BRANCH,ADDRESS,PHONE,TAX,PAYMENTS,FOOTER,LOYALTY";

    /// <summary>
    /// Lists fourteen field names, including CR and the HIDE_ entries that DefaultFields leaves
    /// out.
    /// </summary>
    public static readonly string[] AllFields = ["LOGO", "BRANCH", "CR", "ADDRESS", "PHONE",
        "TAX", "PAYMENTS", "LOYALTY", "FOOTER", "HIDE_COMPANY_NAME", "HIDE_CUSTOMER",
        "HIDE_ITEM_DETAILS", "HIDE_PROMOTIONS", "HIDE_SHIFT_ORDER"];

    // By-flag visibility is AND-ed on top of FIELDS: unchecking "show address" hides
    // ADDRESS even if it's listed.
    internal HashSet<string> Effective(ReceiptPrintOptions options)
    {
        // Starts from the set that the parameterless overload gives for this template and only
        // removes entries from it, so the options can hide a section but never add one.
        var fields = Effective();
        // HashSet.Remove on an absent name does nothing, so each check holds whether or not the
        // template listed that section.
        if (!options.ShowAddress) fields.Remove("ADDRESS");
        if (!options.ShowTax) fields.Remove("TAX");
        if (!options.ShowPayments) fields.Remove("PAYMENTS");
        if (!options.ShowFooter) fields.Remove("FOOTER");
        return fields;
    }
    public int TitleSize { get; init; } = TitleSize;
    public int ItemSize { get; init; } = ItemSize;
    public int TotalSize { get; init; } = TotalSize;
    public int SpacingPercent { get; init; } = SpacingPercent;
    public bool AlternateRows { get; init; } = AlternateRows;
    public string OptionalAlign { get; init; } = OptionalAlign;
    // PLAIN | BOX | LINES
    public string OrderNumberStyle { get; init; } = OrderNumberStyle;
    public bool BilingualItems { get; init; } = BilingualItems;
    public bool Bold { get; init; } = Bold;
    public string Fields { get; init; } = Fields;
    /// <summary>
    /// Has no initializer, so it stays null unless an object initializer or with expression sets
    /// it.
    /// </summary>
    public Dictionary<string, ReceiptTextStyle> TextStyles { get; init; }
    /// <summary>
    /// Neither logo scale is a constructor parameter, so every preset built by Defaults keeps 100.
    /// The string switch there is case-sensitive: "large" or an unknown name falls to new() and
    /// gets 30/24/28 sizes, 100 spacing and PLAIN numbering.
    /// </summary>
    public int LogoScalePercent { get; init; } = 100;
    public int FooterLogoScalePercent { get; init; } = 100;

    // Categorized starting points — fields, size, spacing and alignment per archetype.
    public static ReceiptLayoutSettings Defaults(string template) => template switch
    {
        "SIGNATURE" => new(32, 25, 31, 100, false, "CENTER", "BOX", true, false, DefaultFields),
        "TABLE" => new(30, 22, 26, 100, false, "CENTER", "BOX", false, false, DefaultFields),
        "LARGE" => new(36, 28, 36, 110, false, "CENTER", "BOX", false, true, DefaultFields),
        "MARKET" => new(30, 23, 30, 100, false, "CENTER", "LINES", false, false, DefaultFields),
        "TELECOM_CLASSIC" => new(34, 22, 36, 100, false, "CENTER", "PLAIN", false, false, DefaultFields),
        "TELECOM_SECTIONS" => new(34, 24, 38, 110, false, "CENTER", "PLAIN", false, false, DefaultFields),
        "COMPACT" => new(28, 22, 28, 100, false, "CENTER", "PLAIN", false, false, DefaultFields),
        "COMPUTER" => new(32, 23, 30, 100, false, "CENTER", "PLAIN", false, false, DefaultFields),
        "ROASTERY" => new(34, 25, 34, 100, false, "CENTER", "LINES", false, false, DefaultFields),
        "AUTO_PARTS" => new(32, 22, 30, 100, false, "CENTER", "PLAIN", false, false, DefaultFields),
        "SUPERMARKET" => new(30, 23, 38, 100, false, "CENTER", "LINES", false, false, DefaultFields),
        _ => new(),
    };
}
