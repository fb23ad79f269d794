/*
 * Builds a sample simplified invoice with a fresh key and a self-signed certificate, then signs
 * it. The tests check the signature, the QR tags and how responses map to states. They also show
 * that editing an amount after signing makes reading the envelope throw.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.Tests.Zatca;

public class ZatcaSigningTests
{
    private static (string Signed, string Vat) SignedInvoice(DateTimeOffset now)
    {
        var key = ZatcaCrypto.NewKey();
        // The certificate is valid from a day before to a year after now, so signing at now falls
        // inside its validity.
        var cert = new CertificateRequest("CN=Test, C=SA", key, HashAlgorithmName.SHA256).CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        var p = new ZatcaUnitProfile(Guid.NewGuid().ToString(), "SELVOBEX-ABCD1234", "Seller Co", "399999999900003", "Main", "1234 Street", "Retail", "0100");
        var a = new ZatcaSampleAddress("Street", "District", "Riyadh", "1234", "12345", "1010010000");
        // Counter 1 and the Genesis hash are given both here and to Prepare, so the unsigned and
        // prepared invoices agree.
        var unsigned = ZatcaSamples.Unsigned(p, a, "SIMPLIFIED-INVOICE", Guid.NewGuid().ToString(), 1, ZatcaXml.Genesis, now);
        return (ZatcaSigner.Sign(ZatcaSigner.Prepare(unsigned, 1, ZatcaXml.Genesis), cert, key, p.Vat, now), p.Vat);
    }

    [Fact]
    public void A_signed_invoice_verifies_and_its_qr_carries_seller_vat_time_and_totals()
    {
        var (signed, vat) = SignedInvoice(DateTimeOffset.UtcNow);

        var envelope = ZatcaXml.ReadEnvelope(signed, vat);
        ZatcaXml.VerifySignature(envelope, ZatcaXml.EmbeddedCertificate(signed));
        var qr = ZatcaXml.ReadQr(ZatcaSigner.Qr(signed));
        string Tag(int t) => Encoding.UTF8.GetString(qr[t]);
        Assert.Equal("Seller Co", Tag(1));
        Assert.Equal(vat, Tag(2));
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}$", Tag(3));
        Assert.Equal("11.50", Tag(4));
        Assert.Equal("1.50", Tag(5));
        Assert.Equal(envelope.Hash, Tag(6));

        // A 200 response with PASS and REPORTED gives REPORTED, while a 500 with an empty body
        // gives REVIEW.
        Assert.Equal("REPORTED", ZatcaResponses.Parse(new ZatcaExpected(envelope.Uuid, envelope.Icv, envelope.Hash, envelope.Standard, envelope.Vat),
            200, "{\"validationResults\":{\"status\":\"PASS\"},\"reportingStatus\":\"REPORTED\"}").State);
        Assert.Equal("REVIEW", ZatcaResponses.Parse(new ZatcaExpected(envelope.Uuid, envelope.Icv, envelope.Hash, envelope.Standard, envelope.Vat), 500, "").State);
    }

    [Fact]
    public void An_invoice_changed_after_signing_is_refused()
    {
        var (signed, vat) = SignedInvoice(DateTimeOffset.UtcNow);
        // NotEqual below confirms the replacement actually matched before the refusal is checked.
        var tampered = signed.Replace(">11.50<", ">1.50<");

        Assert.NotEqual(signed, tampered);
        Assert.Throws<ArgumentException>(() => ZatcaXml.ReadEnvelope(tampered, vat));
    }
}
