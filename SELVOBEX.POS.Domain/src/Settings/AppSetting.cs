/*
 * Stored settings: AppSetting is one company-wide key/value pair (keys like "Tax.Enabled"),
 * DeviceSetting holds the screen preferences of one device, and KeyboardShortcut binds an action
 * code to a key gesture within a scope.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Settings;

public sealed class AppSetting : AuditableEntity
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string? DescriptionAr { get; set; }
}

public sealed class DeviceSetting : AuditableEntity
{
    public string DeviceId { get; set; } = string.Empty;
    public bool TouchModeEnabled { get; set; }
    public string TouchButtonSize { get; set; } = "Medium";
    public string ProductCardSize { get; set; } = "Medium";
    public bool PosFullScreen { get; set; }
}

public sealed class KeyboardShortcut : AuditableEntity
{
    public string ActionCode { get; set; } = string.Empty;
    public string DisplayNameAr { get; set; } = string.Empty;
    public string Gesture { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
