/*
 * Loads and saves preferences per device id, so each workstation keeps its own.
 */
namespace SELVOBEX.POS.Application.Settings;

public interface IDevicePreferencesService
{
    Task<DevicePreferences> GetAsync(string deviceId, CancellationToken cancellationToken = default);
    Task SaveAsync(string deviceId, DevicePreferences preferences,
        CancellationToken cancellationToken = default);
}
