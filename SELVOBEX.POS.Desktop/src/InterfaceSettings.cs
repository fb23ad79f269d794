/*
 * Picks one of three size presets (Small, Normal, Large), pushes its metrics into the application
 * resources, and saves the choice as JSON in the appearance folder. Load runs once at startup and
 * reapplies the saved preset. Apply is also called when the user changes the preset. Desktop
 * metrics are written to resources, while touch metrics are only returned to POS windows when
 * touch presentation is on.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.POS.Desktop;

/// <summary>Independent size preset for the POS window and for Backoffice windows.</summary>
internal static class InterfaceSettings
{
    /// <summary>
    /// Each preset array lists its values in this key order, so arrays and keys must keep the same
    /// length and order.
    /// </summary>
    internal static readonly string[] MetricKeys =
        ["AppFontSize", "Ui.BodySize", "Ui.TitleSize", "Ui.MetricSize", "ControlHeight",
        "GridRowHeight", "NavigationHeight", "ActionCardHeight", "Dashboard.TitleSize",
        "Dashboard.CaptionSize", "IconSize"];

    private static readonly double[] DesktopSmall = [13, 13, 18, 16, 30, 30, 36, 80, 14, 11, 16];
    private static readonly double[] Desktop = [14, 14, 20, 18, 32, 32, 40, 88, 15, 12, 16];
    private static readonly double[] DesktopLarge = [16, 16, 22, 20, 36, 36, 46, 100, 17, 13, 18];
    private static readonly double[] TouchSmall = [13, 14, 19, 16, 38, 36, 50, 96, 15, 12, 17];
    private static readonly double[] Touch = [15, 16, 22, 18, 46, 44, 60, 108, 17, 13, 20];
    private static readonly double[] TouchLarge = [18, 18, 24, 20, 54, 50, 68, 120, 19, 14, 23];
    internal static readonly double[] DesktopMinimum = [12, 12, 16, 14, 28, 28, 34, 72, 13, 11, 14];
    internal static readonly double[] TouchMinimum = [13, 13, 18, 16, 44, 40, 44, 88, 14, 12, 16];
    internal static string Size { get; private set; } = "Normal";

    /// <summary>
    /// Any Size other than Small or Large gives the Normal desktop set.
    /// </summary>
    internal static double[] DesktopMetrics => Size switch
    {
        "Small" => DesktopSmall,
        "Large" => DesktopLarge,
        _ => Desktop,
    };
    internal static double[] TouchMetrics => Size switch
    {
        "Small" => TouchSmall,
        "Large" => TouchLarge,
        _ => Touch,
    };
    /// <summary>
    /// Returns null for back-office windows or when touch presentation is off, so callers keep the
    /// desktop resources.
    /// </summary>
    internal static double[]? TouchMetricsFor(Window window)
        => TouchPresentation.Enabled && window is PosWindow ? TouchMetrics : null;

    internal static void Load()
    {
        ScreenLayoutSettings.Load();
        try
        {
            // A missing, unreadable or malformed file falls back to Normal, and save is false so
            // loading never rewrites the file.
            Apply(JsonSerializer.Deserialize<string>(File.ReadAllText(PresentationProfile.AppearanceFile("ui-size.json"))) ?? "Normal", false);
        }
        catch { Apply("Normal", false); }
    }

    internal static void Apply(string size, bool save = true)
    {
        // Unknown values are stored as Normal, and that normalized name is what gets saved.
        Size = size is "Small" or "Large" ? size : "Normal";
        var app = System.Windows.Application.Current.Resources;
        var values = DesktopMetrics;
        for (var i = 0; i < MetricKeys.Length; i++) app[MetricKeys[i]] = values[i];
        // The table font is one point below body size, never under 12: Normal 14 gives 13, Small
        // 13 gives 12.
        app["Ui.TableSize"] = Math.Max(12, values[1] - 1);
        ScreenLayoutSettings.Refresh();
        if (save) ServiceBackgroundFiles.Atomic(PresentationProfile.AppearanceFile("ui-size.json"), JsonSerializer.SerializeToUtf8Bytes(Size));
    }
}
