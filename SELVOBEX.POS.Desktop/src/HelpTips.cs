/*
 * Class-wide help tips for buttons: when a button loads without a tooltip, the help text or the
 * accessible name set on it becomes its tooltip, and buttons with a tooltip also show it while
 * disabled, so a hidden reason (a missing permission, a closed shift) can be read.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SELVOBEX.POS.Desktop;

internal static class HelpTips
{
    private static bool _installed;

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not ButtonBase button) return;
            if (button.ToolTip is null)
            {
                var help = AutomationProperties.GetHelpText(button);
                if (string.IsNullOrWhiteSpace(help) && button.Content is not string { Length: > 2 })
                    help = AutomationProperties.GetName(button);
                if (!string.IsNullOrWhiteSpace(help)) button.ToolTip = help;
            }
            if (button.ToolTip is not null) ToolTipService.SetShowOnDisabled(button, true);
        }), true);
    }
}
