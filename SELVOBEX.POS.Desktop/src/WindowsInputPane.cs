/*
 * Asks Windows to show or hide the touch keyboard for the window that holds an editor, using WinRT
 * InputPane through raw combase calls. Request first checks that the window is active and in the
 * foreground. It then initializes WinRT, creates the class-name HSTRING, and gets the activation
 * factory as IInputPaneInterop. From that it gets IInputPane2 for the HWND and calls TryShow or
 * TryHide. The finally block releases the pane, factory, string and WinRT initialization, in that
 * order.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Windows owns keyboard auto-invocation for TextBox/ComboBox controls.
/// This narrows explicit show/hide requests to the app's active foreground
/// window; older or unsupported Windows simply gets a false result.
/// </summary>
internal static class WindowsInputPane
{
    [DllImport("user32.dll", PreserveSig = true)]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("combase.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int WindowsCreateString(string source, int length, out nint value);

    [DllImport("combase.dll", PreserveSig = true)]
    private static extern int WindowsDeleteString(nint value);

    [DllImport("combase.dll", PreserveSig = true)]
    private static extern int RoInitialize(uint type);

    [DllImport("combase.dll", PreserveSig = true)]
    private static extern void RoUninitialize();

    [DllImport("combase.dll", PreserveSig = true)]
    private static extern int RoGetActivationFactory(
        nint name, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out object factory);

    /// <summary>
    /// The first three methods fill the IInspectable slots so that GetForWindow lands at the
    /// correct vtable position.
    /// </summary>
    [ComImport, Guid("75CF2C57-9195-4931-8332-F0B409E916AF"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInputPaneInterop
    {
        void GetIids(out uint count, out nint ids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        [PreserveSig]
        int GetForWindow(nint window, ref Guid iid,
            [MarshalAs(UnmanagedType.Interface)] out IInputPane2 pane);
    }

    /// <summary>
    /// As above, the IInspectable slots come first so that TryShow and TryHide line up with the
    /// interface layout.
    /// </summary>
    [ComImport, Guid("8A6B3F26-7090-4793-944C-C3F2CDE26276"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInputPane2
    {
        void GetIids(out uint count, out nint ids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        [PreserveSig] int TryShow(out byte accepted);
        [PreserveSig] int TryHide(out byte accepted);
    }

    /// <summary>Ask the system to hide the touchscreen keyboard.</summary>
    internal static bool Hide(FrameworkElement editor) => Request(editor, show: false);

    /// <summary>Ask the system to show the touchscreen keyboard.</summary>
    internal static bool Show(FrameworkElement editor) => Request(editor, show: true);

    /// <summary>
    /// Use one narrow WinRT activation route for an active foreground window.
    /// Any absent/unsupported Windows API returns false.
    /// </summary>
    private static bool Request(FrameworkElement editor, bool show)
    {
        // In visual-check mode no system call is made: hide reports success and show reports
        // failure.
        if (App.IsVisualCheck) return !show;
        var window = Window.GetWindow(editor);
        if (window is not { IsActive: true }) return false;
        var raw = IntPtr.Zero;
        object? factory = null;
        IInputPane2? pane = null;
        bool initialized = false;
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero || GetForegroundWindow() != hwnd) return false;
            // 0 requests single-threaded initialization; a negative HRESULT, for example a thread
            // already in another mode, gives false. A non-negative result still counts and is
            // balanced by RoUninitialize.
            if (RoInitialize(0) < 0) return false;
            initialized = true;
            const string className = "Windows.UI.ViewManagement.InputPane";
            // The length is in UTF-16 code units, which matches string.Length.
            if (WindowsCreateString(className, className.Length, out raw) < 0) return false;
            var interopId = typeof(IInputPaneInterop).GUID;
            if (RoGetActivationFactory(raw, ref interopId, out factory) < 0) return false;
            var paneId = typeof(IInputPane2).GUID;
            if (((IInputPaneInterop)factory).GetForWindow(hwnd, ref paneId, out pane) < 0)
                return false;
            // Success needs both a non-negative HRESULT and a nonzero accepted flag from the
            // system.
            return (show ? pane.TryShow(out var accepted)
                         : pane.TryHide(out accepted)) >= 0 && accepted != 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException
            or DllNotFoundException or EntryPointNotFoundException or NotSupportedException)
        {
            // Only the listed interop failures become false; any other exception propagates after
            // the finally block runs.
            return false;
        }
        finally
        {
            if (pane != null && Marshal.IsComObject(pane))
                Marshal.ReleaseComObject(pane);
            if (factory != null && Marshal.IsComObject(factory))
                Marshal.ReleaseComObject(factory);
            if (raw != IntPtr.Zero) WindowsDeleteString(raw);
            // WinRT is uninitialized last, after the COM objects and string have been released.
            if (initialized) RoUninitialize();
        }
    }
}
