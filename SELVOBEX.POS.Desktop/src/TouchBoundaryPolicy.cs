/*
 * Stops the whole window from bouncing when a touch pan reaches the end of a scrolling list:
 * Install marks every ManipulationBoundaryFeedback event handled, for all elements.
 */
using System.Windows;
using System.Windows.Input;

namespace SELVOBEX.POS.Desktop;

internal static class TouchBoundaryPolicy
{
    private static bool _installed;

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.ManipulationBoundaryFeedbackEvent,
            new EventHandler<ManipulationBoundaryFeedbackEventArgs>((_, e) => e.Handled = true), true);
    }
}
