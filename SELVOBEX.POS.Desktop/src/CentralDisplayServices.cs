/*
 * Serves licence and tax-signing status on a linked device from the display context fetched from
 * the primary. Until RefreshAsync has run, the licence reads NeedsConnection, production issuing
 * is off and Open throws. Activation and signing are never done here: Activate always throws. The
 * signer from Open exposes the primary's unit details but throws on Seal and Authorization.
 */
using System;
using System.Threading;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Infrastructure.Central;
using SELVOBEX.POS.Licensing.Services;
namespace SELVOBEX.POS.Desktop;

internal sealed class CentralDisplayServices(CentralClient client,string device):ILicenseService,IFiscalUnitSource
{
    internal Application.Identity.CentralDisplayContext? Context{get;private set;}
    /// <summary>
    /// Replaces the whole context with the primary's latest reply; every member below reads it.
    /// </summary>
    internal async System.Threading.Tasks.Task RefreshAsync(CancellationToken ct=default)=>Context=await client.GetDisplayContextAsync(ct);
    public string DeviceId=>device;
    public bool ClockBehind=>Context?.Entitlement.ClockBehind??false;
    public Licensing.Models.LicenseValidationResult GetStatus()
    {var e=Context?.Entitlement;return e==null?new(Licensing.Models.LicenseStatus.NeedsConnection,"اتصل بالرئيسي وسجّل الدخول / Connect and sign in",null):new(Enum.TryParse<Licensing.Models.LicenseStatus>(e.Status,out var s)?s:Licensing.Models.LicenseStatus.CorruptWithGrace,"ترخيص الجهاز الرئيسي / Primary cashier entitlement",new(e.LicenseId??"",client.Session?.CompanyName??"",device,DateTime.MinValue,e.ExpiresAtUtc,e.IsLifetime,e.Features,2,e.StartsAtUtc,e.Plan,e.CompanyLimit,e.TerminalLimit));}
    /// <summary>
    /// Without a context, or with a reminder stage that does not parse, the notice is stage None
    /// with zero days left.
    /// </summary>
    public Licensing.Models.LicenseNotice Notice()=>Context?.Entitlement is {} e&&Enum.TryParse<Licensing.Models.LicenseStage>(e.ReminderStage,out var s)?new(s,e.ReminderDaysLeft,e.ReminderMilestone,e.LicenseId??""):new(Licensing.Models.LicenseStage.None,0,null,"");
    public Licensing.Models.LicenseValidationResult Activate(string activationCode)=>throw new InvalidOperationException("يُدار التفعيل من الجهاز الرئيسي / Activation is managed on the primary cashier");
    public bool ProductionIssuingAllowed()=>Context?.Fiscal.ProductionAllowed??false;
    /// <summary>
    /// Returns the certificate expiry only when the primary's fiscal environment matches the one
    /// requested.
    /// </summary>
    public DateTime? CertificateNotAfterUtc(string environment)=>Context?.Fiscal is {} f&&f.Environment==environment?f.CertificateNotAfterUtc:null;
    /// <summary>
    /// A signer is returned only for Phase2 mode in the requested environment, with a unit id and a
    /// seller. The certificate must also have no expiry or expire after now.
    /// </summary>
    public IFiscalUnitSigner Open(string environment)=>Context?.Fiscal is {Mode:"Phase2"} f&&f.Environment==environment&&f.UnitId!=null&&f.Seller!=null&&(f.CertificateNotAfterUtc is not {} e||e>DateTime.UtcNow)?new DisplaySigner(f):throw new InvalidOperationException("وحدة الربط غير متاحة؛ تحقق من الرئيسي / Fiscal unit unavailable; check the primary");
    private sealed class DisplaySigner(Application.Identity.CentralFiscalInfo value):IFiscalUnitSigner
    {
        public string UnitId=>value.UnitId;public string Environment=>value.Environment;public FiscalUnitSeller Seller=>value.Seller;public bool SupportsSimplified=>value.SupportsSimplified;public bool SupportsStandard=>value.SupportsStandard;public string CertificateFingerprint=>value.CertificateFingerprint??"";
        public FiscalSeal Seal(string unsignedXml,long icv,string previousHash,DateTimeOffset now)=>throw Unavailable();
        public string Authorization()=>throw Unavailable();
        private static Exception Unavailable()=>new InvalidOperationException("التوقيع والإرسال الضريبي متاحان على الرئيسي فقط / Fiscal signing and submission are primary-only");
        /// <summary>
        /// The signer holds nothing, so there is nothing to release.
        /// </summary>
        public void Dispose(){}
    }
}
