/*
 * Two positional records, where a roster's optional History nests the lifecycle events.
 */
namespace SELVOBEX.POS.Licensing.Companies;

/// <summary>
/// ReplacementId and LicenseId may be null, so an event need not name either.
/// </summary>
public sealed record CompanyLifecycleEvent(System.Guid OperationId, System.Guid CompanyId,
    System.Nullable<System.Guid> ReplacementId, int Seat, System.Guid Actor, string Reason,
    string BackupFile, string BackupSha256, System.DateTime CreatedUtc, string Action = "Replace",
    string? LicenseId = null);

/// <summary>
/// An omitted History is null rather than empty, so check it before reading.
/// </summary>
public sealed record CompanyRoster(int Schema, System.Collections.Generic.IReadOnlyList<CompanyProfile> Companies,
    System.Collections.Generic.IReadOnlyList<CompanyLifecycleEvent>? History = null);
