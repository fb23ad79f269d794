/*
 * Names of the bands and element kinds a free layout stores, so the designer's tools write the
 * same strings the renderer reads.
 */
namespace SELVOBEX.POS.Desktop;

internal sealed partial record ReceiptFreeLayout
{
    internal const string Header = "HEADER";
    internal const string Footer = "FOOTER";
    internal const string PageFooter = "PAGE_FOOTER";
    internal const string Field = "FIELD";
    internal const string Text = "TEXT";
    internal const string Line = "LINE";
    /// <summary>A frame; the renderer calls it BOX.</summary>
    internal const string Rect = "BOX";

    /// <summary>A copy that keeps source as the flow design it was converted from.</summary>
    internal ReceiptFreeLayout WithSourceDesign(ReceiptDesign? source) => this with { SourceDesign = source };
}
