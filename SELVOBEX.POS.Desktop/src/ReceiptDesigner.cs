/*
 * Immutable records hold a receipt design's settings as init-only properties with defaults. A
 * design created without initializers therefore already has a fresh Id, A4 on, FLOW mode and both
 * logo scales at 100. ReceiptDesign can carry a ReceiptFreeLayout in Free, and that layout can
 * refer back to a ReceiptDesign through SourceDesign, so designs may nest.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

internal sealed record ReceiptDesign
{
    /// <summary>
    /// Formatted with "N", the Guid is 32 hex digits without hyphens, and a `with` copy keeps the
    /// same Id unless a new one is given.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";                    // ناوی دیزاین، بۆ نموونە "فاتورەی فرۆشتن A4"
    public bool A4 { get; init; } = true;
    public string BaseTemplate { get; init; } = "A4Tax";
    public string Accent { get; init; } = "";
    public string LogoPlacement  { get; init; } = "INFO";
    /// <summary>
    /// Both lists start empty, and a `with` copy shares these same list objects, so adding to one
    /// design's Sections or Blocks also changes the copy.
    /// </summary>
    public List<ReceiptDesignSection> Sections { get; init; } = new();
    public List<ReceiptDesignBlock>   Blocks   { get; init; } = new();

    // دەقی لەسەرەوە/خوارەوەی سەرنامە (Letterhead) — دەتوانێت فرە-هێڵ بێت
    public string LetterheadTop    { get; init; } = "";
    public string LetterheadBottom { get; init; } = "";
    public bool   PreprintedPaper  { get; init; } = false;
    // دابەزاندنی سەرەوە و خوارەوەی پەڕە بە مم — بۆ ڕێكخستنی لەگەڵ پرینتاری جیاواز
    public int    TopSpaceMm       { get; init; } = 0;
    public int    BottomSpaceMm    { get; init; } = 0;

    public string Language { get; init; } = "";
    public string ThermalLayout  { get; init; } = "";

    public string MigratedFrom   { get; init; } = "";

    /// <summary>
    /// No range is enforced here, so zero or negative percentages are stored as given.
    /// </summary>
    public int    LogoScalePercent  { get; init; } = 100;
    public int    FooterLogoScalePercent  { get; init; } = 100;

    public bool   HideLogo  { get; init; } = false;

    public string Mode { get; init; } = "FLOW";    // "FLOW" | "FREE"
    public string DocumentKind { get; init; } = "SALE";
    public string Orientation { get; init; } = "PORTRAIT"; // "PORTRAIT" | "LANDSCAPE"
    public string  Roll         { get; init; } = "80mm";
    public ReceiptFreeLayout? Free { get; init; }
    public bool HideUnit     { get; init; } = false;       // یەکەی كاڵا شاردەنەوە لە ستۆنی كاڵا
    public bool HideCurrency { get; init; } = false;
    /// <summary>
    /// Null means the choice is left unset, which is distinct from false.
    /// </summary>
    public bool? ShowItemDiscount { get; init; }
}

internal sealed partial record ReceiptFreeLayout
{
    public ReceiptDesign? SourceDesign { get; init; }
    public double     SourceWidthMm  { get; init; }
    public double     SourceSideMm   { get; init; }
    public double     SourceTopMm    { get; init; }
    public bool       UseSourceItems { get; init; } = true;
    /// <summary>
    /// These defaults are independent values, and nothing here checks that the margin, header and
    /// footer heights fit the page.
    /// </summary>
    public double     MarginMm       { get; init; } = 10;
    public double     HeaderMm       { get; init; } = 64;
    public double     FooterMm       { get; init; } = 52;
    public double     PageFooterMm   { get; init; } = 12;
    public List<ReceiptFreeElement> Elements { get; init; } = new();
    public List<ReceiptFreeColumn> Columns { get; init; } = new();
    public double ItemsFontSize    { get; init; } = 9;
    public bool   ItemsHeaderShade { get; init; } = true;
}
