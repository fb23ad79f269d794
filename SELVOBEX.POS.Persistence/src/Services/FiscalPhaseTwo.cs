/*
 * Turns a sale receipt into a sealed fiscal document chained per unit. OpenUnit checks the stored
 * Fiscal settings, the licence and the document type before handing back a signer, and disposes
 * the signer if any check fails; on success the caller owns it. SealAsync asks NextAsync for the
 * unit's next counter and previous hash, builds and checks the draft XML, and seals it. It then
 * adds the FiscalDocument and a SEALED attempt to the context without saving, so the chain head
 * moves only when the caller saves. Seller maps a unit's seller data into a receipt snapshot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Phase-2 sealing: opens the device's fiscal unit (IFiscalUnitSigner) and chains
/// the sealed documents per unit (EGS), starting from a fixed genesis hash.
/// </summary>
internal static class FiscalPhaseTwo
{
    /// <summary>
    /// With newDocument false, only the production licence check is skipped; every other check
    /// still applies.
    /// </summary>
    internal static IFiscalUnitSigner? OpenUnit(
        IReadOnlyDictionary<string, string> settings, IFiscalUnitSource? units,
        SELVOBEX.POS.Domain.Sales.TaxInvoiceType type, bool newDocument = true)
    {
        if (units is null) throw new InvalidOperationException("وحدة الفوترة غير متاحة على هذا الجهاز / Fiscal unit unavailable on this device");
        var environment = settings.GetValueOrDefault("Fiscal.Environment") ?? "";
        var unitId = settings.GetValueOrDefault("Fiscal.UnitId") ?? "";
        // Both settings must be present; an unknown environment or an empty UnitId stops before
        // any unit is opened.
        if (environment is not ("simulation" or "production") || unitId.Length == 0)
            throw new InvalidOperationException("إعداد المرحلة الثانية غير مكتمل / Phase 2 configuration incomplete");
        if (newDocument && environment == "production" && !units.ProductionIssuingAllowed())
            throw new InvalidOperationException("انتهى ترخيص الربط الفعلي؛ لا تصدر فواتير ضريبية جديدة حتى تجديد الترخيص. تواصل مع الدعم / Production license expired: new tax invoices stop until it is renewed");
        var unit = units.Open(environment);
        try
        {
            // The opened unit must match the activated unit stored in the settings, in both id and
            // environment.
            if (unit.UnitId != unitId || unit.Environment != environment)
                throw new InvalidOperationException("الوحدة المفتوحة لا تطابق وحدة الجهاز المفعلة / Opened unit differs from the activated unit");
            // Picks the support flag that matches the type: Standard needs SupportsStandard, and
            // every other type needs SupportsSimplified.
            if (type == SELVOBEX.POS.Domain.Sales.TaxInvoiceType.Standard ? !unit.SupportsStandard
                : !unit.SupportsSimplified)
                throw new InvalidOperationException(type == SELVOBEX.POS.Domain.Sales.TaxInvoiceType.Standard
                    ? "الفاتورة القياسية للشركات غير مشمولة في هذه النسخة / Standard (B2B) invoices are not included in this version"
                    : "الفاتورة المبسطة غير مفعلة على هذه الوحدة / Simplified invoices are not enabled for this unit");
            return unit;
        }
        catch { unit.Dispose(); throw; }
    }

    /// <summary>
    /// Joins non-empty parts with an Arabic comma: Street "A", District "" and City "B" give "A،
    /// B". Country is fixed to "SA", and the commercial registration is used under scheme "CRN".
    /// </summary>
    internal static SELVOBEX.POS.Application.Sales.SellerSnapshot Seller(FiscalUnitSeller s,
        IReadOnlyDictionary<string, string> settings) => new(
        s.LegalName, settings.GetValueOrDefault("Company.NameEn") ?? "", s.Vat, s.CommercialRegistration,
        string.Join("، ", new[] { s.Street, s.District, s.City }.Where(x => x.Length > 0)),
        s.Street, s.Building, s.District, s.City, s.PostalCode, "SA", "CRN", s.CommercialRegistration);

    /// <summary>
    /// The head is the row with the highest InvoiceCounter for the unit. With no rows, the counter
    /// is 1 and the previous hash is the fixed genesis value. If the last counter is 41, the next
    /// is 42, with row 41's hash as the previous hash.
    /// </summary>
    internal static async Task<(long counter, string previousHash)> NextAsync(PosDbContext db, string unitId, CancellationToken ct)
    {
        var last = await db.FiscalDocuments.Where(x => x.EgsId == unitId).OrderByDescending(x => x.InvoiceCounter)
            .Select(x => new { x.InvoiceCounter, x.InvoiceHash }).FirstOrDefaultAsync(ct);
        // A head without a hash cannot be chained onto, so sealing stops until it is sealed.
        if (last is not null && string.IsNullOrEmpty(last.InvoiceHash))
            throw new InvalidOperationException("Unit chain head is not sealed");
        return last is null
            ? (1, "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==")
            : (last.InvoiceCounter + 1, last.InvoiceHash!);
    }

    internal static async Task<FiscalDocument> SealAsync(PosDbContext db, IFiscalUnitSigner unit,
        SaleReceipt receipt, Guid salesInvoiceId, Guid? creditNoteId, Guid userId, CancellationToken ct,
        Guid? replaces = null, Guid? debitNoteId = null)
    {
        var fiscal = receipt.Fiscal ?? throw new InvalidOperationException("Fiscal snapshot required");
        var (counter, previous) = await NextAsync(db, unit.UnitId, ct);
        var xml = FiscalXmlBuilder.BuildDraft(receipt, counter, previous);
        // Errors under rule QR-TLV do not block, because the QR payload kept afterwards comes from
        // the seal result.
        var blocking = xml.Issues.Where(x => x.Severity == "Error" && x.Rule != "QR-TLV").ToList();
        if (blocking.Count > 0) throw new InvalidOperationException("بيانات المستند الضريبي غير مكتملة / Tax document data incomplete: " + string.Join(" • ", blocking.Select(x => x.Message)));
        var now = DateTimeOffset.UtcNow;
        var sealedResult = unit.Seal(xml.Xml, counter, previous, now);
        // The stored snapshot is this copy, which carries the sealed QR payload and the unit's
        // environment.
        var freshReceipt = receipt with { Fiscal = fiscal with { QrPayload = sealedResult.QrPayload, Environment = unit.Environment } };
        var freshJson = JsonSerializer.Serialize(freshReceipt);
        // SnapshotSha256 is the uppercase hex SHA-256 of the UTF-8 snapshot JSON. ReportByUtc
        // treats the invoice date as UTC and adds 24 hours, so 10:00 gives 10:00 the next day.
        var document = new FiscalDocument
        {
            SalesInvoiceId = salesInvoiceId, SalesCreditNoteId = creditNoteId,
            SalesDebitNoteId = debitNoteId,
            ReplacesDocumentId = replaces,
            Uuid = fiscal.Uuid, DocumentNumber = receipt.InvoiceNumber, DocumentKind = receipt.DocumentKind,
            InvoiceType = fiscal.Type, EgsId = unit.UnitId, InvoiceCounter = counter,
            PreviousInvoiceHash = previous, InvoiceHash = sealedResult.InvoiceHash,
            SignedXml = sealedResult.SignedXml, QrPayload = sealedResult.QrPayload,
            SellerSnapshotJson = JsonSerializer.Serialize(fiscal.Seller), ReceiptSnapshotJson = freshJson,
            SnapshotSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(freshJson))),
            State = fiscal.Type == TaxInvoiceType.Standard ? FiscalSubmissionState.PendingClearance : FiscalSubmissionState.PendingReporting,
            ReportByUtc = DateTime.SpecifyKind(receipt.InvoiceDateUtc, DateTimeKind.Utc).AddHours(24),
            Environment = unit.Environment, CreatedById = userId
        };
        db.FiscalDocuments.Add(document);
        // Logs the seal with HttpStatus 0, since no HTTP call was made, and records the counter
        // and certificate fingerprint.
        db.FiscalSubmissionAttempts.Add(new FiscalSubmissionAttempt
        {
            FiscalDocument = document, Action = "SEALED", HttpStatus = 0,
            ResponseJson = JsonSerializer.Serialize(new { icv = counter, certificate = sealedResult.CertificateFingerprint }),
            CreatedById = userId
        });
        // Returns the unsaved document; nothing is persisted until the caller saves the context.
        return document;
    }
}
