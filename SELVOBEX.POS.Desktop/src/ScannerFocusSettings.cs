/*
 * Keeps the scanner-focus on/off choice in memory and in a JSON file under the prefs folder. The
 * getter loads the file lazily and reloads it whenever AppPaths.Root changes. A missing,
 * unreadable or malformed file counts as off.
 */
using System;
using System.IO;
using System.Text.Json;
using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.POS.Desktop;

internal static class ScannerFocusSettings
{
    private static String? loadedRoot;
    private static Boolean enabled;
    internal static Boolean Enabled
    {
        get
        {
            if (loadedRoot != AppPaths.Root)
            {
                loadedRoot = AppPaths.Root;
                // Reset before reading, so a failed read never keeps the previous root's value.
                enabled = false;
                try { enabled = JsonSerializer.Deserialize<Boolean>(File.ReadAllText(Path.Combine(AppPaths.Root, "prefs", "scanner-focus.json"))); }
                catch (IOException) { enabled = false; } catch (UnauthorizedAccessException) { enabled = false; } catch (JsonException) { enabled = false; }
            }
            return enabled;
        }
    }
    /// <summary>
    /// Updates the cache and marks the current root as loaded, so the getter will not reread the
    /// file. With save false, only memory changes; otherwise JSON true or false is written through
    /// ServiceBackgroundFiles.Atomic.
    /// </summary>
    internal static void Apply(Boolean value, Boolean save = true)
    {
        loadedRoot = AppPaths.Root; enabled = value;
        if (!save) return;
        var directory = Path.Combine(AppPaths.Root, "prefs"); Directory.CreateDirectory(directory);
        ServiceBackgroundFiles.Atomic(Path.Combine(directory, "scanner-focus.json"), JsonSerializer.SerializeToUtf8Bytes(value));
    }
}
