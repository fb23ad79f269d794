/*
 * Audits fiscal documents over a date range and builds an XML draft for one document by kind.
 */
namespace SELVOBEX.POS.Application.Sales;

public interface IFiscalAuditService
{
    Task<FiscalAuditReport> AuditAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<FiscalXmlDraft> BuildDraftAsync(Guid id, string kind, CancellationToken ct = default);
}
