/*
 * Runs the sign-in screen. The constructor prepares the optional remote-till and company controls,
 * then loads the user list once the window has loaded; sign-in stays disabled until that load
 * succeeds. A successful sign-in opens the shell window chosen for the mode, makes it the
 * application's main window and closes this one. The fields `_ready` and `_loadingUsers` gate the
 * event handlers against early or overlapping calls, and the on-screen keypad edits the password
 * box directly.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Authentication;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Licensing.Companies;

namespace SELVOBEX.POS.Desktop;

public partial class LoginWindow : Window
{
    private readonly IAuthenticationService _authentication;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Becomes true only after a successful user load, and turns false again at the start of each
    /// reload; sign-in, company switching and error clearing all check it.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Remembered so the inactivity notice can be shown again after `LoadUsersAsync` clears the
    /// error text.
    /// </summary>
    private bool _idleExpired;
    /// <summary>
    /// Guards against overlapping loads, because the Loaded handler and the retry button can both
    /// start one.
    /// </summary>
    private bool _loadingUsers;

    public LoginWindow(IAuthenticationService authentication, IServiceProvider services)
    {
        InitializeComponent();
        _authentication = authentication;
        _services = services;
        // With no signed-in user, restore the presentation settings before sign-in.
        if (services.GetService<SELVOBEX.POS.Application.Abstractions.ICurrentUser>()?.UserId is null)
        {
            ThemeSettings.Load();
            MoneyTypography.Load();
            InterfaceSettings.Load();
        }
        if (CentralClientRuntime.IsRemote)
        {
            RemoteConnectionTools.Visibility = Visibility.Visible;
            // Shows the company name and the endpoint on two lines.
            RemoteConnectionName.Text = CentralClientRuntime.Profile.Invitation.CompanyName + "\n" + CentralClientRuntime.Profile.Invitation.Endpoint;
            RetryConnectionButton.Content = UiLanguage.T("إعادة الاتصال", "Retry connection");
            RepairConnectionButton.Content = UiLanguage.T("إعدادات الربط", "Connection settings");
        }
        var catalog = CompanyRuntime.Catalog;
        if (catalog is not null && CompanyRuntime.Active is { } active)
        {
            var companies = catalog.Read();
            Title += " — " + active.Name;
            CompanyLabel.Text = UiLanguage.T("المنشأة", "Company");
            CompanyBox.ItemsSource = companies;
            CompanyBox.SelectedValuePath = nameof(CompanyProfile.Id);
            CompanyBox.SelectedValue = active.Id;
            // The company picker appears only when there is more than one company, and the
            // default-company checkbox follows the same visibility.
            CompanyLabel.Visibility = CompanyBox.Visibility =
                companies.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            DefaultCompanyCheck.Content = UiLanguage.T("فتح هذه المنشأة افتراضيًا", "Open this company by default");
            DefaultCompanyCheck.Visibility = CompanyBox.Visibility;
            // Matches the guard in `DefaultCompany_Click`: only an initialized, non-archived
            // company can become the default.
            DefaultCompanyCheck.IsEnabled = active.Initialized && !active.Archived;
            DefaultCompanyCheck.ToolTip = UiLanguage.T(
                "اختر منشأة نشطة مكتملة التجهيز. لا يغيّر هذا الاختيار التفعيل أو صلاحيات الدخول.",
                "Choose an active, initialized company. This preference does not change activation or login permissions.");
            // Ticked when the stored default is the active company, so it reflects the saved state
            // rather than a choice made in this session.
            DefaultCompanyCheck.IsChecked =
                LoginPreferences.DefaultCompany(catalog.InstallationRoot) == active.Id;
        }
        // Stays disabled until `LoadUsersAsync` finds at least one user.
        LoginButton.IsEnabled = false;
        Loaded += async (_, _) => await LoadUsersAsync();
    }

    private async Task LoadUsersAsync()
    {
        if (_loadingUsers)
        {
            return;
        }
        _loadingUsers = true;
        _ready = false;
        ErrorText.Text = "";
        // The finally block re-enables only the retry and repair buttons; the sign-in button is
        // re-enabled only on a successful load that returns names.
        LoginButton.IsEnabled = RetryConnectionButton.IsEnabled = RepairConnectionButton.IsEnabled = false;
        // Limit the window to the real work area.
        MaxHeight = SystemParameters.WorkArea.Height;
        try
        {
            try
            {
                var names = await _services.GetRequiredService<SELVOBEX.POS.Application.Abstractions.IUserStore>().GetLoginNamesAsync();
                UserNameBox.ItemsSource = names;
                var remembered = LoginPreferences.LastUser(BackupManager.Root);
                // The remembered user is matched case-insensitively; if there is no match and
                // exactly one user exists, that user is preselected instead. Setting the selection
                // raises `UserName_Changed`, which clears the password box.
                if (names.FirstOrDefault(x => string.Equals(x, remembered, StringComparison.OrdinalIgnoreCase)) is { } previous)
                {
                    UserNameBox.SelectedItem = previous;
                }
                else if (names.Count == 1)
                {
                    UserNameBox.SelectedIndex = 0;
                }
                var takeoverHandoff = Path.Combine(BackupManager.Root, "remembered-login.bin");
                // Deletion errors are ignored so they cannot block the user list from loading.
                try { if (File.Exists(takeoverHandoff)) { File.Delete(takeoverHandoff); } } catch (IOException) { } catch (UnauthorizedAccessException) { }

                _ready = true;
                LoginButton.IsEnabled = names.Count > 0;
                if (_idleExpired)
                {
                    // The load cleared the error text at its start, so a pending inactivity notice
                    // is written again here.
                    ShowIdleExpiryNotice();
                }
                if (names.Count == 0)
                {
                    ErrorText.Text = UiLanguage.T("لا توجد حسابات نشطة. راجع مسؤول النظام.",
                        "No active accounts. Contact the administrator.");
                }

                if (UserNameBox.SelectedItem is not null)
                {
                    PasswordInput.Focus();
                }
                else
                {
                    UserNameBox.Focus();
                }
            }
            catch (Exception ex)
            {
                // For a remote till, the exception is turned into a message by the pairing
                // workflow; otherwise its own message is shown.
                ErrorText.Text = UiLanguage.T("تعذر تحميل المستخدمين: ",
                    "Could not load users: ") + (CentralClientRuntime.IsRemote ? CentralPairingWorkflow.Error(ex) : ex.Message);
            }
        }
        finally
        {
            _loadingUsers = false;
            RetryConnectionButton.IsEnabled = RepairConnectionButton.IsEnabled = true;
        }
    }

    private async void RetryConnection_Click(object sender, RoutedEventArgs e) => await LoadUsersAsync();

    private void RepairConnection_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a load is running; if the connection dialog confirms, the current company
        // is restarted.
        if (!_loadingUsers && new CentralConnectWindow { Owner = this }.ShowDialog() == true)
        {
            CompanyRuntime.RestartCurrent();
        }
    }

    /// <summary>
    /// An empty string when nothing is selected; `SignInAsync` treats that as no user chosen.
    /// </summary>
    private string SelectedUser => UserNameBox.SelectedItem as string ?? "";
    private void DefaultCompany_Click(object sender, RoutedEventArgs e)
    {
        if (CompanyRuntime.Catalog is not { } catalog || CompanyRuntime.Active is not { Initialized: true, Archived: false } active)
        {
            return;
        }

        try
        {
            LoginPreferences.SetDefaultCompany(
                catalog.InstallationRoot,
                DefaultCompanyCheck.IsChecked == true ? active.Id : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If saving fails, the checkbox reverts to what is actually stored, so it never shows
            // an unsaved choice.
            DefaultCompanyCheck.IsChecked =
                LoginPreferences.DefaultCompany(catalog.InstallationRoot) == active.Id;
            ErrorText.Text = UiLanguage.T("تعذر حفظ اختيار المنشأة.",
                "Unable to save company preference.");
        }
    }

    private async void Company_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns early before the first load completes, and also when the target is already
        // active. Setting the selection in the constructor, or reverting it in the catch below,
        // therefore causes no restart.
        if (!_ready || CompanyBox.SelectedValue is not Guid target ||
            CompanyRuntime.Active?.Id == target)
        {
            return;
        }

        CompanyBox.IsEnabled = false;
        LoginButton.IsEnabled = false;
        try
        {
            using var scope = _services.CreateScope();
            var admin = new SELVOBEX.POS.Persistence.Services.WorkstationAdministration(
                scope.ServiceProvider.GetRequiredService<SELVOBEX.POS.Persistence.PosDbContext>(),
                scope.ServiceProvider.GetService<SELVOBEX.POS.Licensing.Services.ILicenseService>());
            // When the cashier service is not hosting, the persistence layer must first allow the
            // switch; any exception it throws aborts the switch and is shown below.
            if (!CashierServiceControl.Hosting)
            {
                await admin.RequireCompanySwitchAsync();
            }
            // The password is cleared and the session ended before restarting into the target
            // company. On success the controls stay disabled.
            PasswordInput.Clear();
            _authentication.SignOut();
            CompanyRuntime.Restart(target);
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            // Putting the selection back on the active company fires this handler again, but the
            // same-company check returns at once.
            CompanyBox.SelectedValue = CompanyRuntime.Active?.Id;
            CompanyBox.IsEnabled = true;
            LoginButton.IsEnabled = true;
        }
    }

    private void UserName_Changed(object sender, SelectionChangedEventArgs e)
    {
        // `UserNameBox` is declared before `PasswordInput` in the markup, so its selection event
        // can fire before the password box exists.
        if (PasswordInput is null)
        {
            return;
        }
        PasswordInput.Clear();
        if (_ready)
        {
            ErrorText.Text = "";
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await SignInAsync();

    private async void PasswordInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            await SignInAsync();
        }
    }

    internal void ShowIdleExpiryNotice()
    {
        _idleExpired = true;
        ErrorText.Text = UiLanguage.T(
            "انتهت الجلسة بسبب السكون. سجّل الدخول من جديد.",
            "Your session expired due to inactivity. Sign in again.");
    }

    private async Task SignInAsync()
    {
        // Both the Enter key and the button call this method, so the disabled button also blocks
        // Enter while a sign-in is running.
        if (!_ready || !LoginButton.IsEnabled)
        {
            return;
        }

        if (IdleSession.HasClosingWindows)
        {
            ErrorText.Text = UiLanguage.T(
                "انتظر انتهاء العملية السابقة ثم سجّل الدخول.",
                "Wait for the previous operation to finish, then sign in.");
            return;
        }

        LoginButton.IsEnabled = false;
        CompanyBox.IsEnabled = false;
        ErrorText.Text = string.Empty;
        try
        {
            // The finally block re-enables the buttons after this early return as well as after a
            // failed attempt.
            if (SelectedUser.Length == 0)
            {
                ErrorText.Text = UiLanguage.T("اختر المستخدم أولًا", "Choose a user first");
                return;
            }

            var result = await _authentication.SignInAsync(SelectedUser, PasswordInput.Password);
            if (!result.Succeeded)
            {
                ErrorText.Text = result.Error;
                return;
            }

            if (result.MustChangePassword)
            {
                // The dialog receives the password that was just verified.
                var setupDialog = new PasswordSetupWindow(_authentication, SelectedUser, PasswordInput.Password)
                {
                    Owner = this
                };
                if (setupDialog.ShowDialog() != true)
                {
                    // The session was authenticated only for this mandatory
                    // prerequisite. Do not leave it active after abandoning it.
                    _authentication.SignOut();
                    ErrorText.Text = UiLanguage.T(
                        "غيّر كلمة المرور قبل متابعة الدخول",
                        "Change the initial password before continuing");
                    return;
                }

                // After a successful change, the password box holds the new password.
                PasswordInput.Password = setupDialog.NewPassword;
            }

            if (CentralClientRuntime.IsRemote)
            {
                // For a remote till, the central client is told about the sign-in before the trial
                // presentation is installed and refreshed.
                await CentralClientRuntime.SignedInAsync();
                TrialPresentation.Install();
            }
            TrialPresentation.Refresh();
            // If the idle session cannot start, the user is signed out before the exception
            // reaches the outer catch, where its message is shown.
            try { await IdleSession.StartAsync(SelectedUser); }
            catch { _authentication.SignOut(); throw; }
            // Reload the presentation settings for the signed-in user.
            ThemeSettings.Load();
            MoneyTypography.Load();
            InterfaceSettings.Load();
            // A remote till opens the central cashier window. Otherwise a read-only trial opens
            // the archive window, and anything else opens `MainWindow` from the service provider.
            var shell = CentralClientRuntime.IsRemote
                ? (Window)new CentralCashierWindow(CentralClientRuntime.Client!.Session!)
                : TrialPresentation.ReadOnly
                    ? new TrialArchiveWindow()
                    : _services.GetRequiredService<MainWindow>();
            // Making the shell the main window before this window closes means closing the login
            // window does not shut the application down.
            System.Windows.Application.Current.MainWindow = shell;
            // Closing the new main window ends the application.
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            shell.Show();
            try
            {
                // The user is remembered only after the shell is shown, so a failed sign-in never
                // changes the stored user.
                LoginPreferences.RememberUser(BackupManager.Root, SelectedUser);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Convenience preference only; never interrupt a verified sign-in.
                Trace.WriteLine("Could not save last user preference");
            }
            PasswordInput.Clear();
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
            CompanyBox.IsEnabled = true;
        }
    }

    private void PasswordHelp_Click(object sender, RoutedEventArgs e)
    {
        if (CentralClientRuntime.IsRemote)
        {
            // On a remote till, recovery is not offered here; a message is shown instead.
            MessageBox.Show(this, UiLanguage.T("تُدار استعادة كلمة المرور من مسؤول الجهاز الرئيسي.", "Ask the primary cashier administrator to recover your password."));
            return;
        }
        // The dialog starts with the current selection, which may be empty.
        var dialog = new PasswordRecoveryWindow(SelectedUser)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.ResetUser))
        {
            // Selecting the reset user triggers `UserName_Changed`, which clears the password and,
            // once loading has finished, the error text.
            UserNameBox.SelectedItem = dialog.ResetUser;
            PasswordInput.Clear();
            // Restore keyboard entry as soon as the recovery dialog returns.
            PasswordInput.Focus();
        }
    }

    // The login panel scales down only when it does not fit.
    private void LoginBody_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skipped before the scroll viewer has a height; `Keypad_Changed` calls this method with
        // null arguments, which it never reads.
        if (LoginBody is not { } body || LoginScroll.ActualHeight <= 0)
        {
            return;
        }
        // The transform is reset first so that measuring gives the panel's unscaled height.
        body.LayoutTransform = System.Windows.Media.Transform.Identity;
        // Measured with unlimited height and at least 200 wide, so the full natural height is
        // known.
        body.Measure(new Size(Math.Max(200, LoginScroll.ActualWidth), double.PositiveInfinity));
        // The panel only ever shrinks: with a 500-high viewport and 625 needed, the scale is 0.8;
        // with 400 needed, it stays 1. The `Max(1, …)` avoids dividing by zero.
        var scale = Math.Min(1, LoginScroll.ActualHeight / Math.Max(1, body.DesiredSize.Height));
        body.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
    }

    private void Keypad_Changed(object sender, RoutedEventArgs e)
    {
        // WPF may toggle the checkbox while InitializeComponent is still
        // connecting the named elements, before the keypad exists.
        if (Keypad is null)
        {
            return;
        }
        Keypad.Visibility = KeypadCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Deferred so the rescale runs after layout has taken in the keypad's new visibility.
        Dispatcher.BeginInvoke(() => LoginBody_SizeChanged(this, null!));
    }

    private void Digit_Click(object sender, RoutedEventArgs e)
    {
        var input = PasswordInput;
        // Appends the button's caption, which is always a single digit for the keypad buttons.
        input.Password += (sender as Button)?.Content?.ToString();
    }

    private void ClearInput_Click(object sender, RoutedEventArgs e) => PasswordInput.Clear();

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        // The length check keeps the range `[..^1]` from running on an empty password.
        if (PasswordInput.Password.Length > 0)
        {
            PasswordInput.Password = PasswordInput.Password[..^1];
        }
    }
}
