/*
 * Opening balances and imported data. An OpeningBalancePosting records the opening of an account,
 * customer or supplier (Kind "Account", "Customer" or "Supplier", TargetId the row) posted to
 * AccountId against opening equity; LegacyOpeningAmount is set when an older database's opening was
 * adopted. A DataTransferBatch records one import from another database (identified by
 * SourceIdentity and the file's SHA-256) and what was selected; a DataTransferMapping maps a source
 * row's id to the row created for it, so a repeated import does not duplicate it.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class OpeningBalancePosting : AuditableEntity
{
    /// Unique per posting, so a retried request is recognised.
    public string OperationId { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = string.Empty;
    public Guid TargetId { get; set; }
    public Guid AccountId { get; set; }
    public Guid? TransferId { get; set; }
    public decimal Amount { get; set; }
    public decimal LegacyOpeningAmount { get; set; }
    public DateTime EffectiveAtUtc { get; set; } = DateTime.UtcNow;
    public string Reason { get; set; } = string.Empty;
}

public sealed class DataTransferBatch : AuditableEntity
{
    public string SourceIdentity { get; set; } = string.Empty;
    public string SourceSha256 { get; set; } = string.Empty;
    public string SelectionJson { get; set; } = "[]";
}

public sealed class DataTransferMapping : AuditableEntity
{
    public string SourceIdentity { get; set; } = string.Empty;
    /// What was imported: "Product", "Customer", "Supplier" ...
    public string Kind { get; set; } = string.Empty;
    public Guid SourceId { get; set; }
    public Guid TargetId { get; set; }
}
