/*
 * Helpers for the single-instance mutex check and for switching from a working window back to
 * login.
 */
using System;
using System.Threading;
using System.Windows;

namespace SELVOBEX.POS.Desktop;

// Process-lifecycle and window-transition decisions.
internal static class ApplicationLifetime
{
    internal static bool TryOwn(Mutex mutex, TimeSpan timeout)
    {
        // The wait still acquires an abandoned mutex, so that case counts as owned.
        try { return mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    // Sets the new shutdown mode and main window BEFORE closing the previous
    // window, so closing it does not shut the application down.
    internal static void ReturnToLogin(Window previous, Window login)
    {
        var application = System.Windows.Application.Current;
        application.MainWindow = login;
        application.ShutdownMode = ShutdownMode.OnMainWindowClose;
        login.Show();
        previous.Close();
    }
}
