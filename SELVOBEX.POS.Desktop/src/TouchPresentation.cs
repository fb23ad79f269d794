/*
 * Switches touch presentation by storing the flag and copying it to NumericTouchInput.Enabled,
 * which decides whether LeaveEditor hides the system pane, then reapplies the current
 * InterfaceSettings.Size.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

internal static class TouchPresentation
{
    internal static bool Enabled { get; private set; }

    internal static void Apply(bool enabled)
    {
        Enabled = enabled;
        NumericTouchInput.Enabled = enabled;
        System.Windows.Application.Current.Resources["Navigation.ScrollVisibility"] = ScrollBarVisibility.Auto;
        InterfaceSettings.Apply(InterfaceSettings.Size, false);
    }
}
