/*
 * Gives each company on the device its own licence verdict, built on top of the device licence
 * status. The instance methods forward to the wrapped device licence, and Activate and GetStatus
 * pass their result through Current, which applies the per-company rules. With a catalog, Current
 * reads the company's profile and uses ForProfile. Without one, it uses ForSlot with the slot and
 * the recovered flag given to the constructor. ForProfile stops archived companies, and ForSlot
 * stops slots above the licence limit and restored data on trial.
 */
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Licensing.Companies;

public sealed class CompanyLicenseService(ILicenseService deviceLicense, int slot, bool recovered = false,
    CompanyCatalog? catalog = null) : ILicenseService
{
    private readonly ILicenseService _license = deviceLicense;
    private readonly int _slot = slot;
    private readonly bool _recovered = recovered;
    private readonly CompanyCatalog? _catalog = catalog;

    public string DeviceId => _license.DeviceId;
    public LicenseValidationResult DeviceStatus => _license.GetStatus();
    public bool ClockBehind => _license.ClockBehind;
    public LicenseNotice? Notice() => _license.Notice();
    public LicenseValidationResult Activate(string code) => Current(_license.Activate(code));
    public LicenseValidationResult GetStatus() => Current(_license.GetStatus());
    /// <summary>
    /// The catalog is read again on every call, so a change to the profile takes effect at once;
    /// Single throws if no profile, or more than one, has this slot.
    /// </summary>
    private LicenseValidationResult Current(LicenseValidationResult status) =>
        _catalog is null ? ForSlot(status, _slot, _recovered) : ForProfile(status, _catalog.Read().Single(x => x.Slot == _slot));

    /// <summary>
    /// Statuses outside Valid, Trial, Expired and Grace pass through even for an archived company.
    /// A non-archived company is judged by its licensed seat instead of its catalog slot.
    /// </summary>
    public static LicenseValidationResult ForProfile(LicenseValidationResult status, CompanyProfile profile) =>
        profile.Archived && status.Status is
            not LicenseStatus.Valid and not LicenseStatus.Trial and not LicenseStatus.Expired and not LicenseStatus.Grace ? status :
        profile.Archived
            ? new LicenseValidationResult(LicenseStatus.CompanyArchived,
                "المنشأة مؤرشفة؛ التقارير وتسوية المستندات السابقة متاحة، والبيع والشراء الجديدان متوقفان. / Company archived; reports and prior settlements remain available; new sales and purchases are stopped.",
                status.Status == LicenseStatus.Trial ? null : status.License)
            : ForSlot(status, profile.LicensedSeat.Value, profile.Recovered);

    /// <summary>
    /// Resolves the folder to an installation and slot, then judges the profile that has that slot.
    /// </summary>
    public static LicenseValidationResult ForRoot(LicenseValidationResult status, string root)
    {
        (string installation, int slot) = CompanyLocation.Resolve(root);
        return ForProfile(status, new CompanyCatalog(installation).Read().Single(x => x.Slot == slot));
    }

    /// <summary>
    /// With no licence attached, the limit is 1, so only slot 1 counts as licensed.
    /// </summary>
    public static int Limit(LicenseValidationResult status) => status.License?.CompanyLimit ?? 1;
    /// <summary>
    /// Only Valid or Grace may add a company. With a limit of 3, nextSlot 3 is allowed and 4 is
    /// not; slot 1 is never offered.
    /// </summary>
    public static bool CanCreate(LicenseValidationResult status, int nextSlot) =>
        (status.Status is LicenseStatus.Valid or LicenseStatus.Grace) && nextSlot is >= 2 and <= 50 && nextSlot <= Limit(status);

    public static LicenseValidationResult ForSlot(LicenseValidationResult status, int slot, bool recovered = false)
    {
        if (slot is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(slot));
        // Slot 1 keeps the device status unless it holds recovered data on trial, and statuses
        // that cannot trade are returned unchanged.
        if (slot == 1 && (!recovered || status.Status != LicenseStatus.Trial) ||
            status.Status is not LicenseStatus.Valid and not LicenseStatus.Expired and not LicenseStatus.Trial and not LicenseStatus.Grace) return status;
        // With Valid and a limit of 2, slot 2 keeps its status and slot 3 becomes
        // CompanyUnavailable. A trial never passes this check, so every trial slot above 1 is
        // stopped.
        if (status.Status != LicenseStatus.Trial && slot <= Limit(status)) return status;
        // Trial results carry no licence, matching ForProfile.
        return new LicenseValidationResult(LicenseStatus.CompanyUnavailable,
            recovered && status.Status == LicenseStatus.Trial
                ? "استعيدت بيانات المنشأة؛ فعّل ترخيص هذا الجهاز لمتابعة العمل. الأرشيف متاح ولا تبدأ تجربة بيع جديدة من النسخة المستعادة. / Company data recovered; activate this device to resume. Archive access is available without starting a new trial."
                : "هذه المنشأة خارج العدد المرخص للجهاز؛ الأرشيف وتسوية المستندات السابقة متاحان، والبيع والشراء الجديدان متوقفان. / Company exceeds the device's licensed limit; new sales and purchases are stopped.",
            status.Status == LicenseStatus.Trial ? null : status.License);
    }
}
