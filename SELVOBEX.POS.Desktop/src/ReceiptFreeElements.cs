/*
 * Immutable records hold a receipt layout: column widths, freely placed elements and per-section
 * settings, each with defaults so a partly filled instance stays usable. Being records, they
 * compare by value and are changed by copying with `with`.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Widths are in millimetres; a null font size means none was set for that column.
/// </summary>
internal sealed record ReceiptFreeColumn(string Key, double WidthMm, double? FontSize = null, double? HeaderFontSize = null);

internal sealed record ReceiptFreeElement {
    public string SourceKey { get; init; } = "";
    /// <summary>
    /// Record equality compares this list by reference, not by its items.
    /// </summary>
    public List<string> SourceFields { get; init; } = [];
    public string Name { get; init; } = "";
    public string FontFamily { get; init; } = "";
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    public string LabelOverride { get; init; } = "";
    public bool SourceStyleChanged { get; init; }
    /// <summary>
    /// Each new element gets a fresh 32-hex-digit id, but a copy made with `with` keeps the
    /// original's id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Band { get; init; } = "HEADER";
    public string Kind { get; init; } = "FIELD";
    public string Field { get; init; } = "";
    public string Text { get; init; } = "";
    public string ImagePath { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public double Width { get; init; } = 50;
    public double Height { get; init; } = 6;
    public double FontSize { get; init; } = 9;
    public bool Bold { get; init; }
    public string Align { get; init; } = "START";
    public string Language { get; init; } = "";
    public bool ShowLabel { get; init; } = true;
    public bool Border { get; init; }
    public bool Shade { get; init; }
    public bool Locked { get; init; }
    public bool Hidden { get; init; }
    public string Condition { get; init; } = "";
    public bool Invert { get; init; }
    public double? TotalFontSize { get; init; }
    /// <summary>Drawing opacity from 0 to 1; lines and frames start lighter than content.</summary>
    public double Opacity { get; init; } = 1;
    /// <summary>Stacking order; copies take the next number above the highest.</summary>
    public int ZOrder { get; init; }
}

/// <summary>
/// FontPercent is a percentage, so the default of 100 leaves the font size unscaled.
/// </summary>
internal sealed record ReceiptDesignSection(string Key, bool Visible = true, string Align = "", int FontPercent = 100);
