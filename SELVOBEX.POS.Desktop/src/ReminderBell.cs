/*
 * The header bell: a button showing how many reminders are due, refreshed every minute while its
 * window is open and after the reminders window closes. A click opens RemindersWindow over the
 * owner. Each read and each opened window takes its own service scope. When the reminder service
 * is missing or fails, the bell stays without a count rather than interrupting the header.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Reminders;

namespace SELVOBEX.POS.Desktop;

internal sealed class ReminderBell : Button
{
    private readonly Window _owner;
    private readonly IServiceProvider? _provider;
    private readonly bool _canEdit;
    private readonly TextBlock _count = new() { FontWeight = FontWeights.Bold, Margin = new Thickness(4, 0, 0, 0), Foreground = Brushes.White };
    private readonly Border _badge;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _refreshing;

    internal ReminderBell(Window owner, IServiceProvider? provider, bool canEdit = true)
    {
        _owner = owner;
        _provider = provider;
        _canEdit = canEdit;
        Name = "ReminderBell";
        Padding = new Thickness(10, 4, 10, 4);
        VerticalAlignment = VerticalAlignment.Center;
        ToolTip = UiLanguage.T("التنبيهات والملاحظات", "Reminders and notes");
        _badge = new Border { CornerRadius = new CornerRadius(8), Background = Brushes.Firebrick, Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(4, 0, 0, 0), Child = _count, Visibility = Visibility.Collapsed };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = "🔔", FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(_badge);
        Content = content;
        Click += (_, _) => Open();
        _timer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) => { _timer.Start(); await RefreshAsync(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    internal async Task RefreshAsync()
    {
        if (_refreshing || _provider is null) return;
        _refreshing = true;
        try
        {
            using var scope = _provider.CreateScope();
            var due = await scope.ServiceProvider.GetRequiredService<IReminderService>().DueCountAsync();
            _count.Text = due > 99 ? "99+" : due.ToString(CultureInfo.InvariantCulture);
            _badge.Visibility = due > 0 ? Visibility.Visible : Visibility.Collapsed;
            ToolTip = due > 0 ? UiLanguage.T($"{due} تنبيه مستحق", $"{due} reminders due") : UiLanguage.T("التنبيهات والملاحظات", "Reminders and notes");
        }
        catch (Exception ex) { _badge.Visibility = Visibility.Collapsed; App.Log(ex); }
        finally { _refreshing = false; }
    }

    private async void Open()
    {
        if (_provider is null) return;
        try
        {
            using (var scope = _provider.CreateScope())
                new RemindersWindow(scope.ServiceProvider.GetRequiredService<IReminderService>(), _canEdit) { Owner = _owner }.ShowDialog();
            await RefreshAsync();
        }
        catch (Exception ex) { MessageBox.Show(_owner, UiLanguage.Pick(ex.Message)); }
    }
}
