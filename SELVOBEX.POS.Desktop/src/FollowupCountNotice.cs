/*
 * Polls every 45 seconds on the UI dispatcher for received stock counts that have a machine file
 * but no review file, and shows one toast to a signed-in user who holds both management
 * permissions. Install starts the single timer. Each tick, Check calls Pending on the application
 * root and passes the names through the shared Seen set, so each count name is announced at most
 * once per process.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.WebManager.Followup;
using System.Diagnostics;
using System.Windows.Threading;

namespace SELVOBEX.POS.Desktop;

internal static class FollowupCountNotice
{
    /// <summary>
    /// Holds the names already announced, compared ordinally. It is never cleared, so a count stays
    /// silent after its first toast even if it remains pending.
    /// </summary>
    static readonly HashSet<string> Seen = new(StringComparer.Ordinal);
    static DispatcherTimer? timer;
    internal static void Install()
    {
        // Repeated calls do nothing, and remote clients never get a timer.
        if (timer is not null || CentralClientRuntime.IsRemote) return;
        timer = new() { Interval = TimeSpan.FromSeconds(45) };
        timer.Tick += (_, _) => Check();
        timer.Start();
    }
    /// <summary>
    /// Returns the base names of *.machine files in the counts folder that have no review file yet,
    /// or an empty list when the folder is missing; for example, a.machine and b.machine with only
    /// a reviewed give ["b"].
    /// </summary>
    internal static IReadOnlyList<string> Pending(string root)
    {
        string dir = Path.Combine(FollowupFiles.Folder(root), "counts");
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.machine").Select(Path.GetFileNameWithoutExtension)
                .OfType<string>().Where(x => !File.Exists(FollowupCountReview.PathFor(root,x))).ToList()
            : [];
    }
    static void Check()
    {
        try
        {
            var current = AppServices.Get<ICurrentUser>();
            // Users lacking either permission return before Seen is touched, so the counts are
            // still announced to the next qualifying user.
            if (!current.UserId.HasValue || !current.HasPermission("products.manage") || !current.HasPermission("settings.manage")) return;
            // Seen.Add returns true only for a new name, so this counts just the unseen ones: if
            // a, b and c are pending and a was seen earlier, count is 2.
            int count = Pending(AppPaths.Root).Count(Seen.Add);
            if (count > 0) Toast.Show(UiLanguage.T($"وصل {count} جرد من SELVOBEX متابعة بانتظار اعتماد التسوية: الإعدادات ← SELVOBEX متابعة ← جلسات الجرد الواردة.",$"{count} stock count(s) from SELVOBEX Follow-up await approval: Settings → SELVOBEX Follow-up → Received stock counts."),false);
        }
        catch (Exception ex) { Trace.TraceWarning("Follow-up count notice: " + ex.GetType().Name); }
    }
}
