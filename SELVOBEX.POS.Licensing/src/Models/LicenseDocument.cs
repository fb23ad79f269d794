/*
 * Holds a license as an immutable record that serializes to JSON with its device, validity window,
 * features, plan and optional limits.
 */
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Licensing.Models;

/// <summary>
/// Null limits are left out of the written JSON; when read, they must be plain numbers, so a quoted
/// "5" fails.
/// </summary>
public sealed record LicenseDocument(
    string LicenseId,
    string CustomerName,
    string DeviceId,
    DateTime IssuedAtUtc,
    DateTime? ExpiresAtUtc,
    bool IsLifetime,
    IReadOnlyList<string> Features,
    int SchemaVersion = 2,
    DateTime? StartsAtUtc = null,
    string SubscriptionPlan = "Custom",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [property: JsonNumberHandling(JsonNumberHandling.Strict)]
    int? CompanyLimit = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [property: JsonNumberHandling(JsonNumberHandling.Strict)]
    int? TerminalLimit = null);
