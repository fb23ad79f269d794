/*
 * Shows a fixed-size confirmation for a saved sale with its invoice number and grand total, plus
 * action buttons. The caller supplies print, which is called with false for a preview and true for
 * a reprint. Each button runs its action through AddAction, which disables the button while the
 * task runs and writes any exception message under the totals.
 */
namespace SELVOBEX.POS.Desktop;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;

internal sealed class SaleCompletionWindow : Window
{
    internal SaleCompletionWindow(SaleReceipt receipt, bool reprintAllowed, Func<bool, Task> print)
    {
        Title = UiLanguage.T("تم حفظ الفاتورة", "Invoice saved"); Width = 570; Height = 370; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new Thickness(26) };
        Content = root;
        root.Children.Add(new VisualIcon { Kind = "receipt", Width = 42, Height = 42, Stroke = (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Center });
        root.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 16, 0, 8) });
        root.Children.Add(new TextBlock { Text = $"{receipt.InvoiceNumber}\n{receipt.GrandTotal:N2} ⃁", Style = (Style)FindResource("Ui.Metric"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 14) });
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        root.Children.Add(error);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        root.Children.Add(actions);
        var user = AppServices.Get<ICurrentUser>();
        // Preview needs only sales.print. Reprint also needs sales.reprint and the caller's
        // reprintAllowed flag. New invoice is always offered and just closes the dialog.
        if (user.HasPermission("sales.print")) AddAction("معاينة", "Preview", "search", () => print(false));
        if (reprintAllowed && user.HasPermission("sales.print") && user.HasPermission("sales.reprint")) AddAction("إعادة طباعة", "Reprint", "print", () => print(true));
        AddAction("فاتورة جديدة", "New invoice", "add", () => { Close(); return Task.CompletedTask; });
        void AddAction(string ar, string en, string icon, Func<Task> action)
        {
            var button = new Button { Content = UiLanguage.T(ar, en) };
            UiStyle.SetIcon(button, icon);
            actions.Children.Add(button);
            // Disabling the button for the whole await stops a second click from starting a
            // duplicate print. The finally block re-enables it whether the action succeeded or
            // threw.
            button.Click += async (_, _) => { button.IsEnabled = false; try { await action(); } catch (Exception ex) { error.Text = ex.Message; } finally { button.IsEnabled = true; } };
        }
    }
}
