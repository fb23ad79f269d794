/*
 * Runs the update cycle for the desktop app. Start schedules a delayed first check and a six-hour
 * timer, CheckQuietlyAsync asks the update service about the configured channel and waits until no
 * other window is busy, and Prompt shows UpdatePromptWindow and records a later or skip choice.
 * Choosing update calls InstallAsync, which downloads the installer, writes a backup, starts a
 * hidden PowerShell process that launches the installer once this process exits, and then shuts
 * the app down. Preferences live in a JSON file, while the snoozed version and the prompting flag
 * live only in memory.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Updates;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.WebManager;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Automatic updates from the product site: a quiet check shortly after start and every six hours,
/// a prompt with the update / later / skip choices, and a download, backup and install that proceed
/// with progress. Nothing interrupts a sale, printing or closing.
/// </summary>
internal static class AppUpdater
{
    static string T(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// Non-null once Start has run, which stops a second call from adding another timer.
    /// </summary>
    static System.Windows.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// Version chosen as "later", kept only in memory, so that version is offered again after a
    /// restart.
    /// </summary>
    static string? _snoozed;
    /// <summary>
    /// Set while a check is waiting or a prompt is open, so a timer tick in that time returns at
    /// once instead of stacking a second prompt.
    /// </summary>
    static bool _prompting;

    static string PreferencesFile => Path.Combine(AppPaths.Root, "prefs", "updates.json");
    internal sealed record Preferences(bool CheckOnStart = true, string Channel = "stable", string? SkippedVersion = null);
    internal static Preferences Load()
    {
        // A missing file or unreadable JSON falls back to the defaults: check on start, stable
        // channel, nothing skipped.
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PreferencesFile)) ?? new(); } catch { return new(); }
    }
    internal static void Save(Preferences value)
    { Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile)!); File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(value)); }

    internal static Task<UpdateInfo> CheckAsync()
        => AppServices.Get<IUpdateService>().CheckSiteAsync(Load().Channel, AppServices.Get<ILicenseService>().DeviceId);

    internal static void Start(Window main)
    {
        // Users without settings.manage never get update checks or prompts.
        if (App.IsVisualCheck || _timer is not null || !AppServices.Get<ICurrentUser>().HasPermission("settings.manage")) return;
        if (Load().CheckOnStart)
            _ = main.Dispatcher.BeginInvoke(async () => { await Task.Delay(TimeSpan.FromSeconds(8)); await CheckQuietlyAsync(main); });
        // The timer is created even when CheckOnStart is off; that preference only controls the
        // first check.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _timer.Tick += async (_, _) => await CheckQuietlyAsync(main);
        _timer.Start();
    }

    static async Task CheckQuietlyAsync(Window main)
    {
        if (_prompting) return;
        try
        {
            var prefs = Load();
            var update = await CheckAsync();
            // Versions are compared as exact strings, so a skipped "2.1" does not hide "2.1.0".
            if (!update.IsAvailable || update.LatestVersion == prefs.SkippedVersion || update.LatestVersion == _snoozed) return;
            // Set before the busy wait so that ticks arriving during the wait are ignored.
            _prompting = true;
            while (Busy(null)) await Task.Delay(TimeSpan.FromSeconds(30));
            Prompt(main, update);
        }
        catch { }
        finally { _prompting = false; }
    }

    /// <summary>
    /// Returns true when any visible window other than the main window, the caller and the prompt
    /// counts as activity. On a local install every such window counts, so even a POS window with
    /// an empty cart blocks. On a remote client the central cashier window never blocks, and a POS
    /// window blocks only while its current sale has lines.
    /// </summary>
    internal static bool Busy(Window? caller) => System.Windows.Application.Current.Windows
        .Cast<Window>().Any(w => w.IsVisible && w is not MainWindow && w != caller && w is not UpdatePromptWindow
            && (CentralClientRuntime.IsRemote
                ? w is not CentralCashierWindow && (w is not PosWindow pos || pos.CurrentSaleLines().Count != 0)
                : true));

    internal static void Prompt(Window owner, UpdateInfo update)
    {
        var win = new UpdatePromptWindow(update) { Owner = owner };
        // Blocks until the dialog closes; if the user chose update, the app normally shuts down
        // inside InstallAsync before this returns.
        win.ShowDialog();
        if (win.Choice == "later") _snoozed = update.LatestVersion;
        // Skip is saved to preferences, so that version is never offered again, unlike "later".
        if (win.Choice == "skip") Save(Load() with { SkippedVersion = update.LatestVersion });
    }

    internal static async Task InstallAsync(Window caller, UpdateInfo update, IProgress<double> progress)
    {
        // The calling prompt is excluded so that the dialog itself does not count as busy.
        if (Busy(caller))
            throw new InvalidOperationException(T("أغلق شاشة البيع والمناوبة والنوافذ الأخرى ثم أعد المحاولة؛ لا يُثبت التحديث أثناء بيع أو طباعة أو إقفال.", "Close the sales screen, shift and other windows and try again; updates never install during a sale, printing or closing."));
        var installer = await AppServices.Get<IUpdateService>().DownloadAsync(update, Path.Combine(AppPaths.Root, "updates"), progress);
        var backups = Path.Combine(AppPaths.Root, "before-update");
        // The backup runs on a worker thread and keeps the 3 newest archives. If it throws, the
        // exception reaches the prompt window and nothing is installed.
        await Task.Run(() => { if (CentralClientRuntime.IsRemote) { CompanionArchive(backups); BackupManager.PruneCompanionUpdates(backups, 3); } else { BackupManager.CreateArchive(backups, recordAndPrune: false); BackupManager.Prune(backups, 3, SELVOBEX.POS.Licensing.Companies.CompanyLocation.Identity(AppPaths.Root)); } });
        // Doubling single quotes keeps the path valid inside a PowerShell single-quoted string.
        var pid = Environment.ProcessId; var path = installer.Replace("'", "''");
        // Wait-Process holds the installer back until this process has exited, so files in use are
        // not overwritten; the installer then runs elevated and silently and reopens the app.
        var script = $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; Start-Process -FilePath '{path}' -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','/RELAUNCH=1' -Verb RunAs";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true });
        // Shutdown lets the waiting PowerShell process continue to the installer.
        System.Windows.Application.Current.Shutdown();
    }

    internal static string CompanionArchive(string folder)
    {
        // Read each file whole into memory with shared access, retrying briefly while it is locked,
        // so the archive holds exactly the bytes that were hashed.
        static byte[] ReadShared(string file)
        {
            // Allows four attempts in total: attempts 1 to 3 sleep 300 ms after an IOException,
            // and attempt 4 turns the error into a user message.
            for (int attempt = 1; ; attempt++)
                try { using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); using var bytes = new MemoryStream(); source.CopyTo(bytes); return bytes.ToArray(); }
                catch (IOException) when (attempt < 4) { Thread.Sleep(300); }
                catch (IOException e) { throw new InvalidOperationException(T("تعذر حفظ نسخة من «" + System.IO.Path.GetFileName(file) + "» قبل التحديث لأنه مستخدم. أغلق البرنامج الذي يستخدمه ثم أعد المحاولة؛ لم يُثبت شيء.", "Could not back up «" + System.IO.Path.GetFileName(file) + "» before updating because it is in use. Close the program using it and try again; nothing was installed."), e); }
        }
        Directory.CreateDirectory(folder);
        var installation = Path.GetFullPath(AppPaths.InstallationRoot);
        var root = Path.GetFullPath(AppPaths.Root);
        var connection = Path.Combine(installation, "central-client", "connection.dpapi");
        // Without the pairing file the archive could not restore this client, so the update stops
        // here.
        if (!File.Exists(connection))
            throw new InvalidOperationException(T("ملف ربط هذا الجهاز غير موجود؛ لا يُثبت التحديث دون نسخة كاملة.", "This device's pairing file is missing; the update does not install without a complete backup."));
        // The trailing separator makes the prefix match only those folders, so for example
        // "updates-old" is still included.
        string[] skip = new[] { "updates", "before-update", "logs" }.Select(x => Path.Combine(root, x) + Path.DirectorySeparatorChar).ToArray();
        // The pairing file comes first, followed by every file under the data root except the
        // skipped folders and .tmp files. Paths are normalized and de-duplicated without regard to
        // case, so the pairing file is added only once even if it lies under the root.
        var sources = new[] { connection }.Concat(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(f => !skip.Any(s => f.StartsWith(s, StringComparison.OrdinalIgnoreCase)) && !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)))
            .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string Entry(string file) => (file.StartsWith(installation + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? Path.GetRelativePath(installation, file) : Path.Combine("device", Path.GetRelativePath(root, file))).Replace('\\', '/');
        // Timestamp plus GUID keeps two archives made in the same second from colliding.
        var destination = Path.Combine(folder, $"SELVOBEX-full-companion-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        // The archive is built under a .tmp name and only gets its final name after verification.
        var work = destination + ".tmp";
        // entries feeds the manifest; expected maps each entry name to its hash for the check
        // after writing.
        var entries = new List<object>(); var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using (var zip = System.IO.Compression.ZipFile.Open(work, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var file in sources)
                {
                    // The hash and the zip entry come from the same byte array, so they describe
                    // identical content.
                    var bytes = ReadShared(file);
                    var name = Entry(file); var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                    using (var output = zip.CreateEntry(name).Open()) output.Write(bytes);
                    entries.Add(new { name, size = (long)bytes.Length, sha256 = hash }); expected[name] = hash;
                }
                // The manifest is written last and is left out of verification because it is not
                // in expected.
                using (var manifest = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                    manifest.Write(JsonSerializer.Serialize(new { kind = "SELVOBEX companion backup before update", createdUtc = DateTime.UtcNow, restore = "Extract each entry under the installation root (device/ entries under the device folder) for the same Windows user.", files = entries }, new JsonSerializerOptions { WriteIndented = true }));
            }
            using (var zip = System.IO.Compression.ZipFile.OpenRead(work))
            {
                // Re-read the finished archive and require exactly the listed entries with matching
                // hashes, including the pairing file.
                var found = zip.Entries.Where(e => e.FullName != "manifest.json")
                    .ToDictionary(e => e.FullName, e => { using var s = e.Open(); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)); }, StringComparer.Ordinal);
                // Fails on a missing or extra entry, any hash difference, or an absent pairing
                // entry.
                if (found.Count != expected.Count || expected.Any(x => !found.TryGetValue(x.Key, out var hash) || hash != x.Value) || !found.ContainsKey(Entry(connection)))
                    throw new InvalidOperationException(T("نسخة الجهاز قبل التحديث غير مطابقة؛ لم يُثبت شيء.", "The device backup before updating does not match; nothing was installed."));
            }
            // After the move the .tmp no longer exists, so the finally block deletes only a
            // failed, unverified archive.
            File.Move(work, destination); return destination;
        }
        finally { if (File.Exists(work)) File.Delete(work); }
    }
}

/// <summary>New version, release notes, progress and the update / later / skip choices (Arabic or English).</summary>
internal sealed class UpdatePromptWindow : Window
{
    static string T(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// Starts as "later", so closing the window with its title-bar button counts as a snooze.
    /// </summary>
    internal string Choice { get; private set; } = "later";
    internal UpdatePromptWindow(UpdateInfo update)
    {
        Title = T("تحديث متاح", "Update available"); Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        // Arabic text is laid out right to left and English left to right.
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = UiLanguage.English ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(22) }; Content = panel;
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = T("يتوفر الإصدار " + update.LatestVersion, "Version " + update.LatestVersion + " is available"), FontSize = 20, FontWeight = FontWeights.Bold });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = T("الإصدار الحالي " + update.CurrentVersion, "Current version " + update.CurrentVersion) + (update.Channel == "beta" ? T(" • إصدار تجريبي", " • beta") : ""), Opacity = .7, Margin = new Thickness(0, 2, 0, 8) });
        if (!string.IsNullOrWhiteSpace(update.ReleaseNotes))
            panel.Children.Add(new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 243)), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Child = new System.Windows.Controls.TextBlock { Text = update.ReleaseNotes, TextWrapping = TextWrapping.Wrap, MaxHeight = 220 } });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = T("تُحفظ نسخة احتياطية كاملة قبل التحديث، وتبقى البيانات والتفعيل والطابعات والإعدادات كما هي. يُغلق البرنامج أثناء التثبيت ثم يُفتح تلقائيًا.", "A full backup is made first; data, activation, printers and settings stay as they are. The program closes during setup and reopens by itself."), TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .7, Margin = new Thickness(0, 10, 0, 0) });
        // Maximum 1 means the reported download progress is shown as a fraction from 0 to 1.
        var progress = new System.Windows.Controls.ProgressBar { Height = 10, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed }; panel.Children.Add(progress);
        var status = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Error, Margin = new Thickness(0, 6, 0, 0) }; panel.Children.Add(status);
        var actions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; panel.Children.Add(actions);
        // IsDefault makes Enter start the update.
        var now = new System.Windows.Controls.Button { Content = T("تحديث الآن", "Update now"), Background = (System.Windows.Media.Brush)FindResource("PrimaryBrush"), Foreground = System.Windows.Media.Brushes.White, Padding = new Thickness(14, 4, 14, 4), IsDefault = true };
        UiStyle.SetIcon(now, "download");
        // IsCancel makes Escape act as Later.
        var later = new System.Windows.Controls.Button { Content = T("لاحقًا", "Later"), Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
        var skip = new System.Windows.Controls.Button { Content = T("تخطي هذا الإصدار", "Skip this version"), Padding = new Thickness(14, 4, 14, 4) };
        foreach (var b in new[] { now, later, skip }) { b.Margin = new Thickness(0, 0, 8, 0); actions.Children.Add(b); }
        later.Click += (_, _) => { Choice = "later"; Close(); };
        skip.Click += (_, _) => { Choice = "skip"; Close(); };
        now.Click += async (_, _) =>
        {
            // All buttons are disabled so that a second click cannot start another install while
            // one is running.
            Choice = "now"; foreach (var b in new[] { now, later, skip }) b.IsEnabled = false;
            progress.Visibility = Visibility.Visible; status.Text = T("جارٍ التنزيل والتحقق…", "Downloading and verifying…"); status.Foreground = System.Windows.Media.Brushes.DimGray;
            // Progress is created on the UI thread, so its callbacks can set the bar directly. On
            // success the app shuts down and the window never returns to normal.
            try { await AppUpdater.InstallAsync(this, update, new Progress<double>(v => progress.Value = v)); }
            catch (Exception ex) { status.Foreground = ThemeBrushes.Error; status.Text = ex.Message; foreach (var b in new[] { now, later, skip }) b.IsEnabled = true; progress.Visibility = Visibility.Collapsed; }
        };
    }
}
