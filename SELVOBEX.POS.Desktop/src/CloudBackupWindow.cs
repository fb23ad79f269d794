/*
 * Builds, in code, a window that edits the cloud-drive backup settings and runs the link, upload,
 * list and restore actions. Settings are loaded once into a local config record that the click
 * handlers capture and replace. Save, connect and upload rebuild that record through Current,
 * which checks the settings.manage permission and the recovery password length, and then persist
 * it. Listing and restore do not go through Current. Each async handler disables its own button
 * until it finishes and shows any exception's message in the bottom status line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

internal sealed class CloudBackupWindow : Window
{
    internal CloudBackupWindow()
    {
        Title = UiLanguage.T("النسخ السحابي", "Cloud backups"); Width = 820; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        // The status line is added first and docked to the bottom, so the scroll viewer added next
        // fills the remaining space above it.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap }; DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        var panel = new StackPanel(); root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Handlers capture this variable and reassign it, so later actions start from the most
        // recently saved values.
        var config = DriveBackup.Load();
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("المحلي هو النسخة الأساسية. Google Drive نسخة إضافية مشفرة؛ لا تحذف السجل المحلي.", "Local storage remains primary. Drive is an additional encrypted backup."), TextWrapping = TextWrapping.Wrap });
        var client = Input(UiLanguage.T("معرف عميل Google لتطبيق الكمبيوتر", "Google Desktop OAuth Client ID"), config.ClientId);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("سر العميل", "Client secret") });
        var secret = new PasswordBox { Password = config.ClientSecret }; panel.Children.Add(secret);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("كلمة استعادة احتفظ بها خارج الجهاز", "Recovery password (12+ characters). Keep a separate copy; it is required on another device.") });
        var password = new PasswordBox { Password = config.RecoveryPassword }; panel.Children.Add(password);
        var enabled = new CheckBox { Content = UiLanguage.T("تفعيل قوقل درايف", "Google Drive enabled"), IsChecked = config.Enabled }; panel.Children.Add(enabled);
    var actions = new WrapPanel(); panel.Children.Add(actions);
        var save = new Button { Content = UiLanguage.T("حفظ", "Save") }; actions.Children.Add(save);
    var connect = new Button { Content = UiLanguage.T("ربط حساب Google", "Connect Google") }; actions.Children.Add(connect);
        var upload = new Button { Content = UiLanguage.T("نسخة محلية ورفعها", "Create and upload backup") }; actions.Children.Add(upload);
        var refresh = new Button { Content = UiLanguage.T("عرض النسخ", "List backups") }; actions.Children.Add(refresh);
    // Only Name is displayed, while the record's Id is kept for the download call.
    var list = new ListBox { DisplayMemberPath = nameof(BackupItem.Name), Height = 190 }; panel.Children.Add(list);
        var restore = new Button { Content = UiLanguage.T("تنزيل وتجهيز استعادة النسخة المحددة", "Download and stage selected backup") }; panel.Children.Add(restore);
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("أنشئ عميل OAuth لتطبيق سطح المكتب في مشروع Google Cloud وفعّل Drive API. يصل البرنامج للملفات التي أنشأها فقط بصلاحية drive.file. يبدأ ربط الحساب عند الضغط على زر الربط.", "Create a Desktop OAuth client in your Google Cloud project and enable Drive API. Only files created by this app are accessible (drive.file scope). No authorization is performed until you press Connect."), TextWrapping = TextWrapping.Wrap });
        // Throws UnauthorizedAccessException before reading any field if the user lacks
        // settings.manage. The 12-character rule applies only while the checkbox is ticked: an
        // 11-character password with Drive enabled throws, but an empty one with Drive disabled
        // passes. The with expression keeps every other property of config and trims only the
        // client ID.
        DriveConfiguration Current() { if (!AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("settings.manage")) throw new UnauthorizedAccessException(); if (enabled.IsChecked == true && password.Password.Length < 12) throw new ArgumentException(UiLanguage.T("كلمة استعادة النسخة المشفرة يجب أن تكون 12 خانة على الأقل", "Recovery password must be at least 12 characters")); return config with { ClientId = client.Text.Trim(), ClientSecret = secret.Password, RecoveryPassword = password.Password, Enabled = enabled.IsChecked == true }; }
        save.Click += (_, _) => { try { config = Current(); DriveBackup.Save(config); status.Text = UiLanguage.T("تم الحفظ", "Saved"); } catch (Exception exception) { status.Text = exception.Message; } };
        connect.Click += async (_, _) =>
        {
            connect.IsEnabled = false;
            try
            {
                var current = Current();
                // ConnectAsync returns the updated record, and it is saved only if the call
                // succeeds. On failure, config keeps its earlier value and the edited form values
                // are not stored.
                config = await DriveBackup.ConnectAsync(current);
                DriveBackup.Save(config);
                status.Text = UiLanguage.T("تم الربط", "Google connected");
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
            }
            finally
            {
                connect.IsEnabled = true;
            }
        };
        // The config is saved before the backup folder is checked, so form edits persist even if
        // the upload later fails. A blank folder throws before any archive is created. The success
        // text is not passed through UiLanguage.T, so it appears in English only.
        upload.Click += async (_, _) => { upload.IsEnabled = false; try { config = Current(); DriveBackup.Save(config); var local = BackupManager.Load().Folder; if (string.IsNullOrWhiteSpace(local)) throw new ArgumentException(UiLanguage.T("اختر مجلد النسخ المحلي أولًا", "Select a local backup folder first")); status.Text = "Uploaded with checksum verification. Drive file: " + await DriveBackup.UploadAsync(BackupManager.CreateArchive(local, null, true)); } catch (Exception exception) { status.Text = exception.Message; } finally { upload.IsEnabled = true; } };
        // Each tuple's Item1 becomes the Id and Item2 the Name. If the call fails, the list keeps
        // its previous items.
        refresh.Click += async (_, _) => { refresh.IsEnabled = false; try { list.ItemsSource = (await DriveBackup.ListAsync()).Select(x => new BackupItem(x.Item1, x.Item2)).ToList(); } catch (Exception exception) { status.Text = exception.Message; } finally { refresh.IsEnabled = true; } };
        restore.Click += async (_, _) =>
        {
            // With no selection the handler returns without changing the status text.
            if (list.SelectedItem is not BackupItem item)
            {
                return;
            }
            restore.IsEnabled = false;
            try
            {
                // Restore does not call Current, so it repeats the permission check here. It
                // passes the password box text as typed, even if unsaved, and without the length
                // rule.
                if (!AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("settings.manage")) throw new UnauthorizedAccessException();
                await DriveBackup.DownloadForRestoreAsync(item.Id, password.Password);
                status.Text = UiLanguage.T("تم تجهيز الاستعادة للتشغيل التالي", "Verified and staged for next startup. Current issued fiscal history must be preserved.");
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
            }
            finally
            {
                restore.IsEnabled = true;
            }
        };
        // Each call appends a label and a text box to the panel immediately, so the order of calls
        // sets the layout order.
        TextBox Input(string label, string value) { panel.Children.Add(new TextBlock { Text = label }); var box = new TextBox { Text = value }; panel.Children.Add(box); return box; }
    }
    private sealed record BackupItem(string Id, string Name);
}
