/*
 * Finds the live e-invoicing document of each sales invoice, credit note and debit note. A
 * document is live while no later document replaces it; its state gives the sending status code
 * and its number the fiscal document number. MatchingKeys stays a query so filters run in the
 * database; StatusesAsync loads the statuses of a given set of ids.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

internal sealed partial class FiscalStatusReader
{
    /// <summary>Live fiscal documents of one kind: invoices carry neither note id.</summary>
    private IQueryable<FiscalDocument> Live(Kind kind)
    {
        var live = ctx.FiscalDocuments.AsNoTracking()
            .Where(d => !ctx.FiscalDocuments.Any(n => n.ReplacesDocumentId == d.Id));
        return kind switch
        {
            Kind.Credit => live.Where(d => d.SalesCreditNoteId != null),
            Kind.Debit => live.Where(d => d.SalesDebitNoteId != null),
            _ => live.Where(d => d.SalesCreditNoteId == null && d.SalesDebitNoteId == null)
        };
    }

    private static IQueryable<Guid> Keys(IQueryable<FiscalDocument> documents, Kind kind) => kind switch
    {
        Kind.Credit => documents.Select(d => d.SalesCreditNoteId!.Value),
        Kind.Debit => documents.Select(d => d.SalesDebitNoteId!.Value),
        _ => documents.Select(d => d.SalesInvoiceId)
    };

    /// <summary>
    /// Ids of the documents of this kind whose live fiscal document has the given status code. For
    /// NONE it returns every id that has a fiscal document, so the caller negates the test.
    /// </summary>
    private IQueryable<Guid> MatchingKeys(string code, Kind kind)
    {
        var documents = Live(kind);
        if (code != FiscalSendingStatus.None)
        {
            var states = Enum.GetValues<FiscalSubmissionState>()
                .Where(s => FiscalSendingStatus.Code(s) == code).ToArray();
            documents = documents.Where(d => states.Contains(d.State));
        }
        return Keys(documents, kind);
    }

    /// <summary>Status code and fiscal number of the live document for each given id that has one.</summary>
    private async Task<Dictionary<Guid, Status>> StatusesAsync(IEnumerable<Guid> ids, Kind kind, CancellationToken ct)
    {
        var wanted = ids.Distinct().ToArray();
        if (wanted.Length == 0) return [];
        var documents = Live(kind);
        documents = kind switch
        {
            Kind.Credit => documents.Where(d => wanted.Contains(d.SalesCreditNoteId!.Value)),
            Kind.Debit => documents.Where(d => wanted.Contains(d.SalesDebitNoteId!.Value)),
            _ => documents.Where(d => wanted.Contains(d.SalesInvoiceId))
        };
        var rows = await documents
            .Select(d => new { d.SalesInvoiceId, d.SalesCreditNoteId, d.SalesDebitNoteId, d.State, d.DocumentNumber, d.CreatedAtUtc })
            .ToListAsync(ct);
        return rows
            .GroupBy(d => kind switch { Kind.Credit => d.SalesCreditNoteId!.Value, Kind.Debit => d.SalesDebitNoteId!.Value, _ => d.SalesInvoiceId })
            .ToDictionary(g => g.Key, g =>
            {
                var latest = g.OrderByDescending(d => d.CreatedAtUtc).First();
                return new Status(FiscalSendingStatus.Code(latest.State), latest.DocumentNumber);
            });
    }
}
