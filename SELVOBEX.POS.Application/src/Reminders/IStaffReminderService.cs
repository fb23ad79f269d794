/*
 * Serves staff reminders to two audiences: an inbox for the current user and an overview, plus the
 * list of employees a reminder can be addressed to.
 */
namespace SELVOBEX.POS.Application.Reminders;

/// <summary>Branch-backed staff reminders — the Manager's to author, addressed to other users and
/// checked from the portal. Deliberately separate from <see cref="IReminderService"/>:
/// those are one workstation's memory aids and exist offline.</summary>
public interface IStaffReminderService
{
    /// <summary>Capability negotiation: the connector and cashier client must agree.</summary>
    public const string Capability = "staff-reminders-v1";

    Task<IReadOnlyList<StaffReminderItem>> InboxAsync(CancellationToken ct = default);
    Task<IReadOnlyList<StaffReminderItem>> OverviewAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ReminderEmployee>> EmployeesAsync(CancellationToken ct = default);
    /// <summary>
    /// Save returns an int, while the workstation reminder save returns the saved item.
    /// </summary>
    Task<int> SaveAsync(StaffReminderInput input, CancellationToken ct = default);
    /// <summary>
    /// Acknowledge, snooze and delete each carry the revision the caller read, as the workstation
    /// reminder calls do.
    /// </summary>
    Task AcknowledgeAsync(Guid id, long revision, CancellationToken ct = default);
    Task SnoozeAsync(Guid id, long revision, CancellationToken ct = default);
    Task DeleteAsync(Guid id, long revision, CancellationToken ct = default);
}
