/*
 * Records invoice due-term changes, payment allocations between invoices and vouchers, and
 * accounting period events. Each row has an optional link to the row it reverses or reopens, so a
 * correction can point back to an earlier record.
 */
using System.ComponentModel.DataAnnotations;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class InvoiceDueTerm : AuditableEntity
{
    public bool Purchase { get; set; }
    public Guid InvoiceId { get; set; }
    public DateTime? DueAtUtc { get; set; }
    public long Sequence { get; set; }
    [MaxLength(240)] public string Reason { get; set; } = "";
}

public sealed class SettlementAllocation : AuditableEntity
{
    public bool Purchase { get; set; }
    public Guid InvoiceId { get; set; }
    public Guid VoucherId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Null for an ordinary allocation; when set, it holds the id of the earlier allocation this
    /// row refers back to.
    /// </summary>
    public Guid? ReversesId { get; set; }
    [MaxLength(240)] public string Reason { get; set; } = "";
}

public sealed class AccountingPeriodEvent : AuditableEntity
{
    public Guid? ReopensId { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    [MaxLength(16)] public string Action { get; set; } = "";
    [MaxLength(500)] public string Reason { get; set; } = "";
    public string SnapshotJson { get; set; } = "{}";
    /// <summary>
    /// Sized for a 64-character hex SHA-256 digest; SnapshotJson defaults to an empty JSON object.
    /// </summary>
    [MaxLength(64)] public string SnapshotSha256 { get; set; } = "";
}
