/*
 * Reads the authority's reply to one reported or cleared invoice into an outcome state. Only a
 * reply that says so in full counts: REPORTED needs HTTP 200/202, reportingStatus REPORTED and a
 * validation status of PASS or WARNING; CLEARED needs the same with clearanceStatus CLEARED and a
 * cleared invoice that is the same invoice (UUID, counter and seller VAT). REJECTED needs HTTP 400
 * with validation errors, or a NOT_REPORTED / NOT_CLEARED verdict with validation status ERROR.
 * Every other reply, and any reply that names another invoice, is REVIEW: the outcome is not known
 * and a person checks the portal. Parse turns the exceptions thrown here into REVIEW as well.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace SELVOBEX.POS.Zatca;

public static partial class ZatcaResponses
{
    private static ZatcaOutcome ParseCore(ZatcaExpected expected, int code, string body)
    {
        var root = System.Text.Json.Nodes.JsonNode.Parse(body) as JsonObject
            ?? throw new ArgumentException("Authority reply is not an object");
        // Echoed identifiers, when the reply has them, must name this invoice.
        if (Text(root, "uuid") is { } uuid && uuid != expected.Uuid) throw new ArgumentException("Reply names another invoice");
        if (Text(root, "invoiceHash") is { } hash && hash != expected.Hash) throw new ArgumentException("Reply names another invoice");
        var validation = Text(root["validationResults"] as JsonObject, "status");
        var errors = (root["validationResults"] as JsonObject)?["errorMessages"] is JsonArray { Count: > 0 }
            || root["errors"] is JsonArray { Count: > 0 };
        var verdict = expected.Standard ? Text(root, "clearanceStatus") : Text(root, "reportingStatus");
        var refused = expected.Standard ? "NOT_CLEARED" : "NOT_REPORTED";

        if (code is 200 or 202 && validation is "PASS" or "WARNING")
        {
            if (!expected.Standard && verdict == "REPORTED") return new("REPORTED", code, body);
            if (expected.Standard && verdict == "CLEARED")
                return new("CLEARED", code, body, ClearedInvoice(expected, Text(root, "clearedInvoice")));
        }
        // A 400 is a refusal only when it lists errors and does not claim the opposite verdict.
        if (code == 400 && errors && validation is null or "ERROR" && (verdict is null || verdict == refused))
            return new("REJECTED", code, body);
        if (code is 200 or 202 or 400 && verdict == refused && validation == "ERROR")
            return new("REJECTED", code, body);
        return new("REVIEW", code, body);
    }

    /// <summary>
    /// The cleared invoice comes back in base64; it must parse as an invoice and keep this
    /// invoice's UUID, counter and seller VAT, or the reply is not trusted.
    /// </summary>
    private static string ClearedInvoice(ZatcaExpected expected, string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) throw new ArgumentException("Cleared invoice missing");
        var xml = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        var doc = ZatcaXml.Parse(xml);
        if (ZatcaXml.Field(doc, "UUID") != expected.Uuid ||
            ZatcaXml.Reference(doc, "ICV") != expected.Icv.ToString(CultureInfo.InvariantCulture) ||
            ZatcaXml.Value(doc, "/*/*[local-name()='AccountingSupplierParty']//*[local-name()='CompanyID']") != expected.Vat)
            throw new ArgumentException("Cleared invoice differs from the sent one");
        return xml;
    }
}
