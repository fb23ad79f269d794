/*
 * Builds the snapshot the alert rules read: the queue of local fiscal documents of the linked
 * unit by sending status, the oldest document still waiting, the run of failed submission
 * attempts since the last success, the unit certificate's expiry, the rejected or unknown
 * documents and the documents of a previous unit that were never reported. Without the phase-two
 * integration there is nothing to watch and the snapshot is null.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FiscalMonitorService
{
    public async Task<FiscalMonitorSnapshot?> SnapshotAsync(DateTime now, CancellationToken ct = default)
    {
        var settings = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.Mode" || x.Key == "Fiscal.UnitId" || x.Key == "Fiscal.Environment")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        if (settings.GetValueOrDefault("Fiscal.Mode") != "Phase2") return null;
        var unitId = settings.GetValueOrDefault("Fiscal.UnitId") ?? "";
        var environment = settings.GetValueOrDefault("Fiscal.Environment") ?? "";

        var documents = (await _db.FiscalDocuments.AsNoTracking()
            .Select(x => new { x.Id, x.EgsId, x.DocumentNumber, x.InvoiceCounter, x.State, x.InvoiceType, x.CreatedAtUtc, x.ReportByUtc, x.AuthorityResponseJson })
            .ToListAsync(ct))
            .Select(x => new { Document = x, Code = FiscalSendingStatus.Code(x.State), Issued = x.ReportByUtc?.Add(-FiscalAlertRules.ReportingDeadline) ?? x.CreatedAtUtc })
            .ToList();
        var own = documents.Where(x => x.Document.EgsId == unitId).ToList();
        bool open(string code) => code is FiscalSendingStatus.Waiting or FiscalSendingStatus.Sending or FiscalSendingStatus.Unknown;

        var queue = new FiscalQueueStatus(
            own.Count,
            own.Count(x => x.Code == FiscalSendingStatus.Waiting),
            own.Count(x => x.Code == FiscalSendingStatus.Unknown),
            own.Count(x => x.Code == FiscalSendingStatus.Rejected),
            own.Count(x => x.Code == FiscalSendingStatus.Accepted),
            own.Count(x => x.Code == FiscalSendingStatus.Sending));
        var oldest = own.Where(x => open(x.Code)).OrderBy(x => x.Issued).FirstOrDefault();
        var pending = oldest is null ? null : new FiscalPendingDocument(oldest.Document.Id, oldest.Document.DocumentNumber,
            oldest.Document.InvoiceCounter, oldest.Issued, oldest.Document.InvoiceType == TaxInvoiceType.Standard);

        // Attempts of this unit's documents, newest first; a 2xx answer counts as a success.
        var ownIds = own.Select(x => x.Document.Id).ToHashSet();
        var attempts = (await _db.FiscalSubmissionAttempts.AsNoTracking()
            .OrderByDescending(x => x.CreatedAtUtc)
            .Select(x => new { x.FiscalDocumentId, x.HttpStatus, x.CreatedAtUtc })
            .Take(500).ToListAsync(ct))
            .Where(x => ownIds.Contains(x.FiscalDocumentId)).ToList();
        var lastSuccess = attempts.FirstOrDefault(x => x.HttpStatus is >= 200 and < 300);
        var failures = attempts.TakeWhile(x => x.HttpStatus is not (>= 200 and < 300)).ToList();
        var lastFailure = failures.FirstOrDefault();

        DateTime? notAfter = null;
        var unitMissing = string.IsNullOrWhiteSpace(unitId);
        if (!unitMissing)
        {
            try { notAfter = _units.CertificateNotAfterUtc(environment); }
            catch (Exception) { unitMissing = true; }
        }

        var problems = own.Where(x => x.Code is FiscalSendingStatus.Rejected or FiscalSendingStatus.Unknown)
            .OrderByDescending(x => x.Document.InvoiceCounter).Take(20)
            .Select(x => new FiscalProblem(x.Document.Id, x.Document.DocumentNumber, x.Document.InvoiceCounter, x.Code,
                x.Document.AuthorityResponseJson ?? "", x.Issued))
            .ToList();
        var retired = documents.Count(x => x.Document.EgsId != unitId && open(x.Code));

        return new FiscalMonitorSnapshot(environment, queue, pending, lastSuccess?.CreatedAtUtc,
            lastFailure?.HttpStatus, lastFailure?.FiscalDocumentId, failures.Count, notAfter, problems,
            unitMissing, retired);
    }
}
