/*
 * Keeps one chosen screen-size preset, read from and written to a JSON file, and uses it to scale
 * a set of size resources on each attached window. Load falls back to "Current" when the file is
 * missing, unreadable or holds an unknown value. Apply checks the preset, saves it by writing a
 * temp file and moving it over the old one, and then refreshes every open window. Each attached
 * window refreshes again when its size or DPI changes. RefreshWindow remembers each resource's
 * original value so it can restore it when no override is active. It also leaves alone any value
 * that something else has changed since the last write.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal static class ScreenLayoutSettings
{
    /// <summary>
    /// Applying blocks re-entry while resources are being written. Values maps each key to the
    /// window's value before the first override (null if there was none) and the value last
    /// written.
    /// </summary>
    private sealed class WindowState
    {
        internal bool Applying;
        internal readonly Dictionary<string, (object? Value, double Factor)> Values = new();
    }

    internal static readonly string[] Modes = { "Current", "Auto", "1024x768", "1280x800", "1366x768", "1920x1080" };
    internal static string Mode { get; private set; } = "Current";
    /// <summary>
    /// Weak keys let closed windows be collected along with their state.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowState> States = new();
    private static string FilePath => Path.Combine(BackupManager.Root, "screen-layout.json");

    internal static void Load()
    {
        // A missing file raises FileNotFoundException, which is an IOException, so it falls back
        // to "Current". A null or unlisted string also becomes "Current" through Normalize.
        try { Mode = Normalize(JsonSerializer.Deserialize<string>(File.ReadAllText(FilePath))); }
        catch (IOException) { Mode = "Current"; }
        catch (UnauthorizedAccessException) { Mode = "Current"; }
        catch (JsonException) { Mode = "Current"; }
    }

    private static string Normalize(string? mode) =>
        Modes.Contains(mode ?? "") ? mode! : "Current";

    internal static void Apply(string mode, bool save = true)
    {
        if (!Modes.Contains(mode)) throw new ArgumentException("Unknown screen layout", nameof(mode));
        if (save) {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath + ".tmp",
                JsonSerializer.Serialize(mode));
            // The file is replaced in one move, so readers see either the old contents or the new.
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        Mode = mode;
        Refresh();
    }

    internal static void Attach(Window window)
    {
        if (States.TryGetValue(window, out _)) return;
        States.Add(window, new WindowState());
        window.SizeChanged += (_, _) => RefreshWindow(window);
        window.DpiChanged += (_, _) => RefreshWindow(window);
        RefreshWindow(window);
    }

    internal static void Refresh()
    {
        var app = System.Windows.Application.Current;
        if (app is null) return;
        foreach (var window in app.Windows) RefreshWindow((Window)window);
    }

    internal static double Factor(Window window)
    {
        if (Mode == "Current") return 1;
        var area = SELVOBEX.POS.Desktop.WindowBoundsPolicy.AvailableArea(window);
        // For these window types the area is also capped at the window's current size, so the
        // factor follows a window that is smaller than the screen.
        if (window is MainWindow or PosWindow or PurchaseWindow) {
            if (window.ActualWidth > 0) area.Width = Math.Min(area.Width, window.ActualWidth);
            if (window.ActualHeight > 0) area.Height = Math.Min(area.Height, window.ActualHeight);
        }
        // Turns device pixels into logical units. Identity is used before the window has a
        // presentation source.
        var transform = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ??
                        Matrix.Identity;
        return CalculateFactor(Mode, area.Width, area.Height,
            transform.M11, transform.M22);
    }

    internal static double CalculateFactor(
        string mode,
        double width,
        double height,
        double deviceToLogicalX = 1,
        double deviceToLogicalY = 1)
    {
        // Trace for "1024x768" with a 1920x1040 area at scale 1: width becomes 1024, and height
        // becomes min(1040, 728) = 728. The ratios are 0.7496 and 0.9479; the square root of the
        // smaller is 0.866, which lies inside the clamp. For "Auto" on 1920x1080, the square root
        // of 1.406 is 1.186, which clamps to 1.12.
        if (mode == "Current" || !Modes.Contains(mode)) return 1;
        if (!double.IsFinite(width) || !double.IsFinite(height) ||
            width <= 0 || height <= 0) return 1;
        // Non-finite or non-positive scales fall back to 1.
        if (!double.IsFinite(deviceToLogicalX) || deviceToLogicalX <= 0) deviceToLogicalX = 1;
        if (!double.IsFinite(deviceToLogicalY) || deviceToLogicalY <= 0) deviceToLogicalY = 1;
        if (mode != "Auto") {
            var parts = mode.Split('x');
            width = Math.Min(width,
                int.Parse(parts[0], CultureInfo.InvariantCulture) * deviceToLogicalX);
            height = Math.Min(height,
                (int.Parse(parts[1], CultureInfo.InvariantCulture) - 40) * deviceToLogicalY);
        }
        return Math.Round(Math.Clamp(
            Math.Sqrt(Math.Min(width / 1366d, height / 768d)), .85, 1.12), 3);
    }

    internal static void RefreshWindow(Window window)
    {
        // Windows that were never attached, and calls made while that window is applying, are
        // ignored.
        if (!States.TryGetValue(window, out var state) || state.Applying) return;
        state.Applying = true;
        try {
            var resources = window.Resources;
            var factor = Factor(window);
            var touchMetrics = InterfaceSettings.TouchMetricsFor(window);
            // An override exists when a preset other than "Current" is chosen or when touch
            // metrics apply.
            var hasOverride = Mode != "Current" || touchMetrics is not null;
            for (var index = 0; index < InterfaceSettings.MetricKeys.Length; index++) {
                var key = InterfaceSettings.MetricKeys[index];
                var minimum = (touchMetrics is null
                    ? InterfaceSettings.DesktopMinimum
                    : InterfaceSettings.TouchMinimum)[index];
                var exists = resources.Contains(key);
                var active = exists ? resources[key] : null;
                // If the key has vanished, its record is dropped and the key is treated as new. If
                // its value differs from the last written value, something else changed it, so it
                // is skipped.
                if (state.Values.TryGetValue(key, out var previous)) {
                    if (!exists) {
                        state.Values.Remove(key);
                        previous = default;
                    } else if (active is not double applied || applied != previous.Factor) continue;
                    if (!hasOverride) {
                        // Restores the original value, or removes a key that only this code added.
                        if (previous.Value is null) resources.Remove(key);
                        else resources[key] = previous.Value;
                        state.Values.Remove(key);
                        continue;
                    }
                } else {
                    // An unrecorded key already on the window belongs to someone else, so it is
                    // never touched.
                    if (exists || !hasOverride) continue;
                }
                double basis;
                if (touchMetrics is not null) {
                    basis = touchMetrics[index];
                } else {
                    if (System.Windows.Application.Current.TryFindResource(key) is not double desktopBasis) continue;
                    basis = desktopBasis;
                }
                // The minimum limits shrinking but never goes above the basis. Example: basis 14
                // and minimum 12 with factor 0.85 gives max(12, 11.9) = 12. With factor 0.866 it
                // gives 12.124, which rounds to 12.1.
                var value = Math.Round(Math.Max(Math.Min(minimum, basis), basis * factor), 1);
                // The first original value is kept across refreshes. Later calls only update the
                // written value.
                if (!state.Values.ContainsKey(key))
                    state.Values[key] = (active, value);
                else state.Values[key] = (previous.Value, value);
                // Writes only when the resource isn't a double or differs from the new value by
                // more than 0.01.
                if (active is not double current || Math.Abs(current - value) > .01)
                    resources[key] = value;
            }
            // Window-specific sizing hooks run only after all the resources are updated.
            if (window is MainWindow main) main.RefreshScreenSizing();
            if (window is PosWindow pos) pos.RefreshScreenSizing();
            if (window is PurchaseWindow purchase) purchase.RefreshCompactPurchaseSizing();
        } finally { state.Applying = false; }
    }
}
