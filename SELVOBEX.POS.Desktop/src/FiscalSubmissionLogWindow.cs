/*
 * Hosts the submission log pane in a centered dialog, but only for a user holding the reports
 * permission. Without it the constructor throws UnauthorizedAccessException before building any
 * UI, so callers must handle that exception. The Close button is the cancel button, so Escape also
 * closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed class FiscalSubmissionLogWindow : Window
{
    internal FiscalSubmissionLogWindow()
    {
        // Submission evidence and returned authority responses may reveal business and
        // customer identifiers. It is deliberately kept behind the reports permission.
        if (!AppServices.Get<ICurrentUser>().HasPermission("reports.view"))
            throw new UnauthorizedAccessException();
        Title = UiLanguage.T("سجل إرسال الفواتير", "Invoice submission log");
        Width = 1080;
        Height = 730;
        MinWidth = 620;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(18) };
        Content = root;
        Button close = new()
        {
            Content = UiLanguage.T("إغلاق", "Close"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            IsCancel = true
        };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        // Added last, so the DockPanel fills all the space above the bottom-docked button with the
        // pane.
        root.Children.Add(new FiscalSubmissionLogPane());
    }
}
