/*
 * Builds, in code, a window that runs an offline password reset for one account on this device.
 * The device ID is fixed once in the constructor. Picking a user, or loading the window, calls
 * GenerateRequestAsync, which gets a request from the recovery service, encodes it as text and a
 * QR image, and stores both in fields that the copy, save-QR and send handlers read. The reset
 * button stays disabled until a request exists. It then sends the token taken from the pasted
 * code, the request's user ID, the same device ID and the new password to the service. Every
 * handler reports success, or the exception message, in one shared message line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Pass an optional login name to preselect it; after a dialog result of true, ResetUser holds the
/// account whose password was changed.
/// </summary>
internal sealed class PasswordRecoveryWindow : Window
{
    private readonly TextBlock message;
    private readonly PasswordRecoveryService service;
    private readonly string device;
    /// <summary>
    /// Latest request from the service, shared by the save handler. It is null until one is
    /// generated and again after a successful reset, and the save handler returns early while it is
    /// null.
    /// </summary>
    private PasswordRecoveryRequest request;
    private TextBox requestText;
    /// <summary>
    /// Kept so the save-QR handler encodes exactly the bitmap on screen; null means there is
    /// nothing to save yet.
    /// </summary>
    private BitmapImage currentQrImage;
    private readonly Image qr;
    private readonly TextBlock accountInfo;
    private readonly TextBlock deviceText;
    private readonly Button save;
    private readonly string initialUser;
    /// <summary>
    /// Set only after ResetAsync succeeds, so callers can prefill the login with the recovered
    /// account.
    /// </summary>
    internal string ResetUser { get; private set; }

    internal PasswordRecoveryWindow(string initialUser = null)
    {
        this.initialUser = initialUser;
        Title = UiLanguage.T("استعادة كلمة المرور / فك الرقم السري", "Password recovery / unlock code");
        Width = 640;
        Height = 780;
        MinHeight = 500;
        // Capped at the work area so that, on short screens, the ScrollViewer scrolls instead of
        // the window running off screen.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var header = new TextBlock
        {
            Text = UiLanguage.T(
                "أرسل صورة رمز QR أو الطلب للدعم للحصول على كود فك الرقم السري، ثم أدخل الرمز الجديد. يعمل التحقق دون إنترنت مثل نظام الأندرويد تمامًا.",
                "Send the QR code or request to support to receive the unlock code, then set a new password. Offline verification works identically to Android."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
            FontSize = 13.5
        };
        panel.Children.Add(header);

        var userPicker = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var userLabel = new TextBlock
        {
            Text = UiLanguage.T("حساب المستخدم المطلوب استعادته: ", "Account to recover: "),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold
        };
        var userSelect = new ComboBox { MinWidth = 160, VerticalAlignment = VerticalAlignment.Center };
        userPicker.Children.Add(userLabel);
        userPicker.Children.Add(userSelect);
        panel.Children.Add(userPicker);

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(244, 247, 246)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 228, 225)),
            BorderThickness = new Thickness(1)
        };
        var grid = new Grid();
        // The fixed 240-pixel column holds the 220-pixel QR image plus its 4-pixel margins; the
        // star column takes the rest for the account details and buttons.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        qr = new Image
        {
            Width = 220,
            Height = 220,
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        grid.Children.Add(qr);
        var rightPanel = new StackPanel { Margin = new Thickness(12, 4, 4, 4), VerticalAlignment = VerticalAlignment.Center };
        accountInfo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 4)
        };
        deviceText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            FontSize = 11.5,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var saveQrButton = new Button
        {
            Content = UiLanguage.T("💾  حفظ صورة الرمز QR", "💾  Save QR image"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10, 4, 10, 4)
        };
        var sendBtn = new Button
        {
            Content = UiLanguage.T("☏  إرسال للدعم عبر واتساب", "☏  Send to support via WhatsApp"),
            Background = new SolidColorBrush(Color.FromRgb(18, 140, 70)),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10, 4, 10, 4)
        };
        rightPanel.Children.Add(accountInfo);
        rightPanel.Children.Add(deviceText);
        rightPanel.Children.Add(saveQrButton);
        rightPanel.Children.Add(sendBtn);
        rightPanel.Children.Add(SupportContact.Create());
        Grid.SetColumn(rightPanel, 1);
        grid.Children.Add(rightPanel);
        border.Child = grid;
        panel.Children.Add(border);

        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("نص طلب الاستعادة (محتوى QR):", "Recovery request text (QR content):"),
            FontSize = 12,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 3)
        });
        // Read-only and left-to-right so the encoded request shows unchanged even when the UI runs
        // in Arabic.
        requestText = new TextBox
        {
            Height = 48,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 6)
        };
        panel.Children.Add(requestText);
        var copyBtn = new Button
        {
            Content = UiLanguage.T("📋  نسخ طلب الاستعادة للدعم", "📋  Copy recovery request"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(12, 4, 12, 4)
        };
        panel.Children.Add(copyBtn);

        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("كود فك الرقم السري من الدعم (صالح 15 دقيقة):", "Support unlock code (15 minutes validity):"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 3)
        });
        var code = new TextBox
        {
            Height = 56,
            TextWrapping = TextWrapping.Wrap,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(code);

        var passwordGrid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        passwordGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        passwordGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        passwordGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var stackPass = new StackPanel();
        stackPass.Children.Add(new TextBlock { Text = UiLanguage.T("كلمة المرور / الرقم السري الجديد:", "New password / PIN:"), Margin = new Thickness(0, 0, 0, 4) });
        var password = new PasswordBox { FlowDirection = FlowDirection.LeftToRight };
        stackPass.Children.Add(password);
        passwordGrid.Children.Add(stackPass);

        var stackConf = new StackPanel();
        Grid.SetColumn(stackConf, 2);
        stackConf.Children.Add(new TextBlock { Text = UiLanguage.T("تأكيد كلمة المرور الجديدة:", "Confirm new password:"), Margin = new Thickness(0, 0, 0, 4) });
        var confirm = new PasswordBox { FlowDirection = FlowDirection.LeftToRight };
        stackConf.Children.Add(confirm);
        passwordGrid.Children.Add(stackConf);
        panel.Children.Add(passwordGrid);

        // Starts disabled; GenerateRequestAsync enables it once a request exists.
        save = new Button
        {
            Content = UiLanguage.T("✔  حفظ كلمة المرور الجديدة وتأكيد الدخول", "✔  Save new password and unlock"),
            IsEnabled = false,
            Height = 38,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(30, 130, 60)),
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(save);
        message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 4, 4, 8), FontSize = 13 };
        panel.Children.Add(message);

        // The embedded public key PEM is passed to the service together with the app-wide database
        // context and password hasher.
        service = new PasswordRecoveryService(
            AppServices.Get<PosDbContext>(),
            AppServices.Get<IPasswordHasher>(),
                PublicKeyPemForProduction());
        // Both RequestAsync and ResetAsync receive this one value, so the device named in the
        // request is the device the reset is checked against.
        device = AppServices.Get<ILicenseService>().DeviceId;
        // Fall back to the deterministic fingerprint (D1-/D2-) when the license device ID is not one of those.
        if (string.IsNullOrWhiteSpace(device)
            || (!device.StartsWith("D1-", StringComparison.OrdinalIgnoreCase) && !device.StartsWith("D2-", StringComparison.OrdinalIgnoreCase)))
        {
            device = DeviceFingerprint.GetCurrentDeviceId();
        }
        request = null;
        currentQrImage = null;

        // Only non-blank string selections trigger a request. Each change replaces the shared
        // request, so Save always resets the account generated last.
        userSelect.SelectionChanged += async (_, _) =>
        {
            if (userSelect.SelectedItem is string user && !string.IsNullOrWhiteSpace(user))
            {
                await GenerateRequestAsync(user);
            }
        };

        copyBtn.Click += (_, _) =>
        {
            try
            {
                // With no request generated yet the text is empty, so nothing is copied and no
                // message is shown.
                if (requestText.Text.Length > 0)
                {
                    Clipboard.SetText(requestText.Text);
                    message.Foreground = Brushes.ForestGreen;
                    message.Text = UiLanguage.T("تم نسخ طلب الاستعادة بنجاح.", "Recovery request copied successfully.");
                }
            }
            catch (Exception exception)
            {
                message.Foreground = Brushes.Red;
                message.Text = exception.Message;
            }
        };

        saveQrButton.Click += (_, _) =>
        {
            try
            {
                if (currentQrImage == null)
                {
                    return;
                }
                // The suggested file name uses the selected login, or "user" when nothing is
                // selected.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PNG Image|*.png",
                    FileName = $"SELVOBEX-Recovery-QR-{userSelect.SelectedItem ?? "user"}.png"
                };
                if (dialog.ShowDialog(this) == true)
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(currentQrImage));
                    // File.Create overwrites an existing file of the chosen name; the using
                    // declaration closes the stream after the encoder writes the PNG.
                    using var stream = File.Create(dialog.FileName);
                    encoder.Save(stream);
                    message.Foreground = Brushes.ForestGreen;
                    message.Text = UiLanguage.T("تم حفظ صورة رمز QR بنجاح.", "QR image saved successfully.");
                }
            }
            catch (Exception exception)
            {
                message.Foreground = Brushes.Red;
                message.Text = exception.Message;
            }
        };

        sendBtn.Click += (_, _) =>
        {
            try
            {
                // Always send the *current* selection (and the matching request text) to support so they
                // can recover the right account/device. Falls back to the initial user when nothing is set.
                var selectedUser = userSelect.SelectedItem as string ?? initialUser ?? "";
                // The message lists account, device and request text on separate lines.
                // EscapeDataString percent-encodes the Arabic letters and newlines so they survive
                // in the URL query.
                var text = $"طلب استعادة كلمة مرور SELVOBEX POS\nالحساب: {selectedUser}\nالجهاز: {device}\nكود الطلب:\n{requestText.Text}";
                var url = $"https://wa.me/966500000000?text={Uri.EscapeDataString(text)}";
                // UseShellExecute lets the OS open the URL with its default handler; without it
                // Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // WhatsApp isn't available in this environment: keep the request text in the clipboard
                // as a manual fallback so the support staff can still complete the recovery.
                if (requestText.Text.Length > 0)
                {
                    Clipboard.SetText(requestText.Text);
                }
            }
        };

        // Setting code.Text inside this handler raises TextChanged again. On that second pass
        // ExtractToken returns the same text, so cleaned equals current and the loop stops.
        code.TextChanged += (_, _) =>
        {
            // re-extract the token whenever the code changes, in case the pasted text carries extra prefixes/suffixes
            var current = code.Text;
            var cleaned = PasswordRecoveryCodec.ExtractToken(current);
            // An empty extraction leaves the box unchanged, so partly typed input isn't wiped
            // while the user is still typing.
            if (!string.IsNullOrEmpty(cleaned) && cleaned != current)
            {
                code.Text = cleaned;
            }
        };

        // Fills the picker and lets the selection drive request generation. Example: with
        // initialUser "cashier2" and users ["admin","cashier1"], "cashier2" isn't found, index 0
        // is chosen, SelectionChanged fires, and the request is made for "admin".
        Loaded += async (_, _) =>
        {
            try
            {
                var users = await AppServices.Get<IUserStore>().GetLoginNamesAsync();
                userSelect.ItemsSource = users;
                // Contains uses default string equality, so the match is case-sensitive; an
                // initial name that differs only in case falls through to index 0.
                if (!string.IsNullOrWhiteSpace(initialUser) && users.Contains(initialUser))
                {
                    userSelect.SelectedItem = initialUser;
                }
                else if (users.Count > 0)
                {
                    userSelect.SelectedIndex = 0;
                }
                else
                {
                    // With no login names the picker stays empty, so the request is generated
                    // directly for initialUser, or "admin" when none was given.
                    await GenerateRequestAsync(initialUser ?? "admin");
                }
            }
            catch (Exception exception)
            {
                message.Foreground = Brushes.Red;
                message.Text = exception.Message;
            }
        };

        save.Click += async (_, _) =>
        {
            if (request == null)
            {
                return;
            }
            // Disabled for the duration of the async reset so a second click can't submit twice;
            // it is re-enabled only on failure.
            save.IsEnabled = false;
            try
            {
                // Equality is checked before blankness. Two empty boxes pass the first check and
                // fail the second; one empty box and one filled box report a mismatch.
                if (password.Password != confirm.Password)
                {
                    throw new ArgumentException(UiLanguage.T("كلمتا المرور لا تتطابقان.", "Passwords do not match."));
                }
                if (string.IsNullOrWhiteSpace(password.Password))
                {
                    throw new ArgumentException(UiLanguage.T("أدخل كلمة مرور جديدة.", "Enter a new password."));
                }
                // Extracted again here because the TextChanged handler leaves the box untouched
                // whenever extraction came back empty.
                var token = PasswordRecoveryCodec.ExtractToken(code.Text);
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new ArgumentException(UiLanguage.T("أدخل كود الاستعادة المستلم من الدعم.", "Enter the recovery code received from support."));
                }
                // Uses the user ID from the stored request rather than the current picker text,
                // plus the current UTC time for the service to judge the code's validity window.
                await service.ResetAsync(token, request.UserId, device, password.Password, DateTime.UtcNow);
                message.Foreground = Brushes.ForestGreen;
                message.Text = UiLanguage.T(
                    "تم تغيير كلمة المرور بنجاح! أغلق النافذة وسجّل الدخول بالكلمة الجديدة.",
                    "Password changed successfully! Close this window and sign in with the new password.");
                // Prefers the current picker selection and falls back to the request's user name
                // when nothing is selected, as happens when the request was generated without a
                // picker entry.
                ResetUser = userSelect.SelectedItem as string ?? request.UserName;
                // Setting DialogResult closes a window opened with ShowDialog; the clearing steps
                // below still run before the handler returns.
                DialogResult = true;
                code.Clear();
                password.Clear();
                confirm.Clear();
                // Clearing the request makes any further Save click return at once.
                request = null;
            }
            catch (Exception exception)
            {
                message.Foreground = Brushes.Red;
                message.Text = exception.Message;
                save.IsEnabled = true;
            }
        };
    }

    /// <summary>
    /// Blank names return without touching the UI. On failure only the message line changes, so the
    /// earlier request, QR image, texts and Save state stay as they were.
    /// </summary>
    private async Task GenerateRequestAsync(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return;
        }
        try
        {
            message.Foreground = Brushes.DimGray;
            message.Text = UiLanguage.T("جاري إنشاء رمز الطلب...", "Generating request...");
            // The new request replaces the shared field before encoding, so Save always uses the
            // request whose text and QR are about to be shown.
            request = await service.RequestAsync(userName, device, DateTime.UtcNow);
            requestText.Text = PasswordRecoveryCodec.EncodeRequest(request);
            // The QR is built from the exact request text, so scanning the image gives the same
            // content as the copy button.
            currentQrImage = QrImage.Create(requestText.Text, 7);
            qr.Source = currentQrImage;
            accountInfo.Text = UiLanguage.T("الحساب: ", "Account: ") + userName;
            deviceText.Text = UiLanguage.T("الجهاز: ", "Device: ") + device;
            save.IsEnabled = true;
            message.Foreground = Brushes.ForestGreen;
            message.Text = UiLanguage.T(
                "تم إنشاء رمز الطلب بنجاح. أرسل صورة QR أو الطلب للدعم.",
                "Request generated successfully. Send QR image or request to support.");
        }
        catch (Exception exception)
        {
            message.Foreground = Brushes.Red;
            message.Text = exception.Message;
        }
    }

    /// <summary>
    /// Returns the PEM-encoded public key handed to PasswordRecoveryService, with CR-LF line breaks
    /// between the base64 lines and its header and footer lines.
    /// </summary>
    private static string PublicKeyPemForProduction()
    {
        return "-----BEGIN PUBLIC KEY-----\r\n" +
               "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx75vmufZdBCGI0oq8H8M\r\n" +
               "vbsJVTT9aVCUvu3BtVCp5hUj9dLj5nTFC1966l3Biu+CxfzQ3sL6AeD+pm9IPGYi\r\n" +
               "Jk1vzYXy54WZ+dSmOw5oGZakOPUAP5c/4jDQD6x6lURpvQp7oXOJ0pj3THuQKRg3\r\n" +
               "ExHYxIYveu9cZgHt2oKhcSgcVc+rT7DqJ9OhjBrGPNg9DYIGrFxn1KRT1OoFVtEw\r\n" +
               "5V+g2MyHavXKA0UG8Ntef0lR0wMvdTZ5bF7akX/mTATi/0SWNZW2mOzc8hglIL6S\r\n" +
               "vMYLSdxoL1B1QOnj41rVPRpM0Q81hhKseh0fvkF99b8/jhHXky1TNJyzE80rzIqG\r\n" +
               "fXRKJmsSbrdVKJlTGDijehUzmCkk2Bw+pimylPAOmgVJH7kc5pzM0/0zYk2KkSCk\r\n" +
               "kNAVVR5i03ec9gRghgXL2pGq7AjKw1DIQRWMtw3VnSEqKBqphy3HKbT/WFKE3/hU\r\n" +
               "iF8lRShJjzSeCIZ5I+g8ixrU98lOjpqW+JxRcibrWBbJAgMBAAE=\r\n" +
               "-----END PUBLIC KEY-----";
    }
}
