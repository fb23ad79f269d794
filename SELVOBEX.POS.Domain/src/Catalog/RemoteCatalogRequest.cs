/*
 * Stores one centrally suggested catalogue change for a company, with its raw payload and hash,
 * its review state and result, and who reviewed it and when. New requests start in the review
 * state with an empty product list. AcknowledgedAtUtc is kept separately from the review time.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Catalog;

// A central suggestion that would update local master data after its
// effective time, for owner review instead of immediate application.
public sealed class RemoteCatalogRequest : AuditableEntity
{
    public Guid CompanyId { get; set; }
    public string ExternalId { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string PolicyStamp { get; set; } = "";
    public Guid SubmitterId { get; set; }
    // Exact central wire bytes and their SHA-256.
    public string PayloadJson { get; set; } = "";
    public string PayloadSha256 { get; set; } = "";
    // review | applied | declined | expired.
    public string State { get; set; } = "review";
    public string Result { get; set; } = "";
    // The products stamped at approval, kept for absence clearance.
    public string ProductsJson { get; set; } = "[]";
    public Guid? ReviewedById { get; set; }
    public DateTime? ReviewedAtUtc { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
}
