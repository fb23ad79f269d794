/*
 * The SELVOBEX support contact block used on the support and password-recovery screens: a short
 * line on how to reach support and a button that opens a WhatsApp chat with the support number
 * (the same number the activation and recovery requests are sent to), with the app version in the
 * message so support knows which build is asking.
 */
using System.Diagnostics;

namespace SELVOBEX.POS.Desktop;

internal static class SupportContact
{
    internal const string WhatsAppNumber = "966500000000";

    internal static string WhatsAppLink(string text) => $"https://wa.me/{WhatsAppNumber}?text={Uri.EscapeDataString(text)}";

    internal static FrameworkElement Create()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var text = new TextBlock
        {
            Text = UiLanguage.T("دعم SELVOBEX: راسلنا عبر واتساب ", "SELVOBEX support: message us on WhatsApp ") + "+" + WhatsAppNumber,
            TextWrapping = TextWrapping.Wrap,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        panel.Children.Add(text);
        var chat = new Button
        {
            Content = UiLanguage.T("محادثة الدعم عبر واتساب", "Chat with support on WhatsApp"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(10, 4, 10, 4),
        };
        chat.Click += (_, _) =>
        {
            var message = UiLanguage.T("مرحبًا، أحتاج مساعدة في SELVOBEX POS. الإصدار: ", "Hello, I need help with SELVOBEX POS. Version: ") + SupportWindow.Version;
            try { Process.Start(new ProcessStartInfo(WhatsAppLink(message)) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                // Without a browser the message goes to the clipboard so it can be pasted elsewhere.
                App.Log(ex);
                Clipboard.SetText(message);
                MessageBox.Show(Window.GetWindow(chat), UiLanguage.T("تعذر فتح واتساب؛ نُسخت الرسالة إلى الحافظة.", "WhatsApp could not be opened; the message was copied to the clipboard."));
            }
        };
        panel.Children.Add(chat);
        return panel;
    }
}
