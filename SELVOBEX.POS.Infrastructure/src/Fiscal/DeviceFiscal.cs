/*
 * The device side of phase-2 e-invoicing, shared by the desktop and the service host. DeviceFiscal
 * builds a unit link over the authority transport and reads the seller a linked unit stands for.
 * DeviceFiscalUnitSource opens the linked unit of an environment as a signer: it prepares the
 * unsigned invoice with its counter and previous hash, signs it with the unit's key and
 * certificate, and returns the signed XML, its hash, the QR payload and the certificate
 * fingerprint. New production documents are allowed only while the licence carries production tax
 * linking.
 * DeviceReportingTransport posts reports to the authority and marks replies that came from it.
 */
using System.Net.NetworkInformation;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Infrastructure.Fiscal;

public static class DeviceFiscal
{
    /// <summary>One client for every authority call of the process; redirects are not followed.</summary>
    public static HttpClient Http { get; } = ZatcaHttpTransport.CreateClient();

    public static bool Online() => NetworkInterface.GetIsNetworkAvailable();

    /// <summary>A usable licence that lists production tax linking ("taxprod").</summary>
    public static bool ProductionLicensed(ILicenseService licenses) =>
        SubscriptionTerms.HasProductionTax(licenses.GetStatus());

    public static ZatcaUnitLink Link(IZatcaVault vault, ILicenseService licenses) =>
        new(vault, new ZatcaHttpTransport(Http), Online, () => ProductionLicensed(licenses));

    /// <summary>
    /// The seller recorded when the unit was prepared: legal name and VAT number from its profile,
    /// street, district, city, building, postal code and registration from its address.
    /// </summary>
    public static FiscalUnitSeller Seller(ZatcaUnitLink link)
    {
        var profile = link.PreparedProfile() ?? throw new InvalidOperationException("الوحدة غير مهيأة على هذا الجهاز / Unit not prepared on this device");
        var address = link.Address();
        return new FiscalUnitSeller(profile.LegalName, profile.Vat, address?.Street ?? "", address?.District ?? "",
            address?.City ?? "", address?.Building ?? "", address?.Postal ?? "", address?.Registration ?? "");
    }
}

public sealed class DeviceFiscalUnitSource(ILicenseService licenses, Func<ZatcaEnvironment, IZatcaVault> vaults) : IFiscalUnitSource
{
    public bool ProductionIssuingAllowed() => DeviceFiscal.ProductionLicensed(licenses);

    public DateTime? CertificateNotAfterUtc(string environment) =>
        Link(environment).UnitCertificateNotAfter()?.UtcDateTime;

    /// <summary>
    /// Throws while the unit of that environment is not linked; the caller disposes the signer.
    /// The licence is not checked here: callers refuse new production documents through
    /// ProductionIssuingAllowed, while documents already issued must still seal and report.
    /// </summary>
    public IFiscalUnitSigner Open(string environment)
    {
        var link = Link(environment);
        var profile = link.PreparedProfile() ?? throw new InvalidOperationException("الوحدة غير مرتبطة على هذا الجهاز / Unit not linked on this device");
        var identity = link.UnitIdentity();
        try { return new DeviceFiscalUnit(link.Environment.Key, profile, DeviceFiscal.Seller(link), identity); }
        catch { identity.Dispose(); throw; }
    }

    private ZatcaUnitLink Link(string environment) => DeviceFiscal.Link(vaults(ZatcaEnvironment.Parse(environment)), licenses);
}

/// <summary>
/// A linked unit ready to seal: invoice type "1100" supports both kinds, "0100" simplified only
/// and "1000" standard only.
/// </summary>
internal sealed class DeviceFiscalUnit(string environment, ZatcaUnitProfile profile, FiscalUnitSeller seller,
    ZatcaUnitIdentity identity) : IFiscalUnitSigner
{
    public string UnitId => profile.UnitId;
    public string Environment => environment;
    public FiscalUnitSeller Seller => seller;
    public bool SupportsSimplified => profile.InvoiceType.Length == 4 && profile.InvoiceType[1] == '1';
    public bool SupportsStandard => profile.InvoiceType.Length == 4 && profile.InvoiceType[0] == '1';
    public string? CertificateFingerprint => ZatcaCrypto.HexSha256(identity.Certificate.RawData);

    public FiscalSeal Seal(string unsignedXml, long icv, string previousHash, DateTimeOffset now)
    {
        var prepared = ZatcaSigner.Prepare(unsignedXml, icv, previousHash);
        var signed = ZatcaSigner.Sign(prepared, identity.Certificate, identity.Key, identity.Vat, now);
        // Sign checks that sealing left the signed digest unchanged, so the prepared hash is the
        // invoice hash the next unit chains onto.
        return new FiscalSeal(signed, ZatcaXml.Hash(prepared), ZatcaSigner.Qr(signed), CertificateFingerprint!);
    }

    public string Authorization() => identity.Authorization();

    public void Dispose()
    {
        identity.Dispose();
        identity.Certificate.Dispose();
    }
}

public sealed class DeviceReportingTransport : IFiscalReportingTransport
{
    private readonly ZatcaHttpTransport transport = new(DeviceFiscal.Http);

    public async Task<(int Status, string Body)> SendAsync(string url, string json, string authorization, CancellationToken ct)
    {
        var reply = await SendWithMetadataAsync(url, json, authorization, ct);
        return (reply.Status, reply.Body);
    }

    /// <summary>
    /// A request that never left this device becomes FiscalNotSentException, so the document
    /// stays pending. Replies below 500 come from the authority itself; gateway errors do not.
    /// </summary>
    public async Task<FiscalTransportReply> SendWithMetadataAsync(string url, string json, string authorization, CancellationToken ct)
    {
        try
        {
            var reply = await transport.SendAsync(HttpMethod.Post, url, json, authorization, null, ct);
            return new FiscalTransportReply(reply.Status, reply.Body, reply.RetryAfterUtc, reply.Status is >= 200 and < 500);
        }
        catch (ZatcaNotSentException exception)
        {
            throw new FiscalNotSentException("تعذر الوصول إلى الهيئة / The authority could not be reached", exception);
        }
    }
}
