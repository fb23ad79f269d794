/*
 * Runs one background loop that, every three seconds, ticks a FollowupRunner for each initialized,
 * unarchived company that has a follow-up configuration file, with all runners sharing one
 * HttpClient. Start and StopAsync share the cancellation source and the loop task, and StopAsync
 * clears both so Start can run again. FollowupStatusPresentation turns a FollowupStatus into three
 * localized lines: a state message, the last check time, and the last real upload.
 */
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.WebManager.Followup;
using System.Globalization;

namespace SELVOBEX.POS.Desktop;

internal static class FollowupRuntime
{
    /// <summary>
    /// A single client serves every runner, with redirects disabled, a 20-second timeout and
    /// FollowupClient.Origin as its base address.
    /// </summary>
    internal static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { BaseAddress = FollowupClient.Origin, Timeout = TimeSpan.FromSeconds(20) };
    static CancellationTokenSource? cancellation;
    static Task? loop;
    internal static void Start()
    {
        // A loop that has completed can be restarted, but one still running blocks a second start.
        if (App.IsVisualCheck || CentralClientRuntime.IsRemote || loop is { IsCompleted:false }) return;
        cancellation = new();
        var token = cancellation.Token;
        loop = Task.Run(async () =>
        {
            // Runners live as long as the loop, one per company id, and are created on a company's
            // first pass so their state persists between ticks.
            var runners = new Dictionary<Guid, FollowupRunner>();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var catalog = CompanyRuntime.Catalog;
                    if (catalog is not null)
                    {
                        var licensing = AppServices.Get<ILicenseService>();
                        foreach (var company in catalog.Read().Where(x => x.Initialized && !x.Archived))
                        {
                            string root = catalog.Root(company);
                            if (!File.Exists(FollowupFiles.ConfigurationPath(root))) continue;
                            // The runner receives a delegate, so it reads the license status each
                            // time it calls it. That status is the device status when the service
                            // is a CompanyLicenseService, and GetStatus() otherwise.
                            if (!runners.TryGetValue(company.Id, out var runner))
                                runners.Add(company.Id, runner = new(root, () => CompanyLicenseService.ForProfile(
                                    licensing is CompanyLicenseService service ? service.DeviceStatus : licensing.GetStatus(), company), new(Http)));
                            // Companies are ticked one after another, so a slow tick delays the
                            // rest.
                            await runner.TickAsync(DateTime.UtcNow, token);
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception ex) { App.Log(new InvalidOperationException("Follow-up scheduler: " + ex.GetType().Name)); }
                try { await Task.Delay(TimeSpan.FromSeconds(3), token); }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }
    internal static async Task StopAsync()
    {
        cancellation?.Cancel();
        // Only cancellation is swallowed, because the loop itself catches every other failure.
        if (loop is not null) try { await loop; } catch (OperationCanceledException) { }
        cancellation?.Dispose();
        cancellation = null; loop = null;
    }
}

internal static class FollowupStatusPresentation
{
    /// <summary>
    /// The optional now replaces the clock for the staleness test. An unrecognized State falls
    /// through to the failure text.
    /// </summary>
    internal static string Describe(FollowupStatus state, DateTime? now = null)
    {
        string text = state.State switch
        {
            "ready" => UiLanguage.T("المتابعة متصلة؛ التقارير المحفوظة متاحة.","Follow-up connected; saved reports are available."),
            "waiting" => UiLanguage.T("بانتظار دخول حساب مصرح من جهاز الإدارة لإكمال الربط.","Waiting for an authorized manager account to finish pairing."),
            "saved" => UiLanguage.T("التقارير المحفوظة متاحة؛ المزامنة الجديدة غير متاحة للاشتراك الحالي.","Saved reports are available; new synchronization is not included in the current subscription."),
            "subscription" => UiLanguage.T("راجع الاشتراك أو استحقاق المتابعة من التفعيل والاشتراك.","Review follow-up entitlement in activation and subscription."),
            _ => UiLanguage.T("تعذر إكمال المتابعة؛ تحقق من الاتصال وتشغيل الخدمة. تبقى آخر نسخة مكتملة محفوظة.","Follow-up could not complete; check the connection and service. The last completed snapshot is retained.")
        };
        // A ready state whose At is more than 15 minutes old gets the stale-check text instead;
        // for example, At 10:00 UTC with now 10:16 UTC counts as stale.
        if (state.State == "ready" && (now ?? DateTime.UtcNow) - state.At > TimeSpan.FromMinutes(15))
            text = UiLanguage.T("آخر فحص اتصال قديم؛ راجع تشغيل خدمة المتابعة. التقارير تحمل تاريخ آخر نسخة مكتملة.","The connection check is old; review the follow-up service. Reports retain their last completed snapshot date.");
        return text + "\n" + UiLanguage.T("آخر فحص اتصال: ","Last connection check: ") + Stamp(state.At) + "\n"
            + (state.LastUpload is { } transfer ? UiLanguage.T("آخر بيانات رُفعت فعليًا: ","Last data actually uploaded: ") + Stamp(transfer) : UiLanguage.T("لم تُرفع أول نسخة مكتملة بعد.","The first complete snapshot has not been uploaded yet."));
    }
    /// <summary>
    /// The time is converted by BusinessPeriod.Local and formatted with the invariant culture, so
    /// the digits and separators do not follow the UI language.
    /// </summary>
    internal static string Stamp(DateTime value) => BusinessPeriod.Local(value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
