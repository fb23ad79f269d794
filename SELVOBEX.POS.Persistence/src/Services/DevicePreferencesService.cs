/*
 * Reads and writes one settings row per device id. Reads fall back to fixed defaults when no row
 * exists, and saves update that row in place or insert a new one, committing on every call.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class DevicePreferencesService : IDevicePreferencesService
{
    private readonly PosDbContext _db;
    public DevicePreferencesService(PosDbContext db) { _db = db; }

    public async Task<DevicePreferences> GetAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var e = await _db.DeviceSettings.AsNoTracking().SingleOrDefaultAsync(x => x.DeviceId == deviceId, cancellationToken);
        // With no saved row the defaults are touch mode off, "Medium" buttons, "Normal" cards and
        // no full screen, and nothing is stored until SaveAsync runs.
        return e is null ? new DevicePreferences(false, "Medium", "Normal", false) : new DevicePreferences(e.TouchModeEnabled, e.TouchButtonSize, e.ProductCardSize, e.PosFullScreen);
    }

    public async Task SaveAsync(string deviceId, DevicePreferences preferences, CancellationToken cancellationToken = default)
    {
        // This query is tracked, unlike the one in GetAsync, so the assignments below are written
        // by SaveChangesAsync.
        var e = await _db.DeviceSettings.SingleOrDefaultAsync(x => x.DeviceId == deviceId, cancellationToken);
        if (e is null) { e = new DeviceSetting { DeviceId = deviceId }; _db.DeviceSettings.Add(e); }
        e.TouchModeEnabled = preferences.TouchModeEnabled;
        e.TouchButtonSize = preferences.TouchButtonSize;
        e.ProductCardSize = preferences.ProductCardSize;
        e.PosFullScreen = preferences.PosFullScreen;
        await _db.SaveChangesAsync(cancellationToken);
    }
}
