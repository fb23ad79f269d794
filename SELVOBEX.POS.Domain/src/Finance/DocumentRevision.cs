/*
 * The audit trail of an edited or returned sales or purchase document: the document's JSON before
 * and after, the change in its total and amount due, and the reason given. Number is the revision's
 * own number.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class DocumentRevision : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public Guid DocumentId { get; set; }
    /// True for a purchase invoice, false for a sales invoice.
    public bool Purchase { get; set; }
    public bool IsReturn { get; set; }
    /// The return document's own number; null on edits.
    public string? ReturnNumber { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string BeforeJson { get; set; } = "{}";
    public string AfterJson { get; set; } = "{}";
    public decimal TotalChange { get; set; }
    public decimal DueChange { get; set; }
}
