/*
 * Supplies vector icons for the three payment methods. Each icon is drawn once, at type
 * initialization, into a frozen DrawingGroup on a 48-unit square and kept in a lookup keyed by a
 * kind string. Kind maps a PaymentMethod to that string. Icon wraps the string in a VisualIcon
 * control, and Apply hands it to a button through UiStyle together with a size. Draw scales a
 * cached drawing, centred, into any requested box. It returns false for kinds missing from the
 * lookup, including the "users" fallback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

internal static class PaymentIcons
{
    /// <summary>
    /// Freezing makes the brush immutable, which lets the drawings built from it be frozen too.
    /// ConvertFromString throws on a color string it cannot parse.
    /// </summary>
    internal static Brush SolidBrush(string color)
    { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }

    /// <summary>
    /// Any method other than Cash, Card or Bank falls back to "users", which has no entry in
    /// Drawings.
    /// </summary>
    internal static string Kind(PaymentMethod method) => method switch
    { PaymentMethod.Cash => "pay-cash", PaymentMethod.Card => "pay-card", PaymentMethod.Transfer => "pay-transfer", _ => "users" };

    /// <summary>
    /// FlowDirection is fixed left-to-right so the drawing is not mirrored when the surrounding
    /// layout runs right-to-left.
    /// </summary>
    internal static VisualIcon Icon(PaymentMethod method, double size = 28) =>
        new() { Kind = Kind(method), Width = size, Height = size, FlowDirection = FlowDirection.LeftToRight };

    internal static void Apply(System.Windows.Controls.Button button, PaymentMethod method, double size = 26)
    {
        UiStyle.SetIcon(button, Kind(method));
        // The size is stored under the IconSize resource key on this button only, so other buttons
        // keep their own value.
        button.Resources["IconSize"] = size;
    }

    private static readonly IReadOnlyDictionary<string, DrawingGroup> Drawings = new Dictionary<string, DrawingGroup>
    {
        ["pay-cash"] = Create("cash"), ["pay-card"] = Create("card"), ["pay-transfer"] = Create("transfer")
    };

    internal static bool Draw(DrawingContext target, string kind, double width, double height)
    {
        if (!Drawings.TryGetValue(kind, out var drawing)) return false;
        // Uses the smaller side so the square icon keeps its shape. For example, width 96 and
        // height 48 give scale 1 and a horizontal offset of (96 - 48) / 2 = 24, which centres it.
        var scale = Math.Min(width, height) / 48d;
        // The translation is pushed before the scale, so the offsets are in target units. The two
        // Pops undo both, leaving the context as it was for later drawing.
        target.PushTransform(new TranslateTransform((width - 48 * scale) / 2, (height - 48 * scale) / 2));
        target.PushTransform(new ScaleTransform(scale, scale));
        target.DrawDrawing(drawing);
        target.Pop(); target.Pop();
        return true;
    }

    /// <summary>
    /// Any kind other than "cash" or "card" produces the transfer icon. All coordinates assume the
    /// 48-unit square that Draw scales from.
    /// </summary>
    private static DrawingGroup Create(string kind)
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            void Fill(string color, string path) => dc.DrawGeometry(SolidBrush(color), null, Geometry.Parse(path));

            void Stroke(string color, string path, double thickness = 2)
            {
                var stroke = new Pen(SolidBrush(color), thickness)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                dc.DrawGeometry(null, stroke, Geometry.Parse(path));
            }

            // Each icon starts on a rounded tile inset by half a unit, so the 0.8-wide border
            // stays inside the 48-unit box.
            dc.DrawRoundedRectangle(SolidBrush("#F3F7FA"), new Pen(SolidBrush("#D4DFE7"), 0.8), new Rect(0.5, 0.5, 47, 47), 9, 9);
            if (kind == "cash")
            {
                Fill("#F2BC75", "M4,16 L24,10 Q31,8 35,14 L40,24 34,30 12,27 Z");
                dc.DrawRoundedRectangle(SolidBrush("#00B86B"), null, new Rect(16, 22, 29, 20), 3, 3);
                Stroke("#008F51", "M20,27 Q24,27 24,25 M38,25 Q38,29 41,29 M41,35 Q38,35 38,39 M24,39 Q24,35 20,35", 1.8);
                dc.DrawEllipse(SolidBrush("#FFD04A"), null, new Point(31, 32), 5, 6);
                Fill("#FFD398", "M4,19 L15,22 30,26 Q35,29 31,32 Q29,33 24,32 L16,31 8,29 4,25 Z");
                dc.DrawRoundedRectangle(SolidBrush("#00C572"), null, new Rect(2, 15, 8, 17), 3, 3);
            }
            else if (kind == "card")
            {
                Fill("#B9D2DF", "M13,9 L36,10 41,35 Q41,39 36,39 L12,37 Z");
                Fill("#233B51", "M11,6 Q12,4 15,4 L34,6 Q37,6 37,9 L34,37 Q34,40 30,40 L9,37 Q7,37 8,33 Z");
                Fill("#E9F7FA", "M13,9 L33,11 31,25 11,23 Z");
                Fill("#24B8BC", "M14,11 L31,13 30,18 13,16 Z");
                Stroke("#82ACBC", "M13,20 L18,20 M22,21 L28,21 M12,27 L15,27 M20,28 L23,28 M28,29 L31,29", 1.3);
                Fill("#FFBC44", "M18,33 L32,35 31,44 16,42 Z");
                Stroke("#D58C1B", "M20,36 L24,37 23,40 19,39 Z", 1.0);
                Stroke("#158B9A", "M39,13 Q43,17 39,21 M41,10 Q47,17 41,24", 1.6);
            }
            else
            {
                dc.DrawRoundedRectangle(SolidBrush("#0CA779"), null, new Rect(5, 14, 38, 21), 3, 3);
                dc.DrawRoundedRectangle(SolidBrush("#D7F5E8"), null, new Rect(8, 17, 32, 15), 2, 2);
                dc.DrawEllipse(SolidBrush("#0CA779"), null, new Point(24, 24.5), 5, 6);
                Stroke("#0CA779", "M11,21 L14,21 M34,28 L37,28", 1.7);
                Stroke("#E6AA35", "M6,8 L33,8 33,11 M6,8 L11,4 M6,8 L11,12", 2.8);
                Stroke("#3699D1", "M42,41 L15,41 15,38 M42,41 L37,37 M42,41 L37,45", 2.8);
            }
        }
        // The group is frozen after the drawing context closes, making it read-only, because the
        // same instance is reused by every Draw call.
        group.Freeze();
        return group;
    }
}
