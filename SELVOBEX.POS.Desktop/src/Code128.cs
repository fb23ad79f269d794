/*
 * Draws a Code 128 (code set B) barcode as a vector image for labels. Create encodes the text
 * with its start, check and stop symbols and paints the bars into a DrawingImage stretched to the
 * requested size, with a quiet zone of ten modules on each side. Characters outside printable
 * ASCII are rejected with an ArgumentException, which the label callers catch.
 */

namespace SELVOBEX.POS.Desktop;

internal static class Code128
{
    /// <summary>
    /// Bar and space widths in modules for symbol values 0-106; 104 is Start B and 106 the stop.
    /// </summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    ];

    private const int StartB = 104, Stop = 106, Quiet = 10;

    /// <summary>
    /// The symbol values of the text with start B, the modulo-103 check value and the stop.
    /// </summary>
    internal static IReadOnlyList<int> Encode(string text)
    {
        if (string.IsNullOrEmpty(text)) throw new ArgumentException(UiLanguage.T("الباركود فارغ.", "The barcode is empty."));
        var values = new List<int> { StartB };
        foreach (char c in text)
        {
            if (c < 32 || c > 126)
                throw new ArgumentException(UiLanguage.T("الباركود يحتوي رموزًا غير مدعومة.", "The barcode holds unsupported characters."));
            values.Add(c - 32);
        }
        int check = StartB;
        for (int i = 1; i < values.Count; i++) check += values[i] * i;
        values.Add(check % 103);
        values.Add(Stop);
        return values;
    }

    /// <summary>
    /// A black-on-white barcode image of the given size; the bars stretch to fill it.
    /// </summary>
    internal static FrameworkElement Create(string text, double width, double height)
    {
        var bars = new GeometryGroup();
        int x = Quiet;
        foreach (int value in Encode(text))
        {
            var pattern = Patterns[value];
            for (int i = 0; i < pattern.Length; i++)
            {
                int modules = pattern[i] - '0';
                // Even positions are bars, odd positions the spaces between them.
                if (i % 2 == 0) bars.Children.Add(new RectangleGeometry(new Rect(x, 0, modules, 1)));
                x += modules;
            }
        }
        x += Quiet;
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, x, 1))));
        drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, bars));
        drawing.Freeze();
        return new Image
        {
            Source = new DrawingImage(drawing),
            Width = Math.Max(1, width),
            Height = Math.Max(1, height),
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true
        };
    }
}
