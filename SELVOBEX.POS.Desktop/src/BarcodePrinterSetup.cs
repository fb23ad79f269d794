/*
 * Loads and saves the barcode label printer profile as JSON. Remote clients keep it in a file on
 * the device, and other installs keep it in the shared setting Print.BarcodeProfile. ShowAsync
 * checks for the settings permission and opens the settings window with the loaded profile. It
 * passes a save callback that writes back to the same place the profile was loaded from.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Desktop;

internal static class BarcodePrinterSetup
{
    static string DeviceProfileFile => Path.Combine(AppPaths.Root, "prefs", "barcode-profile.json");
    internal static async Task<BarcodePrinterProfile> LoadAsync(IApplicationSettingsService settings)
    {
        // A remote client uses its device file only if that file exists. Otherwise it falls back
        // to the shared setting.
        var json = CentralClientRuntime.IsRemote && File.Exists(DeviceProfileFile) ? File.ReadAllText(DeviceProfileFile) : await settings.GetAsync("Print.BarcodeProfile");
        // When nothing is stored, this returns the built-in default profile using the CLASSIC
        // template.
        if (string.IsNullOrEmpty(json)) return new("", 50, 25, 0, 0, true, true, true, true, true, true, "CLASSIC", "", 100, "Center", "Bottom", "Single", "Code");
        // JSON that holds only "null" deserializes to null and gets the same default.
        var value = JsonSerializer.Deserialize<BarcodePrinterProfile>(json) ?? new("", 50, 25, 0, 0, true, true, true, true, true, true, "CLASSIC", "", 100, "Center", "Bottom", "Single", "Code");
        value.Validate();
        return value;
    }
    internal static async Task<bool> ShowAsync(Window owner)
    {
        var user = AppServices.Get<ICurrentUser>();
        // The user needs both the permission and a user id. The id is recorded as the author of
        // the shared setting when it is saved.
        if (!user.HasPermission("settings.manage") || user.UserId is not { } userId) throw new UnauthorizedAccessException(UiLanguage.T("إعداد طابعة الباركود يحتاج صلاحية الإعدادات.", "Barcode printer setup requires the settings permission."));
        var settings = AppServices.Get<IApplicationSettingsService>();
        var company = await settings.GetAsync("Company.Name") ?? "SELVOBEX";
        var window = new BarcodePrinterSettingsWindow(await LoadAsync(settings), company, async profile =>
        {
            // Saving follows the same choice as loading, so a remote device's profile stays on
            // that device.
            if (CentralClientRuntime.IsRemote)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DeviceProfileFile)!);
                File.WriteAllText(DeviceProfileFile, JsonSerializer.Serialize(profile));
            }
            else await settings.SetAsync("Print.BarcodeProfile", JsonSerializer.Serialize(profile), userId);
        }) { Owner = owner };
        // ShowDialog returns a nullable bool, so closing the window or cancelling counts as false.
        return window.ShowDialog() == true;
    }
}
