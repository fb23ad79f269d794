/*
 * Licence verdicts, including the per-company ones, and the stages of a licence.
 */
namespace SELVOBEX.POS.Licensing.Models;

public enum LicenseStatus
{
    Missing, Valid, InvalidSignature, WrongDevice, Expired, Malformed,
    NotStarted, Trial, Grace, CompanyUnavailable, CompanyArchived
}
public enum LicenseStage { None, Active, Expiring, Grace, Expired }
