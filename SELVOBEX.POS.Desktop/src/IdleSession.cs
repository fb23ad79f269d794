/*
 * Signs a user out after a period without input. StartAsync runs after each sign-in: it reads
 * Security.IdleMinutes (0 or missing turns the timeout off) and starts a timer; every protected
 * window resets the clock on key, mouse, touch or stylus input. When the time runs out, a fresh
 * login window becomes the main window with the inactivity notice, the other windows are closed
 * with ClosingExpiredSession set (so they keep drafts instead of asking), and the user is signed
 * out once they have all closed. HasClosingWindows stays true until then, and login waits for it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal static class IdleSession
{
    internal const string SettingKey = "Security.IdleMinutes";
    private static DispatcherTimer? _timer;
    private static TimeSpan _timeout;
    private static DateTime _lastInputUtc = DateTime.UtcNow;
    private static readonly HashSet<Window> _closing = [];

    /// <summary>True only while the expiry is closing windows, so their Closing handlers skip prompts.</summary>
    internal static bool ClosingExpiredSession { get; private set; }

    /// <summary>True while windows of an expired session are still open.</summary>
    internal static bool HasClosingWindows => _closing.Count > 0;

    internal static string? UserName { get; private set; }

    private static readonly DependencyProperty ProtectedProperty = DependencyProperty.RegisterAttached(
        "Protected", typeof(bool), typeof(IdleSession), new PropertyMetadata(false));

    internal static void ProtectWindow(Window window)
    {
        if ((bool)window.GetValue(ProtectedProperty)) return;
        window.SetValue(ProtectedProperty, true);
        window.PreviewKeyDown += (_, _) => Touch();
        window.PreviewMouseDown += (_, _) => Touch();
        window.PreviewMouseWheel += (_, _) => Touch();
        window.PreviewTouchDown += (_, _) => Touch();
        window.PreviewStylusDown += (_, _) => Touch();
    }

    private static void Touch() => _lastInputUtc = DateTime.UtcNow;

    internal static async Task StartAsync(string userName)
    {
        _timer?.Stop();
        _timer = null;
        UserName = userName;
        Touch();
        var settings = AppServices.Provider?.GetService<IApplicationSettingsService>();
        var text = settings is null ? "" : await settings.GetAsync(SettingKey);
        _timeout = int.TryParse(text, out var minutes) && minutes > 0 ? TimeSpan.FromMinutes(Math.Min(minutes, 24 * 60)) : TimeSpan.Zero;
        if (_timeout == TimeSpan.Zero || App.IsVisualCheck) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _timer.Tick += (_, _) => { if (DateTime.UtcNow - _lastInputUtc >= _timeout) Expire(); };
        _timer.Start();
    }

    internal static void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    private static void Expire()
    {
        Stop();
        if (HasClosingWindows || System.Windows.Application.Current is not { } app) return;
        var open = app.Windows.Cast<Window>().Where(x => x is not LoginWindow).ToList();
        if (open.Count == 0) return;
        var login = AppServices.Get<LoginWindow>();
        app.MainWindow = login;
        login.Show();
        login.ShowIdleExpiryNotice();
        foreach (var window in open)
        {
            _closing.Add(window);
            window.Closed += (_, _) =>
            {
                _closing.Remove(window);
                if (_closing.Count == 0) SignOut();
            };
        }
        ClosingExpiredSession = true;
        try
        {
            // Owned dialogs close before their owners, so a modal dialog returns before its owner goes.
            foreach (var window in open.OrderByDescending(Depth)) window.Close();
        }
        finally { ClosingExpiredSession = false; }
    }

    private static int Depth(Window window)
    {
        int depth = 0;
        for (var owner = window.Owner; owner is not null; owner = owner.Owner) depth++;
        return depth;
    }

    private static void SignOut()
    {
        try { AppServices.Provider?.GetService<IAuthenticationService>()?.SignOut(); }
        catch (Exception ex) { App.Log(ex); }
    }
}
