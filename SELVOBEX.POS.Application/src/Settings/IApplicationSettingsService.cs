/*
 * Reads and writes string settings by key. A read may return null, and a write records the user.
 */
namespace SELVOBEX.POS.Application.Settings;

public interface IApplicationSettingsService
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task SetAsync(
        string key,
        string value,
        Guid userId,
        CancellationToken cancellationToken = default);
}
