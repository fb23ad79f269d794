/*
 * A supervisor's one-time approval for a user to exceed their own limit (Kind "SalesDiscount":
 * Limit is the approved discount amount). It expires at ExpiresAtUtc and is spent when UsedAtUtc
 * is set, with the document it was used on.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Identity;

public sealed class SupervisorApproval : AuditableEntity
{
    public string Kind { get; set; } = string.Empty;
    public Guid RequestedById { get; set; }
    public Guid ApprovedById { get; set; }
    public decimal Limit { get; set; }
    public string? Reason { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? UsedAtUtc { get; set; }
    /// The document the approval was spent on.
    public Guid? UsedDocumentId { get; set; }
}
