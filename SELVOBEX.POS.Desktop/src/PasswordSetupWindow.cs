/*
 * Builds, in code, a dialog that asks for a new password twice and, when both entries match, asks
 * the authentication service to change the user's password from the old one passed in. On success
 * it stores the new password in NewPassword and sets DialogResult to true, which closes a window
 * opened with ShowDialog. Any failure, whether a mismatch or an exception from the service, puts
 * the exception message in the text block below the button and leaves the dialog open for another
 * try.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Authentication;

namespace SELVOBEX.POS.Desktop;

internal sealed class PasswordSetupWindow : Window
{
    /// <summary>
    /// Stays empty unless the change succeeded, so callers should read it only after the dialog
    /// returns true.
    /// </summary>
    internal string NewPassword { get; private set; } = "";

    internal PasswordSetupWindow(IAuthenticationService authentication, string user, string oldPassword)
    {
        Title = UiLanguage.T("تغيير كلمة المرور الأولية", "Change initial password");
        Width = 500;
        Height = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = panel;

        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "اختر كلمة مرور جديدة؛ أرقام أو أحرف بالطول الذي يناسبك",
                "Choose a new password: digits or letters, with your preferred length"),
            TextWrapping = TextWrapping.Wrap
        });
        var first = new PasswordBox();
        var second = new PasswordBox();
        panel.Children.Add(first);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("تأكيد كلمة المرور", "Confirm password") });
        panel.Children.Add(second);

        var save = new Button { Content = UiLanguage.T("حفظ ومتابعة", "Save and continue") };
        panel.Children.Add(save);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);

        save.Click += async (_, _) =>
        {
            // Disabling the button stops a second click from starting another change while the
            // await is pending; the finally block turns it back on whether the attempt failed or
            // succeeded.
            save.IsEnabled = false;
            try
            {
                // A mismatch throws so that it reaches the same catch that shows service errors.
                // The dialog checks nothing else, such as emptiness or length.
                if (first.Password != second.Password)
                    throw new ArgumentException(UiLanguage.T("كلمتا المرور لا تتطابقان", "Passwords do not match"));
                await authentication.ChangeOwnPasswordAsync(user, oldPassword, first.Password);
                NewPassword = first.Password;
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
            finally { save.IsEnabled = true; }
        };
    }
}
