/*
 * Narrows sales invoice, credit note and debit note queries by their e-invoicing sending status,
 * and copies that status onto history and report rows. Each Filter overload returns the query
 * unchanged for null, empty or ALL, and otherwise tests ids against the keys MatchingKeys gives
 * for its document kind. The annotate methods split rows by kind, merge the StatusesAsync results
 * into one dictionary keyed by id, and then rebuild each row from it.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// جالب حالة إرسال المستندات إلى الزاتكا (فاتورة/إشعار دائن/إشعار مدين).
/// </summary>
internal sealed partial class FiscalStatusReader
{
    /// <summary>
    /// Code becomes a row's FiscalState and Number its FiscalDocumentNumber.
    /// </summary>
    internal sealed record Status(string Code, string Number);

    internal enum Kind { Invoice, Credit, Debit }

    private PosDbContext ctx;

    public FiscalStatusReader(PosDbContext db) { ctx = db; }

    /// <summary>
    /// فلتر LINQ يقصر الاستعلام بحسب حالة الإرسال إلى الزاتكا.
    /// </summary>
    internal IQueryable<SalesInvoice> Filter(IQueryable<SalesInvoice> query, string? code)
    {
        FiscalSendingStatus.Validate(code);
        if (code is null or "" or "ALL") return query;
        var ids = MatchingKeys(code, Kind.Invoice);
        // NONE negates the membership test, keeping ids outside the set; any other code keeps only
        // ids inside it.
        return code == "NONE"
            ? query.Where(x => !ids.Contains(x.Id))
            : query.Where(x => ids.Contains(x.Id));
    }

    internal IQueryable<SalesCreditNote> Filter(IQueryable<SalesCreditNote> query, string? code)
    {
        FiscalSendingStatus.Validate(code);
        if (code is null or "" or "ALL") return query;
        var ids = MatchingKeys(code, Kind.Credit);
        return code == "NONE"
            ? query.Where(x => !ids.Contains(x.Id))
            : query.Where(x => ids.Contains(x.Id));
    }

    internal IQueryable<SalesDebitNote> Filter(IQueryable<SalesDebitNote> query, string? code)
    {
        FiscalSendingStatus.Validate(code);
        if (code is null or "" or "ALL") return query;
        var ids = MatchingKeys(code, Kind.Debit);
        return code == "NONE"
            ? query.Where(x => !ids.Contains(x.Id))
            : query.Where(x => ids.Contains(x.Id));
    }

    /// <summary>
    /// يكمل قائمة عرض فواتير البيع بحالتها الحية.
    /// </summary>
    internal async Task<IReadOnlyList<SaleHistoryItem>> AnnotateAsync(
        IReadOnlyList<SaleHistoryItem> rows, CancellationToken ct)
    {
        var statuses = new Dictionary<Guid, Status>();

        // A row flagged both IsReturn and IsDebit lands in the credit and the debit subsets, and
        // because debit runs last, its status overwrites the credit one for that id.
        foreach (var subset in new (IEnumerable<Guid> Items, Kind Kind)[]
        {
            (rows.Where(x => !x.IsReturn && !x.IsDebit).Select(x => x.Id), Kind.Invoice),
            (rows.Where(x => x.IsReturn).Select(x => x.Id), Kind.Credit),
            (rows.Where(x => x.IsDebit).Select(x => x.Id), Kind.Debit)
        })
        {
            var partial = await StatusesAsync(subset.Items, subset.Kind, ct);
            foreach (var (key, value) in partial)
                statuses[key] = value;
        }

        // Ids absent from the dictionary get NONE and a null number; the result is a new array, so
        // the input list is left as it was.
        return rows.Select(row => row with
        {
            FiscalState = statuses.GetValueOrDefault(row.Id)?.Code ?? "NONE",
            FiscalDocumentNumber = statuses.GetValueOrDefault(row.Id)?.Number
        }).ToArray();
    }

    internal async Task<List<ReportRow>> AnnotateReportAsync(IReadOnlyList<ReportRow> rows, CancellationToken ct)
    {
        var statuses = new Dictionary<Guid, Status>();
        foreach (var kind in new[] { Kind.Invoice, Kind.Credit, Kind.Debit })
        {
            // Each Kind maps to the DocumentKind text Invoice, CreditNote or DebitNote; rows of
            // any other kind, or with a null DocumentId, are never looked up.
            var ids = rows
                .Where(x => x.DocumentKind == (kind == Kind.Invoice
                    ? "Invoice"
                    : kind == Kind.Credit ? "CreditNote" : "DebitNote")
                    && x.DocumentId is not null)
                .Select(x => x.DocumentId!.Value);
            var partial = await StatusesAsync(ids, kind, ct);
            foreach (var (key, value) in partial)
                statuses[key] = value;
        }

        // Rows without a DocumentId are returned as they are, keeping any FiscalState they already
        // carried.
        return rows.Select(row => row.DocumentId is { } id
            ? row with
            {
                FiscalState = statuses.GetValueOrDefault(id)?.Code ?? "NONE",
                FiscalDocumentNumber = statuses.GetValueOrDefault(id)?.Number
            }
            : row).ToList();
    }
}
