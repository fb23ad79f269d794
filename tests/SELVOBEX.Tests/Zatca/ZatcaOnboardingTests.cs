using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.Tests.Zatca;

/// <summary>Tests that point SELVOBEX_ZATCA_SIMULATION_URL at a fake authority run alone, one after another.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AuthorityEndpoints { public const string Name = "authority endpoints"; }

/// <summary>The unit's vault records kept in memory (the product's vault is Windows DPAPI).</summary>
public sealed class MemoryVault(ZatcaEnvironment environment) : IZatcaVault
{
    private readonly Dictionary<string, string> _records = [];
    public ZatcaEnvironment Environment => environment;
    public bool Exists(string id) => _records.ContainsKey(id);
    public JsonObject? Get(string id) => _records.TryGetValue(id, out var json) ? (JsonObject)JsonNode.Parse(json)! : null;
    public void Put(string id, JsonObject value) => _records[id] = value.ToJsonString();
}

/// <summary>
/// A small stand-in for the e-invoicing authority on a loopback port, the simulation endpoints
/// pointed at it for its lifetime. It verifies what it receives: the CSR's signature, template and
/// VAT against the taxpayer its OTP was issued for, each sample's hash, signature and QR against the
/// compliance certificate it issued, and the compliance request id before the production CSID.
/// </summary>
public sealed class FakeAuthority : IDisposable
{
    public const string Otp = "123456", Vat = "399999999900003", Variable = "SELVOBEX_ZATCA_SIMULATION_URL";
    public static readonly HttpClient Http = ZatcaHttpTransport.CreateClient();
    private sealed record Credential(X509Certificate2 Certificate, string RequestId) { public int Passed; }
    private readonly HttpListener _listener = new();
    private readonly ECDsa _caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 _ca;
    private readonly Dictionary<string, Credential> _compliance = [];
    private readonly string? _previous = Environment.GetEnvironmentVariable(Variable);
    private readonly Task _serving;
    public List<string> Calls { get; } = [];
    public X509Certificate2? Production { get; private set; }

    public FakeAuthority()
    {
        var ca = new CertificateRequest("CN=Fake Authority CA", _caKey, HashAlgorithmName.SHA256);
        ca.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _ca = ca.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/e-invoicing/simulation";
        probe.Stop();
        _listener.Prefixes.Add(url + "/");
        _listener.Start();
        Environment.SetEnvironmentVariable(Variable, url);
        _serving = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath["/e-invoicing/simulation/".Length..];
            var body = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!.AsObject();
            lock (Calls) Calls.Add(path);
            int status; JsonObject reply;
            try { (status, reply) = Answer(path, context.Request.Headers, body); }
            catch (Exception error) { (status, reply) = (500, Errors("Fault", error.Message)); }
            context.Response.StatusCode = status;
            context.Response.Close(Encoding.UTF8.GetBytes(reply.ToJsonString()), false);
        }
    }

    private static JsonObject Errors(string code, string message) => new()
    {
        ["validationResults"] = new JsonObject { ["status"] = "ERROR", ["errorMessages"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message }), ["warningMessages"] = new JsonArray() },
    };

    private (int, JsonObject) Answer(string path, System.Collections.Specialized.NameValueCollection headers, JsonObject body)
    {
        if (headers["Accept-Version"] != "V2") return (400, Errors("Version", "Accept-Version V2 expected"));
        if (path == "compliance")
        {
            if (headers["OTP"] != Otp) return (401, Errors("Invalid-OTP", "Unknown OTP"));
            var pem = Encoding.UTF8.GetString(Convert.FromBase64String(body["csr"]!.GetValue<string>()));
            var request = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256, // checks the CSR's own signature
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions); // the extensions are checked below
            var template = request.CertificateExtensions.Single(x => x.Oid?.Value == "1.3.6.1.4.1.311.20.2");
            if (new AsnReader(template.RawData, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.PrintableString) != "PREZATCA-Code-Signing")
                return (400, Errors("Invalid-CSR", "Not a simulation code-signing request"));
            var san = new AsnReader(request.CertificateExtensions.Single(x => x.Oid?.Value == "2.5.29.17").RawData, AsnEncodingRules.DER).ReadSequence();
            var unit = new X500DistinguishedName(san.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)).ReadEncodedValue().Span);
            var vat = unit.EnumerateRelativeDistinguishedNames().FirstOrDefault(x => x.GetSingleElementType().Value == "0.9.2342.19200300.100.1.1")?.GetSingleElementValue();
            if (vat != Vat) return (400, Errors("Invalid-CSR", "The CSR's VAT is not the taxpayer of this OTP"));
            var id = RandomNumberGenerator.GetInt32(1_000_000, int.MaxValue).ToString();
            return (200, Issue(request, _compliance, id, new JsonObject { ["requestID"] = long.Parse(id), ["dispositionMessage"] = "ISSUED" }));
        }
        if (!_compliance.TryGetValue(headers["Authorization"] ?? "", out var holder)) return (401, Errors("Unauthorized", "Unknown compliance credentials"));
        if (path == "compliance/invoices")
        {
            try
            {
                var envelope = ZatcaXml.ReadEnvelope(Encoding.UTF8.GetString(Convert.FromBase64String(body["invoice"]!.GetValue<string>())), Vat);
                if (envelope.Uuid != body["uuid"]!.GetValue<string>() || envelope.Hash != body["invoiceHash"]!.GetValue<string>()) throw new ArgumentException("uuid or hash differs from the invoice");
                ZatcaXml.VerifySignature(envelope, holder.Certificate);
            }
            catch (Exception error) { return (400, Errors("Invalid-Invoice", error.Message)); }
            holder.Passed++;
            return (200, new JsonObject { ["validationResults"] = new JsonObject { ["status"] = "PASS", ["errorMessages"] = new JsonArray(), ["warningMessages"] = new JsonArray() }, ["reportingStatus"] = "REPORTED" });
        }
        if (path == "production/csids" && body["compliance_request_id"]?.GetValue<string>() == holder.RequestId && holder.Passed >= 3)
        {
            var request = new CertificateRequest(holder.Certificate.SubjectName, holder.Certificate.PublicKey, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(holder.Certificate.Extensions["2.5.29.17"]!);
            return (200, Issue(request, null, holder.RequestId, new JsonObject { ["requestID"] = long.Parse(holder.RequestId) }));
        }
        return (400, Errors("Refused", "Unknown request or compliance checks incomplete"));
    }

    /// <summary>A certificate for the request's key, signed by the fake CA, as binarySecurityToken and secret.</summary>
    private JsonObject Issue(CertificateRequest request, Dictionary<string, Credential>? into, string requestId, JsonObject reply)
    {
        var certificate = request.Create(_ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(certificate.RawData)));
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        if (into is null) Production = certificate;
        else into["Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(token + ":" + secret))] = new(certificate, requestId);
        reply["binarySecurityToken"] = token;
        reply["secret"] = secret;
        return reply;
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _serving.Wait(TimeSpan.FromSeconds(5));
        Environment.SetEnvironmentVariable(Variable, _previous);
    }
}

