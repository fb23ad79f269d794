namespace SELVOBEX.POS.Application.Settings;

/// <summary>A configurable keyboard/voice shortcut.</summary>
public sealed record ShortcutItem(Guid Id, string ActionCode, string DisplayNameAr, string Gesture, string Scope, bool IsEnabled);
