/*
 * Builds a settings window for sending shift-closing reports by SMTP email and through a Telegram
 * report bot. It loads the stored DeliverySettings once and adds one labelled input per field to a
 * scrolling panel through the Add helpers. On save, it validates the inputs, copies them onto the
 * loaded record and stores the result with DeliveryConfiguration. The window stays open, and the
 * status line above the button shows success or the exception message.
 */
using System.IO;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Abstractions;

namespace SELVOBEX.POS.Desktop;

internal sealed class DeliverySettingsWindow : Window
{
    /// <summary>
    /// The helpers append label and input pairs here in call order, and that order is the order of
    /// the fields on screen.
    /// </summary>
    private readonly StackPanel panel = new();

    internal DeliverySettingsWindow()
    {
        Title = UiLanguage.T("البريد وتلجرام", "Email and Telegram"); Width = 750; Height = 740; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(24) }; Content = root;
        Button saveButton = new() { Content = UiLanguage.T("حفظ", "Save") };
        // The bottom-docked button and status line are added before the ScrollViewer, so the
        // ScrollViewer, as the last child, fills the space left over.
        DockPanel.SetDock(saveButton, Dock.Bottom); root.Children.Add(saveButton);
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        DeliverySettings value = DeliveryConfiguration.Load();
        TextBox host = Add(UiLanguage.T("خادم البريد SMTP", "SMTP host"), value.SmtpHost);
        TextBox port = Add(UiLanguage.T("منفذ البريد المشفر STARTTLS — عادة 587", "STARTTLS port (usually 587)"), value.SmtpPort.ToString()); NumericTouchInput.Mark(port, true);
        TextBox user = Add(UiLanguage.T("اسم مستخدم البريد", "SMTP user"), value.SmtpUser);
        PasswordBox password = AddPassword(UiLanguage.T("كلمة مرور البريد أو التطبيق", "SMTP password / App password"), value.SmtpPassword);
        TextBox from = Add(UiLanguage.T("بريد المرسل", "From email"), value.FromEmail);
        TextBox recipient = Add(UiLanguage.T("بريد المالك", "Owner recipient email"), value.RecipientEmail);
        PasswordBox token = AddPassword(UiLanguage.T("رمز بوت تلجرام", "Telegram bot token"), value.BotToken);
        TextBox chat = Add(UiLanguage.T("المحادثة المصرح لها", "Allowed chat ID"), value.ChatId);
        // Chat IDs can be negative, so this field uses the signed-integer touch mode; on save the
        // value is parsed as a long.
        NumericTouchInput.SetMode(chat, "SignedInteger");
        TextBox ids = Add(UiLanguage.T("المستخدمون المصرح لهم", "Allowed Telegram user IDs, comma separated"), value.AllowedUserIds);
        NumericTouchInput.SetMode(ids, "IntegerList");
        CheckBox enabled = new() { Content = UiLanguage.T("تشغيل بوت التقارير", "Enable report bot"), IsChecked = value.BotEnabled }; panel.Children.Add(enabled);
        CheckBox email = new() { Content = UiLanguage.T("إرسال إقفال المناوبة للبريد", "Send shift closing by email"), IsChecked = value.ShiftEmail }; panel.Children.Add(email);
        CheckBox telegram = new() { Content = UiLanguage.T("إرسال إقفال المناوبة لتلجرام", "Send shift closing to Telegram"), IsChecked = value.ShiftTelegram }; panel.Children.Add(telegram);
        CheckBox fiscalAlerts = new() { Content = UiLanguage.T("نسخة من تنبيهات الفوترة الإلكترونية المهمة إلى تيليجرام", "Copy important e-invoicing alerts to Telegram"),
            IsChecked = value.FiscalAlertsTelegram };
        panel.Children.Add(fiscalAlerts);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("أوامر البوت: /today /month /quarter /shift /profit /vouchers /vat /help\nيعمل البوت أثناء تشغيل البرنامج واتصاله بالإنترنت. الأسرار مشفرة لمستخدم Windows الحالي. حدد معرفات المالك المصرح لها بالاطلاع على بيانات العمل.", "Commands: /today /month /quarter /shift /profit /vouchers /vat /help\nThe program must remain running and connected. Secrets are encrypted for this Windows user. Reports can contain business data; configure owner IDs only."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 14) });
        // The count of queued .bin files in the report-outbox folder under the backup root is read
        // once, when the window opens.
        string outbox = Path.Combine(BackupManager.Root, "report-outbox");
        panel.Children.Add(new TextBlock { Text = Directory.Exists(outbox) ? $"Queued: {Directory.GetFiles(outbox,"*.bin").Length}" : "Queued: 0" });
        saveButton.Click += (_, _) =>
        {
            try
            {
                // Only users with settings.manage can save; for anyone else, the exception's
                // message appears in the status line.
                if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage")) throw new UnauthorizedAccessException();
                // The port must parse to an integer from 1 to 65535: "587" passes, while "0" or
                // "70000" fail.
                if (!int.TryParse(port.Text, out int smtpPort) || smtpPort is < 1 or > 65535) throw new ArgumentException(UiLanguage.T("منفذ البريد غير صحيح", "Invalid SMTP port"));
                // With the bot enabled, the token must not be blank and the chat ID and each
                // trimmed, comma-separated user ID must parse as a long. An empty list splits into
                // one empty item and fails, so at least one ID is required: "12, 34" passes, while
                // "12,,34" fails.
                if (enabled.IsChecked == true && (string.IsNullOrWhiteSpace(token.Password) || !long.TryParse(chat.Text, out _) || ids.Text.Split(',').Any(x => !long.TryParse(x.Trim(), out _))))
                    throw new ArgumentException(UiLanguage.T("البوت يتطلب رمزه ومعرف المحادثة والمستخدمين المصرح لهم", "Bot requires token, chat and allowed user IDs"));
                // Email delivery needs both addresses to construct as MailAddress, which throws on
                // an empty or malformed address, and a host that is not blank.
                if (email.IsChecked == true) { _ = new MailAddress(from.Text); _ = new MailAddress(recipient.Text); if (string.IsNullOrWhiteSpace(host.Text)) throw new ArgumentException(UiLanguage.T("خادم البريد مطلوب", "SMTP host required")); }
                if (telegram.IsChecked == true && (string.IsNullOrWhiteSpace(token.Password) || !long.TryParse(chat.Text, out _))) throw new ArgumentException(UiLanguage.T("رمز البوت ومعرف المحادثة مطلوبان", "Telegram token and chat required"));
                // The with-expression copies the loaded record, so fields this window does not
                // edit keep their stored values; if any check above throws, nothing is saved.
                DeliverySettings next = value with { SmtpHost = host.Text, SmtpPort = smtpPort, SmtpUser = user.Text, SmtpPassword = password.Password, FromEmail = from.Text, RecipientEmail = recipient.Text, BotEnabled = enabled.IsChecked == true, BotToken = token.Password, ChatId = chat.Text, AllowedUserIds = ids.Text, ShiftEmail = email.IsChecked == true, ShiftTelegram = telegram.IsChecked == true, FiscalAlertsTelegram = fiscalAlerts.IsChecked == true };
                DeliveryConfiguration.Save(next);
                status.Text = UiLanguage.T("تم الحفظ", "Saved. The bot starts when a licensed application is running.");
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
    }
    /// <summary>
    /// Each helper adds its label and then its input to the panel, and returns the input for the
    /// save handler to read.
    /// </summary>
    private TextBox Add(string label, string text) { panel.Children.Add(new TextBlock { Text = label }); TextBox box = new() { Text = text }; panel.Children.Add(box); return box; }
    private PasswordBox AddPassword(string label, string text) { panel.Children.Add(new TextBlock { Text = label }); PasswordBox box = new() { Password = text }; panel.Children.Add(box); return box; }
}
