/*
 * Handles four settings actions: restoring a backup, choosing a company logo, clearing it, and
 * building the per-device input options. A restore click locks the settings area and sets a flag.
 * If the primary company (slot 1) is active and the backup's identity is unknown or belongs to
 * another company, PrimaryBackupReplacement prepares a replacement and the app restarts.
 * Otherwise, after the user confirms, the file is staged to apply at the next restart.
 * InstallTouchKeyboardOptions appends a keyboard selector and a scanner refocus checkbox to
 * InputAppearancePanel and registers their names, so it should run only once.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow
{
    private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while an earlier restore is still running, because this async void
        // handler can be re-entered during its awaits.
        if (_preparingPrimaryRecovery) return;
        var dialog = new OpenFileDialog { Filter = "SELVOBEX backups|*.zip;*.db", Title = UiLanguage.T("اختيار نسخة للاسترجاع", "Choose a recovery backup") };
        // The backup folder is used as the starting directory only if it exists; otherwise the
        // dialog opens in its default location.
        if (Directory.Exists(BackupFolderBox.Text)) dialog.InitialDirectory = BackupFolderBox.Text;
        if (dialog.ShowDialog(this) != true) return;

        // The flag is set and the workspace disabled before the first await, so nothing can start
        // a second restore or edit settings mid-operation.
        _preparingPrimaryRecovery = true;
        SettingsWorkspace.IsEnabled = false;
        try
        {
            var active = CompanyRuntime.Active;
            // A null identity hint counts as a foreign backup, the same as a different Id. The
            // hint is read on a worker thread to keep the UI responsive.
            if (active is { Slot: 1 } &&
                (await Task.Run(() => BackupManager.IdentityHint(dialog.FileName)) is not { } identity ||
                    identity != active.Id))
            {
                BackupStatusText.Text = UiLanguage.T("فحص نسخة منشأة أخرى وتجهيز أرشيف الرجوع…", "Inspecting another company backup and preserving a return archive…");
                try
                {
                    // On success the flag is cleared before the restart and the method returns. If
                    // the backup proves to be the same company, SameCompanyBackupException is
                    // swallowed and the normal staged restore below runs.
                    await PrimaryBackupReplacement.PrepareAsync(dialog.FileName, this);
                    _preparingPrimaryRecovery = false;
                    CompanyRuntime.RestartCurrent();
                    return;
                }
                catch (PrimaryBackupReplacement.SameCompanyBackupException) { }
            }

            // The default button is No, and any answer other than Yes returns without staging
            // anything.
            if (MessageBox.Show(
                    this,
                    UiLanguage.T(
                        "ستستعاد بيانات هذه المنشأة بعد إعادة التشغيل، مع نسخة رجوع وحماية سجل الفواتير الصادرة. متابعة؟",
                        "Recover this company's data after restart, preserving a return backup and issued history?"),
                    Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            await Task.Run(() =>
            {
                // The extension check ignores case, so ".ZIP" is staged as an archive. Every other
                // extension, such as ".db", goes to StageRestore.
                if (Path.GetExtension(dialog.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    BackupManager.StageArchive(dialog.FileName);
                else
                    BackupManager.StageRestore(dialog.FileName);
            });
            BackupStatusText.Text = UiLanguage.T(
                "النسخة جاهزة للاسترجاع عند إعادة التشغيل.",
                "Recovery is ready for the next restart.");
            MessageBox.Show(
                this,
                UiLanguage.T(
                    "تم فحص النسخة وتجهيزها. أغلق البرنامج وأعد تشغيله لتطبيق الاسترجاع.",
                    "Backup validated and staged. Restart to apply recovery."));
        }
        catch (Exception ex)
        {
            // This catches failures from identity inspection, replacement preparation and staging,
            // apart from the swallowed same-company case.
            MessageBox.Show(this, UiLanguage.Pick(ex.Message), UiLanguage.T("تعذر الاسترجاع", "Unable to recover"));
        }
        finally
        {
            // Runs on every exit, including the early return when the user declines, so the window
            // is never left disabled.
            _preparingPrimaryRecovery = false;
            SettingsWorkspace.IsEnabled = true;
        }
    }

    private void SelectLogo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = MediaStore.Pick(this);
            // A null result means no file was chosen, and the current logo stays as it is.
            if (path is null) return;
            LogoPathBox.Text = path;
            // The path box is updated before the image loads, so if Load throws, the box keeps the
            // new path while the preview keeps the old image.
            CompanyLogoImage.Source = MediaStore.Load(path, 320);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private void ClearLogo_Click(object sender, RoutedEventArgs e)
    {
        // An empty path together with a null image source means the company has no logo.
        LogoPathBox.Text = "";
        CompanyLogoImage.Source = null;
    }

    private void InstallTouchKeyboardOptions()
    {
        var parent = InputAppearancePanel;
        parent.Children.Add(new TextBlock { Text = UiLanguage.T("لوحة اللمس على هذا الجهاز", "Touch keyboard on this device"), Margin = new Thickness(2, 12, 2, 4), FontWeight = FontWeights.Bold });
        parent.Children.Add(_touchKeyboardChoice);
        // RegisterName throws if the name is already registered, which is why this method must not
        // be called twice on the same window.
        RegisterName("TouchKeyboardChoice", _touchKeyboardChoice);
        _touchKeyboardChoice.ItemsSource = new KeyboardChoice[]
        {
            new KeyboardChoice("Auto", UiLanguage.T("تلقائي — لوحة واحدة حسب الجهاز", "Automatic — one keyboard for this device")),
            new KeyboardChoice("Windows", UiLanguage.T("لوحة مفاتيح Windows فقط", "Windows keyboard only")),
            new KeyboardChoice("InternalNumbers", UiLanguage.T("لوحة SELVOBEX للأرقام، وWindows للنص", "SELVOBEX number pad, Windows text"))
        };
        // Preselects the choice that matches the device's current touch keyboard mode.
        _touchKeyboardChoice.SelectedValue = TouchKeyboardPolicy.Mode;
        _scannerRefocusChoice.Content = UiLanguage.T(
            "إعادة التركيز إلى حقل الباركود بعد اعتماد تعديل الصنف",
            "Return to the barcode field after confirming item edits");
        // Shows the stored device setting for scanner refocus.
        _scannerRefocusChoice.IsChecked = ScannerFocusSettings.Enabled;
        RegisterName("ScannerRefocusChoice", _scannerRefocusChoice);
        parent.Children.Add(_scannerRefocusChoice);
        parent.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "اختيار خاص بهذا الجهاز لمستخدمي القارئ: يعود التركيز بعد أزرار الأصناف أو اعتماد الكمية والسعر. لا يقاطع الكتابة اليدوية أو نافذة مفتوحة. أوقفه إذا أردت متابعة التنقل بين الخانات بالكيبورد.",
                "A device option for scanner users: returns after item actions or confirmed quantity/price edits. It does not interrupt manual typing or an open dialog. Turn it off to keep keyboard navigation between fields."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .75,
            Margin = new Thickness(2, 0, 2, 8)
        });
        parent.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "لوحة SELVOBEX المتوفرة رقمية فقط. تُطلب من Windows إدارة لوحته؛ إذا رفض إخفاءها لا تُفتح اللوحة الداخلية. يلزم اختبار اللمس على الجهاز. قارئ USB والكيبورد الفعلي لا يُعطّلان.",
                "SELVOBEX currently provides numeric input only. If Windows rejects hiding its keyboard, the internal pad is not opened. Verify touch behavior on the device. USB scanners and physical keyboards remain available."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .75,
            Margin = new Thickness(2, 4, 2, 8)
        });
    }
}
