/*
 * The two authority environments a unit can link to, simulation and production, and the endpoint
 * URLs of each. The base URL of an environment comes from settings, read again on every use: the
 * variable SELVOBEX_ZATCA_SIMULATION_URL or SELVOBEX_ZATCA_PRODUCTION_URL first, then the same
 * key ("simulation" or "production") in zatca-endpoints.json beside the program. Without either, the
 * base is a service on this machine (http://localhost:8280/e-invoicing/<key>), so nothing is sent
 * to the authority until an installation is configured for it. The five endpoints hang off the
 * base with the authority's own paths.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELVOBEX.POS.Zatca;

public sealed record ZatcaEnvironment(string Key, string Name, bool IsProduction, string BaseUrl)
{
    public const string SettingsFile = "zatca-endpoints.json";

    public static ZatcaEnvironment Simulation => Configured("simulation", "محاكاة / Simulation", false);
    public static ZatcaEnvironment Production => Configured("production", "فعلي / Production", true);
    public static IReadOnlyList<ZatcaEnvironment> All => [Simulation, Production];

    /// <summary>Compliance CSID: the CSR with the owner's OTP.</summary>
    public string ComplianceUrl => BaseUrl + "/compliance";
    /// <summary>Compliance checks of the signed sample invoices.</summary>
    public string CheckUrl => BaseUrl + "/compliance/invoices";
    /// <summary>Production CSID: the unit's final certificate.</summary>
    public string FinalUrl => BaseUrl + "/production/csids";
    /// <summary>Simplified invoices are reported here.</summary>
    public string ReportingUrl => BaseUrl + "/invoices/reporting/single";
    /// <summary>Standard invoices are cleared here.</summary>
    public string ClearanceUrl => BaseUrl + "/invoices/clearance/single";
    public IReadOnlyList<string> Urls => [ComplianceUrl, CheckUrl, FinalUrl, ReportingUrl, ClearanceUrl];

    /// <summary>
    /// Accepts a key in any letter case, as stored in Fiscal.Environment; anything else throws.
    /// </summary>
    public static ZatcaEnvironment Parse(string key) =>
        All.SingleOrDefault(x => string.Equals(x.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Unknown authority environment / بيئة الهيئة غير معروفة");

    private static ZatcaEnvironment Configured(string key, string name, bool production)
    {
        var value = System.Environment.GetEnvironmentVariable("SELVOBEX_ZATCA_" + key.ToUpperInvariant() + "_URL");
        if (string.IsNullOrWhiteSpace(value)) value = FromFile(key);
        if (string.IsNullOrWhiteSpace(value)) value = "http://localhost:8280/e-invoicing/" + key;
        // Only a plain absolute http(s) address can serve as a base; the endpoint paths are added
        // to it, so a query, fragment or credentials are refused.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("Invalid authority endpoint setting for " + key);
        return new(key, name, production, uri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
    }

    /// <summary>A missing or unreadable settings file gives no value.</summary>
    private static string? FromFile(string key)
    {
        var file = Path.Combine(AppContext.BaseDirectory, SettingsFile);
        try
        {
            return File.Exists(file) && JsonNode.Parse(File.ReadAllText(file)) is JsonObject settings &&
                settings[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
