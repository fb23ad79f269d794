/*
 * Validates a report filter, runs the report through RunCoreAsync, logs the run against the
 * current user (or the operation source's user), then appends bilingual notices for a
 * sending-status or branch/terminal filter. Purchase-return rows are built separately: the return
 * query applies the UTC period, source scope and optional employee in the database, and creator
 * names are resolved in memory afterwards.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<ReportResult> RunAsync(ReportFilter filter, CancellationToken ct = default)
    {
        // Validate inputs BEFORE the expensive query/allocation work so a bad filter fails
        // fast instead of loading millions of rows first.
        OperationSourceQueries.Validate(filter.Source);
        FiscalSendingStatus.Validate(filter.FiscalState);
        // Null, empty and "ALL" all mean no sending-status filter. Any other value is rejected
        // unless the report kind is SalesInvoices.
        if (filter.Kind != ReportKind.SalesInvoices
            && filter.FiscalState is not (null or "" or "ALL"))
        {
            throw new ArgumentException(
                "حالة الإرسال تخص تقرير فواتير البيع؛ ملخص الضريبة يشمل كل المستندات الصادرة / Sending status filters sales invoice reports; VAT summaries include all issued documents");
        }
        // The activity record is written only after this await returns, so a run that throws is
        // never logged.
        var result = await RunCoreAsync(filter, ct);

        // Row-level audit trail of the report run.
        await EmployeeActivity.RecordReportAsync(db,
            currentUser?.UserId ?? db.OperationSource?.UserId,
            filter.Kind.ToString(), $"{filter.From:yyyy-MM-dd} → {filter.To:yyyy-MM-dd}", ct);
        // The tax summary aggregates ALL issued documents — a fiscal-state filter would make
        // its totals silently incomplete, so say so (invoices still honour the filter).
        var fiscalNote = filter.FiscalState is null or "" or "ALL"
            ? null
            : "تقرير فواتير مفلتر بحالة الإرسال؛ لا يمثل ملخص ضريبة شاملًا / Invoices filtered by sending status; not a complete VAT summary";
        if (fiscalNote is not null)
        {
            // Notices are joined by newlines and blank entries are dropped, so a null existing
            // notice leaves only the new note. The source notice below is joined the same way, so
            // both notes can stack, sending status first.
            result = result with
            {
                Notice = string.Join("\n", new[] { result.Notice, fiscalNote }.Where(x => !string.IsNullOrWhiteSpace(x)))
            };
        }
        // Source-filtered report = an ACTIVITY ANALYSIS by branch/terminal, NOT a tax return,
        // so label it plainly.
        return filter.Source?.Active == true
            ? result with
            {
                Notice = string.Join("\n", new[] { result.Notice, "تحليل الحركات حسب الفرع والكاشير؛ لا يمثل إقرارًا ضريبيًا شاملًا. / Activity filtered by branch and terminal; not a complete tax return." }.Where(x => !string.IsNullOrWhiteSpace(x)))
            }
            : result;
    }

    private async Task<IReadOnlyList<ReportRow>> PurchaseReturnRowsAsync(ReportFilter filter, bool summary, CancellationToken ct)
    {
        var startUtc = BusinessPeriod.Utc(filter.From.Date);
        // The end bound is the start of the day after To and is excluded, so From and To on the
        // same day give a window covering exactly that whole day.
        var endUtc = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        // The period is a server-side query predicate; the source scope is applied
        // to the return records before the join with their purchase invoices.
        var q = from r in OperationSourceQueries.FromSource(db.PurchaseReturnRecords, db, filter.Source).AsNoTracking()
                join p in db.PurchaseInvoices on r.PurchaseInvoiceId equals p.Id
                where r.CreatedAtUtc >= startUtc && r.CreatedAtUtc < endUtc
                select new { Return = r, Invoice = p };
        if (filter.EmployeeId is { } actor)
        {
            // The filter matches the employee who created the return, not the one behind the
            // purchase invoice.
            q = q.Where(x => x.Return.CreatedById == actor);
        }
        var rows = await q.Select(x => new { x.Return, x.Invoice.Supplier!.Name }).ToListAsync(ct);
        // Users hidden by global query filters are still loaded, so their names still appear. A
        // null or unknown creator shows as an empty string.
        var names = await db.Users.IgnoreQueryFilters().ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        // A return lowers purchases, so its amounts are negated. In summary form the returns of one
        // business day make a single purchase-adjustment row whose tax is the recoverable input VAT
        // given back; in detail form each return is its own row, with the supplier and creator.
        if (summary)
            return rows.GroupBy(x => BusinessPeriod.Local(x.Return.CreatedAtUtc).Date)
                .Select(g => new ReportRow(BusinessPeriod.Utc(g.Key), g.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    "تسوية مشتريات / Purchase adjustment", "—", "—", $"{g.Count()} مرتجع مشتريات / purchase returns", null,
                    -g.Sum(x => x.Return.GrandTotal), "مسجلة / Recorded", -g.Sum(x => x.Return.NetTotal), -g.Sum(x => x.Return.RecoverableTaxTotal), 0m))
                .ToArray();
        return rows.Select(x => new ReportRow(x.Return.CreatedAtUtc, x.Return.Number, "مرتجع مشتريات / Purchase return",
                x.Name ?? "—", x.Return.CreatedById is { } by && names.TryGetValue(by, out var name) ? name : "",
                x.Return.Reason, null, -x.Return.GrandTotal, "صادر / Issued", -x.Return.NetTotal, -x.Return.TaxTotal, 0m,
                x.Return.CreatedById)
            { DocumentId = x.Return.Id, DocumentKind = "PURCHASE_RETURN" }).ToArray();
    }
}
