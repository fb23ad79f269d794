/*
 * Contracts for sealing a receipt and reporting it to the tax authority. A signer obtained from
 * IFiscalUnitSource turns unsigned XML into a FiscalSeal, with each seal chained to the one before
 * it through a counter and the previous hash. Reporting goes through IFiscalReportingTransport,
 * using the credential returned by the signer's Authorization method. Failures are expressed as
 * FiscalNotSentException, FiscalIssue and VatBucket records.
 */
namespace SELVOBEX.POS.Application.Sales;

/// <summary>The fiscal evidence behind one receipt: the signed structure and its integrity record.</summary>
public sealed record FiscalSeal(string SignedXml, string InvoiceHash, string QrPayload, string CertificateFingerprint);

/// <summary>Seller particulars facing the record.</summary>
public sealed record FiscalUnitSeller(
    string LegalName, string Vat, string Street, string District, string City, string Building, string PostalCode,
    string CommercialRegistration);

/// <summary>A signing-capable fiscal unit. Identity, certificate and TLS stay with the authority's tooling — the private key must never live in this database.</summary>
public interface IFiscalUnitSigner : IDisposable
{
    string UnitId { get; }
    string Environment { get; }
    FiscalUnitSeller Seller { get; }
    /// <summary>
    /// Unlike SupportsStandard, this has no default body, so every signer must state whether it
    /// handles simplified receipts.
    /// </summary>
    bool SupportsSimplified { get; }

    /// <summary>Signs an unsigned unit, chaining it: ICV is monotonic, PIH is the previous unit's own hash.</summary>
    FiscalSeal Seal(string unsignedXml, long icv, string previousHash, DateTimeOffset now);

    /// <summary>Subject-key fingerprint this unit signs with — the authorization identity witness.</summary>
    string? CertificateFingerprint { get; }

    /// <summary>The credential authorizing reporting calls.</summary>
    string Authorization();

    /// <summary>Whether standard invoices are supported.</summary>
    bool SupportsStandard => false;
}

/// <summary>A boundary concealing the network. A transport failure surfaces as an exception and counts as untransmitted.</summary>
public interface IFiscalReportingTransport
{
    /// <summary>
    /// A transport that implements only this method gets the default SendWithMetadataAsync below,
    /// which carries no retry hint.
    /// </summary>
    Task<(int Status, string Body)> SendAsync(string url, string json, string authorization, CancellationToken ct);

    /// <summary>Sends with retry metadata and whether an authority judged the reply. The authority boundary opts in.</summary>
    public async Task<FiscalTransportReply> SendWithMetadataAsync(
        string url, string json, string authorization, CancellationToken ct)
    {
        // Deconstructing the tuple keeps the default path a thin wrapper, so any exception from
        // SendAsync passes straight to the caller.
        var (status, body) = await SendAsync(url, json, authorization, ct);
        // RetryAfterUtc stays null and AuthorityResponse stays false here, so a caller treats such
        // a reply as not judged by the authority unless the implementation overrides this method.
        return new FiscalTransportReply(status, body);
    }
}

/// <summary>Transport reply with retry metadata; <see cref="AuthorityResponse"/> means authority status and body are trusted.</summary>
public sealed record FiscalTransportReply(
    int Status,
    string Body,
    DateTimeOffset? RetryAfterUtc = null,
    bool AuthorityResponse = false);

/// <summary>Thrown when nothing could be sent; the unit stays pending and its chain slot is preserved.</summary>
public sealed class FiscalNotSentException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Supplies the signing unit. It must be used only when the active unit serial matches the sealing unit.</summary>
public interface IFiscalUnitSource
{
    /// <summary>
    /// The returned signer is IDisposable, so the caller that opens it is responsible for disposing
    /// it after sealing.
    /// </summary>
    IFiscalUnitSigner Open(string environment);
    bool ProductionIssuingAllowed();

    /// <summary>Certificate expiry used only to refuse a step the authority could not accept.</summary>
    DateTime? CertificateNotAfterUtc(string environment) => null;
}

/// <summary>Result of an offline specimen check. It does not prove the authority predicate.</summary>
public sealed record FiscalIssue(string Rule, string Severity, string Message);

/// <summary>VAT subtotal bucket.</summary>
public sealed record VatBucket(string Category, decimal Rate, string ReasonCode, string ReasonText, decimal Net, decimal Tax);
