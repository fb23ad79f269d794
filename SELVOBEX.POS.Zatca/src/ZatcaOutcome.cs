/*
 * Turns authority replies into an outcome or a list of issues, and checks device certificates
 * before use. Parse wraps an unshown core parser and maps known parsing failures to a "REVIEW"
 * outcome. Issues reads error and warning arrays from a JSON reply, then limits, masks and strips
 * each message. The certificate checks throw ArgumentException on failure. ZatcaUnitIdentity holds
 * a unit's credentials and builds the Basic header from them.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Zatca;

public sealed record ZatcaOutcome(string? State, int HttpCode, string? Body, string? ClearedXml = null);

public static partial class ZatcaResponses
{
    /// <summary>
    /// Yields a value only when the property is a JSON string; numbers, objects, arrays and missing
    /// names give null.
    /// </summary>
    private static string? Text(JsonObject? value, string name) => value?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static ZatcaOutcome Parse(ZatcaExpected expected, int code, string body)
    {
        // Only the listed exception types become a "REVIEW" outcome that keeps the code and body;
        // any other exception propagates.
        try { return ParseCore(expected, code, body); }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException or FormatException or OverflowException or InvalidOperationException or System.Xml.XmlException) { return new("REVIEW", code, body); }
    }

    public static JsonArray Issues(string body, params string[] secrets)
    {
        try { return IssuesCore(body, secrets); }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return [new JsonObject { ["code"] = "REMOTE_RESPONSE_SHAPE", ["message"] = "رد الجهة غير متوقع؛ يحتاج مراجعة / Unexpected authority response; review required" }];
        }
    }

    private static JsonArray IssuesCore(string body, string[] secrets)
    {
        var output = new JsonArray();
        JsonObject? root = null;
        // A body that is not JSON, or is JSON but not an object, gives an empty list rather than
        // an error.
        try { root = JsonNode.Parse(body) as JsonObject; } catch (System.Text.Json.JsonException) { }
        if (root is null) return output;
        var validation = root["validationResults"] as JsonObject;
        // Blank entries are dropped because string.Replace throws on an empty search string. Token
        // and secret fields from the reply itself are masked along with the caller's secrets.
        var material = secrets.Append(root["binarySecurityToken"]?.ToString()).Append(root["secret"]?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        // Arrays that are missing or not arrays are skipped by OfType. Each array is capped at 100
        // entries, and entries that are not objects are ignored.
        foreach (var messages in new[] { root["errors"] as JsonArray, validation?["errorMessages"] as JsonArray, validation?["warningMessages"] as JsonArray }.OfType<JsonArray>())
            foreach (var value in messages.Take(100).OfType<JsonObject>())
            {
                var code = Text(value, "code") ?? "";
                // A missing code, or one with other characters or more than 80 characters, becomes
                // REMOTE_VALIDATION.
                if (!Regex.IsMatch(code, @"^[A-Za-z0-9_.:-]{1,80}$")) code = "REMOTE_VALIDATION";
                var message = Text(value, "message") ?? "";
                // Cutting to 2000 characters first bounds the work of the replacements that
                // follow.
                if (message.Length > 2000) message = message[..2000];
                foreach (var secret in material) message = message.Replace(secret!, "[محجوب]");
                // For example, "ref 123456789" becomes "ref " plus the placeholder, while a
                // six-digit run is kept.
                message = Regex.Replace(message, @"[A-Za-z0-9+/=]{32,}|[0-9]{7,}|<[^>]*>", "[محجوب]");
                // Removes all control characters, newlines included, so each message stays on one
                // line.
                message = new string(message.Where(c => !char.IsControl(c)).ToArray());
                if (message.Length > 1000) message = message[..1000];
                output.Add(new JsonObject { ["code"] = code, ["message"] = message });
            }
        return output;
    }
}

public static class ZatcaCertificates
{
    /// <summary>
    /// Every collected value must equal expected exactly, and finding none also fails.
    /// </summary>
    public static void RequireVat(X509Certificate2 certificate, string expected)
    {
        var values = new List<string>();
        foreach (var item in certificate.SubjectName.EnumerateRelativeDistinguishedNames(true))
            if (item.GetSingleElementType().Value == "2.5.4.97") values.Add(item.GetSingleElementValue() ?? "");
        if (certificate.Extensions.FirstOrDefault(x => x.Oid?.Value == "2.5.29.17") is { } extension)
        {
            // Context-specific tag 4 entries are read as distinguished names. Every other entry is
            // skipped with ReadEncodedValue so that the reader advances.
            var root = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (root.HasData)
            {
                var tag = root.PeekTag();
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 4)
                    foreach (var item in new X500DistinguishedName(root.ReadSequence(tag).ReadEncodedValue().Span).EnumerateRelativeDistinguishedNames(true))
                    {
                        var id = item.GetSingleElementType().Value;
                        if (id == "0.9.2342.19200300.100.1.1" || id == "2.5.4.97") values.Add(item.GetSingleElementValue() ?? "");
                    }
                else root.ReadEncodedValue();
            }
        }
        if (values.Count == 0 || values.Any(x => x != expected)) throw new ArgumentException("Certificate VAT mismatch / الشهادة لا تطابق الرقم الضريبي");
    }

    public static void RequireValidNow(X509Certificate2 certificate, DateTimeOffset now)
    {
        // The window is half-open: valid from NotBefore inclusive up to NotAfter exclusive, both
        // compared in UTC.
        if (now < new DateTimeOffset(certificate.NotBefore.ToUniversalTime()) || now >= new DateTimeOffset(certificate.NotAfter.ToUniversalTime()))
            throw new ArgumentException("Certificate not valid now / الشهادة غير سارية");
    }
}

public sealed class ZatcaUnitIdentity(string vat, X509Certificate2 certificate, ECDsa key, string token, string secret) : IDisposable
{
    public string Vat { get; } = vat;
    public X509Certificate2 Certificate { get; } = certificate;
    public ECDsa Key { get; } = key;

    public string Authorization() => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(token + ":" + secret));

    /// <summary>
    /// Only the key is disposed; the certificate is left to its owner.
    /// </summary>
    public void Dispose() => Key.Dispose();
    /// <summary>
    /// Keeps the token and secret out of logs and debugger views.
    /// </summary>
    public override string ToString() => "ZatcaUnitIdentity(credentials=redacted)";
}
