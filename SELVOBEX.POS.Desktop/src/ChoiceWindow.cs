/*
 * A small modal question with one button per answer. AskAsync shows the message, marks the
 * default answer as the default button and returns the chosen value, or null when the window is
 * closed without a choice.
 */
namespace SELVOBEX.POS.Desktop;

internal sealed class ChoiceWindow : Window
{
    private object? _chosen;

    private ChoiceWindow(Window? owner, string title, string message, IEnumerable<(string Label, object Value, bool IsDefault)> options)
    {
        Owner = owner;
        Title = title;
        Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        FlowDirection = owner?.FlowDirection ?? FlowDirection.LeftToRight;
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) });
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, value, isDefault) in options)
        {
            var button = new Button { Content = label, MinWidth = 100, IsDefault = isDefault, Margin = new Thickness(6, 0, 0, 6) };
            button.Click += (_, _) => { _chosen = value; DialogResult = true; };
            buttons.Children.Add(button);
        }
        body.Children.Add(buttons);
        Content = body;
    }

    private static Task<object?> ShowAsync(Window? owner, string title, string message, IEnumerable<(string, object, bool)> options)
    {
        var window = new ChoiceWindow(owner, title, message, options);
        // Yielding first lets the caller's click handler finish before the dialog's own loop runs.
        return window.Dispatcher.InvokeAsync(() => window.ShowDialog() == true ? window._chosen : null).Task;
    }

    internal static async Task<T?> AskAsync<T>(Window? owner, string title, string message, (string Label, T Value)[] options, T defaultValue) where T : struct
        => await ShowAsync(owner, title, message, options.Select(x => (x.Label, (object)x.Value, x.Value.Equals(defaultValue)))) is T value ? value : null;

    internal static async Task<string?> AskAsync(Window? owner, string title, string message, (string Label, string Value)[] options, string defaultValue)
        => await ShowAsync(owner, title, message, options.Select(x => (x.Label, (object)x.Value, x.Value == defaultValue))) as string;
}
