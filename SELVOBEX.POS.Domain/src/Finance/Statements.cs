/*
 * Holds imported bank statements, their numbered lines and reconciliation events. Lines and events
 * point to a statement by StatementId; the statement keeps its period, its opening and closing
 * balances and a digest of the import.
 */
using System.ComponentModel.DataAnnotations;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class BankStatement : AuditableEntity
{
    public Guid AccountId { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal ClosingBalance { get; set; }
    /// <summary>
    /// Sized for a 64-character hex SHA-256 digest.
    /// </summary>
    [MaxLength(64)] public string ImportSha256 { get; set; } = "";
}

public sealed class BankStatementLine : AuditableEntity
{
    public Guid StatementId { get; set; }
    public int Ordinal { get; set; }
    public DateTime DateUtc { get; set; }
    public decimal Amount { get; set; }
    [MaxLength(240)] public string Description { get; set; } = "";
    [MaxLength(120)] public string Reference { get; set; } = "";
}

public sealed class BankReconciliationEvent : AuditableEntity
{
    public Guid StatementId { get; set; }
    /// <summary>
    /// Nullable, so an event can point to the statement as a whole instead of one line.
    /// </summary>
    public Guid? StatementLineId { get; set; }
    public Guid? ReversesId { get; set; }
    [MaxLength(20)] public string Action { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON array and is capped at 4000 characters, which limits how many ids
    /// one event can list.
    /// </summary>
    [MaxLength(4000)] public string EntryIdsJson { get; set; } = "[]";
    [MaxLength(500)] public string Reason { get; set; } = "";
    public string SnapshotJson { get; set; } = "{}";
}
