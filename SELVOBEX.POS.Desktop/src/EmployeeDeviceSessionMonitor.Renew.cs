/*
 * The monitor's 30-second renewal. Reading the employee's account context checks the selling
 * lease on this device and extends it; a refused read means the employee signed in elsewhere or
 * lost the device, so the session is closed and the login window is shown again.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal static partial class EmployeeDeviceSessionMonitor
{
    private static async Task RenewAsync()
    {
        // One read at a time; a tick during a slow read is skipped.
        if (_reading || _user is not { } id) return;
        var generation = _generation;
        _reading = true;
        try
        {
            using var scope = AppServices.Provider.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IEmployeeAccountContext>().ReadAsync(id);
        }
        catch (UnauthorizedAccessException ex)
        {
            // A Stop or a new sign-in during the read wins over this stale result.
            if (generation != _generation) return;
            Stop();
            var main = System.Windows.Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            System.Windows.MessageBox.Show(UiLanguage.Pick(ex.Message), "SELVOBEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            try { AppServices.Get<IAuthenticationService>().SignOut(); }
            catch (Exception signOut) { App.Log(signOut); }
            if (main is not null) ApplicationLifetime.ReturnToLogin(main, AppServices.Provider.GetRequiredService<LoginWindow>());
        }
        // Other failures (a locked database, a network blip on a connected cashier) keep the
        // session; the next tick tries again.
        catch (Exception ex) { App.Log(ex); }
        finally { _reading = false; }
    }
}
