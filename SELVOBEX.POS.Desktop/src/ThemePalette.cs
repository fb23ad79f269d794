/*
 * Holds a palette's name and its primary, dark and background color strings, with an Official
 * flag.
 */
namespace SELVOBEX.POS.Desktop;

/// <summary>
/// A named theme palette: primary, dark and background colors.
/// </summary>
internal sealed record ThemePalette(string Name, string Primary, string Dark, string Background)
{
    public bool Official { get; init; }
}
