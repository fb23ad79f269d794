/*
 * Decides once, after sign-in, whether the current user's session is subject to device checks, and
 * if so keeps a 30-second DispatcherTimer that runs RenewAsync on the UI thread. Stop resets every
 * field and bumps a generation counter. StartAsync captures that counter before awaiting the
 * account read and gives up if it has changed, so a Stop or a newer Start during the read always
 * wins.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal static partial class EmployeeDeviceSessionMonitor
{
    private static DispatcherTimer? _timer;
    private static Guid? _user;
    private static bool _reading;
    private static int _generation;

    internal static bool Enabled { get; private set; }

    internal static async Task StartAsync()
    {
        Stop();
        var generation = _generation;
        var user = AppServices.Get<ICurrentUser>();
        if (user.UserId is not { } id) return;
        if (CentralClientRuntime.IsRemote && !CentralClientRuntime.Supports("employee-accounts-v1"))
            return;
        try
        {
            using var scope = AppServices.Provider.CreateScope();
            var values = await scope.ServiceProvider.GetRequiredService<IEmployeeAccountContext>().ReadAsync(id);
            // Only the exact string "true" turns monitoring on; a missing key, any other value, a
            // changed user or a stale generation all leave Enabled false.
            if (generation != _generation || user.UserId != id ||
                !values.TryGetValue("employeeDevices", out var enabled) || enabled != "true") return;
        }
        catch (UnauthorizedAccessException) { return; }
        catch (Exception exception) { App.Log(exception); return; }
        Enabled = true;
        _user = id;
        if (App.IsVisualCheck) return;
        _timer = new() { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += async (_, _) => await RenewAsync();
        _timer.Start();
    }

    internal static void Stop()
    {
        _generation++;
        _timer?.Stop();
        _timer = null;
        _user = null;
        Enabled = false;
    }
}
