/*
 * Shows a modal window of 18 fixed color swatches in six columns, with light ones for backgrounds
 * and darker ones otherwise, and a preview strip that follows the last click. Clicking a swatch
 * stores its hex string in SelectedColor. Apply closes with a true dialog result, and Cancel or
 * Escape closes without one.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// A simple color chooser: plain swatches, no color codes.
/// </summary>
internal sealed class ThemeColorWindow : Window
{
    /// <summary>
    /// Set on every swatch click, before Apply, so it reflects the user's choice only when the
    /// dialog returned true.
    /// </summary>
    internal string SelectedColor { get; private set; }

    /// <summary>
    /// current must be a string BrushConverter can parse, since the preview brush is built from it.
    /// </summary>
    internal ThemeColorWindow(string current, bool background)
    {
        SelectedColor = current;
        Title = UiLanguage.T("اختيار اللون", "Choose a color");
        Width = 440;
        Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("اضغط اللون المناسب، ثم اختر تطبيق.", "Select a color, then choose Apply."),
            TextWrapping = TextWrapping.Wrap
        });

        // Live preview of the chosen color above the swatch board.
        var preview = new Border { Height = 44, CornerRadius = new CornerRadius(8), Margin = new Thickness(4, 12, 4, 12), Background = (Brush)new BrushConverter().ConvertFromString(current)! };
        AppThemeMode.SetKeepLight(preview, true);
        panel.Children.Add(preview);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6 };
        AppThemeMode.SetKeepLight(grid, true);
        panel.Children.Add(grid);
        var plain = background
            ? new[] { "#FFFFFF", "#F4F7F6", "#EFF6FF", "#F5F3FF", "#FFF7ED", "#FFF1F2",
                      "#F1F5F9", "#F0FDF4", "#FEFCE8", "#F0FDFA", "#FAF5FF", "#FFF7F7",
                      "#E2E8F0", "#DDEBE5", "#DBEAFE", "#EDE9FE", "#FFEDD5", "#FCE7F3" }
            : new[] { "#166B5B", "#2563EB", "#7C3AED", "#C2410C", "#BE123C", "#475569",
                      "#0E4D42", "#1E3A8A", "#4C1D95", "#7C2D12", "#881337", "#1E293B",
                      "#047857", "#0369A1", "#6D28D9", "#A16207", "#9F1239", "#111827" };
        // Names repeat every six entries, so with six columns each column shares one hue name
        // across its three rows.
        var names = UiLanguage.English
            ? new[] { "Green", "Blue", "Purple", "Orange", "Rose", "Gray" }
            : new[] { "أخضر", "أزرق", "بنفسجي", "برتقالي", "وردي", "رمادي" };
        for (var i = 0; i < plain.Length; i++)
        {
            // Copied per iteration so each click handler keeps its own color; capturing i would
            // read plain.Length at click time and fail.
            var color = plain[i];
            var swatch = new Button
            {
                Width = 48, Height = 42, MinHeight = 0, MinWidth = 0, Padding = new Thickness(0),
                Margin = new Thickness(4),
                Background = (Brush)new BrushConverter().ConvertFromString(color)!,
                ToolTip = background ? UiLanguage.T("خلفية ", "Background ") + names[i % 6] : names[i % 6],
                BorderBrush = Brushes.SlateGray, BorderThickness = new Thickness(1)
            };
            // Gives screen readers the same color name the tooltip shows.
            AutomationProperties.SetName(swatch, swatch.ToolTip!.ToString());
            // The preview reuses the swatch's brush, so it shows exactly the clicked color.
            swatch.Click += (_, _) => { SelectedColor = color; preview.Background = swatch.Background; };
            grid.Children.Add(swatch);
        }

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(actions);
        var ok = new Button { Content = UiLanguage.T("تطبيق اللون", "Apply color"), IsDefault = true };
        // Setting DialogResult also closes the window; IsDefault lets Enter trigger it.
        ok.Click += (_, _) => { DialogResult = true; };
        actions.Children.Add(ok);
        // IsCancel closes the window on Escape or click and leaves DialogResult false.
        actions.Children.Add(new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true });
    }
}
