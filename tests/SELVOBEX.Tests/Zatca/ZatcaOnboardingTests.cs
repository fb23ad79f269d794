/*
 * Starts one local authority portal for every test in a non-parallel collection, points the
 * simulation URL environment variable at it and restores the previous value afterwards.
 * MemoryVault, Profile, Link and Address are shared helpers that FiscalSealingTests also uses. The
 * test checks that a CSR whose VAT differs from the OTP's is rejected and that state is recorded,
 * and that production linking without the production licence is refused.
 */
using System.Text.Json.Nodes;
using SELVOBEX.POS.Infrastructure.Fiscal;
using SELVOBEX.POS.Zatca;
using ZatcaAuthority;

namespace SELVOBEX.Tests.Zatca;

/// <summary>
/// Tests against the stand-in authority (stubs/ZatcaAuthority), started once on a loopback port for
/// them all; they point SELVOBEX_ZATCA_SIMULATION_URL at it and so run alone, one after another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AuthorityEndpoints : ICollectionFixture<LocalAuthority> { public const string Name = "authority endpoints"; }

/// <summary>The stand-in authority on 127.0.0.1, the simulation endpoints pointed at it for its lifetime.</summary>
public sealed class LocalAuthority : IAsyncLifetime
{
    /// <summary>
    /// Vat is the VAT number that OTPs are requested for and that accepted profiles carry.
    /// </summary>
    public const string Vat = "399999999900003", Variable = "SELVOBEX_ZATCA_SIMULATION_URL";
    /// <summary>
    /// Captured when the fixture is constructed, before InitializeAsync overwrites it; restoring
    /// null removes the variable.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable(Variable);
    public Portal Portal { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; BaseUrl reports the address actually bound.
        Portal = await Portal.StartAsync("http://127.0.0.1:0");
        // The variable is process-wide, which is why the collection disables parallel runs.
        Environment.SetEnvironmentVariable(Variable, Portal.BaseUrl("simulation"));
    }

    public async Task DisposeAsync()
    {
        await Portal.DisposeAsync();
        Environment.SetEnvironmentVariable(Variable, _previous);
    }
}

/// <summary>The unit's vault records kept in memory (the product's vault is Windows DPAPI).</summary>
public sealed class MemoryVault(ZatcaEnvironment environment) : IZatcaVault
{
    private readonly Dictionary<string, string> _records = [];
    public ZatcaEnvironment Environment => environment;
    public bool Exists(string id) => _records.ContainsKey(id);
    /// <summary>
    /// Records are stored as JSON text, so each Get returns a fresh object, and changes to it are
    /// kept only once they are passed to Put.
    /// </summary>
    public JsonObject? Get(string id) => _records.TryGetValue(id, out var json) ? (JsonObject)JsonNode.Parse(json)! : null;
    public void Put(string id, JsonObject value) => _records[id] = value.ToJsonString();
}

[Collection(AuthorityEndpoints.Name)]
public class ZatcaOnboardingTests(LocalAuthority authority)
{
    public static readonly ZatcaSampleAddress Address = new("Street", "District", "Riyadh", "1234", "12345", "1010010000");

    public static ZatcaUnitProfile Profile(string vat)
    {
        var id = Guid.NewGuid().ToString();
        // Every call draws a new GUID, so each test gets a distinct unit id and name.
        return new(id, "SELVOBEX-" + id[..8].ToUpperInvariant(), "Seller Co", vat, "Main", "1234 Street", "Retail", "1100");
    }

    public static ZatcaUnitLink Link(IZatcaVault vault, bool productionLicensed = false) =>
        new(vault, new ZatcaHttpTransport(DeviceFiscal.Http), () => true, () => productionLicensed);

    [Fact]
    public async Task The_authority_refuses_a_csr_for_another_vat_and_production_linking_needs_the_taxprod_licence()
    {
        var link = Link(new MemoryVault(ZatcaEnvironment.Simulation));
        // The profile's VAT differs from the VAT the OTP is issued for.
        link.Prepare(Profile("300000000000003"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => link.ObtainComplianceAsync(authority.Portal.NewOtp(LocalAuthority.Vat)));

        Assert.Equal("REJECTED", link.OnboardingState());
        Assert.Equal(400, link.Summary()["onboardingHttp"]!.GetValue<int>());
        Assert.Equal("Invalid-CSR", link.Summary()["onboardingIssues"]![0]!["code"]!.GetValue<string>());
        Assert.False(link.UnitReady);

        var production = Link(new MemoryVault(ZatcaEnvironment.Production), productionLicensed: false);
        production.Prepare(Profile(LocalAuthority.Vat));
        await Assert.ThrowsAsync<InvalidOperationException>(() => production.ObtainComplianceAsync(authority.Portal.NewOtp(LocalAuthority.Vat)));
        // The refusal leaves this link in CSR_READY rather than REJECTED.
        Assert.Equal("CSR_READY", production.OnboardingState());
    }
}
