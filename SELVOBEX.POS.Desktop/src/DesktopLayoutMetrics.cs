/*
 * Sizing helpers that clamp layout values into bounds and fall back to fixed defaults on NaN,
 * infinite or non-positive input.
 */
namespace SELVOBEX.POS.Desktop;

internal static class DesktopLayoutMetrics
{
    internal static double BarcodeScale(double width, double height, double requested)
    {
        if (!double.IsFinite(requested)) return 1;
        return Math.Clamp(requested, 0.75, 1.25);
    }

    internal static double TouchTarget(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return 44;
        // The smaller of width/1366 and height/768, clamped to 1–1.25: 1920×1080 gives 1.25 and a
        // target of 55, while 1024×768 gives 1 and a target of 44.
        double scale = Math.Clamp(Math.Min(width / 1366.0, height / 768.0), 1, 1.25);
        return Math.Round(44 * scale);
    }

    internal static double Dimension(double requested, double available, double minimum)
    {
        if (!double.IsFinite(available) || available <= 0)
            throw new ArgumentOutOfRangeException(nameof(available));
        // A minimum above available is cut down to available; with requested 300, available 700
        // and minimum 400, the result is 400.
        double floor = Math.Min(available, Math.Max(0, double.IsFinite(minimum) ? minimum : 0));
        double desired = double.IsFinite(requested) && requested > 0 ? requested : available;
        return Math.Clamp(desired, floor, available);
    }
}
