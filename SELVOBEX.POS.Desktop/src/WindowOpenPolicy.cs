/*
 * Gives every WPF window the theme background, keeps the window's composition surface the same
 * colour as an opaque solid background, and turns off the DWM open transition once per window.
 * Install registers class handlers for SizeChanged and Loaded, including already-handled events,
 * and both call Prepare. Prepare can therefore run many times for one window. The attached
 * Prepared flag limits the one-time steps to the first call that has a window handle. The Waiting
 * flag makes sure only one SourceInitialized retry is hooked while no handle exists yet.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal static class WindowOpenPolicy
{
    /// <summary>
    /// Set once the one-time steps (modal bounds, DWM attribute) have run for a window.
    /// </summary>
    private static readonly DependencyProperty PreparedProperty =
        DependencyProperty.RegisterAttached("Prepared", typeof(bool), typeof(WindowOpenPolicy), new PropertyMetadata(false));
    /// <summary>
    /// Set while a SourceInitialized retry is hooked, so repeated calls before the handle exists
    /// don't stack handlers.
    /// </summary>
    private static readonly DependencyProperty WaitingProperty =
        DependencyProperty.RegisterAttached("Waiting", typeof(bool), typeof(WindowOpenPolicy), new PropertyMetadata(false));

    internal static void Install()
    {
        // Window resources are usable from construction onward. A tracked,
        // non-null Control.Background therefore wins over theme changes, while
        // app-owned windows that dress themselves late receive the theme first.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((sender, _) => { if (sender is Window window) Prepare(window); }), true);
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, args) =>
            {
                // Loaded also arrives from child elements routed through the window; only the
                // window's own Loaded triggers Prepare.
                if (sender is Window window && ReferenceEquals(args.OriginalSource, window))
                    Prepare(window);
            }), true);
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private static void Prepare(Window window)
    {
        // The theme reference is applied only when the window has no local Background, so an
        // explicitly set background always wins.
        if (window.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
            window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");

        var hwnd = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized there is no HWND, so the composition and DWM steps are deferred
        // until the handle exists.
        if (hwnd == IntPtr.Zero)
        {
            if (!(bool)window.GetValue(WaitingProperty))
            {
                window.SetValue(WaitingProperty, true);
                window.SourceInitialized += (_, _) => Prepare(window);
            }
            return;
        }
        // Transparent windows need their host surface to stay transparent.
        // Opaque SELVOBEX windows should share one background-owned frame surface.
        if (!window.AllowsTransparency &&
            window.Background is SolidColorBrush background &&
            HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } compositionTarget &&
            compositionTarget.BackgroundColor != background.Color)
            compositionTarget.BackgroundColor = background.Color;
        // The colour sync above runs on every call so later background changes reach the surface;
        // only the steps below are one-time.
        if ((bool)window.GetValue(PreparedProperty)) return;
        window.SetValue(PreparedProperty, true);
        WindowBoundsPolicy.KeepModalVisible(window);
        var disableTransitions = 1;
        try
        {
            // A failed HRESULT is ignored, and a missing dwmapi or entry point is caught; in both
            // cases the window keeps its default transitions.
            DwmSetWindowAttribute(hwnd, 3 /*DWMWA_TRANSITIONS_FORCEDISABLED*/, ref disableTransitions, sizeof(int));
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
