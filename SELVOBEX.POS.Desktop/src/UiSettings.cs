/*
 * Reads a stored setting as a boolean, returning fallback when the value is missing or is not
 * "true" or "false" in any letter case.
 */
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>Shares common UI setting parsing between screens.</summary>
internal static class UiSettings
{
    internal static async Task<bool> Flag(IApplicationSettingsService settings, string key, bool fallback)
        => bool.TryParse(await settings.GetAsync(key), out var value) ? value : fallback;
}
