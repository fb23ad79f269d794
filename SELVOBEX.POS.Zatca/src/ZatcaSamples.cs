/*
 * Builds the unsigned UBL XML for one compliance sample: an invoice, credit note or debit note for
 * a standard or simplified flow. Required turns the profile's invoice type into the list of
 * allowed sample kinds. Unsigned checks the profile, the seller address, the kind, the UUID and
 * the counter against that list. It then assembles the document by string concatenation, using
 * fixed amounts and, for standard samples, a fixed test buyer. Free text passes through E before
 * it enters the XML, while digit-only fields go in as they are.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Zatca;

/// <summary>
/// Seller or buyer address plus the commercial registration number, as written into a Party
/// element.
/// </summary>
public sealed record ZatcaSampleAddress(
    string Street,
    string District,
    string City,
    string Building,
    string Postal,
    string Registration)
{
    // Every seller and buyer carries a complete structured address with a
    // commercial registration number.
    public void Validate()
    {
        // Each of street, district and city must be non-blank, at most 100 characters and free of
        // control characters.
        if (new[] { Street, District, City }.Any(x => string.IsNullOrWhiteSpace(x) ||
                x.Length > 100 || x.Any(char.IsControl)))
        {
            throw new ArgumentException("أكمل الشارع والحي والمدينة لعينات الامتثال / Complete street, district and city");
        }
        // Because these patterns allow digits only, building, postal code and registration need no
        // escaping when Unsigned writes them.
        if (!Regex.IsMatch(Building, "^[0-9]{4}$") ||
            !Regex.IsMatch(Postal, "^[0-9]{5}$"))
        {
            throw new ArgumentException("رقم المبنى4أرقام والرمز البريدي5أرقام / Building 4 digits and postal code 5 digits");
        }
        if (!Regex.IsMatch(Registration, "^[0-9]{10}$"))
        {
            throw new ArgumentException("أدخل رقم السجل التجاري من10أرقام / Enter the 10-digit commercial registration");
        }
    }
}

/// <summary>
/// The reference number in Unsigned depends on the order of the list returned by Required.
/// </summary>
public static class ZatcaSamples
{
    // Sample kinds required for an invoice type: an invoice, a credit note
    // and a debit note for each enabled category (standard, simplified).
    public static IReadOnlyList<string> Required(string type) =>
        type switch
        {
            "0100" or "1000" or "1100" => Build(type),
            _ => throw new ArgumentException("Invalid invoice type")
        };

    /// <summary>
    /// The first digit of the type enables STANDARD and the second enables SIMPLIFIED, and each
    /// enabled flow gets INVOICE, CREDIT and DEBIT. For example, "1100" yields six kinds,
    /// STANDARD-INVOICE through SIMPLIFIED-DEBIT, and "0100" yields only the three SIMPLIFIED
    /// kinds.
    /// </summary>
    private static IReadOnlyList<string> Build(string type) =>
        new[] { ("STANDARD", type[0] == '1'), ("SIMPLIFIED", type[1] == '1') }
            .Where(x => x.Item2).Select(x => x.Item1)
            .SelectMany(f => new[] { "INVOICE", "CREDIT", "DEBIT" }
                .Select(k => f + "-" + k)).ToList();

    public static string Unsigned(
        ZatcaUnitProfile p,
        ZatcaSampleAddress a,
        string kind,
        string uuid,
        long icv,
        string pih,
        DateTimeOffset now)
    {
        string Address(ZatcaSampleAddress ct) =>
            $"<cac:PostalAddress><cbc:StreetName>{E(ct.Street)}</cbc:StreetName><cbc:BuildingNumber>{ct.Building}</cbc:BuildingNumber><cbc:CitySubdivisionName>{E(ct.District)}</cbc:CitySubdivisionName><cbc:CityName>{E(ct.City)}</cbc:CityName><cbc:PostalZone>{ct.Postal}</cbc:PostalZone><cac:Country><cbc:IdentificationCode>SA</cbc:IdentificationCode></cac:Country></cac:PostalAddress>";
        string Party(string name, string vat, ZatcaSampleAddress address) =>
            $"<cac:Party><cac:PartyIdentification><cbc:ID schemeID=\"CRN\">{address.Registration}</cbc:ID></cac:PartyIdentification>{Address(address)}<cac:PartyTaxScheme><cbc:CompanyID>{vat}</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme><cac:PartyLegalEntity><cbc:RegistrationName>{E(name)}</cbc:RegistrationName></cac:PartyLegalEntity></cac:Party>";

        // Both validations run before any text is built, so no invalid input reaches the XML.
        p.Validate();
        a.Validate();
        var filenames = Required(p.InvoiceType);
        // The kind must belong to the profile's type (a STANDARD kind is rejected for "0100"). The
        // UUID must be in hyphenated 8-4-4-4-12 form, and the counter must be at least 1.
        if (!filenames.Contains(kind) || !Guid.TryParseExact(uuid, "D", out _) || icv <= 0)
        {
            throw new ArgumentException("Invalid sample");
        }
        var standard = kind.StartsWith("STANDARD", StringComparison.Ordinal);
        // True for both CREDIT and DEBIT; it adds the billing reference and the instruction note.
        var credit = !kind.EndsWith("INVOICE", StringComparison.Ordinal);
        var filename = (standard ? "STANDARD" : "SIMPLIFIED") + "-INVOICE";
        // The number is the 1-based position of the matching INVOICE kind in the list, not a
        // counter. With "1100", a STANDARD note gets "…-STANDARD-INVOICE-1" and a SIMPLIFIED note
        // gets "…-SIMPLIFIED-INVOICE-4"; with "0100", the SIMPLIFIED note gets "-1".
        var reference = $"SELVOBEX-SIM-{filename}-{filenames.ToList().IndexOf(filename) + 1}";
        // CREDIT maps to 381, DEBIT to 383 and INVOICE to 388.
        var code = kind.EndsWith("CREDIT", StringComparison.Ordinal)
            ? "381"
            : kind.EndsWith("DEBIT", StringComparison.Ordinal)
                ? "383"
                : "388";
        // Date and time are taken at a fixed +03:00 offset, so an instant of 22:30 UTC is written
        // as 01:30 on the next day. The same date is also used as the delivery date.
        var local = now.ToOffset(TimeSpan.FromHours(3));
        var date = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var timeText = local.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // Standard samples get a fixed, pre-filled test buyer; simplified samples get an empty
        // Party element.
        var buyer = standard
            ? Party("عميل اختبار المحاكاة", "399999999800003",
                new ZatcaSampleAddress("شارع الاختبار", "حي الاختبار",
                    "الرياض", "1234", "12345", "1010010000"))
            : "<cac:Party/>";
        // The amounts are fixed: 10.00 taxable at 15.00% gives 1.50 tax and 11.50 payable. The
        // line's RoundingAmount holds that same 11.50.
        return
            "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" +
            $"<cbc:ProfileID>reporting:1.0</cbc:ProfileID><cbc:ID>SELVOBEX-SIM-{kind}-{icv}</cbc:ID><cbc:UUID>{uuid}</cbc:UUID><cbc:IssueDate>{date}</cbc:IssueDate><cbc:IssueTime>{timeText}</cbc:IssueTime><cbc:InvoiceTypeCode name=\"{(standard ? "0100000" : "0200000")}\">{code}</cbc:InvoiceTypeCode><cbc:DocumentCurrencyCode>SAR</cbc:DocumentCurrencyCode><cbc:TaxCurrencyCode>SAR</cbc:TaxCurrencyCode>" +
            (credit ? $"<cac:BillingReference><cac:InvoiceDocumentReference><cbc:ID>{reference}</cbc:ID></cac:InvoiceDocumentReference></cac:BillingReference>" : "") +
            $"<cac:AdditionalDocumentReference><cbc:ID>ICV</cbc:ID><cbc:UUID>{icv}</cbc:UUID></cac:AdditionalDocumentReference><cac:AdditionalDocumentReference><cbc:ID>PIH</cbc:ID><cac:Attachment><cbc:EmbeddedDocumentBinaryObject mimeCode=\"text/plain\">{E(pih)}</cbc:EmbeddedDocumentBinaryObject></cac:Attachment></cac:AdditionalDocumentReference>" +
            $"<cac:AccountingSupplierParty>{Party(p.LegalName, p.Vat, a)}</cac:AccountingSupplierParty><cac:AccountingCustomerParty>{buyer}</cac:AccountingCustomerParty><cac:Delivery><cbc:ActualDeliveryDate>{date}</cbc:ActualDeliveryDate></cac:Delivery>" +
            "<cac:PaymentMeans><cbc:PaymentMeansCode>10</cbc:PaymentMeansCode>" +
            (credit ? "<cbc:InstructionNote>تصحيح عينة اختبار الامتثال</cbc:InstructionNote>" : "") +
            "</cac:PaymentMeans><cac:TaxTotal><cbc:TaxAmount currencyID=\"SAR\">1.50</cbc:TaxAmount></cac:TaxTotal><cac:TaxTotal><cbc:TaxAmount currencyID=\"SAR\">1.50</cbc:TaxAmount><cac:TaxSubtotal><cbc:TaxableAmount currencyID=\"SAR\">10.00</cbc:TaxableAmount><cbc:TaxAmount currencyID=\"SAR\">1.50</cbc:TaxAmount><cac:TaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>15.00</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal><cac:LegalMonetaryTotal><cbc:LineExtensionAmount currencyID=\"SAR\">10.00</cbc:LineExtensionAmount><cbc:TaxExclusiveAmount currencyID=\"SAR\">10.00</cbc:TaxExclusiveAmount><cbc:TaxInclusiveAmount currencyID=\"SAR\">11.50</cbc:TaxInclusiveAmount><cbc:AllowanceTotalAmount currencyID=\"SAR\">0.00</cbc:AllowanceTotalAmount><cbc:PrepaidAmount currencyID=\"SAR\">0.00</cbc:PrepaidAmount><cbc:PayableRoundingAmount currencyID=\"SAR\">0.00</cbc:PayableRoundingAmount><cbc:PayableAmount currencyID=\"SAR\">11.50</cbc:PayableAmount></cac:LegalMonetaryTotal><cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode=\"PCE\">1.000</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID=\"SAR\">10.00</cbc:LineExtensionAmount><cac:TaxTotal><cbc:TaxAmount currencyID=\"SAR\">1.50</cbc:TaxAmount><cbc:RoundingAmount currencyID=\"SAR\">11.50</cbc:RoundingAmount></cac:TaxTotal><cac:Item><cbc:Name>صنف اختبار الامتثال</cbc:Name><cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>15.00</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:ClassifiedTaxCategory></cac:Item><cac:Price><cbc:PriceAmount currencyID=\"SAR\">10.00</cbc:PriceAmount></cac:Price></cac:InvoiceLine></Invoice>";
    }

    /// <summary>
    /// Ampersand is replaced first, so the entities produced by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string E(string s) =>
        s.Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
}
