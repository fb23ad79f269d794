/*
 * Hides a window's content, fully transparent and click-through, until Reveal is called. A
 * two-second fallback timer starts on Loaded and reveals the content anyway. The state lives in an
 * attached property, so Reveal and HiddenContent act only on windows that went through
 * HideUntilReady.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SELVOBEX.POS.Desktop;

internal static class WindowReveal
{
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("RevealState", typeof(Hidden), typeof(WindowReveal));

    internal static void HideUntilReady(Window window)
    {
        // If the content isn't a UIElement, no state is stored, and later Reveal calls do nothing.
        if (window.Content is not UIElement content) return;
        content.Opacity = 0;
        content.IsHitTestVisible = false;
        var fallback = new DispatcherTimer(DispatcherPriority.Normal, window.Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        fallback.Tick += (_, _) => Reveal(window);
        window.SetValue(StateProperty, new Hidden(content, fallback));
        // The timer starts at Loaded, not at construction, so the two seconds count from when the
        // window is loaded.
        window.Loaded += (_, _) => fallback.Start();
        window.Closed += (_, _) => fallback.Stop();
    }

    internal static void Reveal(Window window)
    {
        // The state is never cleared, so repeated Reveal calls just restop the timer and reset the
        // same values.
        if (window.GetValue(StateProperty) is not Hidden hidden) return;
        hidden.Fallback.Stop();
        hidden.Content.Opacity = 1;
        hidden.Content.IsHitTestVisible = true;
    }

    internal static UIElement? HiddenContent(Window window) =>
        (window.GetValue(StateProperty) as Hidden)?.Content;

    private sealed record Hidden(UIElement Content, DispatcherTimer Fallback);
}
