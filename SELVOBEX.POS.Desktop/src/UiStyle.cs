/*
 * Draws named line icons that scale with their element. UiStyle defines an attached Icon name.
 * VisualIcon renders its Kind by first offering it to PaymentIcons.Draw and otherwise stroking a
 * 24-unit path from its table. Paths are parsed once into Shapes when the type initializes, and an
 * unknown kind draws the "action" arrow. A change to Kind or Stroke triggers a redraw.
 */
using System.Windows;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Attached icon name for styled controls. Visual icons are drawn paths,
/// scaled to the size of the element that shows them.
/// </summary>
public static class UiStyle
{
    /// <summary>
    /// An attached string with an empty default and no change callback, so setting it does not by
    /// itself redraw anything.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(UiStyle),
            new FrameworkPropertyMetadata(string.Empty));

    public static string GetIcon(DependencyObject value) => (string)value.GetValue(IconProperty);

    public static void SetIcon(DependencyObject value, string icon) => value.SetValue(IconProperty, icon);
}

public sealed class VisualIcon : FrameworkElement
{
    /// <summary>
    /// Defaults to "action"; AffectsRender makes a new value invalidate the rendering, so OnRender
    /// runs again.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(VisualIcon),
            new FrameworkPropertyMetadata("action", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Black unless set; OnRender builds a new pen from it on every render.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(VisualIcon),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Path markup in a 24 by 24 coordinate space using M, L, Z, A and Q commands. A few points sit
    /// just outside that square, for example x=24 in "users" and y=23 in "gear", and the margin in
    /// OnRender leaves room for them.
    /// </summary>
    private static readonly Dictionary<string, string> IconData = new()
        {
            // 24x24 line icons, stroked and scaled by VisualIcon.
            ["keyboard"] = "M2,5 L22,5 L22,19 L2,19 Z M5,9 L7,9 M10,9 L12,9 M15,9 L17,9 M19,9 L20,9 M5,12 L7,12 M10,12 L12,12 M15,12 L17,12 M6,16 L18,16",
            ["pause"] = "M8,3 L8,21 M16,3 L16,21",
            ["calendar"] = "M3,5 L21,5 L21,22 L3,22 Z M3,10 L21,10 M7,2 L7,7 M17,2 L17,7 M7,14 L10,14 M14,14 L17,14 M7,18 L10,18",
            ["menu"] = "M3,5 L21,5 M3,12 L21,12 M3,19 L21,19",
            ["action"] = "M5,12 L19,12 M14,7 L19,12 L14,17",
            ["add"] = "M12,4 L12,20 M4,12 L20,12",
            ["close"] = "M5,5 L19,19 M19,5 L5,19",
            ["search"] = "M17,17 L22,22 M19,10 A9,9 0 1 1 1,10 A9,9 0 1 1 19,10",
            ["save"] = "M3,3 L18,3 L21,6 L21,21 L3,21 Z M7,3 L7,10 L16,10 L16,3 M7,21 L7,14 L17,14 L17,21",
            ["copy"] = "M8,7 L21,7 L21,22 L8,22 Z M4,17 L2,17 L2,2 L16,2 L16,4",
            ["more"] = "M4,11 L4,13 M12,11 L12,13 M20,11 L20,13",
            ["check"] = "M3,12 L9,18 L21,4",
            ["edit"] = "M3,21 L4,15 L17,2 L22,7 L9,20 Z M15,4 L20,9",
            ["delete"] = "M3,6 L21,6 M8,6 L8,3 L16,3 L16,6 M5,6 L6,21 L18,21 L19,6 M10,10 L10,17 M14,10 L14,17",
            ["print"] = "M6,9 L6,2 L18,2 L18,9 M6,17 L3,17 L3,9 L21,9 L21,17 L18,17 M6,14 L18,14 L18,22 L6,22 Z M17,12 L18,12",
            ["box"] = "M3,6 L12,2 L21,6 L21,18 L12,22 L3,18 Z M3,6 L12,10 L21,6 M12,10 L12,22 M8,4 L17,8",
            ["folder"] = "M2,6 L2,3 L9,3 L12,6 L22,6 L22,20 L2,20 Z",
            ["chart"] = "M3,2 L3,22 L22,22 M7,18 L7,13 M12,18 L12,8 M17,18 L17,4",
            ["users"] = "M15,6 A4,4 0 1 1 7,6 A4,4 0 1 1 15,6 M3,22 L3,18 Q3,13 11,13 Q19,13 19,18 L19,22 M18,3 Q23,3 23,7 Q23,11 19,11 M21,14 Q24,15 24,20",
            ["money"] = "M2,5 L22,5 L22,19 L2,19 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 M5,9 L5,15 M19,9 L19,15",
            ["clock"] = "M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M12,6 L12,12 L17,15",
            ["receipt"] = "M5,2 L19,2 L19,22 L16,20 L13,22 L10,20 L7,22 L5,20 Z M8,7 L16,7 M8,11 L16,11 M8,15 L13,15",
            ["cart"] = "M1,3 L5,3 L8,16 L20,16 L23,6 L6,6 M10,21 A1.5,1.5 0 1 1 7,21 A1.5,1.5 0 1 1 10,21 M21,21 A1.5,1.5 0 1 1 18,21 A1.5,1.5 0 1 1 21,21",
            ["home"] = "M1,11 L12,2 L23,11 M4,9 L4,22 L10,22 L10,15 L15,15 L15,22 L20,22 L20,9",
            ["settings"] = "M4,5 L20,5 M4,12 L20,12 M4,19 L20,19 M9,2 L9,8 M16,9 L16,15 M8,16 L8,22",
            ["gear"] = "M10,2 L14,2 L15,5 L18,6 L21,5 L23,9 L20,11 L20,14 L23,16 L21,20 L18,19 L15,20 L14,23 L10,23 L9,20 L6,19 L3,20 L1,16 L4,14 L4,11 L1,9 L3,5 L6,6 L9,5 Z M16,12.5 A4,4 0 1 1 8,12.5 A4,4 0 1 1 16,12.5",
            ["backup"] = "M3,4 L21,4 L21,9 L3,9 Z M5,9 L5,22 L19,22 L19,9 M9,13 L15,13",
            ["upload"] = "M12,18 L12,2 M6,8 L12,2 L18,8 M3,16 L3,22 L21,22 L21,16",
            ["download"] = "M12,2 L12,18 M6,12 L12,18 L18,12 M3,16 L3,22 L21,22 L21,16",
            ["lock"] = "M5,10 L19,10 L19,22 L5,22 Z M8,10 L8,5 Q12,-1 16,5 L16,10 M12,15 L12,18",
            ["drawer"] = "M2,5 L22,5 L22,20 L2,20 Z M2,10 L22,10 M9,14 L15,14",
            ["refresh"] = "M21,8 A9,9 0 1 0 21,17 M21,2 L21,8 L15,8",
            ["close"] = "M5,5 L19,19 M19,5 L5,19",
            ["bell"] = "M6,17 L6,11 Q6,4 12,4 Q18,4 18,11 L18,17 L20,19 L4,19 Z M10,21 Q12,23 14,21 M12,2 L12,4",
            ["send"] = "M2,11 L22,3 L15,21 L11,13 Z M11,13 L22,3",
            ["warning"] = "M12,3 L22,21 L2,21 Z M12,9 L12,15 M12,18 L12,18.5",
            ["shield"] = "M12,2 L20,5 L20,11 Q20,18 12,22 Q4,18 4,11 L4,5 Z M8,12 L11,15 L16,9",
            ["network"] = "M12,2 L12,8 M5,14 L5,10 L19,10 L19,14 M2,14 L8,14 L8,20 L2,20 Z M16,14 L22,14 L22,20 L16,20 Z M9,2 L15,2 L15,8 L9,8 Z",
            ["moon"] = "M20,14.5 A8.5,8.5 0 1 1 9.5,4 A7,7 0 0 0 20,14.5 Z",
            ["sun"] = "M12,8 A4,4 0 1 0 12,16 A4,4 0 1 0 12,8 Z M12,2 L12,4 M12,20 L12,22 M2,12 L4,12 M20,12 L22,12 M4.9,4.9 L6.3,6.3 M17.7,17.7 L19.1,19.1 M4.9,19.1 L6.3,17.7 M17.7,6.3 L19.1,4.9",
            ["palette"] = "M12,2 A10,10 0 1 0 12,22 Q15,22 14,19 Q13,16 16,16 L19,16 Q22,16 22,12 Q22,2 12,2 Z M7,11 L7,11.5 M10,7 L10,7.5 M15,7 L15,7.5",
            ["quote"] = "M5,2 L15,2 L19,6 L19,22 L5,22 Z M15,2 L15,6 L19,6 M8,11 L16,11 M8,15 L16,15 M8,19 L12,19",
            ["transfer"] = "M3,8 L19,8 M15,4 L19,8 L15,12 M21,16 L5,16 M9,12 L5,16 L9,20",
            ["percent"] = "M19,4 L5,20 M7,4 A2.5,2.5 0 1 1 7,9 A2.5,2.5 0 1 1 7,4 M17,15 A2.5,2.5 0 1 1 17,20 A2.5,2.5 0 1 1 17,15",
            ["card"] = "M2,5 L22,5 L22,19 L2,19 Z M2,9 L22,9 M5,15 L10,15",
        };

/// <summary>
/// Declared after IconData because static initializers run in textual order. Parsing each path once
/// here avoids parsing again on every render, and invalid markup would make type initialization
/// fail.
/// </summary>
private static readonly IReadOnlyDictionary<string, Geometry> Shapes = IconData
        .ToDictionary(x => x.Key, x => Geometry.Parse(x.Value));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A null or empty Kind draws nothing, unlike an unknown name, which falls back to the
        // arrow.
        if (string.IsNullOrEmpty(Kind))
        {
            return;
        }
        // When PaymentIcons.Draw returns true, that call has handled this Kind and no path is
        // stroked.
        if (PaymentIcons.Draw(dc, Kind, ActualWidth, ActualHeight))
        {
            return;
        }
        var geometry = Shapes.TryGetValue(Kind, out var value) ? value : Shapes["action"];
        // A 1.7-unit pen with round caps and joins. It is applied under the scale transform below,
        // so the line thickens with the icon, to about 3.4 pixels at scale 2.
        var pen = new Pen(Stroke, 1.7)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // Dividing by 26 rather than 24 leaves one unit of margin on each side. For a 52 by 40
        // element, scale is 40/26 ≈ 1.54, the 24-unit drawing spans about 36.9 pixels, and the
        // offsets are about 7.5 and 1.5, which centres it.
        var scale = Math.Min(ActualWidth, ActualHeight) / 26.0;
        // The translate is pushed first so its offset is in pixels; the scale pushed next applies
        // only to the geometry inside it.
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(null, pen, geometry);
        // Each Push is matched by a Pop, in reverse order, so the two transforms end with this
        // drawing.
        dc.Pop();
        dc.Pop();
    }
}
