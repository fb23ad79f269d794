/*
 * Supplies semantic brushes that follow the current theme. Each property checks
 * AppThemeMode.IsDark when it is read, so a caller that stores the brush keeps that color after a
 * theme switch. Dark mode uses shared frozen brushes, light mode uses standard WPF named brushes.
 */
using SysColors = System.Windows.Media.Colors;
using SysBrush = System.Windows.Media.Brush;
using SysBrushes = System.Windows.Media.Brushes;
using SysSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace SELVOBEX.POS.Desktop;

/// <summary>Theme-aware semantic color constants for the desktop UI.
/// In light mode each property returns the classic color.
/// In dark mode lighter counterparts readable on dark backgrounds are returned.</summary>
internal static class ThemeBrushes
{
    internal static SysBrush Text => AppThemeMode.IsDark ? TextDark : SysBrushes.Black;
    /// <summary>
    /// In dark mode the color goes through the theme's background conversion; in light mode the
    /// color is used unchanged. Each call returns a new brush.
    /// </summary>
    internal static SysBrush Fill(System.Windows.Media.Color color)
        => AppThemeMode.IsDark ? AppThemeMode.ConvertBrush(new SysSolidColorBrush(color), AppThemeMode.Role.Background) : new SysSolidColorBrush(color);
    internal static SysBrush Error => AppThemeMode.IsDark ? ErrorDark : SysBrushes.Firebrick;
    internal static SysBrush Success => AppThemeMode.IsDark ? SuccessDark : SysBrushes.SeaGreen;
    internal static SysBrush Warning => AppThemeMode.IsDark ? WarningDark : SysBrushes.DarkOrange;

    // ── Predefined dark-mode semantic colors ──
    static readonly SysSolidColorBrush ErrorDark = AppThemeMode.Frozen("#FF8A80"); // red ≈ readable on dark
    static readonly SysSolidColorBrush SuccessDark = AppThemeMode.Frozen("#6CCB9A");// green ≈ readable on dark
    static readonly SysSolidColorBrush WarningDark = AppThemeMode.Frozen("#FFB74D");// amber ≈ readable on dark
    static readonly SysSolidColorBrush TextDark = AppThemeMode.Frozen("#F2F2F2");   // near-white
}
