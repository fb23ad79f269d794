/*
 * Replaces a fiscal document the authority rejected with a newly sealed copy of the same receipt,
 * and links the two in a FiscalCorrection row. ReplaceAsync holds a per-data-source gate around
 * ReplaceCoreAsync. ReplaceCoreAsync checks permission and input, then, inside one serializable
 * transaction, finds the chain's root, reseals with a new number, date and UUID, and saves the
 * replacement and its correction together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class FiscalCorrectionService
{
    private PosDbContext fau; private Licensing.Services.ILicenseService fav; private IFiscalUnitSource faw;
    public const string Technical = "TECHNICAL";
    public const string SellerData = "SELLER_DATA";
    public FiscalCorrectionService(PosDbContext db, Licensing.Services.ILicenseService licenses, IFiscalUnitSource units)
    { fau = db; fav = licenses; faw = units; }
    /// <summary>
    /// The gate is released in finally, so a failed replacement never leaves it held for the next
    /// caller.
    /// </summary>
    public async Task<FiscalDocument> ReplaceAsync(Guid rejectedId, string category, string reason, Guid userId, CancellationToken ct = default)
    {
        var gate = CentralDatabaseGate.For(fau.Database.GetDbConnection().DataSource);
        await gate.WaitAsync(ct);
        try { return await ReplaceCoreAsync(rejectedId, category, reason, userId, ct); }
        finally { gate.Release(); }
    }
    private async Task<FiscalDocument> ReplaceCoreAsync(Guid rejectedId, string category, string reason, Guid userId, CancellationToken ct = default)
    {
        if (!await PermissionQueries.HasPermissionAsync(fau, userId, "settings.manage", ct)) throw new UnauthorizedAccessException("تصحيح المرفوض للمدير فقط / Admins only");
        if (category == SellerData) throw new InvalidOperationException("بيانات المنشأة ثابتة بعد الربط ولا تُصحح بمستند بديل؛ تواصل مع الدعم / Seller data is fixed after linking; contact support");
        if (category != Technical) throw new ArgumentException("حدد سبب الرفض بعد مراجعته / Select the reviewed rejection cause");
        // The reason is judged after trimming: "  fix  " trims to 3 characters and is refused. The
        // trimmed text is what gets stored.
        if (reason.Trim().Length is < 5 or > 300) throw new ArgumentException("اكتب ما تمت مراجعته وتصحيحه / Describe what was reviewed and fixed");
        using var overridden = LicenseAccess.RequireSettlement(fau, fav, true);
        // All reads and both saves below share this transaction, so the replacement and its
        // correction are committed together or not at all.
        await using var tx = await fau.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        IFiscalUnitSigner? signer = null;
        try
        {
            var rejected = await fau.FiscalDocuments.SingleAsync(x => x.Id == rejectedId, ct);
            if (rejected.State != FiscalSubmissionState.Rejected) throw new InvalidOperationException("التصحيح لمستند مرفوض فقط / Only rejected documents are corrected");
            // Each rejected document may be corrected only once. A rejected replacement is
            // corrected by replacing it, not the original again.
            if (await fau.FiscalCorrections.AnyAsync(x => x.RejectedDocumentId == rejectedId, ct)) throw new InvalidOperationException("صُحح هذا المستند من قبل / Already corrected");
            // If the rejected document was itself a replacement, its correction row points back to
            // the root and supplies the previous attempt number.
            var previous = await fau.FiscalCorrections.AsNoTracking().SingleOrDefaultAsync(x => x.ReplacementDocumentId == rejectedId, ct);
            var root = previous is null ? rejected : await fau.FiscalDocuments.AsNoTracking().SingleAsync(x => x.Id == previous.RootDocumentId, ct);
            var settings = await fau.AppSettings.AsNoTracking().ToDictionaryAsync(x => x.Key, x => x.Value, ct);
            signer = FiscalPhaseTwo.OpenUnit(settings, faw, rejected.InvoiceType, false);
            // The current signing unit must be the one that sealed the rejected document, so a
            // document from an earlier unit is not resealed here.
            if (signer.UnitId != rejected.EgsId) throw new InvalidOperationException("المستند يخص وحدة سابقة؛ تابعه مع الهيئة / The document belongs to an earlier unit");
            var original = System.Text.Json.JsonSerializer.Deserialize<SaleReceipt>(rejected.ReceiptSnapshotJson) ?? throw new InvalidOperationException("Invalid archive");
            var rootReceipt = System.Text.Json.JsonSerializer.Deserialize<SaleReceipt>(root.ReceiptSnapshotJson)!;
            // The issue instant keeps the root invoice's local calendar day with the current local
            // time of day. Subtracting FiscalTime.Riyadh then turns it back into UTC.
            var now = DateTime.UtcNow; var riyadh = FiscalTime.Local(rootReceipt.InvoiceDateUtc).Date + FiscalTime.Local(now).TimeOfDay - FiscalTime.Riyadh;
            // ZATCA hashes the exact unsigned document. A recreated invoice therefore gets a new valid issue date and UUID together.
            int attempt = (previous?.Attempt ?? 0) + 1;
            // Numbers derive from the root, not the rejected copy: root INV-7 gives INV-7-R1, and
            // a rejected INV-7-R1 gives INV-7-R2. The old QR payload is cleared rather than
            // carried over.
            var receipt = original with { InvoiceNumber = $"{rootReceipt.InvoiceNumber}-R{attempt}", InvoiceDateUtc = DateTime.SpecifyKind(riyadh, DateTimeKind.Utc), Fiscal = original.Fiscal with { Uuid = Guid.NewGuid(), QrPayload = "" } };
            var replacement = await FiscalPhaseTwo.SealAsync(fau, signer, receipt, rejected.SalesInvoiceId, rejected.SalesCreditNoteId, userId, ct, rejected.Id, rejected.SalesDebitNoteId);
            replacement.ReportByUtc = DateTime.UtcNow.AddHours(24);
            // The replacement is saved before the correction row that references its Id is added.
            await fau.SaveChangesAsync(ct);
            fau.FiscalCorrections.Add(new FiscalCorrection { RootDocumentId = root.Id, RejectedDocumentId = rejected.Id, ReplacementDocumentId = replacement.Id, Attempt = attempt, Category = category, Reason = reason.Trim(), AuthorityIssuesJson = rejected.AuthorityResponseJson ?? "[]", UserId = userId, CreatedAtUtc = DateTime.UtcNow });
            await fau.SaveChangesAsync(ct); await tx.CommitAsync(ct); return replacement;
        }
        catch { await tx.RollbackAsync(CancellationToken.None); fau.ChangeTracker.Clear(); throw; }
        finally { signer?.Dispose(); }
    }
}
