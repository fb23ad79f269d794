/*
 * Keeps windows on the screen they open on. AvailableArea is the work area (in logical units) of
 * the monitor that holds the window, or the primary work area before the window has a handle, or
 * TestWorkArea during visual checks. FitNormalBounds shrinks a rectangle to that area and moves it
 * inside. Attach caps a window's maximum size to the area once it has a handle,
 * CompleteInitialLayout pulls a freshly laid-out normal window back inside, and KeepModalVisible
 * does the same for an owned dialog whenever it moves or resizes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal static class WindowBoundsPolicy
{
    /// <summary>A fixed work area used instead of the real screen while App.IsVisualCheck is set.</summary>
    internal static Rect? TestWorkArea { get; set; }

    private static readonly DependencyProperty AttachedProperty = DependencyProperty.RegisterAttached(
        "Attached", typeof(bool), typeof(WindowBoundsPolicy), new PropertyMetadata(false));
    private static readonly DependencyProperty ModalProperty = DependencyProperty.RegisterAttached(
        "Modal", typeof(bool), typeof(WindowBoundsPolicy), new PropertyMetadata(false));

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    internal static Rect AvailableArea(Window? window)
    {
        if (App.IsVisualCheck && TestWorkArea is { } test) return test;
        try
        {
            var handle = window is null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero)
            {
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                // 2 = MONITOR_DEFAULTTONEAREST.
                if (GetMonitorInfo(MonitorFromWindow(handle, 2), ref info))
                {
                    var toLogical = PresentationSource.FromVisual(window!)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                    var topLeft = toLogical.Transform(new Point(info.Work.Left, info.Work.Top));
                    var bottomRight = toLogical.Transform(new Point(info.Work.Right, info.Work.Bottom));
                    return new Rect(topLeft, bottomRight);
                }
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return SystemParameters.WorkArea;
    }

    /// <summary>Shrinks bounds to at most the area and moves them so the whole rectangle lies inside it.</summary>
    internal static Rect FitNormalBounds(Rect bounds, Rect area)
    {
        double width = Math.Min(bounds.Width, area.Width), height = Math.Min(bounds.Height, area.Height);
        double left = Math.Min(Math.Max(bounds.Left, area.Left), area.Right - width);
        double top = Math.Min(Math.Max(bounds.Top, area.Top), area.Bottom - height);
        return new Rect(left, top, width, height);
    }

    /// <summary>Runs once per window: its maximum size follows the monitor's work area.</summary>
    internal static void Attach(Window window)
    {
        if ((bool)window.GetValue(AttachedProperty)) return;
        window.SetValue(AttachedProperty, true);
        void Cap()
        {
            var area = AvailableArea(window);
            if (window.WindowStyle == WindowStyle.None || area.IsEmpty) return;
            if (double.IsInfinity(window.MaxWidth) || window.MaxWidth > area.Width) window.MaxWidth = Math.Max(window.MinWidth, area.Width);
            if (double.IsInfinity(window.MaxHeight) || window.MaxHeight > area.Height) window.MaxHeight = Math.Max(window.MinHeight, area.Height);
        }
        Cap();
        window.LocationChanged += (_, _) => { if (window.WindowState == WindowState.Normal) Cap(); };
    }

    /// <summary>Pulls a normal window that opened partly off screen back inside the work area.</summary>
    internal static void CompleteInitialLayout(Window window)
    {
        if (window.WindowState != WindowState.Normal || window.WindowStyle == WindowStyle.None) return;
        window.UpdateLayout();
        var current = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        if (!double.IsFinite(current.Left) || !double.IsFinite(current.Top) || current.Width <= 0 || current.Height <= 0) return;
        var fitted = FitNormalBounds(current, AvailableArea(window));
        if (fitted == current) return;
        if (fitted.Width < current.Width) { window.SizeToContent = SizeToContent.Manual; window.Width = fitted.Width; }
        if (fitted.Height < current.Height) { window.SizeToContent = SizeToContent.Manual; window.Height = fitted.Height; }
        window.Left = fitted.Left;
        window.Top = fitted.Top;
    }

    /// <summary>An owned dialog is moved back inside the work area after each move or resize.</summary>
    internal static void KeepModalVisible(Window window)
    {
        if (window.Owner is null || (bool)window.GetValue(ModalProperty)) return;
        window.SetValue(ModalProperty, true);
        void Keep(object? sender, EventArgs e)
        {
            if (window.WindowState != WindowState.Normal || window.ActualWidth <= 0) return;
            var current = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
            var fitted = FitNormalBounds(current, AvailableArea(window));
            if (fitted.Left != current.Left) window.Left = fitted.Left;
            if (fitted.Top != current.Top) window.Top = fitted.Top;
        }
        window.SizeChanged += (s, e) => Keep(s, e);
        window.ContentRendered += Keep;
    }
}
