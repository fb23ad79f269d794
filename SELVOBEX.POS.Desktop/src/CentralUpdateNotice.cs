/*
 * Warns a linked cashier when the primary computer reports a newer version than this program.
 * Request queues one run on the UI dispatcher at idle priority, and the queued flag drops further
 * calls until that run finishes. A user with settings.manage whose published release exactly
 * matches the primary version gets the updater prompt; everyone else, and failed lookups, get a
 * message box. A notice appears only over an active, visible PosWindow or CentralCashierWindow,
 * and each endpoint and version pair is shown once per process.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Updates;
using System.Windows;
using System.Windows.Threading;

namespace SELVOBEX.POS.Desktop;

/// <summary>إشعار خفيف بعد الربط فقط؛ التحديث نفسه يبقى صلاحية صريحة على هذا الجهاز.</summary>
internal static class CentralUpdateNotice
{
    private static int queued; // متنافس: إقلاع الرئيسة وتسجيل دخول الكاشير معًا لا يفتحان سباقَي حوار استخدام وإغلاق
    /// <summary>
    /// Build is -1 when the string has fewer than three parts, so "2.1" is rejected; "2.1.0"
    /// against "2.0.5" gives true. Null, unparsable or over-32-character input gives false.
    /// </summary>
    internal static bool IsNewer(string? primary, string? current)
        => primary is { Length: <= 32 } && Version.TryParse(primary, out var server) && server.Build >= 0 &&
           Version.TryParse(current, out var local) && server > local;
    internal static void Request()
    {
        // Exchange returns the old value, so only a caller that finds 0 goes on; finally resets it
        // even after an early return.
        if (App.IsVisualCheck || System.Windows.Application.Current is not { } app || Interlocked.Exchange(ref queued, 1) != 0) return;
        app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var server = CentralClientRuntime.Client?.ServerVersion;
                var current = typeof(App).Assembly.GetName().Version?.ToString(3);
                if (!IsNewer(server, current)) return;
                // The target is checked before the network lookup and again after it, because
                // during the await the user may start a sale or open a dialog.
                if (!IsPresentableTarget(Target())) return;
                // Joining endpoint and version shows the notice again for a newer release or a
                // different primary.
                var key = CentralClientRuntime.Profile?.Invitation.Endpoint + "|" + server;
                if (Shown.Contains(key)) return;
                var canUpdate = AppServices.Get<ICurrentUser>().HasPermission("settings.manage");
                if (canUpdate && await MatchingReleaseAsync(server!) is { } release)
                {
                    // A version the user skipped returns without adding the key, so a later
                    // Request checks again and stays silent.
                    if (release.LatestVersion == AppUpdater.Load().SkippedVersion || Target() is not { } same || !IsPresentableTarget(same)) return;
                    Shown.Add(key);
                    AppUpdater.Prompt(same, release);
                    return;
                }
                // Add returns false when the key is already present, so a second run can never
                // show the same box twice.
                if (Target() is not { } target || !IsPresentableTarget(target) || !Shown.Add(key)) return;
                MessageBox.Show(target, UiLanguage.T(
                    "يتوفر تحديث للكاشير الإضافي.\n\nإصدار الرئيسي: " + server + "\nإصدار هذا الجهاز: " + current + "\n\n",
                    "An update is available for this cashier.\n\nPrimary version: " + server + "\nThis device: " + current + "\n\n") +
                    (canUpdate ? UiLanguage.T("تعذر تنزيله تلقائيًا الآن (لا اتصال بالموقع أو الإصدار غير منشور). حدّث بملف التحديث المعتمد بعد إنهاء العمل. اتصالك المحفوظ يبقى كما هو.", "It could not be downloaded automatically now (no connection to the site, or the version is not published). Install the approved update after finishing work. Your saved connection is retained.") :
                    UiLanguage.T("سجّل الدخول بحساب المدير على هذا الجهاز ليظهر زر «تحديث الآن». اتصالك المحفوظ يبقى كما هو.", "Sign in with a manager account on this device to get «Update now». Your saved connection is retained.")),
                    UiLanguage.T("يتوفر تحديث", "Update available"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
            finally { Interlocked.Exchange(ref queued, 0); }
        }), DispatcherPriority.ApplicationIdle);

        // Read anew on each call, so it finds whichever window is active at that moment.
        Window? Target() => app.Windows.Cast<Window>().FirstOrDefault(x =>
            x.IsActive && x.IsVisible && x is PosWindow or CentralCashierWindow);
    }

    private static async Task<UpdateInfo?> MatchingReleaseAsync(string primary)
    {
        try
        {
            var latest = await AppUpdater.CheckAsync();
            // Lookup errors are logged and become null, so the caller falls back to the manual
            // update message.
            return latest.IsAvailable && Version.TryParse(latest.LatestVersion, out var left)
                && Version.TryParse(primary, out var right) && left == right ? latest : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); return null; }
    }
    /// <summary>
    /// Only touched inside the dispatcher callback, so every access runs on the UI thread.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Shown = new(StringComparer.Ordinal);

    /// <summary>
    /// An owner with a visible owned window (any dialog) or a PosWindow with sale lines is skipped,
    /// so a notice never cuts into a sale.
    /// </summary>
    internal static bool IsPresentableTarget(Window? owner)
        => owner is not null && !owner.OwnedWindows.Cast<Window>().Any(x => x.IsVisible) &&
           (owner is not PosWindow pos || pos.CurrentSaleLines().Count == 0);
}
