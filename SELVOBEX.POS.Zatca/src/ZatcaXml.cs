/*
 * Parses a signed UBL invoice string with DTDs and external resolution refused, then extracts and
 * cross-checks its fields into a ZatcaEnvelope. ReadEnvelope requires each key element exactly
 * once, validates the UUID, ICV, invoice type and seller VAT, and recomputes the hash over a
 * canonical copy that lacks the extensions, signature and QR reference. VerifySignature checks the
 * ECDSA signature over that hash and passes the same parsed document to VerifyQr, which decodes
 * the TLV QR payload and compares each tag with the invoice. Every public helper reparses the raw
 * XML, so no document state is shared between calls, and failures surface as exceptions.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace SELVOBEX.POS.Zatca;

public sealed record ZatcaEnvelope(
    string Uuid,
    long Icv,
    string Pih,
    string Hash,
    string Vat,
    bool Standard,
    DateTimeOffset IssuedAt,
    string Xml)
{
    public string Body()
    {
        // The XML is sent exactly as received, not in its canonical form, and the JSON property
        // names are lower camel case.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(Xml));
        return System.Text.Json.JsonSerializer.Serialize(new { uuid = Uuid, invoiceHash = Hash, invoice = encoded });
    }
}

/// <summary>Parses and checks UBL invoice XML.</summary>
public static class ZatcaXml
{
    public const string Genesis = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";
	/// <summary>
	/// The limit is 2 MiB and is compared against the UTF-8 byte count, not the character count.
	/// </summary>
	public const int MaxBytes = 2_097_152;
    /// <summary>
    /// The fixed +03:00 offset applies to issue times that have no trailing Z.
    /// </summary>
    private static readonly TimeSpan Riyadh = TimeSpan.FromHours(3);
    private const string InvoiceNs = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>Rejects input that is not well-formed UBL invoice XML.</summary>
    public static XmlDocument Parse(string xml)
    {
        // Any DOCTYPE or ENTITY text is rejected, even inside comments or CDATA, before parsing
        // starts, and the reader settings prohibit DTDs again. Empty input fails because its byte
        // count is zero.
        var bytes = Encoding.UTF8.GetByteCount(xml);
        if (bytes < 1 || bytes > MaxBytes
            || xml.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
            || xml.Contains("<!ENTITY", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid invoice XML");
        // Whitespace is preserved so that the canonical bytes, and therefore the hash, reflect the
        // original layout.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        });
        doc.Load(reader);
        // The root must be named Invoice in the UBL Invoice-2 namespace, and the same name in
        // another namespace is rejected.
        if (doc.DocumentElement is not { LocalName: "Invoice" } root || root.NamespaceURI != InvoiceNs)
            throw new ArgumentException("Not a UBL invoice");
        return doc;
    }

    /// <summary>
    /// Wrapping the path in string() makes a missing node yield the empty string and several
    /// matches yield the first in document order.
    /// </summary>
    public static string Value(XmlNode doc, string path) =>
        doc.CreateNavigator().Evaluate($"string({path})") as string ?? "";
    /// <summary>
    /// This matches only direct children of the root, by local name, whatever their prefix.
    /// </summary>
    public static string Field(XmlNode doc, string name) =>
        Value(doc, $"/*/*[local-name()='{name}']");
    /// <summary>
    /// ICV is read from the reference's UUID child, and other IDs are read from any descendant
    /// EmbeddedDocumentBinaryObject. The shown callers pass only ICV, PIH and QR.
    /// </summary>
    public static string Reference(XmlNode doc, string id) =>
        Value(doc, $"/*/*[local-name()='AdditionalDocumentReference'][*[local-name()='ID']='{id}']" +
            $"//*[local-name()='{(id == "ICV" ? "UUID" : "EmbeddedDocumentBinaryObject")}']");

    /// <summary>
    /// XPath count() returns a double, which is converted to int.
    /// </summary>
    private static int Count(XmlNode doc, string path) =>
        Convert.ToInt32(doc.CreateNavigator().Evaluate($"count({path})"), CultureInfo.InvariantCulture);

    /// <summary>UBLExtensions, Signature and the QR reference are removed, then SHA-256 over inclusive C14N output.</summary>
    public static string Hash(string xml) =>
        Convert.ToBase64String(SHA256.HashData(Canonical(xml)));

    /// <summary>
    /// The hash stays the same whether or not the extensions, signature and QR reference are
    /// present, because they are removed first. The QR reference is recognised by the trimmed text
    /// of its first ID descendant in any namespace. ToList snapshots the matches before any
    /// removal, because ChildNodes is a live list.
    /// </summary>
    internal static byte[] Canonical(string xml)
    {
        var doc = Parse(xml);
        foreach (var node in doc.DocumentElement!.ChildNodes.Cast<XmlNode>()
            .Where(n => n.LocalName == "UBLExtensions"
                || n.LocalName == "Signature"
                || (n is XmlElement r && r.LocalName == "AdditionalDocumentReference"
                    && r.GetElementsByTagName("ID", "*").Cast<XmlNode>().FirstOrDefault()?.InnerText.Trim() == "QR"))
            .ToList())
            node.ParentNode!.RemoveChild(node);
        // The false argument selects inclusive canonicalization without comments.
        var transform = new System.Security.Cryptography.Xml.XmlDsigC14NTransform(false);
        transform.LoadInput(doc);
        using var output = (Stream)transform.GetOutput(typeof(Stream));
        using var buffer = new MemoryStream();
        output.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// The VAT format is checked before parsing. The count checks run before any value is read, so
    /// Field and Reference can never quietly take the first of several duplicates.
    /// </summary>
    public static ZatcaEnvelope ReadEnvelope(string xml, string expectedVat)
    {
        if (!ZatcaIds.IsVat(expectedVat)) throw new ArgumentException("Invalid seller VAT");
        var doc = Parse(xml);
        foreach (var item in new[] { "UUID", "ID", "IssueDate", "IssueTime", "InvoiceTypeCode",
            "AccountingSupplierParty", "LegalMonetaryTotal" })
            if (Count(doc, $"/*/*[local-name()='{item}']") != 1) throw new ArgumentException("Missing or repeated " + item);
        foreach (var id in new[] { "ICV", "PIH", "QR" })
            if (Count(doc, $"/*/*[local-name()='AdditionalDocumentReference'][*[local-name()='ID']='{id}']") != 1)
                throw new ArgumentException("Missing or repeated " + id);
        var uuid = Field(doc, "UUID");
        // The round trip rejects uppercase hex: it parses under "D", but ToString prints
        // lowercase, so the comparison fails.
        if (!Guid.TryParseExact(uuid, "D", out var guid) || guid.ToString() != uuid) throw new ArgumentException("Invalid UUID");
        // NumberStyles.None allows digits only, so a sign, a space or a point throws
        // FormatException, and values above long.MaxValue throw OverflowException. Zero parses and
        // is rejected on the next line.
        var icv = long.Parse(Reference(doc, "ICV"), NumberStyles.None, CultureInfo.InvariantCulture);
        if (icv <= 0) throw new ArgumentException("Invalid ICV");
        var type = Value(doc, "/*/*[local-name()='InvoiceTypeCode']/@name");
        // 0200000 is the only accepted code that leaves Standard false.
        if (type is not ("0100000" or "0200000" or "0100100")) throw new ArgumentException("Unsupported invoice type");
        // The first CompanyID anywhere under the supplier party must equal the expected VAT by
        // exact ordinal comparison.
        var vat = Value(doc, "/*/*[local-name()='AccountingSupplierParty']//*[local-name()='CompanyID']");
        if (vat != expectedVat) throw new ArgumentException("Seller identity mismatch");
        // The recomputed hash must equal the DigestValue of the Reference whose Id is
        // invoiceSignedData.
        var hash = Hash(xml);
        if (hash != Value(doc,
            "//*[local-name()='Reference'][@Id='invoiceSignedData']/*[local-name()='DigestValue']"))
            throw new ArgumentException("Signed invoice hash differs");
        // For example, "14:30:00Z" gives offset zero and "14:30:00" gives +03:00. Fractional
        // seconds or explicit offsets make ParseExact throw FormatException.
        var raw = Field(doc, "IssueTime");
        var zulu = raw.EndsWith('Z');
        var issued = DateTime.ParseExact(Field(doc, "IssueDate") + "T" + raw.TrimEnd('Z'),
            "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        return new(uuid, icv, Reference(doc, "PIH"), hash, vat, type.StartsWith("01", StringComparison.Ordinal),
            new DateTimeOffset(issued, zulu ? TimeSpan.Zero : Riyadh), xml);
    }

    public static X509Certificate2 EmbeddedCertificate(string xml)
    {
        // Exactly one X509Certificate in the XML-DSig namespace must be present.
        var nodes = Parse(xml).GetElementsByTagName("X509Certificate", DsNs);
        if (nodes.Count != 1) throw new ArgumentException("Signed invoice must carry one signing certificate");
        return ZatcaCrypto.Certificate(nodes[0]!.InnerText);
    }

    /// <summary>ECDSA signature in Rfc3279 DER sequence form over the decoded invoice hash.</summary>
    public static void VerifySignature(ZatcaEnvelope envelope, X509Certificate2 certificate)
    {
        var doc = Parse(envelope.Xml);
        var certs = doc.GetElementsByTagName("X509Certificate", DsNs);
        var values = doc.GetElementsByTagName("SignatureValue", DsNs);
        if (certs.Count != 1 || values.Count != 1)
            throw new ArgumentException("Invalid signature block");
        var embedded = ZatcaCrypto.Certificate(certs[0]!.InnerText);
        // The caller's certificate must be byte-identical to the embedded one.
        if (!embedded.RawData.AsSpan().SequenceEqual(certificate.RawData))
            throw new ArgumentException("Signing certificate differs");
        // The trimmed text is reused in VerifyQr, which compares it with tag 7.
        var signature = values[0]!.InnerText.Trim();
        using var key = ZatcaCrypto.PublicKey(certificate);
        // VerifyData hashes its input with SHA-256 again, so the signature covers SHA-256 of the
        // 32 decoded hash bytes.
        if (!key.VerifyData(Convert.FromBase64String(envelope.Hash), Convert.FromBase64String(signature),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new ArgumentException("Invoice signature invalid");
        VerifyQr(doc, envelope, certificate, signature);
    }

    /// <summary>
    /// Each field is a one-byte tag followed by a one-byte length, so a value holds at most 255
    /// bytes. Tags 1 to 9 may appear once each. For example, 01 03 41 42 43 yields tag 1 with three
    /// bytes, and empty input yields an empty dictionary.
    /// </summary>
    public static IReadOnlyDictionary<int, byte[]> ReadQr(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        var fields = new Dictionary<int, byte[]>();
        for (var i = 0; i < bytes.Length;)
        {
            if (i + 2 > bytes.Length) throw new ArgumentException("Truncated QR");
            var tag = bytes[i]; var length = bytes[i + 1];
            if (tag is < 1 or > 9 || fields.ContainsKey(tag) || i + 2 + length > bytes.Length)
                throw new ArgumentException("Invalid QR");
            fields[tag] = bytes[(i + 2)..(i + 2 + length)];
            i += 2 + length;
        }
        return fields;
    }

    /// <summary>
    /// Tag 3 is compared with the raw IssueDate, "T" and IssueTime, so a trailing Z must match too.
    /// A missing tag 1 to 7 throws from Text, while a missing tag 8 or 9 produces the mismatch
    /// error. Tag 9 is checked only when Standard is false.
    /// </summary>
    private static void VerifyQr(XmlDocument doc, ZatcaEnvelope envelope, X509Certificate2 certificate, string signature)
    {
        // NumberStyles.Number accepts signs and thousands separators, so "1,000.0" equals "1000".
        decimal Dec(string v) => decimal.Parse(v, NumberStyles.Number, CultureInfo.InvariantCulture);
        var fields = ReadQr(Reference(doc, "QR"));
        string Text(int tag) => fields.TryGetValue(tag, out var f)
            ? Encoding.UTF8.GetString(f)
            : throw new ArgumentException("QR tag missing " + tag);
        if (Text(1) != Value(doc, "/*/*[local-name()='AccountingSupplierParty']//*[local-name()='RegistrationName']")
            || Text(2) != envelope.Vat
            || Text(3) != Field(doc, "IssueDate") + "T" + Field(doc, "IssueTime")
            || Dec(Text(4)) != Dec(Value(doc, "/*/*[local-name()='LegalMonetaryTotal']/*[local-name()='PayableAmount']"))
            || Dec(Text(5)) != Dec(Value(doc, "/*/*[local-name()='TaxTotal'][1]/*[local-name()='TaxAmount']"))
            || Text(6) != envelope.Hash
            || Text(7) != signature
            || !fields.TryGetValue(8, out var key)
            || !key.AsSpan().SequenceEqual(certificate.PublicKey.ExportSubjectPublicKeyInfo())
            || (!envelope.Standard && !(fields.TryGetValue(9, out var cert)
                && cert.AsSpan().SequenceEqual(ZatcaCrypto.CertificateSignature(certificate)))))
            throw new ArgumentException("QR does not match the signed invoice");
    }
}

public static class ZatcaCrypto
{
    public const string CurveOid = "1.3.132.0.10";

    /// <summary>
    /// PEM markers and all whitespace are removed before base64 decoding, so both PEM text and bare
    /// base64 are accepted.
    /// </summary>
    public static X509Certificate2 Certificate(string text) =>
        new(Convert.FromBase64String(System.Text.RegularExpressions.Regex.Replace(text, "-----[^-]+-----|\\s", "")));

    /// <summary>
    /// The key is created on the curve named by CurveOid.
    /// </summary>
    public static ECDsa NewKey() => ECDsa.Create(ECCurve.CreateFromOid(new Oid(CurveOid)));

    public static ECDsa PublicKey(X509Certificate2 certificate)
    {
        var key = ECDsa.Create();
        // The import goes through SubjectPublicKeyInfo, so a certificate without an EC key fails
        // here. The caller owns and disposes the returned key.
        key.ImportSubjectPublicKeyInfo(certificate.PublicKey.ExportSubjectPublicKeyInfo(), out _);
        return key;
    }

    /// <summary>Reads the signature bits of the certificate, carried in QR tag 9 of simplified invoices.</summary>
    public static byte[] CertificateSignature(X509Certificate2 certificate)
    {
        // A certificate is a SEQUENCE of tbsCertificate, signatureAlgorithm and signatureValue.
        // Skipping the first two leaves the BIT STRING, and its unused-bit count is discarded.
        var top = new System.Formats.Asn1.AsnReader(certificate.RawData, System.Formats.Asn1.AsnEncodingRules.DER)
            .ReadSequence();
        top.ReadEncodedValue();
        top.ReadEncodedValue();
        return top.ReadBitString(out _);
    }

    /// <summary>
    /// The result is 64 lowercase hex characters.
    /// </summary>
    public static string HexSha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}

public static class ZatcaIds
{
    /// <summary>
    /// The value must be exactly 15 ASCII digits that start and end with 3. Null fails, and
    /// non-ASCII digits fail.
    /// </summary>
    public static bool IsVat(string? value) => value is { Length: 15 }
        && value[0] == '3' && value[14] == '3' && value.All(char.IsAsciiDigit);
}
