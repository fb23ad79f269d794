/*
 * A reminder on a user's own list, or one a supervisor assigned (AssignedById, DispatchId group the
 * copies of one dispatch). A repeating reminder moves DueUtc forward from AnchorDay when done or
 * snoozed; Revision is bumped on each edit for optimistic concurrency.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Identity;

public sealed class UserReminder : AuditableEntity
{
    public Guid UserId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime? DueUtc { get; set; }
    public ReminderRepeat Repeat { get; set; }
    /// Local day of month of the first due date, so monthly repeats keep it (0 = no due date).
    public int AnchorDay { get; set; }
    public DateTime? SnoozedUntilUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public long Revision { get; set; }
    public Guid? AssignedById { get; set; }
    public Guid? DispatchId { get; set; }
    public DateTime? LastReadUtc { get; set; }
}