[Collection(AuthorityEndpoints.Name)]
public class ZatcaOnboardingTests
{
    public static readonly ZatcaSampleAddress Address = new("Street", "District", "Riyadh", "1234", "12345", "1010010000");

    public static ZatcaUnitProfile Profile(string vat)
    {
        var id = Guid.NewGuid().ToString();
        return new(id, "SELVOBEX-" + id[..8].ToUpperInvariant(), "Seller Co", vat, "Main", "1234 Street", "Retail", "0100");
    }

    public static ZatcaUnitLink Link(IZatcaVault vault, bool productionLicensed = false) =>
        new(vault, new ZatcaHttpTransport(FakeAuthority.Http), () => true, () => productionLicensed);

    [Fact]
    public async Task A_unit_goes_from_csr_to_compliance_csid_sample_checks_and_production_csid_and_is_ready()
    {
        using var authority = new FakeAuthority();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var link = Link(new MemoryVault(ZatcaEnvironment.Simulation));

        link.Prepare(Profile(FakeAuthority.Vat));
        await link.ObtainComplianceAsync(FakeAuthority.Otp, timeout.Token);
        Assert.Equal("COMPLIANCE_CSID_RECEIVED", link.OnboardingState());
        link.PrepareSamples(Address);
        await link.RunChecksAsync(timeout.Token);
        Assert.True(link.ComplianceChecksComplete());
        await link.RequestFinalAsync(timeout.Token);

        Assert.True(link.UnitReady);
        Assert.Equal(["compliance", "compliance/invoices", "compliance/invoices", "compliance/invoices", "production/csids"], authority.Calls);
        using var identity = link.UnitIdentity();
        Assert.Equal(authority.Production!.RawData, identity.Certificate.RawData);
    }

    [Fact]
    public async Task The_authority_refuses_a_csr_for_another_vat_and_production_linking_needs_the_taxprod_licence()
    {
        using var authority = new FakeAuthority();
        var link = Link(new MemoryVault(ZatcaEnvironment.Simulation));
        link.Prepare(Profile("300000000000003"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => link.ObtainComplianceAsync(FakeAuthority.Otp));

        Assert.Equal("REJECTED", link.OnboardingState());
        Assert.Equal(400, link.Summary()["onboardingHttp"]!.GetValue<int>());
        Assert.Equal("Invalid-CSR", link.Summary()["onboardingIssues"]![0]!["code"]!.GetValue<string>());
        Assert.False(link.UnitReady);

        var production = Link(new MemoryVault(ZatcaEnvironment.Production), productionLicensed: false);
        production.Prepare(Profile(FakeAuthority.Vat));
        await Assert.ThrowsAsync<InvalidOperationException>(() => production.ObtainComplianceAsync(FakeAuthority.Otp));
        Assert.Equal("CSR_READY", production.OnboardingState());
        Assert.Equal(["compliance"], authority.Calls);
    }
}
