/*
 * Turns an unsigned invoice into a sealed one in two calls that must run in order. Prepare writes
 * the counter and previous-invoice hash and serializes the document compactly. Sign takes that
 * exact text, hashes it, and signs the hash with a key that must match the certificate. It then
 * splices a prebuilt signature extension and a QR block into the text and re-reads the result to
 * confirm the hash is unchanged and the signature verifies. Qr later reads the QR block back out
 * of the signed text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace SELVOBEX.POS.Zatca;

public static class ZatcaSigner
{
    const string ExtNs = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

    public static string Prepare(string unsigned, long icv, string pih)
    {
        if (icv <= 0) throw new ArgumentOutOfRangeException(nameof(icv));
        // The hash must decode to 32 or 64 bytes; text that is not valid Base64 makes Convert
        // throw a FormatException before any parsing.
        if (Convert.FromBase64String(pih).Length is not (32 or 64)) throw new ArgumentException("Invalid previous invoice hash");
        var doc = ZatcaXml.Parse(unsigned);
        // Fills the single node matched by an XPath; zero or several matches throw, so a missing
        // or duplicated ICV/PIH reference is never silently skipped.
        void Set(string path, string value)
        {
            var found = doc.SelectNodes(path)!;
            if (found.Count != 1) throw new ArgumentException("Missing or repeated reference: " + path);
            found[0]!.InnerText = value;
        }
        // The source invoice may carry an XML prologue/comments; they are dropped before signing.
        foreach (var child in doc.ChildNodes.Cast<XmlNode>().Where(x => x is XmlComment or XmlDeclaration).ToList())
            doc.RemoveChild(child);
        // Declares the ext prefix on the root element so it is in scope everywhere and is part of
        // the text that Sign hashes.
        doc.DocumentElement!.SetAttribute("xmlns:ext", ExtNs);
        // Any existing extension or signature element, in any namespace, means the input was
        // already sealed.
        if (doc.GetElementsByTagName("UBLExtensions", "*").Count != 0 || doc.GetElementsByTagName("Signature", "*").Count != 0)
            throw new ArgumentException("Document already signed");
        if (ZatcaXml.Reference(doc, "QR").Length != 0) throw new ArgumentException("Document already has a QR reference");
        // Invariant culture keeps the counter as plain digits, e.g. 1234 and not a locale-grouped
        // form.
        Set("/*/*[local-name()='AdditionalDocumentReference'][*[local-name()='ID']='ICV']/*[local-name()='UUID']", icv.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Set("/*/*[local-name()='AdditionalDocumentReference'][*[local-name()='ID']='PIH']//*[local-name()='EmbeddedDocumentBinaryObject']", pih);
        var serialized = new StringBuilder();
        // No declaration, indentation or newline rewriting, so Sign's text splicing and hashing
        // see exactly this string.
        using (var writer = XmlWriter.Create(serialized, new XmlWriterSettings
        { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.None }))
            doc.Save(writer);
        return serialized.ToString();
    }

    public static string Sign(string prepared, X509Certificate2 certificate, ECDsa key,
        string expectedVat, DateTimeOffset now)
    {
        var doc = ZatcaXml.Parse(prepared);
        // The seller's CompanyID must equal the unit's VAT exactly; QR tag 2 relies on this check.
        if (ZatcaXml.Value(doc, "/*/*[local-name()='AccountingSupplierParty']//*[local-name()='CompanyID']") != expectedVat)
            throw new ArgumentException("Seller VAT differs from the unit");
        using (var derived = ZatcaCrypto.PublicKey(certificate))
        {
            // Compares the certificate's public key with the signing key as SubjectPublicKeyInfo
            // bytes, so a key from another unit is rejected before anything is signed.
            if (!derived.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                throw new ArgumentException("Unit key does not match its certificate");
        }
        var digest = ZatcaXml.Hash(prepared);
        // SignData hashes its input, so the signed message is the decoded digest hashed once more
        // with SHA-256, in DER sequence form.
        var signature = Convert.ToBase64String(key.SignData(Convert.FromBase64String(digest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        string der = Convert.ToBase64String(certificate.RawData);
        // UTC to the second with no zone suffix.
        string time = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // GetSerialNumber returns little-endian bytes; read as unsigned, they give the decimal
        // serial number.
        string serial = new System.Numerics.BigInteger(certificate.GetSerialNumber(), isUnsigned: true, isBigEndian: false).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string props =
            "<xades:SignedProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" Id=\"xadesSignedProperties\">" +
            "<xades:SignedSignatureProperties><xades:SigningTime>" + time + "</xades:SigningTime><xades:SigningCertificate><xades:Cert>" +
            "<xades:CertDigest><ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/><ds:DigestValue>" + HexHash64(der) + "</ds:DigestValue></xades:CertDigest>" +
            "<xades:IssuerSerial>" + $"<ds:X509IssuerName>{Escape(certificate.IssuerName.Name)}</ds:X509IssuerName><ds:X509SerialNumber>{serial}</ds:X509SerialNumber>" + "</xades:IssuerSerial>" +
            "</xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties></xades:SignedProperties>";
        // Builds three XPath transforms that leave the extension, the signature block and the QR
        // reference out of the signed data; this is why inserting them must not change the hash.
        string xpath = string.Concat(new[] { "not(//ancestor-or-self::ext:UBLExtensions)", "not(//ancestor-or-self::cac:Signature)",
            "not(//ancestor-or-self::cac:AdditionalDocumentReference[cbc:ID='QR'])" }
            .Select(x => "<ds:Transform Algorithm=\"http://www.w3.org/TR/1999/REC-xpath-19991116\"><ds:XPath>" + x + "</ds:XPath></ds:Transform>"));
        string extension = "<ext:UBLExtensions xmlns:ext=\"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2\"><ext:UBLExtension><ext:ExtensionURI>urn:oasis:names:specification:ubl:dsig:enveloped:xades</ext:ExtensionURI><ext:ExtensionContent>" +
            "<sig:UBLDocumentSignatures xmlns:sig=\"urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2\" xmlns:sac=\"urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2\" xmlns:sbc=\"urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2\"><sac:SignatureInformation><cbc:ID>urn:oasis:names:specification:ubl:signature:1</cbc:ID><sbc:ReferencedSignatureID>urn:oasis:names:specification:ubl:signature:Invoice</sbc:ReferencedSignatureID>" +
            "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" Id=\"signature\"><ds:SignedInfo><ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2006/12/xml-c14n11\"/><ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256\"/>" +
            $"<ds:Reference Id=\"invoiceSignedData\" URI=\"\"><ds:Transforms>{xpath}<ds:Transform Algorithm=\"http://www.w3.org/2006/12/xml-c14n11\"/></ds:Transforms>" + "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/>" + $"<ds:DigestValue>{digest}</ds:DigestValue></ds:Reference>" +
            $"<ds:Reference Type=\"http://www.w3.org/2000/09/xmldsig#SignatureProperties\" URI=\"#xadesSignedProperties\">" + "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/>" + $"<ds:DigestValue>{HexHash64(props)}</ds:DigestValue></ds:Reference></ds:SignedInfo>" +
            $"<ds:SignatureValue>{signature}</ds:SignatureValue><ds:KeyInfo><ds:X509Data><ds:X509Certificate>{der}</ds:X509Certificate></ds:X509Data></ds:KeyInfo>" +
            "<ds:Object><xades:QualifyingProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" Target=\"signature\">" + props + "</xades:QualifyingProperties></ds:Object></ds:Signature></sac:SignatureInformation></sig:UBLDocumentSignatures></ext:ExtensionContent></ext:UBLExtension></ext:UBLExtensions>";
        var qr = new MemoryStream();
        // Writes one TLV field: a tag byte, a length byte, then the bytes, so each value is at
        // most 255 bytes; for example, "ABC" under tag 1 becomes 01 03 41 42 43.
        void Tag(int id, byte[] bytes)
        {
            if (bytes.Length > 255) throw new ArgumentException("QR field too long: " + id);
            qr.WriteByte((byte)id); qr.WriteByte((byte)bytes.Length); qr.Write(bytes);
        }
        void Text(int id, string value) => Tag(id, Encoding.UTF8.GetBytes(value));
        Text(1, ZatcaXml.Value(doc, "/*/*[local-name()='AccountingSupplierParty']//*[local-name()='RegistrationName']"));
        Text(2, expectedVat);
        Text(3, ZatcaXml.Field(doc, "IssueDate") + "T" + ZatcaXml.Field(doc, "IssueTime"));
        Text(4, ZatcaXml.Value(doc, "/*/*[local-name()='LegalMonetaryTotal']/*[local-name()='PayableAmount']"));
        // Only the first TaxTotal is read.
        Text(5, ZatcaXml.Value(doc, "/*/*[local-name()='TaxTotal'][1]/*[local-name()='TaxAmount']"));
        Text(6, digest);
        Text(7, signature);
        Tag(8, certificate.PublicKey.ExportSubjectPublicKeyInfo());
        // Tag 9 is written only when the type code's name attribute equals this exact value.
        if (ZatcaXml.Value(doc, "/*/*[local-name()='InvoiceTypeCode']/@name") == "0200000")
            Tag(9, ZatcaCrypto.CertificateSignature(certificate));
        string qrReference = "<cac:AdditionalDocumentReference><cbc:ID>QR</cbc:ID><cac:Attachment><cbc:EmbeddedDocumentBinaryObject mimeCode=\"text/plain\">" +
            Convert.ToBase64String(qr.ToArray()) + "</cbc:EmbeddedDocumentBinaryObject></cac:Attachment></cac:AdditionalDocumentReference><cac:Signature><cbc:ID>urn:oasis:names:specification:ubl:signature:Invoice</cbc:ID><cbc:SignatureMethod>urn:oasis:names:specification:ubl:dsig:enveloped:xades</cbc:SignatureMethod></cac:Signature>";
        // Inserts the extension before the first ProfileID and the QR and signature blocks before
        // the supplier party, matching the literal cbc/cac prefixes; if either marker is missing,
        // ReplaceFirst throws.
        string prefix = ReplaceFirst(ReplaceFirst(prepared, "<cbc:ProfileID", extension + "<cbc:ProfileID"), "<cac:AccountingSupplierParty", qrReference + "<cac:AccountingSupplierParty");
        var built = ZatcaXml.ReadEnvelope(prefix, expectedVat);
        // Re-reading the sealed text must reproduce the digest that was signed; otherwise the
        // insertions have touched signed content.
        if (built.Hash != digest) throw new InvalidOperationException("Hash changed while sealing");
        // The sealed text is checked against the certificate before being returned.
        ZatcaXml.VerifySignature(built, certificate);
        return prefix;
    }

    public static string Qr(string signedXml) => ZatcaXml.Reference(ZatcaXml.Parse(signedXml), "QR");

    /// <summary>
    /// Replaces only the first ordinal match and throws when the marker is absent.
    /// </summary>
    static string ReplaceFirst(string text, string marker, string replacement)
    {
        var index = text.IndexOf(marker, StringComparison.Ordinal);
        if (index < 0) throw new ArgumentException("Missing element: " + marker);
        return string.Concat(text.AsSpan(0, index), replacement, text.AsSpan(index + marker.Length));
    }

    // Base64 of the UTF-8 text of the hex SHA-256 digest.
    static string HexHash64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(ZatcaCrypto.HexSha256(Encoding.UTF8.GetBytes(value))));
    /// <summary>
    /// Escapes &amp; first so that the entities added afterwards are not escaped a second time.
    /// </summary>
    static string Escape(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
