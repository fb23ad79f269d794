/*
 * The device choice to run the touch sales screen in a normal window instead of full screen. The
 * choice is kept in a small file beside the other device preferences; Apply sizes a sales window
 * to the work area and leaves it resizable.
 */
namespace SELVOBEX.POS.Desktop;

internal static class PosWindowMode
{
    private static string File => Path.Combine(AppPaths.Root, "prefs", "pos-windowed.txt");

    /// <summary>A missing or unreadable file means full screen.</summary>
    internal static bool TouchWindowed
    {
        get
        {
            try { return System.IO.File.Exists(File) && bool.TryParse(System.IO.File.ReadAllText(File).Trim(), out var value) && value; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, value.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Must run before the window is shown: a normal, resizable window over the work area.</summary>
    internal static void Apply(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.WindowState = WindowState.Normal;
        window.WindowStyle = WindowStyle.SingleBorderWindow;
        window.ResizeMode = ResizeMode.CanResize;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = area.Left;
        window.Top = area.Top;
        window.Width = area.Width;
        window.Height = area.Height;
    }
}
