/*
 * Holds the key string for the purchase screen's shared layout default. Changing the string would
 * leave any value already stored under the old key unread.
 */
namespace SELVOBEX.POS.Application.Settings;

/// <summary>Keys under which shared Settings <i>defaults</i> persist. Remembered operator choices
/// deliberately do <b>not</b> live here: they are device-local and read/written through
/// <see cref="DevicePreferences"/>, which keeps them per device and per user.
/// An operator's view must never change because another workstation ran them too.</summary>
public static class ScreenLayoutPreferences
{
    public const string PurchaseSettingKey = "Purchases.ScreenLayout";
}
