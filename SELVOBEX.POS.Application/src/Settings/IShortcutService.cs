/*
 * Lists shortcuts and saves one by id; the gesture may be null, and the enabled flag is passed
 * next to it.
 */
namespace SELVOBEX.POS.Application.Settings;

public interface IShortcutService
{
    Task<IReadOnlyList<ShortcutItem>> GetAllAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(
        Guid id,
        string? gesture,
        bool isEnabled,
        Guid userId,
        CancellationToken cancellationToken = default);
}
