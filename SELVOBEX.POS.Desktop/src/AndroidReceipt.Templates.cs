/*
 * Holds the template keys, the subset built for a single trade, and the records every layout fills
 * in. A layout returns a list of Row values, one per printed line. A row may be split into
 * weighted Cell values, and a row or cell may be built from styled Part runs. Every row, cell and
 * part carries a string key that names its style. The dotted brush is created once and kept for
 * the life of the class.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

/// <summary>The receipt templates laid out for the desktop printer.</summary>
internal static partial class AndroidReceipt
{
    /// <summary>The template keys, in the order they are listed.</summary>
    internal static readonly string[] Templates =
    [
        "CLASSIC", "TABLE", "COMPACT", "SIGNATURE", "LARGE", "MARKET",
        "TELECOM_CLASSIC", "TELECOM_SECTIONS", "COMPUTER", "ROASTERY",
        "AUTO_PARTS", "SUPERMARKET",
    ];

    /// <summary>
    /// Built once, when the class is first initialised, and the same brush instance is shared by
    /// every receipt.
    /// </summary>
    private static readonly Brush DottedShade = CreateDottedShade();

    /// <summary>The templates made for a particular trade.</summary>
    internal static readonly string[] TradeForms =
    [
        "COMPUTER", "ROASTERY", "AUTO_PARTS", "SUPERMARKET",
    ];

    /// <summary>A run of text inside a row or cell, with the key it is styled by.</summary>
    private sealed record Part(string Text, string Key);

    /// <summary>One cell of a row, sized by its weight against the row's other cells.</summary>
    private sealed record Cell(
        string Text, double Weight, Align Align, string? PreviousPrice = null, double? Size = null,
        string? Key = null, string? Prefix = null, string? PrefixKey = null, string? Details = null,
        string? DetailsKey = null, double? DetailsSize = null, IReadOnlyList<Part>? Parts = null)
    {
        /// <summary>A cell styled by its role key, optionally at its own size.</summary>
        public Cell(string text, double weight, Align align, string role, double? size = null)
            : this(text, weight, align, null, size, role) { }

        /// <summary>A start-aligned cell, as label cells are.</summary>
        public Cell(string Text, double Weight, string? Key = null, double? FontSize = null)
            : this(Text, Weight, Align.Start, null, FontSize, Key) { }
    }

    private sealed partial record Row
    {
        /// <summary>
        /// Copies each argument into the property of the same name. The defaults are size 22, start
        /// alignment and key "BODY", so callers name only what differs. The layouts then change
        /// single properties with `with`.
        /// </summary>
        public Row(string Text, double Size = 22, bool Bold = false, Align Align = Align.Start,
            Decoration Decoration = Decoration.None, IReadOnlyList<Cell>? Cells = null, bool Shaded = false,
            string? Qr = null, bool CellBorders = false, string Key = "BODY", string? Image = null,
            double ImageWidth = 0, string? Role = null, bool Inverted = false, int? Frame = null,
            IReadOnlyList<Part>? Parts = null, bool Dotted = false, string? Barcode = null, bool Borders = false,
            bool Centered = false)
        {
            this.Text = Text;
            this.Size = Size;
            this.Bold = Bold;
            // Barcode, Borders and Centered are the older names of Qr, CellBorders and a centred
            // alignment.
            this.Align = Centered ? Align.Center : Align;
            this.Decoration = Decoration;
            this.Cells = Cells;
            this.Shaded = Shaded;
            this.Qr = Qr ?? Barcode;
            this.CellBorders = CellBorders || Borders;
            this.Key = Key;
            this.Image = Image;
            this.ImageWidth = ImageWidth;
            this.Role = Role;
            this.Inverted = Inverted;
            this.Frame = Frame;
            this.Parts = Parts;
            this.Dotted = Dotted;
        }
    }
}
