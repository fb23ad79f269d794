/*
 * Keeps a toolbar button in step with the background sender's alert count and raises short pop-up
 * notices when new alerts are reported. Attach swaps the button's content for a bell icon and a
 * hidden count badge, then wires a permission-checked click that opens a modal window. It repaints
 * the button whenever the sender or the UI language raises Changed, always on the button's
 * dispatcher. It also returns its render function so a page can push its own count.
 * InstallNotifications subscribes once to the sender's Notified event and passes the newest alert
 * to Toast.Show, which places a timed popup over the active window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Persistent invoice-sending bell drawn over a toolbar button. Red = invoices need follow-up;
/// the number of affected invoices badges it. Clicking opens the follow-up screen. Invisible
/// while there are no alerts, unless phase 2 is active.
/// </summary>
internal static class FiscalBell
{
    /// <summary>
    /// Set once the alert toasts are wired, so they are wired only once.
    /// </summary>
    private static bool _toasts;
    /// <summary>
    /// Wires the bell into a management toolbar. Returns a delegate the page calls every time it
    /// (re)loads its alert list, so the bell and the page below it agree on the alert count.
    /// </summary>
    internal static Action<int, bool> Attach(Button button, bool darkHeader = false)
    {
        // A remote client has no invoices of its own to send. Collapsed (not disabled), so it
        // shows no bell.
        if (CentralClientRuntime.IsRemote)
        {
            button.Visibility = Visibility.Collapsed;
            // A do-nothing delegate lets callers invoke the returned value without first checking
            // whether the client is remote.
            return (_, _) => { };
        }
        var red = new SolidColorBrush(Color.FromRgb(211, 47, 47));
        VisualIcon icon = new() { Name = "FiscalBellIcon", Kind = "bell", Width = 20, Height = 20 };
        TextBlock count = new()
        {
            Name = "FiscalBellCount",
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The negative top and right margins push the badge past the grid's top-right corner. It
        // stays collapsed until Render sees at least one alert.
        Border badge = new()
        {
            Name = "FiscalBellBadge",
            Background = red,
            CornerRadius = new CornerRadius(9),
            MinWidth = 18,
            Height = 18,
            Padding = new Thickness(4, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -8, 0),
            Child = count,
            Visibility = Visibility.Collapsed
        };
        // The bell's own layout stays left-to-right in both languages, so the badge always
        // overhangs the same corner.
        button.Content = new Grid { FlowDirection = FlowDirection.LeftToRight, Children = { icon, badge } };
        button.Background = Brushes.Transparent;
        button.BorderBrush = Brushes.Transparent;
        // The button starts hidden; the Refresh call at the end of Attach decides whether it
        // appears.
        button.Visibility = Visibility.Collapsed;
        button.Click += (_, _) =>
        {
            // Users without the "reports.view" permission get no response from a click.
            if (!AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("reports.view")) return;
            if (!CentralClientRuntime.Supports("fiscal-log"))
                MessageBox.Show(Window.GetWindow(button), UiLanguage.T("حدّث الجهاز الرئيسي لعرض سجل الإرسال من الكاشير المرتبط.", "Update the primary to view the submission log on a connected cashier."));
            else
            {
                // The primary opens the monitor; a connected cashier opens the submission log.
                Window window = CentralClientRuntime.IsRemote ? new FiscalSubmissionLogWindow() : new FiscalMonitorWindow();
                window.Owner = Window.GetWindow(button);
                window.ShowDialog();
            }
        };

        // Negative counts are clamped to zero. For example, n = 150 badges "99+" while the tooltip
        // still says 150. With n = 0 and phaseTwo true, the bell shows in its resting colour with
        // no badge.
        void Render(int n, bool phaseTwo)
        {
            n = Math.Max(0, n);
            // On a dark page header the bell is white at rest; red while alerts are pending,
            // and light toolbars keep the primary colour at rest.
            button.Visibility = n > 0 || phaseTwo ? Visibility.Visible : Visibility.Collapsed;
            icon.Stroke = n > 0 ? red : darkHeader ? Brushes.White : (Brush)button.FindResource("PrimaryBrush");
            // The foreground copies the icon stroke, so any content that uses the foreground
            // matches the bell.
            button.Foreground = icon.Stroke;
            badge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            count.Text = n > 99 ? "99+" : n.ToString();
            button.ToolTip = UiLanguage.T("متابعة الفوترة الإلكترونية", "E-invoicing follow-up") + (n > 0 ? UiLanguage.T($" — {n} تنبيه يحتاج متابعة", $" — {n} alerts need attention") : "");
            System.Windows.Automation.AutomationProperties.SetName(button, (string)button.ToolTip!);
        }

        // Repaints from the sender's current alert count.
        void Refresh() => Render(FiscalBackgroundSender.AlertCount, AppSettingsCache.Mode == "Phase2");

        // Marshals the repaint onto the button's dispatcher.
        void Changed() => button.Dispatcher.BeginInvoke(new Action(Refresh));

        // Both subscriptions call Changed rather than Refresh, because the events may be raised
        // off the UI thread.
        FiscalBackgroundSender.Changed += Changed;
        // Re-render on a language switch too, so the tooltip follows the language.
        UiLanguage.Changed += Changed;
        // Unsubscribe on unload, or a closed page leaves its handler — and this button —
        // referenced forever.
        button.Unloaded += (_, _) => { FiscalBackgroundSender.Changed -= Changed; UiLanguage.Changed -= Changed; };
        button.Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps repeated Loaded events from stacking
            // duplicate subscriptions. Removing a handler that is not attached does nothing.
            FiscalBackgroundSender.Changed -= Changed; FiscalBackgroundSender.Changed += Changed;
            UiLanguage.Changed -= Changed; UiLanguage.Changed += Changed;
            Refresh();   // re-attaching the handler must not strand a state Changed fired for
        };
        // This first paint covers the period before Loaded fires.
        Refresh();
        // Returning Render rather than Refresh lets a page impose the count it loaded until the
        // next Changed event repaints from the sender.
        return Render;
    }

    /// New alerts arrive as one toast: the newest reason plus a count of the others.
    internal static void InstallNotifications()
    {
        // The static flag makes repeated calls return at once, so one batch never produces several
        // toasts.
        if (_toasts) return;   // wired once only
        _toasts = true;
        // The toast is marshalled onto the application dispatcher and is skipped when there is no
        // current Application. Each alert's Item1 is its severity and Item2 its reason. Three
        // alerts show the first one's reason plus " (+2 more)".
        FiscalBackgroundSender.Notified += (alerts) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // A single CRITICAL entry anywhere in the batch makes the whole toast urgent.
            bool critical = alerts.Any(x => x.Item1 == "CRITICAL");
            Toast.Show(
                UiLanguage.Pick(alerts[0].Item2) + (alerts.Count > 1 ? UiLanguage.T($" (+{alerts.Count - 1} تنبيه آخر)", $" (+{alerts.Count - 1} more)") : ""),
                urgent: critical);
        });
    }
}

/// <summary>In-app notification: a small pill near the bottom of the active window that closes
/// on click or after a few seconds.</summary>
internal static class Toast
{
    internal static void Show(string text, bool urgent = false)
    {
        // Shown over the active window, else the main window; nothing when it is not visible.
        Window? window = System.Windows.Application.Current?.Windows.Cast<Window>().FirstOrDefault(x => x.IsActive)
                         ?? System.Windows.Application.Current?.MainWindow;
        // With no active or visible window there is nowhere to anchor the popup, so the notice is
        // dropped.
        if (window is null || !window.IsVisible) return;
        Border toast = new()
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            MaxWidth = 460,
            // Red when urgent, otherwise the theme's primary dark brush.
            Background = urgent ? new SolidColorBrush(Color.FromRgb(183, 28, 28))
                                : (Brush)window.FindResource("PrimaryDarkBrush"),
            Child = new DockPanel
            {
                Children =
                {
                    new VisualIcon { Kind = urgent ? "warning" : "bell", Width = 20, Height = 20,
                        Stroke = Brushes.White, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top },
                    new TextBlock { Text = text, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap }
                }
            }
        };
        // The pill's direction follows the UI language.
        toast.FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        Popup popup = new()
        {
            Child = toast,
            AllowsTransparency = true,
            PlacementTarget = window,
            Placement = PlacementMode.Relative,
            StaysOpen = true
        };
        // Measuring at the 460 MaxWidth with unlimited height gives DesiredSize before the popup
        // opens, so it can be centred. In a 1000×700 window, a 400×60 toast gets horizontal offset
        // 300 and vertical offset 580, leaving it 60 above the bottom edge.
        toast.Measure(new Size(460, double.PositiveInfinity));
        popup.HorizontalOffset = (window.ActualWidth - toast.DesiredSize.Width) / 2;
        popup.VerticalOffset = window.ActualHeight - toast.DesiredSize.Height - 60;
        popup.IsOpen = true;
        // Click anywhere on it to dismiss ahead of the timeout; a message that nobody
        // reads expires on its own (urgent ones linger a few seconds longer).
        toast.MouseLeftButtonUp += (_, _) => popup.IsOpen = false;
        // The tick stops its own timer, so it closes the popup exactly once: after 9 seconds when
        // urgent, 6 otherwise.
        System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(urgent ? 9 : 6) };
        timer.Tick += (_, _) => { timer.Stop(); popup.IsOpen = false; };
        timer.Start();
    }
}
