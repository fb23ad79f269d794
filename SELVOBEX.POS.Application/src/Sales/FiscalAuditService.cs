
namespace SELVOBEX.POS.Application.Sales;

/// <summary>One fiscal document inspected by the local audit.</summary>
public sealed record FiscalAuditDocument(Guid Id, string Kind, string Number, DateTime Date,
    decimal Total, decimal Tax, bool Archived, IReadOnlyList<FiscalIssue> Issues);

/// <summary>The full archive review: the go-live verdict plus every document's exposure.</summary>
public sealed record FiscalAuditReport(DateTime CheckedUtc, FiscalReadiness Readiness,
    IReadOnlyList<FiscalAuditDocument> Documents, int ProductsNeedingTaxClassification, int UnitsMissingCode);
