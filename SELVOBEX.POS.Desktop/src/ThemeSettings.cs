/*
 * Holds the classic colour palette. Load reads theme.json from the appearance folder (falling back
 * to the first preset) together with the light/dark mode, and Apply publishes the palette and the
 * neutral brushes of the current mode into the application resources, optionally saving it.
 * Resolve works out the brushes of any palette and mode without touching the resources, for
 * previews. The official family ignores the palette's colours and uses the facility's own.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal static class ThemeSettings
{
    internal static readonly ThemePalette[] Presets =
    [
        new("Emerald", "#0F766E", "#115E59", "#F4F7F6"),
        new("Blue", "#1D4ED8", "#1E3A8A", "#F3F6FB"),
        new("Purple", "#6D28D9", "#4C1D95", "#F6F4FB"),
        new("Orange", "#C2410C", "#7C2D12", "#FBF6F2"),
        new("Rose", "#BE123C", "#881337", "#FBF3F5"),
        new("Slate", "#334155", "#1E293B", "#F4F5F7"),
    ];

    /// <summary>The colours the official family always uses.</summary>
    private static readonly ThemePalette OfficialPalette = new("Official", "#00695C", "#004D40", "#F5F7F7") { Official = true };

    internal static ThemePalette Current { get; private set; } = Presets[0];

    private static string FilePath => PresentationProfile.AppearanceFile("theme.json");

    internal static void Load()
    {
        AppThemeMode.Load();
        ThemePalette? saved = null;
        // A missing file, bad JSON or a palette with an unreadable colour falls back to the first preset.
        try { saved = JsonSerializer.Deserialize<ThemePalette>(File.ReadAllText(FilePath)); }
        catch { }
        if (saved is null || !Valid(saved)) saved = Presets[0];
        Apply(saved, persist: false);
    }

    internal static void Apply(ThemePalette palette, bool persist = true)
    {
        if (!Valid(palette)) throw new ArgumentException(UiLanguage.T("لون غير صالح في السمة", "The theme has an invalid colour"));
        Current = palette;
        Publish();
        if (persist)
            SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(FilePath, JsonSerializer.SerializeToUtf8Bytes(palette));
    }

    /// <summary>Writes the brushes of Current in the current mode into the application resources.</summary>
    internal static void Publish()
    {
        if (System.Windows.Application.Current is not { } app) return;
        bool dark = AppThemeMode.IsDark;
        var (background, total, line, sell) = Resolve(Current, dark);
        var resources = app.Resources;
        resources["PrimaryBrush"] = sell;
        resources["PrimaryDarkBrush"] = total;
        resources["BackgroundBrush"] = background;
        resources["Pos.BarcodeHeaderBrush"] = sell;
        resources["Pos.TotalSurfaceBrush"] = line;
        foreach (var key in AppThemeMode.NeutralKeys)
            resources[key] = AppThemeMode.SampleBrush(key, Current.Official, dark);
    }

    /// <summary>
    /// The page background, the title/total colour, a light tint of the primary colour and the
    /// primary (sell) colour of a palette in the given mode.
    /// </summary>
    internal static (SolidColorBrush Background, SolidColorBrush Total, SolidColorBrush Line, SolidColorBrush Sell) Resolve(ThemePalette palette, bool dark)
    {
        var source = palette.Official ? OfficialPalette : palette;
        var primary = Parse(source.Primary);
        var deep = Parse(source.Dark);
        var background = Parse(source.Background);
        if (dark)
            return (AppThemeMode.Frozen(Mix(background, Color.FromRgb(0x16, 0x1A, 0x1D), .92)),
                AppThemeMode.Frozen(Mix(primary, Colors.White, .45)),
                AppThemeMode.Frozen(Mix(primary, Color.FromRgb(0x1F, 0x24, 0x28), .8)),
                AppThemeMode.Frozen(primary));
        return (AppThemeMode.Frozen(background), AppThemeMode.Frozen(deep), AppThemeMode.Frozen(Mix(primary, Colors.White, .88)), AppThemeMode.Frozen(primary));
    }

    /// <summary>Black or white, whichever reads better on the colour.</summary>
    internal static SolidColorBrush ContrastText(Color color)
        => (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) > 150 ? Brushes.Black : Brushes.White;

    /// <summary>Blends a towards b; amount 0 keeps a, 1 gives b.</summary>
    internal static Color Mix(Color a, Color b, double amount)
        => Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * amount), (byte)Math.Round(a.G + (b.G - a.G) * amount), (byte)Math.Round(a.B + (b.B - a.B) * amount));

    private static Color Parse(string value) => (Color)ColorConverter.ConvertFromString(value);

    private static bool Valid(ThemePalette palette)
    {
        try { Parse(palette.Primary); Parse(palette.Dark); Parse(palette.Background); return true; }
        catch { return false; }
    }
}
