/*
 * Ctrl+Shift+F10 in an active MainWindow or PosWindow opens a small dialog for reversing trial
 * invoices or restoring a backup, on a local install only. Options come from the current user's
 * permissions and from IDataCleanupService availability. The dialog opens only when sales or
 * purchase reversal is offered; the backup button also needs settings.manage. Each button opens
 * its window modally over the dialog, and CleanupConfirmation separately asks for a reason before
 * a deletion goes ahead.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Key = System.Windows.Input.Key;

namespace SELVOBEX.POS.Desktop;

/// <summary>اختصار إداري يعرض خيارات العكس الآمن والاسترجاع من النسخ.</summary>
internal static class CleanupShortcut
{
    /// <summary>
    /// Blocks a second dialog while options are being awaited; finally clears it even when the
    /// lookup throws.
    /// </summary>
    private static bool _opening;

    /// <summary>
    /// Passing true for handledEventsToo makes the shortcut fire even after a focused control has
    /// already handled the key.
    /// </summary>
    internal static void Install() => EventManager.RegisterClassHandler(
        typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDown), true);

    private static async void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Window owner || owner is not MainWindow and not PosWindow || !owner.IsActive) return;
        // Windows reports F10 as a system key, so its real value arrives in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers must be exactly Ctrl+Shift; holding Alt as well does not match.
        if (key != Key.F10 || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
        // Marked handled before the repeat and busy checks, so a held key never reaches the window
        // either.
        e.Handled = true;
        if (e.IsRepeat || _opening || CentralClientRuntime.IsRemote) return;
        _opening = true;
        try
        {
            var user = AppServices.Get<ICurrentUser>();
            var (hasSales, hasPurchases) = await OptionsAsync(user, AppServices.Get<IDataCleanupService>());
            // IsActive is checked again because the user may switch windows during the await.
            if ((hasSales || hasPurchases) && owner.IsActive) Show(owner, user, (hasSales, hasPurchases));
        }
        catch (Exception ex) { App.Log(ex); }
        finally { _opening = false; }
    }

    private static async Task<(bool Sales, bool Purchases)> OptionsAsync(
        ICurrentUser user, IDataCleanupService cleanup)
    {
        // No signed-in user, or a remote session, yields no options, so no dialog appears.
        if (user.UserId is null || CentralClientRuntime.IsRemote) return (false, false);
        // && skips the availability query when the permission is missing.
        bool sales = user.HasPermission("sales.history.view") &&
            await cleanup.AvailableAsync("sales.delete");
        bool purchases = user.HasPermission("purchases.view") &&
            await cleanup.AvailableAsync("purchases.delete");
        return (sales, purchases);
    }

    private static void Show(Window owner, ICurrentUser user, (bool Sales, bool Purchases) options)
    {
        var dialog = new Window
        {
            Name = "CleanupShortcutDialog", Owner = owner, Width = 490, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = UiLanguage.T("تنظيف بيانات التجربة", "Trial data cleanup")
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = UiLanguage.T(
            "اختر فاتورة لمراجعتها وعكس آثارها مع حفظ الأرشيف، أو افتح النسخ الاحتياطي للاسترجاع من نسخة محفوظة قبل التجربة.",
            "Review an invoice and reverse its effects with an audit record, or open Backup to restore from a saved pre-trial copy."),
            TextWrapping = TextWrapping.Wrap });
        if (options.Sales) AddAction(UiLanguage.T("اختيار فاتورة بيع", "Choose a sales invoice"),
            () => OpenDocuments(false));
        if (options.Purchases) AddAction(UiLanguage.T("اختيار فاتورة شراء", "Choose a purchase invoice"),
            () => OpenDocuments(true));
        // Only added when the dialog is already being shown, so backup access alone never opens
        // it.
        if (user.HasPermission("settings.manage")) AddAction(
            UiLanguage.T("فتح استرجاع النسخ الاحتياطية", "Open backup recovery"), OpenSettings);
        // IsCancel lets Esc close the dialog as well.
        panel.Children.Add(new Button { Content = UiLanguage.T("إغلاق", "Close"), IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Left });
        dialog.ShowDialog();

        void AddAction(string caption, Action action)
        {
            var button = new Button { Content = caption, HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(button);
            button.Click += (_, _) =>
            {
                // An error from the chosen window is shown over this dialog, which stays open for
                // another try.
                try { action(); } catch (Exception ex) { MessageBox.Show(dialog, UiLanguage.Pick(ex.Message)); }
            };
        }
        void OpenDocuments(bool purchase)
        {
            new DocumentBrowser(AppServices.Get<IDocumentService>(), user, purchase, true, false)
                { Owner = dialog }.ShowDialog();
        }
        void OpenSettings()
        {
            // The settings window comes from services and jumps to its backup section before being
            // shown modally over this dialog.
            var settings = AppServices.Get<SettingsWindow>();
            settings.Owner = dialog;
            settings.OpenBackupSection();
            settings.ShowDialog();
        }
    }
}

/// <summary>سبب محلي واضح قبل تأثير التنظيف المحاسبي.</summary>
internal static class CleanupConfirmation
{
    /// <summary>
    /// Returns the trimmed reason, or null when the window is closed without confirming.
    /// </summary>
    internal static string? Reason(Window owner, string item)
    {
        var dialog = new Window { Owner = owner, Title = UiLanguage.T("تأكيد الحذف الآمن", "Confirm safe deletion"), Width = 530, Height = 320,
            MinHeight = 280, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new Thickness(20) };
        dialog.Content = panel;
        var button = new Button { Content = UiLanguage.T("تأكيد الحذف", "Confirm deletion"), HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel.SetDock(button, Dock.Bottom);
        panel.Children.Add(button);
        var inner = new StackPanel(); panel.Children.Add(inner);
        inner.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap,
            Text = item + "\n" + UiLanguage.T("ستُزال من القوائم مع حفظ الأرشيف وسجل التدقيق، وعكس الآثار المسموحة على المخزون والحسابات. لا يعاد استخدام الرقم. اكتب سبب الحذف:", "Removed from lists with archive and audit retained, eligible stock and account effects reversed, and numbers kept reserved. Enter the reason:") });
        var reason = new TextBox { Margin = new Thickness(0, 12, 0, 0) };
        inner.Children.Add(reason);
        // Blank or whitespace-only text leaves the dialog open; setting DialogResult to true
        // closes it.
        button.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(reason.Text)) dialog.DialogResult = true; };
        return dialog.ShowDialog() == true ? reason.Text.Trim() : null;
    }
}
