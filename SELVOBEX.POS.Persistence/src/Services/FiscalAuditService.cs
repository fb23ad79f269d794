/*
 * Loads archived fiscal documents and checks each stored receipt snapshot against its SHA-256
 * fingerprint. It then either rebuilds unsigned draft XML or compares a sealed document with its
 * snapshot. ReadSnapshot guards every snapshot read. CheckArchive adds seal, QR and total
 * comparisons on top of the FiscalValidator findings.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Zatca;
namespace SELVOBEX.POS.Persistence.Services;
public sealed partial class FiscalAuditService : IFiscalAuditService
{
    private PosDbContext _db;
    private Application.Abstractions.ICurrentUser _currentUser;
    private IFiscalUnitSource _units;
    public FiscalAuditService(PosDbContext db, Application.Abstractions.ICurrentUser currentUser, IFiscalUnitSource? units = null)
    { _db = db; _currentUser = currentUser; _units = units; }
    /// <summary>
    /// Either permission is enough; a user holding only settings.manage passes.
    /// </summary>
    private void Authorize()
    {
        if (!_currentUser.HasPermission("reports.view") && !_currentUser.HasPermission("settings.manage")) throw new UnauthorizedAccessException("Fiscal audit requires report/settings permission / ليست لديك صلاحية الفحص الضريبي");
    }
    /// <summary>
    /// The fingerprint is compared as uppercase hex from Convert.ToHexString using ordinal string
    /// equality, so a stored lowercase hash fails. A null hash skips the check entirely.
    /// </summary>
    private static SaleReceipt ReadSnapshot(string json, string? hash = null)
    {
        if (hash != null && Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))) != hash) throw new InvalidOperationException("Fiscal archive hash mismatch / تغيرت بصمة الأرشيف الضريبي");
        return JsonSerializer.Deserialize<SaleReceipt>(json) ?? throw new InvalidOperationException("Invalid fiscal receipt JSON / سجل فاتورة غير قابل للقراءة");
    }
    /// <summary>
    /// Unsealed documents return only the validator findings. For sealed ones, the signature is
    /// verified with the certificate embedded in the XML. Then the UUIDs from receipt, row and
    /// envelope, the hash, the counter, the QR reference and both totals must all agree.
    /// </summary>
    private static IReadOnlyList<FiscalIssue> CheckArchive(SaleReceipt receipt, FiscalDocument? document)
    {
        bool isSealed = !string.IsNullOrWhiteSpace(document?.SignedXml);
        var findings = FiscalValidator.Check(receipt, isSealed, !isSealed).ToList();
        if (!isSealed) return findings;
        try
        {
            var envelope = ZatcaXml.ReadEnvelope(document!.SignedXml!, receipt.Fiscal.Seller.VatNumber);
            using var certificate = ZatcaXml.EmbeddedCertificate(document.SignedXml!);
            ZatcaXml.VerifySignature(envelope, certificate);
            var xml = ZatcaXml.Parse(document.SignedXml!);
            // Decimal equality ignores scale, so a signed 115.00 matches a receipt total of 115.
            decimal signedTotal = decimal.Parse(ZatcaXml.Value(xml, "/*/*[local-name()='LegalMonetaryTotal']/*[local-name()='TaxInclusiveAmount']"), CultureInfo.InvariantCulture);
            decimal signedTax = decimal.Parse(ZatcaXml.Value(xml, "/*/*[local-name()='TaxTotal'][1]/*[local-name()='TaxAmount']"), CultureInfo.InvariantCulture);
            bool match = envelope.Uuid == receipt.Fiscal.Uuid.ToString() && envelope.Uuid == document.Uuid.ToString()
                && envelope.Hash == document.InvoiceHash && envelope.Icv == document.InvoiceCounter
                && ZatcaXml.Reference(xml, "QR") == receipt.Fiscal.QrPayload && signedTotal == receipt.GrandTotal && signedTax == receipt.TaxTotal;
            if (!match) throw new InvalidOperationException("الختم وQR والمجاميع لا تطابق الأرشيف / Seal, QR and totals differ from the archive");
            // This is reached only when every comparison passed. The SDK finding is swapped for a
            // pending note rather than a pass.
            findings.RemoveAll(x => x.Rule == "SECURITY/SDK");
            findings.Add(new FiscalIssue("SDK-EXTERNAL", "Pending", "الختم وQR صحيحان محليًا؛ تحقق SDK وقبول الهيئة فحصان مستقلان / Local seal and QR verified; SDK and authority acceptance are separate checks"));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or CryptographicException or System.Xml.XmlException)
        { findings.Add(new FiscalIssue("SEALED-INTEGRITY", "Error", exception.Message)); }
        return findings;
    }
    public async Task<FiscalXmlDraft> BuildDraftAsync(Guid id, string kind, CancellationToken ct = default)
    {
        Authorize();
        // The kind string is matched case-sensitively; anything other than the three exact values
        // ends in ArgumentException.
        if (kind == "Invoice")
        {
            // Only the first document for the sale is wanted. Rows tied to a credit or debit note,
            // or replacing another document, are excluded, and SingleOrDefault throws if more than
            // one remains.
            var document = await _db.FiscalDocuments.AsNoTracking().SingleOrDefaultAsync(x => x.SalesInvoiceId == id && x.SalesCreditNoteId == null && x.SalesDebitNoteId == null && x.ReplacesDocumentId == null, ct) ?? throw new InvalidOperationException("Historical invoice has no fiscal snapshot / الفاتورة لا تحتوي على لقطة ضريبية أصلية");
            return FiscalXmlBuilder.BuildDraft(ReadSnapshot(document.ReceiptSnapshotJson, document.SnapshotSha256), document.InvoiceCounter, document.PreviousInvoiceHash);
        }
        if (kind == "CreditNote")
        {
            var document = await _db.FiscalDocuments.AsNoTracking().Where(x => x.SalesCreditNoteId == id && x.ReplacesDocumentId == null).SingleOrDefaultAsync(ct);
            // Without a fiscal row, the credit note's own ReceiptJson is used with no fingerprint
            // check and no counter or previous hash.
            return document is null
                ? FiscalXmlBuilder.BuildDraft(ReadSnapshot((await _db.SalesCreditNotes.AsNoTracking().SingleAsync(x => x.Id == id, ct)).ReceiptJson), null, null)
                : FiscalXmlBuilder.BuildDraft(ReadSnapshot(document.ReceiptSnapshotJson, document.SnapshotSha256), document.InvoiceCounter, document.PreviousInvoiceHash);
        }
        if (kind == "DebitNote")
        { var document = await _db.FiscalDocuments.AsNoTracking().Where(x => x.SalesDebitNoteId == id && x.ReplacesDocumentId == null).SingleAsync(ct); return FiscalXmlBuilder.BuildDraft(ReadSnapshot(document.ReceiptSnapshotJson, document.SnapshotSha256), document.InvoiceCounter, document.PreviousInvoiceHash); }
        throw new ArgumentException("Unknown document kind");
    }
}
