/*
 * Holds the touch keyboard mode as Windows, InternalNumbers or Auto and stores it as a JSON string
 * under AppPaths.Root. Load restores it without saving, and UseInternal then picks, per editor,
 * between the system input pane and internal keys.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace SELVOBEX.POS.Desktop;

internal static class TouchKeyboardPolicy
{
    internal static string Mode { get; private set; } = "Auto";

    private static string FileName => Path.Combine(AppPaths.Root, "prefs", "touch-keyboard-mode.json");

    internal static void Load()
    {
        // Bozuk/eksik dosya Auto'ya indirgenir.
        try { Apply(JsonSerializer.Deserialize<string>(File.ReadAllText(FileName)) ?? "Auto", false); }
        catch (IOException) { Apply("Auto", false); }
        catch (JsonException) { Apply("Auto", false); }
        catch (UnauthorizedAccessException) { Apply("Auto", false); }
    }

    internal static void Apply(string value, bool save = true)
    {
        // Matching is case-sensitive, so "windows" or any unknown text becomes Auto; the
        // normalized value, not the input, is what gets saved.
        Mode = value is "Windows" or "InternalNumbers" ? value : "Auto";
        NumericTouchInput.Close();
        if (save)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
            File.WriteAllText(FileName, JsonSerializer.Serialize(Mode));
        }
    }

    /// <returns>true = dahili tuşlara düşülmeli.</returns>
    internal static bool UseInternal(FrameworkElement editor)
    {
        if (Mode == "Windows") { WindowsInputPane.Show(editor); return false; }
        if (Mode == "Auto" && WindowsInputPane.Show(editor)) return false;
        // Reached in InternalNumbers mode, or in Auto when Show reports false; the answer is
        // whatever Hide reports.
        return WindowsInputPane.Hide(editor);
    }

    internal static void LeaveEditor(FrameworkElement element)
    {
        if (NumericTouchInput.Enabled) WindowsInputPane.Hide(element);
    }
}
