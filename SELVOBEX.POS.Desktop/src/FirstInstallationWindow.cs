/*
 * Presents the first-run choice to create a new business, import an existing data folder, recover
 * a backup file, or connect as an additional cashier. Creating a new business and a completed
 * import both end the dialog with DialogResult true. Recovery and central connection instead
 * restart the application through CompanyRuntime. The import copies into the destination given to
 * the constructor on a background task, and _importing stops the window from closing until that
 * task finishes or fails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SELVOBEX.POS.Desktop;

internal sealed class FirstInstallationWindow : Window
{
    /// <summary>
    /// True only while the import task runs; the Closing handler reads it to refuse closing.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// The destination is used only by the import path.
    /// </summary>
    internal FirstInstallationWindow(string destination)
    {
        Title = UiLanguage.T("مرحبًا بك في SELVOBEX","Welcome to SELVOBEX"); Width = 540; Height = 540; MinWidth = 400; MinHeight = 340;
        Closing += (_, e) => { if (_importing) e.Cancel = true; }; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(28) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/SELVOBEX;component/Assets/selvobex-logo.png")), Height = 60, Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("إعداد بيانات المنشأة","Set up your business data"), FontSize = 21, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("أنشئ منشأة جديدة، أو انقل بيانات منشأة SELVOBEX إلى هذا الجهاز. لنقل البيانات، أغلق البرنامج في مصدر النقل أولًا.","Create a new business or transfer existing SELVOBEX business data to this computer. Close the source application before transferring data."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 14) });
        var import = new Button { Content = UiLanguage.T("نقل بيانات منشأة","Transfer business data") };
        var fresh = new Button { Content = UiLanguage.T("إنشاء منشأة جديدة","Create a new business") };
        var recover = new Button { Content = UiLanguage.T("استعادة نسخة احتياطية من جهاز آخر","Recover a backup from another device") };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 10, 4, 0) };
        panel.Children.Add(import); panel.Children.Add(recover); panel.Children.Add(fresh);
        var connect = new Button { Content = UiLanguage.T("كاشير إضافي — ربط بالرئيسي", "Additional cashier — connect to primary") };
        panel.Children.Add(connect);
        // The app restarts only when the connect dialog returns true, so cancelling leaves this
        // window open.
        connect.Click += (_, _) => { if (new CentralConnectWindow { Owner = this }.ShowDialog() == true) CompanyRuntime.RestartCurrent(); };
        panel.Children.Add(status);
        // A cancelled picker does nothing, and a recovery exception shows its raw message in the
        // status line.
        recover.Click += (_, _) => { var picker = new Microsoft.Win32.OpenFileDialog { Filter = "SELVOBEX backups|*.zip;*.db" }; if (picker.ShowDialog(this) != true) return; try { CompanyRuntime.RestartRecovery(picker.FileName); } catch(Exception e){status.Text=e.Message;} };
        fresh.Click += (_, _) => { DialogResult = true; };
        import.Click += async (_, _) =>
        {
            var picker = new Microsoft.Win32.OpenFolderDialog { Title = UiLanguage.T("اختر مجلد بيانات منشأة SELVOBEX","Select the SELVOBEX business data folder") };
            if (picker.ShowDialog(this) != true) return;
            // The flag is set before the await so the window refuses to close while data is
            // copied.
            _importing = true; import.IsEnabled = fresh.IsEnabled = recover.IsEnabled = connect.IsEnabled = false; status.Text = UiLanguage.T("جارٍ نقل البيانات والتحقق من سلامتها…","Copying and verifying your data…");
            // Task.Run keeps the copy off the UI thread, and the continuation resumes on it.
            // _importing is cleared before DialogResult is set, because setting DialogResult
            // closes the window, which Closing would otherwise cancel.
            try { await Task.Run(() => InstallationDataImport.Import(picker.FolderName, destination)); _importing = false; DialogResult = true; }
            catch (Exception ex) { _importing = false; status.Text = ex.Message; import.IsEnabled = fresh.IsEnabled = recover.IsEnabled = connect.IsEnabled = true; }
        };
    }
}
