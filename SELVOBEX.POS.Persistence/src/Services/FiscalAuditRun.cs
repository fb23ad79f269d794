/*
 * Runs the local fiscal archive review over a date range: the readiness verdict of the fiscal
 * settings, every archived fiscal document of the range checked against its snapshot and seal,
 * every completed sale of the range that has no fiscal archive, and the catalogue gaps that stop
 * a tax invoice (untaxed products without an exemption reason, units without a standard code).
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FiscalAuditService
{
    public async Task<FiscalAuditReport> AuditAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        Authorize();
        if (to < from) (from, to) = (to, from);
        var readiness = await new FiscalService(_db, null, _units).GetReadinessAsync(ct);
        var documents = await _db.FiscalDocuments.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to)
            .OrderBy(x => x.InvoiceCounter).ThenBy(x => x.CreatedAtUtc)
            .ToListAsync(ct);
        var result = new List<FiscalAuditDocument>();
        foreach (var document in documents)
        {
            var kind = document.SalesCreditNoteId is not null ? "CreditNote" : document.SalesDebitNoteId is not null ? "DebitNote" : "Invoice";
            try
            {
                var receipt = ReadSnapshot(document.ReceiptSnapshotJson, document.SnapshotSha256);
                result.Add(new FiscalAuditDocument(document.Id, kind, document.DocumentNumber, document.CreatedAtUtc,
                    receipt.GrandTotal, receipt.TaxTotal, true, CheckArchive(receipt, document)));
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.Text.Json.JsonException or NotSupportedException)
            {
                result.Add(new FiscalAuditDocument(document.Id, kind, document.DocumentNumber, document.CreatedAtUtc, 0m, 0m, true,
                    [new FiscalIssue("ARCHIVE", "Error", exception.Message)]));
            }
        }
        // Completed sales of the range without any fiscal document are listed as unarchived.
        var missing = await _db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to
                && !_db.FiscalDocuments.Any(d => d.SalesInvoiceId == x.Id))
            .OrderBy(x => x.InvoiceDateUtc)
            .Select(x => new { x.Id, x.InvoiceNumber, x.InvoiceDateUtc, x.GrandTotal, x.TaxTotal })
            .ToListAsync(ct);
        result.AddRange(missing.Select(x => new FiscalAuditDocument(x.Id, "Invoice", x.InvoiceNumber, x.InvoiceDateUtc,
            x.GrandTotal, x.TaxTotal, false,
            [new FiscalIssue("ARCHIVE", "Warning", "الفاتورة بلا أرشيف ضريبي / The invoice has no fiscal archive")])));
        var products = await _db.Products.AsNoTracking()
            .CountAsync(x => x.IsActive && (!x.IsTaxable || x.TaxRate == 0m) && (x.TaxReasonCode == null || x.TaxReasonCode == ""), ct);
        var units = await _db.Units.AsNoTracking()
            .CountAsync(x => x.IsActive && (x.StandardCode == null || x.StandardCode == ""), ct);
        return new FiscalAuditReport(DateTime.UtcNow, readiness, result, products, units);
    }
}
