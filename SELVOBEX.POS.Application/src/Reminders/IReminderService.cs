/*
 * Keeps one workstation's reminders: listing them, counting those due, saving, completing and
 * deleting.
 */
namespace SELVOBEX.POS.Application.Reminders;

/// <summary>Local, offline, deliberately unencrypted reminders with optional snooze and recurrence.</summary>
public interface IReminderService
{
    /// <summary>Machine-readable contract; absence means an older service and must not be treated
    /// as a silently failing call.</summary>
    public const string Capability = "reminders-v1";

    Task<IReadOnlyList<ReminderItem>> ListAsync(CancellationToken ct = default);
    Task<int> DueCountAsync(CancellationToken ct = default);
    Task<ReminderItem> SaveAsync(ReminderInput input, CancellationToken ct = default);
    /// <summary>
    /// Complete and delete take the revision the caller last read next to the id, so the service
    /// receives the version the change was based on.
    /// </summary>
    Task<ReminderItem> CompleteAsync(Guid id, long revision, CancellationToken ct = default);
    Task DeleteAsync(Guid id, long revision, CancellationToken ct = default);
}
