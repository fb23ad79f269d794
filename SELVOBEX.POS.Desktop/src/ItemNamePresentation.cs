/*
 * Decides which language item names appear in, combining a per-device preference with a
 * company-wide setting. The device preference lives in a text file under BackupManager.Root and is
 * cached per root path. The company value is held in memory and only changes when LoadCompanyAsync
 * runs. A valid device value always overrides the company value. Changed is raised whenever the
 * effective mode may have moved, so screens can redraw their names.
 */
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal static class ItemNamePresentation
{
    internal const string CompanySetting = "POS.ItemNameMode";
    /// <summary>
    /// Cache key for _mode; it stays null until the first successful read, which forces that first
    /// get to read the file.
    /// </summary>
    private static string? _root;
    private static string _mode = "";
    private static string _companyMode = "";

    internal static event Action? Changed;

    internal static string DeviceMode
    {
        get
        {
            var root = BackupManager.Root;
            // The file is read again only when the root path differs from the one last cached.
            if (_root == root) return _mode;
            try
            {
                var path = Path.Combine(root, "prefs", "item-name-mode.txt");
                // A missing file yields an empty string, meaning the device has no preference of
                // its own.
                _mode = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                _root = root;
                return _mode;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // نمط العرض تفضيل غير حرج، وتعذر قراءة الملف لا يجوز
                // أن يمنع فتح شاشة البيع أو المخزون.
                return "";
            }
        }
    }

    internal static string Mode
    {
        get
        {
            var own = DeviceMode;
            // Only "ar", "en" or "both" count as a device choice; any other file content falls
            // back to the company mode, which may itself be empty.
            return own is "ar" or "en" or "both" ? own : _companyMode;
        }
        set
        {
            // Unlike the getter, the setter lets file errors propagate to the caller.
            if (value is not ("ar" or "en" or "both"))
                throw new ArgumentException("Invalid item name mode");
            var path = Path.Combine(BackupManager.Root, "prefs", "item-name-mode.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, value);
            // Updating the cache here saves the next DeviceMode read from touching the disk.
            _root = BackupManager.Root;
            _mode = value;
            Changed?.Invoke();
        }
    }

    internal static async Task LoadCompanyAsync(IApplicationSettingsService settings)
    {
        string value;
        try
        {
            value = (await settings.GetAsync(CompanySetting))?.Trim() ?? "";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
            return;
        }
        if (value is not ("ar" or "en" or "both")) value = "";
        if (value == _companyMode) return;
        _companyMode = value;
        // Changed is raised only when the device file is empty or absent, because otherwise the
        // device value still wins.
        if (DeviceMode.Length == 0) Changed?.Invoke();
    }

    /// <summary>
    /// "both" gives Arabic and English on two lines when English is non-blank and differs ignoring
    /// case, otherwise Arabic alone. "en" with a blank English name, and the empty mode, both fall
    /// through to UiLanguage.Name.
    /// </summary>
    internal static string Display(string ar, string en)
    {
        var mode = Mode;
        if (mode == "both"
            && !string.IsNullOrWhiteSpace(en)
            && !string.Equals(ar, en, StringComparison.OrdinalIgnoreCase))
            return ar + "\n" + en;
        return mode == "en" && !string.IsNullOrWhiteSpace(en)
            ? en
            : mode is "ar" or "both" ? ar : UiLanguage.Name(ar, en);
    }
}
