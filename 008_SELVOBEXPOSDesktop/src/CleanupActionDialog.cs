/*
 * Confirms a data-cleanup action. It names the action and what it touches, shows the period it
 * covers (everything recorded before the moment the dialog opened), and enables the action only
 * after the user ticks the acknowledgment. The clear delegate receives that opening time in UTC;
 * after it succeeds the caller's reload runs and the dialog closes with DialogResult true.
 */
namespace SELVOBEX.POS.Desktop;

internal sealed class CleanupActionDialog : Window
{
    private readonly DateTime _openedAt = DateTime.UtcNow;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// period holds "#" where the opening time goes, e.g. "Eligible for the period: #".
    /// </summary>
    internal CleanupActionDialog(string title, string subject, string period, Func<DateTime, Task> clear, Action reloaded, string acknowledgment = "")
    {
        Title = title;
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new Thickness(18) };
        Content = body;
        body.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = subject, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        var until = BusinessTime(_openedAt);
        body.Children.Add(new TextBlock { Text = period.Replace("#", T("حتى ", "until ") + until, StringComparison.Ordinal), TextWrapping = TextWrapping.Wrap, Opacity = .8, Margin = new Thickness(0, 6, 0, 10) });
        var agree = new CheckBox
        {
            Content = new TextBlock { Text = acknowledgment.Length > 0 ? acknowledgment : T("أفهم أن هذا الإجراء لا يمكن التراجع عنه.", "I understand this action cannot be undone."), TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 0, 0, 10)
        };
        body.Children.Add(agree);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Error };
        body.Children.Add(error);
        var run = new Button { Content = T("تنفيذ", "Run"), MinWidth = 90, IsEnabled = false, Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = T("إلغاء", "Cancel"), MinWidth = 90, IsCancel = true };
        body.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { run, cancel } });
        agree.Checked += (_, _) => run.IsEnabled = true;
        agree.Unchecked += (_, _) => run.IsEnabled = false;
        run.Click += async (_, _) =>
        {
            run.IsEnabled = cancel.IsEnabled = false;
            try
            {
                await clear(_openedAt);
                reloaded();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                error.Text = UiLanguage.Pick(ex.Message);
                run.IsEnabled = agree.IsChecked == true;
                cancel.IsEnabled = true;
            }
        };
    }

    private static string BusinessTime(DateTime utc)
        => SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(utc).ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
}
