/*
 * Copies a chosen backup database into a private work folder, asks the transfer service to preview
 * what the ticked options would bring in, and, after confirmation and a checked rollback archive,
 * imports from that same staged copy. A preview fills _staged, _selection and _result, and the
 * import needs all three, passing the preview's Sha256 back with them. Changing any option or the
 * warehouse clears the preview and disables import, so a fresh preview is needed. Both actions go
 * through Run, which lets only one run at a time, and the work folder is deleted when the window
 * closes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace SELVOBEX.POS.Desktop;

internal sealed class DataTransferWindow : Window
{
    /// <summary>
    /// Each window gets its own folder under the backup root, made unique by a GUID, so two open
    /// windows never share staged files.
    /// </summary>
    private readonly string _folder;
    private readonly IDataTransfer _service;
    private readonly ICurrentUser _user;
    private readonly CheckBox _products, _stock, _serials, _customers, _suppliers, _balances;
    private readonly ComboBox _warehouse;
    private readonly TextBlock _summary;
    private readonly Button _preview, _import;
    /// <summary>
    /// Path of the staged database copy from the latest preview; import always reads this copy,
    /// never the file the user picked.
    /// </summary>
    private string? _staged;
    /// <summary>
    /// A null _result means there is no current preview, and Run's finally step keeps import
    /// disabled in that case.
    /// </summary>
    private DataTransferPreview? _result;
    private DataTransferSelection? _selection;
    /// <summary>
    /// True while an action runs; it blocks a second action and stops the window from closing.
    /// </summary>
    private bool _busy;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal DataTransferWindow()
    {
        _folder = Path.Combine(BackupManager.Root, "data", "import-work", Guid.NewGuid().ToString("N"));
        _service = AppServices.Get<IDataTransfer>();
        _user = AppServices.Get<ICurrentUser>();
        _products = new CheckBox { Content = UiLanguage.T("الأصناف وأقسامها ووحداتها وأسعارها", "Items, categories, units and prices"), IsChecked = true };
        _stock = new CheckBox { Content = UiLanguage.T("رصيد مخزون افتتاحي جديد (إجمالي المستودعات إلى المستودع المختار)", "New opening stock (all source warehouses into the selected destination)") };
        _serials = new CheckBox { Content = UiLanguage.T("الأرقام التسلسلية المتاحة فقط مع الرصيد", "Available serial numbers only, with stock") };
        _customers = new CheckBox { Content = UiLanguage.T("العملاء", "Customers") };
        _suppliers = new CheckBox { Content = UiLanguage.T("الموردون", "Suppliers") };
        _balances = new CheckBox { Content = UiLanguage.T("أرصدة العملاء والموردين كافتتاح جديد مؤرخ اليوم", "Customer/supplier balances as new openings dated today") };
        _warehouse = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 14, 4, 10) };
        _preview = new Button { Content = UiLanguage.T("اختيار نسخة وفحصها", "Select and inspect a backup") };
        _import = new Button { Content = UiLanguage.T("اعتماد استيراد البيانات المختارة", "Approve selected data import"), IsEnabled = false };
        Title = T("استيراد بيانات إلى هذه المنشأة", "Import selected data into this company"); Width = 740; Height = 650; MinWidth = 500; MinHeight = 380;
        MaxHeight = SystemParameters.WorkArea.Height; MaxWidth = SystemParameters.WorkArea.Width; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = T("لا تنتقل هوية البائع أو الشهادات أو التفعيل أو المستخدمون أو الفواتير والسجلات القانونية والتسلسل الضريبي. تُنشأ معرفات جديدة، وتبقى بيانات المنشأة الحالية محفوظة. أسعار البيع تتحول إلى أساس شمول الضريبة في المنشأة الحالية. الصور لا تنقل في هذا المسار.", "Seller identity, certificates, activation, users, issued documents and fiscal sequences are excluded. New IDs are created; current records remain. Sale prices are converted to the destination VAT price basis. Images are not transferred by this workflow."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 4, 4, 14) });
        foreach (var c in new[] { _products, _stock, _serials, _customers, _suppliers, _balances })
        {
            c.Margin = new Thickness(4, 7, 4, 7); panel.Children.Add(c);
            // An option change voids the preview, because the selection captured when the preview
            // ran would no longer match the boxes.
            c.Click += (_, _) => { _import.IsEnabled = false; _result = null; _selection = null; };
        }
        panel.Children.Add(new TextBlock { Text = T("مستودع الرصيد المستورد", "Imported opening stock warehouse"), Margin = new Thickness(4, 10, 4, 3) });
        panel.Children.Add(_warehouse);
        _warehouse.SelectionChanged += (_, _) => { _import.IsEnabled = false; _result = null; _selection = null; };
        panel.Children.Add(_summary);
        var actions = new WrapPanel();
        actions.Children.Add(_preview);
        actions.Children.Add(_import);
        panel.Children.Add(actions);
        // Only active warehouses are listed, with the first one preselected; a lookup failure is
        // shown in the summary instead of escaping the event handler.
        Loaded += async (_, _) => { try { _warehouse.ItemsSource = (await AppServices.Get<IWarehouseLookupService>().ListAsync(_user.UserId!.Value)).Where(x => x.IsActive).ToArray(); _warehouse.SelectedIndex = 0; } catch (Exception ex) { _summary.Text = UiLanguage.Pick(ex.Message); } };
        _preview.Click += async (_, _) => await Run(async () =>
        {
            var dialog = new OpenFileDialog { Filter = "SELVOBEX backups|*.zip;*.db" };
            if (dialog.ShowDialog(this) != true) return;
            Directory.CreateDirectory(_folder);
            _staged = StageDatabase(dialog.FileName, _folder);
            // The selection is fixed here, when the preview runs, and the import reuses it
            // unchanged; with no warehouse chosen, the "as Guid?" cast yields null.
            _selection = new(_products.IsChecked == true, _customers.IsChecked == true, _suppliers.IsChecked == true,
                _stock.IsChecked == true, _balances.IsChecked == true, _serials.IsChecked == true, _warehouse.SelectedValue as Guid?);
            var result = await _service.PreviewAsync(_staged, _selection, _user.UserId!.Value);
            if (_selection is null) return;
            _result = result;
            _summary.Text = T($"المصدر: {_result.SourceName}\nالأصناف: {_result.Products} — العملاء: {_result.Customers} — الموردون: {_result.Suppliers}\nإجمالي الكمية الافتتاحية: {_result.OpeningStockQuantity:0.###} — الأجهزة المتاحة: {_result.AvailableSerials}\nتُتخطى البيانات المنقولة من قبل؛ لا تُحدّث أرصدتها أو أسعارها مرة ثانية.",
                $"Source: {_result.SourceName}\nItems: {_result.Products} — customers: {_result.Customers} — suppliers: {_result.Suppliers}\nOpening quantity: {_result.OpeningStockQuantity:0.###} — available devices: {_result.AvailableSerials}\nPreviously imported records are skipped, not updated again.");
            _import.IsEnabled = true;
        });
        _import.Click += async (_, _) => await Run(async () =>
        {
            // Import runs only when a successful preview has left all three values set.
            if (_staged is null || _result is null || _selection is null) return;
            // No is the default answer, so pressing Enter on the dialog cancels the import.
            if (MessageBox.Show(this, T("تأكيد الاستيراد إلى المنشأة الحالية دون نقل الفواتير والهوية الضريبية؟ ستُحفظ نسخة رجوع أولًا.", "Import into this company without issued invoices or fiscal identity? A verified return backup will be saved first."), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The archive is written off the UI thread and then verified; if the check throws, Run
            // reports the error and the import never starts.
            var backup = await Task.Run(() => BackupManager.CreateArchive(Path.Combine(BackupManager.Root, "before-data-import"), null, false));
            BackupManager.CheckArchive(backup);
            // The preview's hash goes in with the staged path and the same selection used for the
            // preview.
            var done = await _service.ImportAsync(_staged, _result.Sha256, _selection, _user.UserId!.Value);
            // The result is cleared so the same preview can't be imported twice; Run's finally
            // then leaves import disabled.
            _result = null;
            _import.IsEnabled = false;
            _summary.Text = T($"اكتمل: {done.Products} صنف، {done.Customers} عميل، {done.Suppliers} مورد. متخطى: {done.Skipped}.\nنسخة الرجوع: {backup}", $"Imported: {done.Products} items, {done.Customers} customers, {done.Suppliers} suppliers. Skipped: {done.Skipped}.\nReturn backup: {backup}");
        });
        // Closing is refused while busy, so the work folder is not deleted while an action is
        // still using it.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        // Recursive delete removes every staged copy made by repeated previews in this window.
        Closed += (_, _) => { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); };
    }

    /// <summary>
    /// Drops the call if another action is running. Both buttons are disabled during the action. On
    /// failure it clears the preview and shows the message. Afterwards preview is re-enabled, and
    /// import is enabled only if a preview result is still held.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (_busy) return;
        _busy = true; _preview.IsEnabled = _import.IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { _result = null; MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title); }
        finally { _busy = false; _preview.IsEnabled = true; _import.IsEnabled = _result is not null; }
    }

    /// <summary>
    /// Creates a new database file in the folder, taken from a .zip backup or copied from a .db
    /// file, and returns its path. The picked file is only read.
    /// </summary>
    internal static string StageDatabase(string file, string folder)
    {
        Directory.CreateDirectory(folder);
        // A fresh GUID per call gives each preview its own file, so extraction with overwrite off
        // never hits an earlier copy.
        var output = Path.Combine(folder, "source-" + Guid.NewGuid().ToString("N") + ".db");
        if (Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // The archive is verified before opening. The two entry names are tried in order, and
            // an exception is thrown if neither exists.
            BackupManager.CheckArchive(file);
            using var zip = ZipFile.OpenRead(file);
            (zip.GetEntry("data/smcopos.db") ?? zip.GetEntry("data/bayanpos.db") ?? throw new InvalidDataException("Missing backup database")).ExtractToFile(output, false);
        }
        else if (Path.GetExtension(file).Equals(".db", StringComparison.OrdinalIgnoreCase))
        {
            // The source is opened read-only with pooling off, so its handle is released when the
            // connection is disposed.
            using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            source.Open();
            using var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = output, Pooling = false }.ToString());
            // SQLite's online backup writes the whole source database into the new output file,
            // and the copy is then passed to DatabaseJournal.SingleFile.
            copy.Open(); source.BackupDatabase(copy); DatabaseJournal.SingleFile(copy);
        }
        else throw new InvalidDataException("Select a ZIP or DB backup");
        // Any extension other than .zip or .db has already thrown, so this path always names a
        // staged copy.
        return output;
    }
}
