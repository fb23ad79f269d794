namespace SELVOBEX.POS.Application.Settings;

/// <summary>Device preferences adjustable from the in-app configuration switches.</summary>
public sealed record DevicePreferences(bool TouchModeEnabled, string TouchButtonSize, string ProductCardSize, bool PosFullScreen);
