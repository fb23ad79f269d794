/*
 * The thermal print clarity option. "HIGH" turns every text run of a 58/80 mm receipt black and
 * at least semi-bold, and rasterizes it for ESC/POS with a lighter threshold so thin strokes
 * survive; "STANDARD" prints the document as designed. A4 documents are never changed.
 */
using System.Windows.Documents;

namespace SELVOBEX.POS.Desktop;

internal static class ThermalClarity
{
    private static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached("Mode", typeof(string), typeof(ThermalClarity), new PropertyMetadata("STANDARD"));

    /// <summary>Anything other than STANDARD is HIGH, the default.</summary>
    internal static string Normalize(string? value) =>
        string.Equals(value?.Trim(), "STANDARD", StringComparison.OrdinalIgnoreCase) ? "STANDARD" : "HIGH";

    /// <summary>A roll receipt: its page or column is narrower than 110 mm.</summary>
    internal static bool IsThermal(FlowDocument document)
    {
        var width = !double.IsNaN(document.PageWidth) ? document.PageWidth : document.ColumnWidth;
        return !double.IsNaN(width) && width > 0 && width < 110 / 25.4 * 96;
    }

    internal static FlowDocument Apply(FlowDocument document, string? clarity)
    {
        var mode = Normalize(clarity);
        if (!IsThermal(document)) return document;
        document.SetValue(ModeProperty, mode);
        if (mode != "HIGH") return document;
        document.Foreground = Brushes.Black;
        foreach (var element in Elements(document.Blocks))
        {
            element.Foreground = Brushes.Black;
            if (element.FontWeight.ToOpenTypeWeight() < FontWeights.SemiBold.ToOpenTypeWeight()) element.FontWeight = FontWeights.SemiBold;
        }
        return document;
    }

    /// <summary>The gray level under which a pixel prints black.</summary>
    internal static byte Threshold(FlowDocument document) =>
        (string)document.GetValue(ModeProperty) == "HIGH" ? (byte)200 : (byte)128;

    private static IEnumerable<TextElement> Elements(IEnumerable<Block> blocks)
    {
        foreach (var block in blocks)
        {
            yield return block;
            switch (block)
            {
                case Paragraph paragraph:
                    foreach (var inline in paragraph.Inlines) yield return inline;
                    break;
                case Section section:
                    foreach (var nested in Elements(section.Blocks)) yield return nested;
                    break;
                case List list:
                    foreach (var item in list.ListItems) foreach (var nested in Elements(item.Blocks)) yield return nested;
                    break;
                case Table table:
                    foreach (var group in table.RowGroups)
                        foreach (var row in group.Rows)
                            foreach (var cell in row.Cells)
                                foreach (var nested in Elements(cell.Blocks)) yield return nested;
                    break;
            }
        }
    }
}
