/*
 * Records for a license check: notices, a validation result whose status sets validity and
 * settlement flags, and update manifests with and without a signature.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Licensing.Models;

public sealed record LicenseNotice(
    LicenseStage Stage,
    int DaysLeft = 0,
    int? Milestone = null,
    string LicenseId = "");

public sealed record LicenseValidationResult(
    LicenseStatus Status,
    string MessageAr,
    LicenseDocument? License)
{
    /// <summary>
    /// Valid, Trial and Grace all count as usable; every other status does not.
    /// </summary>
    public bool IsValid => Status is LicenseStatus.Valid or LicenseStatus.Trial or LicenseStatus.Grace;
    /// <summary>
    /// The status patterns group before the &amp;&amp; check, so this needs both an ended status
    /// and a present license document.
    /// </summary>
    public bool Settlement => Status is LicenseStatus.Expired or LicenseStatus.Revoked or LicenseStatus.Suspended && License != null;

    /// <summary>
    /// A null license gives false; a "tax" request is also met by the "taxprod" feature.
    /// </summary>
    public bool Has(string feature) =>
        License != null &&
        (License.Features.Contains(feature) ||
         (feature == "tax" && License.Features.Contains("taxprod")));
}

public sealed record UpdateManifest(
    string Version,
    string InstallerUrl,
    string Sha256,
    DateTime PublishedAtUtc,
    string ReleaseNotes,
    string Signature);

/// <summary>
/// Same fields as UpdateManifest, minus Signature.
/// </summary>
public sealed record UpdateManifestPayload(
    string Version,
    string InstallerUrl,
    string Sha256,
    DateTime PublishedAtUtc,
    string ReleaseNotes);
