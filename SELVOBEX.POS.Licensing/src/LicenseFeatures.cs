/*
 * The feature names a signed licence can carry, and the rules that turn a licence verdict into
 * "may use this feature now". A feature counts only when the licence document lists it: the trial
 * document lists only "core", so every rule here refuses a trial. Settlement verdicts (an ended
 * term that still has its document) keep read-only and settlement uses open where a rule says so.
 */
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Licensing;

public static class LicenseFeatureCatalog
{
    public const string Core = "core";
    /// <summary>Web manager and SELVOBEX Follow-up (متابعة).</summary>
    public const string Web = "web";
    /// <summary>Connected cashiers served by this primary, counted by TerminalLimit.</summary>
    public const string Central = "central";
    /// <summary>Tax integration; "taxprod" (production linking) also satisfies it.</summary>
    public const string Tax = "tax";
    public const string TaxProduction = "taxprod";
    public const string BulkImportExport = "bulk";
}

public static class LicenseFeatureExtensions
{
    /// <summary>
    /// True while the verdict is usable and its document lists the feature.
    /// </summary>
    public static Task<bool> HasFeatureAsync(this ILicenseService licenses, string feature)
    {
        var status = licenses.GetStatus();
        return Task.FromResult(status.IsValid && status.Has(feature));
    }
}

public static class SubscriptionTerms
{
    /// <summary>
    /// "PRODUCTION" when the licence allows production tax linking, "SIMULATION" when it carries
    /// tax integration only, otherwise "POS".
    /// </summary>
    public static string Tier(LicenseDocument license) =>
        license.Features.Contains(LicenseFeatureCatalog.TaxProduction) ? "PRODUCTION"
        : license.Features.Contains(LicenseFeatureCatalog.Tax) ? "SIMULATION" : "POS";

    /// <summary>A usable verdict whose licence includes tax ("tax" or "taxprod").</summary>
    public static bool HasTax(LicenseValidationResult status) => status.IsValid && status.Has(LicenseFeatureCatalog.Tax);

    /// <summary>A usable verdict whose licence allows production tax linking.</summary>
    public static bool HasProductionTax(LicenseValidationResult status) =>
        status.IsValid && status.Has(LicenseFeatureCatalog.TaxProduction);
}

public static class WebFeaturePolicy
{
    /// <summary>The web manager runs only under a usable verdict whose licence lists "web".</summary>
    public static bool Allows(LicenseValidationResult status) => status.IsValid && status.Has(LicenseFeatureCatalog.Web);
}

public static class FollowupFeaturePolicy
{
    /// <summary>Sending new data to SELVOBEX Follow-up follows the web rule.</summary>
    public static bool CanSynchronize(LicenseValidationResult status) => WebFeaturePolicy.Allows(status);

    /// <summary>
    /// Reports already saved stay readable after the term ends (settlement), as long as the
    /// licence that ended included "web".
    /// </summary>
    public static bool CanReadSavedReports(LicenseValidationResult status) =>
        status.Has(LicenseFeatureCatalog.Web) && (status.IsValid || status.Settlement);
}

public static class CentralFeaturePolicy
{
    /// <summary>
    /// Needs the "central" feature and a terminal count of at least 1 on the licence. With
    /// settlement false (enabling primary mode, pairing a new cashier) the verdict must be usable;
    /// with settlement true (keeping the host and its network running for paired cashiers) an
    /// ended term in settlement also passes.
    /// </summary>
    public static bool Allows(LicenseValidationResult status, bool settlement) =>
        status.Has(LicenseFeatureCatalog.Central) && status.License!.TerminalLimit is >= 1 &&
        (status.IsValid || settlement && status.Settlement);

    /// <summary>
    /// How many active cashier terminals, the primary included, the licence covers; 0 when the
    /// central feature is not allowed at all.
    /// </summary>
    public static int Terminals(LicenseValidationResult status) =>
        Allows(status, true) ? status.License!.TerminalLimit!.Value : 0;
}
