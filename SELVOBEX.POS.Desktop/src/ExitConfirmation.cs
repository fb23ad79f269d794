/*
 * Asks for a Yes/No confirmation, defaulting to No, whenever a window receives the system close
 * command, and swallows the command unless the answer is Yes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SELVOBEX.POS.Desktop;

internal static class ExitConfirmation
{
    private const int WmSysCommand = 0x0112;
    private const int ScClose = 0xF060;

    internal static void Attach(Window window)
    {
        // The hook is added on SourceInitialized because the window's HwndSource exists only from
        // then on.
        window.SourceInitialized += (_, _) =>
        {
            if (App.IsVisualCheck || PresentationSource.FromVisual(window) is not HwndSource source) return;
            source.AddHook(Hook);
        };

        IntPtr Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // The low four bits of wParam are masked off, as Windows requires for system commands;
            // setting handled stops the close.
            if (msg == WmSysCommand && (wParam.ToInt64() & 0xFFF0) == ScClose && !Confirmed(window))
                handled = true;
            return IntPtr.Zero;
        }
    }

    internal static bool Confirmed(Window owner) =>
        MessageBox.Show(owner, UiLanguage.T("هل تريد إغلاق البرنامج؟", "Do you want to close the program?"),
            UiLanguage.T("إغلاق البرنامج", "Close the program"), MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;
}
