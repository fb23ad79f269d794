/*
 * Holds one immutable receipt layout block whose init-only properties start with defaults, so
 * initializers set only what differs.
 */
namespace SELVOBEX.POS.Desktop;

internal sealed record ReceiptDesignBlock
{
    /// <summary>
    /// A with-expression copies this Id instead of generating another, so edited copies of a block
    /// keep its identity.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Kind { get; init; } = "TEXT";
    public string Text { get; init; } = "";
    public string ImagePath { get; init; } = "";
    public string Anchor { get; init; } = "AFTER_TOTALS";
    public string Align { get; init; } = "START";
    public double FontSize { get; init; } = 11;
    public bool Bold { get; init; }
    public bool Border { get; init; }
    public bool Shade { get; init; }
    public int ImageWidth { get; init; } = 140;
    public double X { get; init; }
    public double Y { get; init; }
}
