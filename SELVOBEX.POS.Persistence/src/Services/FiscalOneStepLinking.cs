/*
 * Moves a device from its current linking state to active Phase 2 invoicing in one call. RunAsync
 * first applies guards in order: the mode must not already be Phase2, the environment must be
 * known, confirmation must be given, production needs a licence, and the link must not be
 * uncertain or need a restart. Each failed guard throws StopException, whose Field names the input
 * to correct. If the unit is not ready, RunAsync advances the ZatcaUnitLink state machine only
 * from the state it finds, so a rerun after a partial pass resumes instead of repeating finished
 * requests. Company sync and activation then run, in that order.
 */
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>يكمل الربط الآمن السابق، ثم يفعّل. لا آثار مصطنعة بعد التكرار.</summary>
public sealed class FiscalOneStepLinking(
    PosDbContext db,
    ILicenseService licenses,
    IFiscalUnitSource units)
{
    /// <summary>
    /// Raw user input; RunAsync validates and trims it before use.
    /// </summary>
    public sealed record Request(
        string Environment, string LegalName, string Vat, string Branch, string Industry,
        string InvoiceType, ZatcaSampleAddress Address, string Otp, bool ConfirmedFinal);

    public async Task RunAsync(ZatcaUnitLink link, Request request, Guid userId,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var activation = new FiscalActivationService(db, licenses, units);
        if (await activation.CurrentModeAsync(ct) == "Phase2")
            throw new StopException("المرحلة الثانية مفعلة على هذا الجهاز / Phase 2 is already active");
        if (request.Environment is not ("simulation" or "production"))
            throw new StopException("اختر نوع الربط / Choose the linking type", "Mode");
        var production = request.Environment == "production";
        if (!request.ConfirmedFinal)
            throw new StopException(production
                ? "أكّد أن فواتير الربط الفعلي رسمية ونهائية / Confirm that production invoices are official and final"
                : "أكّد أن التفعيل نهائي / Confirm that activation is final", "Confirm");
        if (production && !units.ProductionIssuingAllowed())
            throw new StopException("الربط الفعلي يحتاج ترخيص «ضريبة • ربط فعلي» ساريًا من المالك / Production needs a valid owner production license");

        // An UNKNOWN state means an earlier request may have reached the service, so the run stops
        // rather than send it again.
        if (link.OnboardingState() == "UNKNOWN" || link.State() == "UNKNOWN")
            throw new StopException("نتيجة طلب سابق غير مؤكدة؛ لا يُعاد الطلب. افتح «إدارة الوحدة» وتحقق من بوابة فاتورة / An earlier request is uncertain; it is not repeated. Open unit management and check the Fatoora portal");
        if (link.State() == "RESTART_REQUIRED")
            throw new StopException("رفض مؤكد يحتاج دورة جديدة من «إدارة الوحدة» / A confirmed refusal needs a new cycle from unit management");

        // 1. شهادة الربط.
        if (!link.UnitReady)
        {
            // Only these onboarding states start a new compliance request; any other state skips
            // to the checks below.
            if (link.OnboardingState() is "EMPTY" or "CSR_READY" or "REJECTED")
            {
                try { request.Address.Validate(); }
                catch (ArgumentException ex) { throw new StopException(ex.Message, "Address"); }
                // Input " 123456 " trims to six ASCII digits and passes; "12345a" or "1234567" is
                // rejected.
                var otp = request.Otp.Trim();
                if (otp.Length != 6 || !otp.All(char.IsAsciiDigit))
                    throw new StopException("اكتب رمز OTP المكون من 6 أرقام من بوابة فاتورة / Type the 6-digit OTP from the Fatoora portal", "Otp");
                // Reuses the prepared profile's UnitId, so a retry keeps the same device id. Only
                // InvoiceType "0100" is kept; any other value becomes "1100".
                var deviceUuid = link.PreparedProfile()?.UnitId ?? Guid.NewGuid().ToString();
                link.Prepare(new ZatcaUnitProfile(deviceUuid, "SELVOBEX-" + deviceUuid[..8].ToUpperInvariant(),
                    request.LegalName.Trim(), request.Vat.Trim(), request.Branch.Trim(),
                    string.Join(" ", new[] { request.Address.Building, request.Address.Street,
                        request.Address.District, request.Address.City }.Where(x => x.Length > 0)),
                    request.Industry.Trim(), request.InvoiceType == "0100" ? "0100" : "1100"));
                progress?.Report("شهادة الامتثال / Compliance certificate");
                // Passes default rather than ct, so cancelling RunAsync does not interrupt this
                // request once it has started.
                await link.ObtainComplianceAsync(otp, default);
            }
            // State() is read again after each step, so one pass falls through as far as each call
            // leaves the state.
            if (link.State() == "NOT_PREPARED")
                link.PrepareSamples(link.Address() ?? request.Address);
            if (link.State() == "SAMPLES_READY")
            {
                progress?.Report("فحص العينات / Sample checks");
                await link.RunChecksAsync(default);
            }
            // FINAL_REJECTED also requests the unit certificate again, without repeating the
            // checks.
            if (link.State() is "CHECKS_PASSED" or "FINAL_REJECTED")
            {
                progress?.Report("شهادة الوحدة / Unit certificate");
                await link.RequestFinalAsync(default);
            }
            // Shows both states in the message, so the user can see where the chain stopped.
            if (!link.UnitReady)
                throw new StopException($"لم يكتمل ربط الوحدة ({link.OnboardingState()} / {link.State()})؛ راجع «إدارة الوحدة» / Unit linking did not complete; see unit management");
        }

        // 2. المنشأة والهوية من مسار الربط.
        progress?.Report("بيانات المنشأة / Company data");
        // Runs before ActivateAsync, so company data comes from the linked unit before activation.
        await activation.SyncCompanyFromUnitAsync(request.Environment, userId, ct);

        // 3. التفعيل نفسه.
        progress?.Report("التفعيل / Activation");
        // Production passes the fixed confirmation sentence; simulation passes null.
        await activation.ActivateAsync(request.Environment,
            production ? "أؤكد أن فواتير الربط الفعلي رسمية ونهائية" : null, userId, ct);
    }

    /// <summary>رسالة مقروءة بلا تتبع برمجي.</summary>
    public sealed class StopException(string message, string? field = null) : InvalidOperationException(message)
    {
        /// <summary>
        /// Names the input to highlight, such as "Mode", "Confirm", "Address" or "Otp"; it is null
        /// for guards not tied to one input.
        /// </summary>
        public string? Field { get; } = field;
    }
}
