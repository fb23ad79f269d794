/*
 * Runs a read-only data consistency check for an allowed local user and shows the result in a
 * window. The constructor checks permission, builds a toolbar, an intro text, a status line and
 * two grids, then starts RunAsync when the window loads. RunAsync calls ConsistencyAuditService on
 * a background thread and keeps the returned report in _report. Show fills the status line and
 * both grids from that report. Save writes the same report as a text file, and is enabled only
 * after a run has succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>Read-only data-integrity check. It detects, never repairs.</summary>
internal sealed class ConsistencyCheckWindow : Window
{
    /// <summary>
    /// Colored summary line. RunAsync and Show rewrite it, and Save copies its text into the saved
    /// file.
    /// </summary>
    private readonly TextBlock _status;

    private readonly DataGrid _checks;

    private readonly DataGrid _findings;

    private readonly Button _run;

    private readonly Button _save;

    /// <summary>
    /// Last report from a successful run, or null until one succeeds; a failed run keeps the
    /// earlier value.
    /// </summary>
    private ConsistencyReport? _report;

    /// <summary>
    /// Passes both texts to UiLanguage.T so every label follows the current UI language.
    /// </summary>
    private static string T(string ar, string en)
    {
        return UiLanguage.T(ar, en);
    }

    internal ConsistencyReport? Report
    {
        get
        {
            return _report;
        }
    }

    /// <summary>
    /// Requires a local, non-remote runtime and either accounts.manage or settings.manage; holding
    /// either permission is enough.
    /// </summary>
    internal static bool Allowed(ICurrentUser user)
    {
        return !CentralClientRuntime.IsRemote && (user.HasPermission("accounts.manage") || user.HasPermission("settings.manage"));
    }

    internal ConsistencyCheckWindow()
    {
        // The readonly fields are assigned before the permission check because the layout code
        // below uses them; if the check throws, the window is never built.
        _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 18.0,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0.0, 8.0, 0.0, 8.0)
        };
        _checks = Table();
        _findings = Table();
        _run = new Button();
        _save = new Button
        {
            IsEnabled = false
        };
        if (!Allowed(AppServices.Get<ICurrentUser>()))
        {
            throw new UnauthorizedAccessException();
        }
        base.Title = T("فحص سلامة البيانات", "Data consistency check");
        base.Width = 1100.0;
        base.Height = 760.0;
        base.MinWidth = 620.0;
        base.MinHeight = 480.0;
        base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Arabic gets right-to-left layout; English gets left-to-right.
        base.FlowDirection = (UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft);
        DockPanel dockPanel = new DockPanel
        {
            Margin = new Thickness(20.0)
        };
        base.Content = dockPanel;
        DockPanel toolbar = new DockPanel
        {
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        dockPanel.Children.Add(toolbar);
        Button close = new Button
        {
            Content = T("إغلاق", "Close"),
            IsCancel = true,
            MinWidth = 100.0
        };
        UiStyle.SetIcon(close, "close");
        close.Click += delegate
        {
            Close();
        };
        DockPanel.SetDock(close, Dock.Right);
        toolbar.Children.Add(close);
        _save.Content = T("حفظ التقرير", "Save report");
        UiStyle.SetIcon(_save, "download");
        _save.Margin = new Thickness(8.0, 0.0, 8.0, 0.0);
        _save.Click += delegate
        {
            Save();
        };
        DockPanel.SetDock(_save, Dock.Right);
        toolbar.Children.Add(_save);
        _run.Content = T("تشغيل الفحص الآن", "Run the check now");
        UiStyle.SetIcon(_run, "check");
        // The Run button reruns the same check the Loaded handler starts; RunAsync disables this
        // button while a run is in progress.
        _run.Click += async delegate
        {
            await RunAsync();
        };
        DockPanel.SetDock(_run, Dock.Right);
        toolbar.Children.Add(_run);
        toolbar.Children.Add(new TextBlock
        {
            Text = base.Title,
            Style = (Style)FindResource("Ui.Heading"),
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        TextBlock intro = new TextBlock
        {
            Text = T("يفحص نسخة متسقة للقراءة فقط، تشمل الحسابات والقيود والذمم وفواتير البيع والشراء والمرتجعات والمخزون وأرشيف الفوترة. نسخ البيانات يحتاج أقفال قراءة قصيرة؛ قد يطلب إعادة المحاولة إذا كانت القاعدة مشغولة. النتيجة فحص اتساق وليست تدقيقًا محاسبيًا أو اعتمادًا ضريبيًا. أي فرق يُعالج بمستنده وصلاحيته، لا بتعديل مباشر.", "Checks a consistent read-only snapshot: accounts, entries, receivables, sales, purchases, returns, stock and the tax archive. Copying needs short read locks and may ask you to retry when busy. This is a consistency check, not an accounting audit or tax certification. Settle differences with their authorized documents, never direct edits."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
        };
        DockPanel.SetDock(intro, Dock.Top);
        dockPanel.Children.Add(intro);
        DockPanel.SetDock(_status, Dock.Top);
        dockPanel.Children.Add(_status);
        // The checks grid gets 1.6 of the 2.6 star units, about 62% of the height, and the
        // findings panel gets the rest.
        Grid grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1.6, GridUnitType.Star)
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1.0, GridUnitType.Star)
        });
        dockPanel.Children.Add(grid);
        // The Result column takes its color from ColorStyle, which binds Foreground to
        // CheckRow.Color.
        _checks.Columns.Add(new DataGridTextColumn
        {
            Header = T("النتيجة", "Result"),
            Binding = new Binding("Status"),
            ElementStyle = ColorStyle()
        });
        // Fill columns get star width and wrapping; numeric columns size to their content and do
        // not wrap.
        foreach (var (header, path, fill) in new (string, string, bool)[]
        {
            (T("الفحص", "Check"), "Title", true),
            (T("القاعدة", "Rule"), "Rule", true),
            (T("سجلات مفحوصة", "Examined"), "Examined", false),
            (T("مخالفات", "Problems"), "Problems", false)
        })
        {
            _checks.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = (fill ? new DataGridLength(1.0, DataGridLengthUnitType.Star) : DataGridLength.Auto),
                ElementStyle = (fill ? Wrap() : null)
            });
        }
        // Unlike the checks grid, every findings column wraps, including the auto-width ones.
        foreach (var (header, path, fill) in new (string, string, bool)[]
        {
            (T("الدرجة", "Severity"), "Severity", false),
            (T("النوع", "Kind"), "Kind", false),
            (T("المستند أو الحساب", "Document or account"), "Subject", true),
            (T("التفاصيل", "Details"), "Detail", true),
            (T("التاريخ", "Date"), "Date", false)
        })
        {
            _findings.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = (fill ? new DataGridLength(1.0, DataGridLengthUnitType.Star) : DataGridLength.Auto),
                ElementStyle = Wrap()
            });
        }
        // Each grid is registered with ReportColumnOrder under its own key.
        ReportColumnOrder.Track(_checks, "consistency.checks");
        ReportColumnOrder.Track(_findings, "consistency.findings");
        Grid.SetRow(_checks, 0);
        grid.Children.Add(_checks);
        DockPanel findingsPanel = new DockPanel
        {
            Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
        };
        Grid.SetRow(findingsPanel, 1);
        grid.Children.Add(findingsPanel);
        TextBlock findingsHeading = new TextBlock
        {
            Text = T("السجلات المخالفة", "Records to review"),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
        };
        DockPanel.SetDock(findingsHeading, Dock.Top);
        findingsPanel.Children.Add(findingsHeading);
        findingsPanel.Children.Add(_findings);
        // The check runs once automatically when the window is first shown.
        Loaded += async delegate
        {
            await RunAsync();
        };
    }

    /// <summary>
    /// Both buttons are disabled during the run. Save is re-enabled only after success, so it never
    /// offers a half-built report. Run is re-enabled in finally, whatever the outcome.
    /// </summary>
    private async Task RunAsync()
    {
        _run.IsEnabled = false;
        _save.IsEnabled = false;
        _status.Foreground = MediaBrushes.DimGray;
        _status.Text = T("جارٍ الفحص…", "Checking…");
        try
        {
            // A user with no id makes this throw; the catch below turns it into a status message
            // like any other failure.
            Guid actor = AppServices.Get<ICurrentUser>().UserId ?? throw new UnauthorizedAccessException();
            string database = AppPaths.Database(AppPaths.Root);
            // The audit runs on a thread-pool thread so the window stays responsive; the await
            // resumes on the UI thread, so the controls can be updated after it.
            ConsistencyReport report = await Task.Run(() => ConsistencyAuditService.RunAsync(database, actor));
            _report = report;
            Show(_report);
            _save.IsEnabled = true;
        }
        catch (Exception exception)
        {
            _status.Foreground = ThemeBrushes.Error;
            // On failure the grids keep their earlier contents and only the status line changes.
            _status.Text = T("تعذر تشغيل الفحص: ", "The check could not run: ") + UiLanguage.Pick(exception.Message);
            App.Log(exception);
        }
        finally
        {
            _run.IsEnabled = true;
        }
    }

    private void Show(ConsistencyReport report)
    {
        int errors = report.Errors;
        int warnings = report.Warnings;
        // Errors outrank warnings. For example, 0 errors and 3 warnings gives the Warning brush
        // and the text "Problems: 0, warnings: 3."
        _status.Foreground = ((errors > 0) ? ThemeBrushes.Error : ((warnings > 0) ? ThemeBrushes.Warning : ThemeBrushes.Success));
        // The 50 is a literal in the message; the report supplies only the Truncated flag. The
        // check time is shown as RiyadhTime.InRiyadh returns it.
        _status.Text = (((errors == 0 && warnings == 0) ? T("✓ البيانات سليمة: كل القواعد متحققة.", "✓ Data is consistent: every rule holds.") : T($"يوجد {errors} مخالفة و{warnings} تنبيه؛ راجع السجلات أدناه.", $"Problems: {errors}, warnings: {warnings}. Review the records below.")) + "  " + T("وقت الفحص: ", "Checked: ") + RiyadhTime.InRiyadh(report.CheckedUtc).ToString("yyyy-MM-dd HH:mm") + (report.Truncated ? ("  " + T($"(تُعرض أول {50} مخالفة لكل فحص)", $"(first {50} per check shown)")) : ""));
        // A passed check shows ✓. A failed Error check shows ✗, and a failed check of any other
        // severity shows !, each with the matching brush in Color.
        _checks.ItemsSource = (from x in report.Checks
                              select new CheckRow(x.Passed ? "✓" : ((x.Severity == ConsistencySeverity.Error) ? "✗" : "!"), UiLanguage.Pick(x.Title), UiLanguage.Pick(x.Rule), x.Examined, x.Problems, x.Passed ? ThemeBrushes.Success : ((x.Severity == ConsistencySeverity.Error) ? ThemeBrushes.Error : ThemeBrushes.Warning))).ToList();
        // Findings without a date show an empty Date cell.
        _findings.ItemsSource = (from x in report.Findings
                                select new FindingRow((x.Severity == ConsistencySeverity.Error) ? T("مخالفة", "Problem") : T("تنبيه", "Warning"), UiLanguage.Pick(x.Kind), x.Subject, UiLanguage.Pick(x.Detail), x.DateUtc.HasValue ? RiyadhTime.InRiyadh(x.DateUtc.Value).ToString("yyyy-MM-dd HH:mm") : "")).ToList();
    }

    private void Save()
    {
        // Guards against a click before any report exists, although the button stays disabled
        // until then.
        if (_report is not { } report)
        {
            return;
        }
        // The suggested file name carries the check time, for example
        // SELVOBEX-consistency-20240105-0930.txt for 09:30 on that day.
        SaveFileDialog saveFileDialog = new SaveFileDialog
        {
            Filter = "Text|*.txt",
            FileName = $"SELVOBEX-consistency-{RiyadhTime.InRiyadh(report.CheckedUtc):yyyyMMdd-HHmm}.txt"
        };
        // ShowDialog returns null or false when the user cancels, and only true continues.
        bool? flag = saveFileDialog.ShowDialog(this);
        if (flag != true)
        {
            return;
        }
        StringBuilder stringBuilder = new StringBuilder();
        // The header reuses the window title and the status text, so it follows the current UI
        // language and includes the truncation note when present.
        stringBuilder.AppendLine(base.Title).AppendLine(_status.Text).AppendLine();
        foreach (ConsistencyCheck check in report.Checks)
        {
            // Each check line reads "[OK] title — rule — examined / problems". A failed check
            // shows its severity in upper case instead of OK. Title and Rule are written as the
            // report holds them, not through UiLanguage.Pick.
            stringBuilder.AppendLine($"[{(check.Passed ? "OK" : check.Severity.ToString().ToUpperInvariant())}] {check.Title} — {check.Rule} — {check.Examined} / {check.Problems}");
        }
        stringBuilder.AppendLine();
        foreach (ConsistencyFinding finding in report.Findings)
        {
            // Findings are tab-separated. A missing date leaves the last field empty, and the line
            // still ends after a tab.
            stringBuilder.AppendLine($"{finding.Code}\t{finding.Severity}\t{finding.Kind}\t{finding.Subject}\t{finding.Detail}\t{(finding.DateUtc.HasValue ? RiyadhTime.InRiyadh(finding.DateUtc.Value).ToString("yyyy-MM-dd HH:mm") : null)}");
        }
        // The byte-order mark lets text editors detect UTF-8, which the Arabic text needs.
        try
        {
            File.WriteAllText(saveFileDialog.FileName, stringBuilder.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            App.Log(exception);
            MessageBox.Show(this, T("تعذر حفظ التقرير: ", "The report could not be saved: ") + UiLanguage.Pick(exception.Message), base.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Both grids share these settings: read-only, columns declared by hand, single selection and
    /// column headers only.
    /// </summary>
    private static DataGrid Table()
    {
        return new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            MinHeight = 120.0,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
    }

    /// <summary>
    /// A new Style is built on each call, so every column gets its own instance.
    /// </summary>
    private static Style Wrap()
    {
        Style style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        return style;
    }

    /// <summary>
    /// Binds Foreground to the row's Color property, so the Result cell takes the brush that Show
    /// picks.
    /// </summary>
    private static Style ColorStyle()
    {
        Style style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding("Color")));
        style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        return style;
    }

    /// <summary>
    /// Color is read only by ColorStyle's binding and is never shown as a column of its own.
    /// </summary>
    private sealed record CheckRow(string Status, string Title, string Rule, int Examined, int Problems, System.Windows.Media.Brush Color);

    /// <summary>
    /// Date is already formatted text, or empty when the finding has none.
    /// </summary>
    private sealed record FindingRow(string Severity, string Kind, string Subject, string Detail, string Date);
}
