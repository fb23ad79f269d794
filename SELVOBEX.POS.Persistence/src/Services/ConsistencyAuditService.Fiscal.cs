/*
 * Audits stored tax documents in three passes that add results to the shared Collector. The first
 * pass checks archived snapshots against their stored SHA-256. The second checks the per-device
 * counter and previous-hash chain of signed documents. The third flags signed documents whose
 * State is not in Final once their reporting deadline has passed. All three passes work on one
 * untracked read of every document.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ConsistencyAuditService
{
    private async Task FiscalAndPending(Collector result, DateTime now, CancellationToken ct)
    {
        var fiscal = await db.FiscalDocuments.AsNoTracking()
            .Select(x => new
            {
                x.Id, x.DocumentNumber, x.EgsId, x.InvoiceCounter, x.PreviousInvoiceHash, x.InvoiceHash,
                Signed = x.SignedXml != null, x.ReceiptSnapshotJson, x.SnapshotSha256, x.State, x.ReportByUtc, x.CreatedAtUtc
            })
            .ToListAsync(ct);
        // The hash is computed over the UTF-8 bytes of the snapshot and hex-encoded, and the
        // comparison ignores case, so lowercase stored hex also matches. Every document counts as
        // checked, signed or not.
        result.Add("FISCAL-SNAPSHOT", "سلامة أرشيف المستندات الضريبية / Tax archive integrity", "بصمة النسخة المحفوظة تطابق محتواها / The archived copy matches its fingerprint",
            fiscal.Count, ConsistencySeverity.Error, fiscal
                .Where(x => !string.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(x.ReceiptSnapshotJson))), x.SnapshotSha256, StringComparison.OrdinalIgnoreCase))
                .Select(x => new ConsistencyFinding("FISCAL-SNAPSHOT", ConsistencySeverity.Error, TaxDocument, x.DocumentNumber,
                    "تغيرت النسخة المحفوظة بعد إصدارها / The archived copy changed after issue", x.CreatedAtUtc)).ToList());

        var chainFindings = new List<ConsistencyFinding>();
        var signed = fiscal.Where(x => x.Signed).ToList();
        // Each EgsId is its own chain, so counters restart at 1 per device.
        foreach (var group in signed.GroupBy(x => x.EgsId))
        {
            var ordered = group.OrderBy(x => x.InvoiceCounter).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                var item = ordered[i];
                // Expected counters are positional, so one gap flags every later item: counters
                // 1,2,4,5 give 4≠3 and 5≠4.
                var expected = i + 1L;
                // The first document of each chain must carry this fixed value, and every later
                // one must carry its predecessor's InvoiceHash.
                var pihExpected = i == 0 ? "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==" : ordered[i - 1].InvoiceHash;
                if (item.InvoiceCounter != expected)
                    chainFindings.Add(new ConsistencyFinding("FISCAL-CHAIN", ConsistencySeverity.Error, TaxDocument, item.DocumentNumber,
                        $"العداد {item.InvoiceCounter} والمتوقع {expected} (فجوة أو تكرار) / Counter {item.InvoiceCounter}, expected {expected} (gap or repeat)", item.CreatedAtUtc));
                else if (item.PreviousInvoiceHash != pihExpected)
                    chainFindings.Add(new ConsistencyFinding("FISCAL-CHAIN", ConsistencySeverity.Error, TaxDocument, item.DocumentNumber,
                        "بصمة المستند السابق (PIH) لا تطابق المستند الذي قبله في السلسلة / Previous invoice hash does not match the chain", item.CreatedAtUtc));
            }
        }
        result.Add("FISCAL-CHAIN", "تسلسل الفوترة المرحلة الثانية / Phase-two chain", "العداد متصل بلا فجوة، وكل مستند يشير لبصمة سابقه / Counters without gaps; each document points to the previous hash",
            signed.Count, ConsistencySeverity.Error, chainFindings);

        var pending = signed.Where(x => !Final.Contains(x.State)).ToList();
        // The count covers all pending documents, but findings list only those whose ReportByUtc
        // is at or before now. An Unknown state chooses the review message, and any other state
        // chooses the deadline message.
        result.Add("FISCAL-PENDING", "مستندات متأخرة أو مجهولة / Late or unknown documents", "لا مستند تجاوز مهلة 24 ساعة أو بقي مجهول النتيجة / No document past 24 hours or with an unknown result",
            pending.Count, ConsistencySeverity.Warning, pending.Where(x => x.ReportByUtc <= now).OrderBy(x => x.InvoiceCounter)
                .Select(x => new ConsistencyFinding("FISCAL-PENDING", ConsistencySeverity.Warning, TaxDocument, x.DocumentNumber,
                    x.State == FiscalSubmissionState.Unknown
                        ? "نتيجة الإرسال مجهولة؛ راجع بوابة فاتورة وسجّل المراجعة من مراقبة الفوترة / Unknown result: check the portal and record a review"
                        : $"تجاوز موعد الإبلاغ {x.ReportByUtc:yyyy-MM-dd HH:mm} UTC ولم يُقبل بعد / Past its reporting deadline {x.ReportByUtc:yyyy-MM-dd HH:mm} UTC and not yet accepted", x.CreatedAtUtc)).ToList());
    }
}
