/*
 * Licence verdicts, including the per-company ones, and the stages of a licence. Names that other
 * parts of the program use for the same verdict (Active for Valid, DeviceMismatch for WrongDevice,
 * GracePeriod for Grace ...) are aliases with the same value, so a check with either name agrees;
 * ToString of an aliased value may print any of its names, which Enum.Parse reads back the same.
 */
namespace SELVOBEX.POS.Licensing.Models;

public enum LicenseStatus
{
    Missing, Valid, InvalidSignature, WrongDevice, Expired, Malformed,
    NotStarted, Trial, Grace, CompanyUnavailable, CompanyArchived,
    // Ended by the issuer, or held back; with a licence document they are settlement statuses.
    Revoked, Suspended,
    // The licence or its clock files were altered; not usable.
    TamperDetected,
    // No licence service is attached (a caller's fallback); not usable.
    NotConfigured,
    // A connected cashier has no entitlement from its primary yet, or could not read it.
    NeedsConnection, CorruptWithGrace,
    Active = Valid, Subscribed = Valid,
    GraceMode = Grace, GracePeriod = Grace, InGrace = Grace, SubscriptionDegraded = Grace,
    DeviceMismatch = WrongDevice, NotActivated = Missing, Invalid = InvalidSignature,
    Tampered = TamperDetected, Pending = NotStarted, Archived = CompanyArchived
}
public enum LicenseStage
{
    None, Active, Expiring, Grace, Expired,
    RenewalReminder = Expiring, Locked = Expired
}
