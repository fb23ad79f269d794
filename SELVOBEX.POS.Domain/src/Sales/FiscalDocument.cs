/*
 * E-invoicing records. A FiscalDocument is the tax-authority copy of one sales invoice, credit note
 * or debit note: its XML (unsigned, signed, as returned), hash chain (InvoiceCounter, InvoiceHash,
 * PreviousInvoiceHash per unit EgsId), QR payload, frozen seller and receipt snapshots, and the
 * submission state with retry timing. Each send is logged as a FiscalSubmissionAttempt. A
 * FiscalCorrection links a rejected document to the replacement issued for it, a
 * FiscalUnitTransition records a move from one e-invoicing unit to another, and a FiscalAlert is a
 * keyed warning shown until resolved.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class FiscalDocument : AuditableEntity
{
    public Guid SalesInvoiceId { get; set; }
    public SalesInvoice SalesInvoice { get; set; } = null!;
    public Guid? SalesCreditNoteId { get; set; }
    public Guid? SalesDebitNoteId { get; set; }
    /// Set when this document replaces a rejected one.
    public Guid? ReplacesDocumentId { get; set; }
    /// "Invoice", "CreditNote" or "DebitNote".
    public string DocumentKind { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    public TaxInvoiceType InvoiceType { get; set; }
    public Guid Uuid { get; set; } = Guid.NewGuid();
    /// The e-invoicing unit (EGS) that numbered and signed the document.
    public string EgsId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public long InvoiceCounter { get; set; }
    public string? InvoiceHash { get; set; }
    public string? PreviousInvoiceHash { get; set; }
    public string? UnsignedXml { get; set; }
    public string? SignedXml { get; set; }
    public string? AuthorityXml { get; set; }
    public string? AuthorityResponseJson { get; set; }
    public string QrPayload { get; set; } = string.Empty;
    public string SellerSnapshotJson { get; set; } = "{}";
    public string ReceiptSnapshotJson { get; set; } = "{}";
    public string SnapshotSha256 { get; set; } = string.Empty;
    public FiscalSubmissionState State { get; set; }
    public int Attempts { get; set; }
    public DateTime? NextAttemptUtc { get; set; }
    /// Latest time a simplified document may still be reported.
    public DateTime? ReportByUtc { get; set; }
    public DateTime? AcceptedUtc { get; set; }
}

public sealed class FiscalSubmissionAttempt : AuditableEntity
{
    public Guid FiscalDocumentId { get; set; }
    public FiscalDocument FiscalDocument { get; set; } = null!;
    /// "Clearance", "Reporting" or "Compliance".
    public string Action { get; set; } = string.Empty;
    public int HttpStatus { get; set; }
    public string ResponseJson { get; set; } = string.Empty;
}

public sealed class FiscalCorrection
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// The first document of the chain; Attempt counts the replacements made for it.
    public Guid RootDocumentId { get; set; }
    public Guid RejectedDocumentId { get; set; }
    public Guid ReplacementDocumentId { get; set; }
    public int Attempt { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string AuthorityIssuesJson { get; set; } = "[]";
    public Guid UserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

public sealed class FiscalUnitTransition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FromUnitId { get; set; } = string.Empty;
    public string ToUnitId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// Keyed by Key, so raising the same alert again updates it instead of adding another.
public sealed class FiscalAlert
{
    public string Key { get; set; } = string.Empty;
    /// "Info", "Warning" or "Critical".
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// Text sent to Telegram for this alert.
    public string Telegram { get; set; } = string.Empty;
    public bool Notified { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ResolvedAtUtc { get; set; }
}
