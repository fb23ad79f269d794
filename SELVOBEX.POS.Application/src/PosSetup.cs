/*
 * Point-of-sale setup values read through the settings service. Restaurant mode is derived: an
 * explicit stored value wins, otherwise it is on when the company's business activity is a
 * restaurant or café, the activities that seat guests at tables.
 */
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Application;

public static class PosSettingKeys
{
    public const string ActivityType = "Company.ActivityType";
    /// <summary>"true" when the sales screen offers tables.</summary>
    public const string RestaurantModeEnabled = "POS.RestaurantMode";
}

public sealed class PosSetupService(IApplicationSettingsService settings)
{
    public async Task<string?> GetSettingAsync(string key, CancellationToken ct = default)
    {
        var stored = await settings.GetAsync(key, ct);
        if (key != PosSettingKeys.RestaurantModeEnabled || !string.IsNullOrWhiteSpace(stored)) return stored;
        var activity = await settings.GetAsync(PosSettingKeys.ActivityType, ct);
        return activity?.Trim() is "Restaurant" or "Cafe" ? "true" : "false";
    }
}
