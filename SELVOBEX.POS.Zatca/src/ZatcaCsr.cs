/*
 * The certificate signing request for one unit, with the new key pair behind it. Generate makes a
 * secp256k1 key and a PKCS#10 request signed with ECDSA-SHA256 whose subject is C=SA, OU=branch,
 * O=legal name, CN=common name. The subject alternative name holds a directory name with the unit
 * serial (SN = 1-SELVOBEX|2-<common name>|3-<unit id>), the VAT number (UID), the invoice types
 * (title), the address (registeredAddress) and the business category, and a template-name
 * extension names the environment's code-signing template. The caller keeps the private key as
 * PKCS#8 and must wipe that array when done.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SELVOBEX.POS.Zatca;

public sealed record ZatcaCsr(string CsrPem, byte[] PrivatePkcs8, byte[] PublicKey)
{
    private const string TemplateOid = "1.3.6.1.4.1.311.20.2";

    public static ZatcaCsr Generate(ZatcaUnitProfile profile, ZatcaEnvironment environment)
    {
        profile.Validate();
        using var key = ZatcaCrypto.NewKey();
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCountryOrRegion("SA");
        subject.AddOrganizationalUnitName(profile.Branch.Trim());
        subject.AddOrganizationName(profile.LegalName.Trim());
        subject.AddCommonName(profile.CommonName.Trim());
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);

        var unit = new X500DistinguishedNameBuilder();
        unit.Add("2.5.4.4", $"1-SELVOBEX|2-{profile.CommonName.Trim()}|3-{profile.UnitId}");
        unit.Add("0.9.2342.19200300.100.1.1", profile.Vat);
        unit.Add("2.5.4.12", profile.InvoiceType);
        unit.Add("2.5.4.26", profile.Location.Trim());
        unit.Add("2.5.4.15", profile.Industry.Trim());
        // GeneralNames with one directoryName ([4], explicit because Name is a CHOICE).
        var names = new AsnWriter(AsnEncodingRules.DER);
        using (names.PushSequence())
        using (names.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
            names.WriteEncodedValue(unit.Build().RawData);
        request.CertificateExtensions.Add(new X509Extension("2.5.29.17", names.Encode(), false));

        var template = new AsnWriter(AsnEncodingRules.DER);
        template.WriteCharacterString(UniversalTagNumber.PrintableString,
            environment.IsProduction ? "ZATCA-Code-Signing" : "PREZATCA-Code-Signing");
        request.CertificateExtensions.Add(new X509Extension(TemplateOid, template.Encode(), false));

        return new(request.CreateSigningRequestPem(), key.ExportPkcs8PrivateKey(), key.ExportSubjectPublicKeyInfo());
    }
}
