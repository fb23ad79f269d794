/*
 * STAND-IN for the tax authority's e-invoicing portal, which cannot be reached here: a small server
 * on this machine answering the calls the program's client (Zatca: ZatcaUnitLink, and Persistence's
 * FiscalDispatcher through the reporting transport) makes under an environment's base address,
 * /e-invoicing/simulation or /e-invoicing/production. Every answer is computed from the request:
 * - POST {base}/otp?vat=...: what the portal's page gives a taxpayer, a fresh six-digit one-time
 *   password for that VAT number, spent by the first compliance request that presents it.
 * - {base}/compliance: checks the OTP and the CSR (its own signature, the environment's
 *   code-signing template, the OTP's VAT and the invoice types the unit declares) and issues a
 *   compliance certificate for the CSR's key, signed by this portal's own authority key.
 * - {base}/compliance/invoices: checks a sample signed with the compliance certificate.
 * - {base}/production/csids: once as many samples passed as the unit's invoice types need (three
 *   for each of standard and simplified), issues the production certificate for the same key.
 * - {base}/invoices/reporting/single and /invoices/clearance/single: check a simplified or standard
 *   invoice signed with the production certificate and answer REPORTED, or CLEARED with the
 *   cleared invoice, or the errors (NOT_REPORTED / NOT_CLEARED) the client reads.
 * Every invoice is checked for its UUID, hash and seller VAT, its signature and QR against the
 * certificate issued to the unit, and its place in that unit's chain (counter and previous hash).
 * Credentials are the issued token and secret as Basic authorization; all is kept in memory.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SELVOBEX.POS.Zatca;

namespace ZatcaAuthority;

public sealed class Portal : IAsyncDisposable
{
    /// <summary>A unit's credentials: the certificate issued to it, its taxpayer, and its chain so far.</summary>
    private sealed record Unit(X509Certificate2 Certificate, string Vat, string RequestId, int Samples)
    {
        public int Passed;
        public long Counter;
        public string Hash = ZatcaXml.Genesis;
    }

    /// <summary>A refusal: the HTTP status and the error the client reads.</summary>
    private sealed class Refused(int status, string code, string message) : Exception(message)
    {
        public int Status => status;
        public string Code => code;
    }

    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly X509Certificate2 _authority;
    private readonly Dictionary<string, string> _otps = [];
    private readonly Dictionary<string, Unit> _compliance = [], _production = [];

    private Portal(WebApplication app)
    {
        _app = app;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var authority = new CertificateRequest("CN=Local e-invoicing authority", key, HashAlgorithmName.SHA256);
        authority.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _authority = authority.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        app.MapPost("/e-invoicing/{environment}/otp", (string vat) => NewOtp(vat));
        app.MapPost("/e-invoicing/{environment}/{**path}", ServeAsync);
    }

    /// <summary>Starts serving on the given address; port 0 takes a free port (see BaseUrl).</summary>
    public static async Task<Portal> StartAsync(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);
        var portal = new Portal(app);
        await app.StartAsync();
        return portal;
    }

    /// <summary>The base address of "simulation" or "production", as the program's endpoint settings take it.</summary>
    public string BaseUrl(string environment) => _app.Urls.First() + "/e-invoicing/" + environment;

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>A fresh one-time password for the taxpayer with this VAT number.</summary>
    public string NewOtp(string vat)
    {
        lock (_gate)
        {
            string otp;
            do otp = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"); while (_otps.ContainsKey(otp));
            _otps[otp] = vat;
            return otp;
        }
    }

    private async Task<IResult> ServeAsync(HttpContext context, string environment, string path)
    {
        var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? new JsonObject();
        int status; JsonObject reply;
        lock (_gate)
        {
            try { (status, reply) = (200, Answer(environment == "production", path, context.Request.Headers, body)); }
            catch (Refused refused) { (status, reply) = (refused.Status, Errors(path, refused.Code, refused.Message)); }
        }
        Console.WriteLine($"{environment}/{path}: {status} {reply["validationResults"]?["errorMessages"]?.ToJsonString()}");
        return Results.Text(reply.ToJsonString(), "application/json", Encoding.UTF8, status);
    }

    private JsonObject Answer(bool production, string path, IHeaderDictionary headers, JsonObject body)
    {
        if (headers["Accept-Version"] != "V2") throw new Refused(400, "Version", "Accept-Version V2 expected");
        if (path == "compliance") return Compliance(production, headers["OTP"].ToString(), Text(body, "csr"));
        var units = path is "compliance/invoices" or "production/csids" ? _compliance : _production;
        if (!units.TryGetValue(headers.Authorization.ToString(), out var unit)) throw new Refused(401, "Unauthorized", "Unknown credentials");
        if (path == "compliance/invoices")
        {
            var sample = Check(unit, body);
            unit.Passed++;
            return Passed(sample.Standard ? "clearanceStatus" : "reportingStatus", sample.Standard ? "CLEARED" : "REPORTED");
        }
        if (path == "production/csids")
        {
            if (Text(body, "compliance_request_id") != unit.RequestId) throw new Refused(400, "Invalid-Request-ID", "Not the request of these credentials");
            if (unit.Passed < unit.Samples) throw new Refused(400, "Compliance-Incomplete", $"{unit.Passed} of {unit.Samples} samples passed");
            var request = new CertificateRequest(unit.Certificate.SubjectName, unit.Certificate.PublicKey, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(unit.Certificate.Extensions["2.5.29.17"]!);
            return Issue(request, _production, unit.Vat, unit.RequestId, unit.Samples);
        }
        if (path is not ("invoices/reporting/single" or "invoices/clearance/single")) throw new Refused(404, "Not-Found", "Unknown path");
        var clearance = path == "invoices/clearance/single";
        var invoice = Check(unit, body);
        if (invoice.Standard != clearance) throw new Refused(400, "Invalid-Invoice-Type", clearance ? "Only standard invoices are cleared" : "Only simplified invoices are reported");
        var reply = Passed(clearance ? "clearanceStatus" : "reportingStatus", clearance ? "CLEARED" : "REPORTED");
        if (clearance) reply["clearedInvoice"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(invoice.Xml));
        return reply;
    }

    /// <summary>Spends the OTP and checks the CSR against it, then issues the compliance certificate.</summary>
    private JsonObject Compliance(bool production, string otp, string csr)
    {
        if (!_otps.Remove(otp, out var vat)) throw new Refused(400, "Invalid-OTP", "Unknown or used OTP");
        CertificateRequest request;
        // Loading checks the CSR's own signature; its extensions are checked below.
        try { request = CertificateRequest.LoadSigningRequestPem(Encoding.UTF8.GetString(Convert.FromBase64String(csr)), HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions); }
        catch (Exception error) when (error is FormatException or CryptographicException) { throw new Refused(400, "Invalid-CSR", error.Message); }
        var template = request.CertificateExtensions.FirstOrDefault(x => x.Oid?.Value == "1.3.6.1.4.1.311.20.2");
        if (template is null || new AsnReader(template.RawData, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.PrintableString)
            != (production ? "ZATCA-Code-Signing" : "PREZATCA-Code-Signing"))
            throw new Refused(400, "Invalid-CSR", "Not a code-signing request for this environment");
        var san = request.CertificateExtensions.FirstOrDefault(x => x.Oid?.Value == "2.5.29.17") ?? throw new Refused(400, "Invalid-CSR", "No unit name");
        if (UnitField(san, "0.9.2342.19200300.100.1.1") != vat) throw new Refused(400, "Invalid-CSR", "The CSR's VAT is not the taxpayer of this OTP");
        var samples = UnitField(san, "2.5.4.12") switch { "1100" => 6, "1000" or "0100" => 3, _ => throw new Refused(400, "Invalid-CSR", "Unknown invoice types") };
        return Issue(request, _compliance, vat, RandomNumberGenerator.GetInt32(1_000_000, int.MaxValue).ToString(), samples);
    }

    /// <summary>A value of the unit's directory name in a subject alternative name.</summary>
    private static string? UnitField(X509Extension san, string oid)
    {
        var names = new AsnReader(san.RawData, AsnEncodingRules.DER).ReadSequence();
        var unit = new X500DistinguishedName(names.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)).ReadEncodedValue().Span);
        return unit.EnumerateRelativeDistinguishedNames().FirstOrDefault(x => x.GetSingleElementType().Value == oid)?.GetSingleElementValue();
    }

    /// <summary>
    /// A certificate for the request's key signed by this portal's authority key, kept under its
    /// Basic credentials and returned as binarySecurityToken and secret.
    /// </summary>
    private JsonObject Issue(CertificateRequest request, Dictionary<string, Unit> into, string vat, string requestId, int samples)
    {
        var certificate = request.Create(_authority, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(certificate.RawData)));
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        into["Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(token + ":" + secret))] = new(certificate, vat, requestId, samples);
        return new JsonObject { ["requestID"] = long.Parse(requestId), ["dispositionMessage"] = "ISSUED", ["binarySecurityToken"] = token, ["secret"] = secret };
    }

    /// <summary>
    /// Checks a signed invoice of the unit: ReadEnvelope checks the UUID's form, requires the
    /// unit's VAT as seller and recomputes the hash, and the uuid and invoiceHash sent must be the
    /// invoice's; VerifySignature checks the signature and the QR (hash, signature, key) against the
    /// certificate issued to the unit. The counter must follow the last one received, and right
    /// after it the previous hash must be that invoice's hash (the genesis hash before the first).
    /// </summary>
    private static ZatcaEnvelope Check(Unit unit, JsonObject body)
    {
        ZatcaEnvelope invoice;
        try
        {
            invoice = ZatcaXml.ReadEnvelope(Encoding.UTF8.GetString(Convert.FromBase64String(Text(body, "invoice"))), unit.Vat);
            ZatcaXml.VerifySignature(invoice, unit.Certificate);
        }
        catch (Exception error) when (error is not Refused) { throw new Refused(400, "Invalid-Invoice", error.Message); }
        if (invoice.Uuid != Text(body, "uuid")) throw new Refused(400, "Invalid-UUID", "uuid is not the invoice's UUID");
        if (invoice.Hash != Text(body, "invoiceHash")) throw new Refused(400, "Invalid-Hash", "invoiceHash is not the invoice's hash");
        if (invoice.Icv <= unit.Counter) throw new Refused(400, "Invalid-ICV", $"Counter {invoice.Icv} does not follow {unit.Counter}");
        var (follows, previous) = (invoice.Icv == unit.Counter + 1, unit.Hash);
        (unit.Counter, unit.Hash) = (invoice.Icv, invoice.Hash);
        if (follows && invoice.Pih != previous) throw new Refused(400, "Invalid-PIH", "The previous invoice hash is not the hash of the invoice before");
        return invoice;
    }

    private static string Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : throw new Refused(400, "Invalid-Request", name + " missing");

    private static JsonObject Passed(string verdict, string value) => new()
    {
        ["validationResults"] = new JsonObject { ["status"] = "PASS", ["infoMessages"] = new JsonArray(), ["warningMessages"] = new JsonArray(), ["errorMessages"] = new JsonArray() },
        [verdict] = value,
    };

    private static JsonObject Errors(string path, string code, string message)
    {
        var reply = new JsonObject
        {
            ["validationResults"] = new JsonObject { ["status"] = "ERROR", ["warningMessages"] = new JsonArray(), ["errorMessages"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message }) },
        };
        if (path == "invoices/reporting/single") reply["reportingStatus"] = "NOT_REPORTED";
        if (path == "invoices/clearance/single") reply["clearanceStatus"] = "NOT_CLEARED";
        return reply;
    }
}
