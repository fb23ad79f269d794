/*
 * Static copies of two fiscal settings, read by LoadAsync from the settings service; callers that
 * read them before that call see the defaults below.
 */
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Holds the fiscal mode and unit id, filled by <see cref="LoadAsync"/>, so callers
/// without a DI scope can branch on them without a per-call settings lookup.
/// </summary>
internal static class AppSettingsCache
{
    internal static string Mode { get; private set; } = "Disabled";
    internal static string UnitId { get; private set; } = "";

    internal static async Task LoadAsync(IApplicationSettingsService settings)
    {
        // A missing setting keeps the pre-load default, so neither property is ever null.
        Mode = await settings.GetAsync("Fiscal.Mode") ?? "Disabled";
        UnitId = await settings.GetAsync("Fiscal.UnitId") ?? "";
    }
}
