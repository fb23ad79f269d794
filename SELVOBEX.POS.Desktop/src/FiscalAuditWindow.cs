/*
 * Runs a fiscal audit over the picked date range through IFiscalAuditService and fills the grid
 * with one Row per returned document. The user can then open all findings for the selected row,
 * save an unsigned draft XML with a JSON copy of its checks, or write the whole grid to CSV. Run
 * is called once on Loaded and again from the button. Run and Export share the _busy flag, so only
 * one service call runs at a time. ExportCsv reads the grid's current ItemsSource and does not
 * check that flag.
 */
using System.IO;
using SELVOBEX.POS.Application.Reports;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using SELVOBEX.POS.Domain;

namespace SELVOBEX.POS.Desktop;

internal sealed class FiscalAuditWindow : Window
{
    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    private readonly DatePicker _from;
    private readonly DatePicker _to;
    /// <summary>
    /// Set before each service call and cleared in a finally block, so a failed or cancelled call
    /// never leaves the window locked.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Splits a message at the first " / " only, so "A / B / C" gives "A" and "B / C". The two
    /// halves go to UiLanguage.T in the same Arabic-then-English order used everywhere else. Text
    /// without the separator is returned unchanged.
    /// </summary>
    private static string DisplayMessage(string text)
    {
        var parts = text.Split(" / ", 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? UiLanguage.T(parts[0], parts[1]) : text;
    }

    internal FiscalAuditWindow()
    {
        _grid = new DataGrid();
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The default range is the 30 days up to today.
        _from = new DatePicker { SelectedDate = RiyadhTime.Today.AddDays(-30) };
        _to = new DatePicker { SelectedDate = RiyadhTime.Today };
        Title = UiLanguage.T("فحص البيانات والفواتير الضريبية", "Fiscal data and invoice audit");
        Width = 1280;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = Title,
            Style = (Style)FindResource("Ui.Heading"),
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "يعرض البيانات التي تحتاج تصحيحًا في الفواتير والمنشأة. هذا الفحص لا يعني قبول الفاتورة من الهيئة.",
                "Shows invoice and seller details that need correction. These checks do not mean authority acceptance."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,6,0,12)
        });
        var controls = new WrapPanel();
        header.Children.Add(controls);
        controls.Children.Add(_from);
        controls.Children.Add(_to);
        var run = new Button { Content = UiLanguage.T("فحص", "Run audit") };
        UiStyle.SetIcon(run, "search");
        controls.Children.Add(run);
        // An async lambda is the only way to await Run from a Click event; errors are caught
        // inside Run itself.
        run.Click += async (_, _) => await Run();
        var commands = new WrapPanel();
        DockPanel.SetDock(commands, Dock.Bottom);
        root.Children.Add(commands);
        var details = new Button { Content = UiLanguage.T("تفاصيل المستند", "Document details") };
        UiStyle.SetIcon(details, "receipt");
        commands.Children.Add(details);
        details.Click += (_, _) =>
        {
            // Does nothing when no row is selected.
            if (_grid.SelectedItem is not Row row) return;
            // Lists every issue separated by blank lines, unlike the grid's Summary, which shows
            // only the first three.
            var window = new Window
            {
                Owner = this,
                Title = row.Number,
                Width = 800,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new ScrollViewer
                {
                    Margin = new Thickness(22),
                    Content = new TextBlock
                    {
                        Text = string.Join("\n\n", row.Document.Issues.Select(x => DisplayMessage(x.Message))),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            };
            window.ShowDialog();
        };
        var advanced = new WrapPanel();
        commands.Children.Add(new Expander
        {
            Header = UiLanguage.T("تفاصيل متقدمة للفحص", "Advanced audit details"),
            Content = advanced
        });
        var export = new Button
        {
            Content = UiLanguage.T("تصدير XML مسودة + نتائج الفحص", "Export draft XML + checks")
        };
        UiStyle.SetIcon(export, "download");
        advanced.Children.Add(export);
        export.Click += async (_, _) => await Export();
        var csv = new Button { Content = UiLanguage.T("تصدير قائمة الفحص CSV", "Export audit list CSV") };
        advanced.Children.Add(csv);
        csv.Click += (_, _) => ExportCsv();
        // Helper that adds a fixed-width text column bound to a Row property by name; a renamed
        // Row property breaks the binding without any compile error.
        void Col(string ar, string en, string path, double width) =>
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = UiLanguage.T(ar, en),
                Binding = new System.Windows.Data.Binding(path),
                Width = width
            });
        // In a DockPanel the last child fills the remaining space, so the status line must be
        // docked before the grid is added at the end.
        DockPanel.SetDock(_status, Dock.Bottom); _status.Margin = new Thickness(4,10,4,10);
        root.Children.Add(_status);
        Col("المستند","Document","Number",150); Col("التاريخ","Date","Date",160); Col("النوع","Kind","Kind",110);
        Col("الإجمالي","Total","Total",100); Col("الضريبة","VAT","Vat",100); Col("أخطاء","Errors","Errors",70);
        // The Findings column takes star width, so it absorbs whatever width the fixed columns
        // leave over.
        Col("تنبيهات","Warnings","Warnings",90); _grid.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("ملاحظات الفحص","Findings"), Binding = new System.Windows.Data.Binding("Summary"), Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        ReportColumnOrder.Track(_grid, "fiscal-audit");
        root.Children.Add(_grid); Loaded += async (_,_)=>await Run();
    }

    private async Task Run()
    {
        // A second click while an audit is running returns silently instead of queuing.
        if (_busy) return; _busy = true;
        try {
            // A cleared DatePicker falls back to today for that end of the range.
            var report = await AppServices.Get<Application.Sales.IFiscalAuditService>().AuditAsync(_from.SelectedDate ?? RiyadhTime.Today, _to.SelectedDate ?? RiyadhTime.Today);
            _grid.ItemsSource = report.Documents.Select(x => new Row(x)).ToList();
            // Only the exact Severity string "Error" counts toward "With errors".
            _status.Text = UiLanguage.T($"المستندات: {report.Documents.Count} | بها أخطاء: {report.Documents.Count(x=>x.Issues.Any(i=>i.Severity=="Error"))} | أصناف تحتاج مراجعة الضريبة: {report.ProductsNeedingTaxClassification} | وحدات بلا رمز: {report.UnitsMissingCode}\n",
                $"Documents: {report.Documents.Count} | With errors: {report.Documents.Count(x=>x.Issues.Any(i=>i.Severity=="Error"))} | Products needing VAT review: {report.ProductsNeedingTaxClassification} | Units without code: {report.UnitsMissingCode}\n")
                + UiLanguage.T("البيع بالمرحلة الثانية غير مفعل بعد؛ راجع إعدادات الربط لمتابعة التسجيل.", "Phase 2 sales remain disabled; open onboarding settings to track registration.");
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _busy = false; }
    }

    private async Task Export()
    {
        // The busy flag is set only after a row is known to be selected, so an early return here
        // leaves it untouched.
        if (_busy || _grid.SelectedItem is not Row row) return; _busy = true;
        try {
            var draft = await AppServices.Get<Application.Sales.IFiscalAuditService>().BuildDraftAsync(row.Document.Id, row.Document.Kind);
            var dialog = new SaveFileDialog { Filter = "Unsigned draft XML|*.draft.xml", FileName = draft.Number + ".draft.xml" };
            // Returning from inside the try still runs the finally block, so cancelling the dialog
            // resets _busy.
            if (dialog.ShowDialog(this) != true) return;
            File.WriteAllText(dialog.FileName, draft.Xml, new UTF8Encoding(false));
            // A copy of the draft with Xml emptied is serialized, so the checks file does not
            // repeat the XML. It is named after the chosen file, for example
            // "X.draft.xml.checks.json", and written as UTF-8 without a BOM.
            File.WriteAllText(dialog.FileName + ".checks.json", JsonSerializer.Serialize(draft with { Xml = "" }, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            _status.Text = UiLanguage.T("صدرت مسودة فقط، ومعها تقرير النواقص. لا تستخدم للإرسال أو تسليم العميل.",
                "Draft and findings exported. Not for submission or customer issuance.");
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _busy = false; }
    }

    private void ExportCsv()
    {
        // Before any audit has finished, ItemsSource is null and nothing is exported.
        if (_grid.ItemsSource is not IEnumerable<Row> rows) return;
        var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "fiscal-audit.csv" };
        if (dialog.ShowDialog(this) != true) return;
        // Unlike the grid, the CSV has no Warnings column, and its findings use the raw Rule and
        // Message text without DisplayMessage.
        var lines = new List<string> { "Document,Kind,Date,Total,VAT,Errors,Findings" };
        // Amounts use the invariant culture, so the decimal separator is always a dot and never
        // clashes with the comma delimiter.
        lines.AddRange(rows.Select(r => string.Join(",", new[]{ r.Number, r.Kind, r.Date.ToString("yyyy-MM-dd HH:mm:ss"),
            r.Total.ToString(System.Globalization.CultureInfo.InvariantCulture),
            r.Vat.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Errors.ToString(),
            string.Join(" | ", r.Document.Issues.Select(x => x.Rule + ": " + x.Message))
        }.Select(Sanitize))));
        // UTF-8 with a BOM is used here, unlike the draft files.
        try { File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true)); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    /// <summary>
    /// Every field is quoted and any embedded quote is doubled. A field starting with =, +, - or @
    /// gets a leading apostrophe, so spreadsheets read it as text; a total of -10.5 is written as
    /// "'-10.5". An empty value becomes "".
    /// </summary>
    internal static string Sanitize(string value) =>
        $"\"{(value.Length > 0 && "=+-@".Contains(value[0]) ? "'" : "")}{value.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// Wraps one audited document and exposes the flat properties the grid columns bind to by name.
    /// </summary>
    private sealed record Row(Application.Sales.FiscalAuditDocument Document)
    {
        public string Number => Document.Number;
        public DateTime Date => BusinessPeriod.Local(Document.Date);
        /// <summary>
        /// Any unrecognized Kind shows the generic "Document" label. Export still passes the raw
        /// Document.Kind, not this label.
        /// </summary>
        public string Kind => Document.Kind switch { "Invoice" => UiLanguage.T("فاتورة","Invoice"), "CreditNote"=>UiLanguage.T("إشعار دائن","Credit note"), "DebitNote"=>UiLanguage.T("إشعار مدين","Debit note"), _=>UiLanguage.T("مستند","Document") };
        public decimal Total => Document.Total;
        public decimal Vat => Document.Tax;
        public int Errors => Document.Issues.Count(x => x.Severity == "Error");
        /// <summary>
        /// Counts every issue whose severity is not exactly "Error", so any other severity value
        /// shows up as a warning.
        /// </summary>
        public int Warnings => Document.Issues.Count(x => x.Severity != "Error");
        /// <summary>
        /// Shows only the first three issues; the details dialog shows the rest.
        /// </summary>
        public string Summary => string.Join(" | ", Document.Issues.Take(3).Select(x => DisplayMessage(x.Message)));
    }
}
