/*
 * Locates the remote-desktop tool under the program folders and launches it, then reads this
 * device's ID from the tool's config file so Start can return it as a status line. If the tool is
 * missing, Start opens the download page, but only after the user agrees. The two hooks replace
 * the dialog and the launch so Start can run without UI.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

namespace SELVOBEX.POS.Desktop;

/// <summary>Remote-support helper: shows this device's AnyDesk ID so SELVOBEX support can connect.</summary>
internal static class RemoteSupport
{
    /// <summary>
    /// When set, this answers the yes/no question instead of the message box.
    /// </summary>
    internal static Func<string, bool>? ConfirmForCheck;
    /// <summary>
    /// When set, this receives each target instead of launching it.
    /// </summary>
    internal static Action<string>? OpenForCheck;

    internal const string DownloadPage = "https://anydesk.com/en/downloads/windows";

    // AnyDesk installs itself under one of these program folders.
    internal static string? FindAnyDesk()
    {
        // The 32-bit folder is searched first, so its copy wins when both folders have one.
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            if (string.IsNullOrEmpty(root)) continue;
            string candidate = Path.Combine(root, "AnyDesk", "AnyDesk.exe");
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    internal static string? ReadId()
    {
        string[] roots =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk")
        };

        // The machine-wide config is checked before the per-user one, and the first match wins. A
        // read failure is logged and the next folder is tried.
        foreach (string root in roots)
        {
            string file = Path.Combine(root, "system.conf");
            if (!File.Exists(file)) continue;
            try
            {
                // Captures 6 to 12 digits after the key: "ad.anynet.id = 123456789" yields
                // "123456789".
                Match match = Regex.Match(File.ReadAllText(file), @"ad\.anynet\.id\s*=\s*(\d{6,12})");
                if (match.Success) return match.Groups[1].Value;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                App.Log(ex);
            }
        }

        return null;
    }

    /// <summary>
    /// Adds a space after each three digits that have another digit after them: "123456789" becomes
    /// "123 456 789", and "1234567" becomes "123 456 7".
    /// </summary>
    internal static string Format(string id) => Regex.Replace(id, @"(\d{3})(?=\d)", "$1 ").Trim();

    /// <summary>Opens AnyDesk (offering the official download if it is missing) and returns a status line for the user.</summary>
    internal static string Start(Window? owner)
    {
        string? anydesk = FindAnyDesk();
        if (anydesk is null)
        {
            string question = UiLanguage.T(
                "برنامج AnyDesk غير موجود على هذا الجهاز.\nهل تريد فتح صفحة تنزيله من موقعه الرسمي؟",
                "AnyDesk is not on this device.\nOpen its official download page?");
            // Without a hook, the dialog's default button is No.
            bool confirmed = ConfirmForCheck?.Invoke(question)
                ?? (owner is null
                    ? MessageBox.Show(question, UiLanguage.T("الدعم عن بُعد", "Remote support"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                    : MessageBox.Show(owner, question, UiLanguage.T("الدعم عن بُعد", "Remote support"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) == MessageBoxResult.Yes;
            // If the user declines, nothing is opened and the status is empty.
            if (!confirmed) return "";
            Open(DownloadPage);
            return UiLanguage.T("بعد تنزيل AnyDesk شغّله، ثم اضغط الزر مرة أخرى لعرض رقم جهازك.", "After downloading AnyDesk, run it, then press the button again to show your ID.");
        }

        Open(anydesk);
        // The ID is read only after the tool has been launched.
        string? id = ReadId();
        return id is not null
            ? UiLanguage.T($"رقم AnyDesk لهذا الجهاز: {Format(id)} — أعطه لفريق دعم SELVOBEX.", $"This device's AnyDesk ID: {Format(id)} — give it to SELVOBEX support.")
            : UiLanguage.T("فُتح AnyDesk؛ رقم جهازك يظهر في نافذته («عنوان مكتب العمل هذا»).", "AnyDesk is open; your ID shows in its window («This desk»).");
    }

    private static void Open(string target)
    {
        if (OpenForCheck is not null) { OpenForCheck(target); return; }
        // Shell execution lets one call open both a web page and an executable. A launch failure
        // is logged and shown to the user, not thrown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            App.Log(ex);
            MessageBox.Show(UiLanguage.T("تعذر الفتح.", "Unable to open."));
        }
    }
}
