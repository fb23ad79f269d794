/*
 * Shows a paged, filterable list of submitted fiscal documents. Editing a filter only marks the
 * results outdated: it clears the grid and resets to the first page. A query runs only on Show,
 * Previous or Next, or when the pane first loads. Each load reads the filters and the page,
 * fetches one page from the sales service, and wraps each item in a Row that turns codes and UTC
 * times into display text. A version counter and a one-slot semaphore let only the latest request
 * update the grid.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed class FiscalSubmissionLogPane : DockPanel
{
    /// <summary>
    /// Used both as the requested page size and to decide whether another page follows.
    /// </summary>
    private const int PageSize = 50;

    private readonly ComboBox state = FiscalStatusUi.Selector(includeUnlinked: false);
    private readonly TextBox search = new() { MinWidth = 140 };
    private readonly DatePicker from = new();
    private readonly DatePicker to = new();
    private readonly DataGrid documents = new()
        { Name = "FiscalSubmissionDocuments", AutoGenerateColumns = false,
          IsReadOnly = true, CanUserAddRows = false, MinRowHeight = 36 };
    private readonly TextBlock result = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Allows one fetch at a time; later loads queue here instead of running in parallel.
    /// </summary>
    private readonly SemaphoreSlim read = new(1, 1);

    /// <summary>
    /// Zero-based; the footer shows page + 1.
    /// </summary>
    private int page;
    /// <summary>
    /// Bumped by every load request and every filter change; a load whose captured number no longer
    /// matches is dropped.
    /// </summary>
    private int version;

    internal FiscalSubmissionLogPane()
    {
        WrapPanel filters = new() { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(filters, Dock.Top);
        Children.Add(filters);
        Field(UiLanguage.T("حالة الإرسال", "Sending status"), state, 205);
        Field(UiLanguage.T("رقم الفاتورة أو الإشعار", "Invoice or note number"), search, 160);
        Field(UiLanguage.T("من", "From"), from, 135);
        Field(UiLanguage.T("إلى", "To"), to, 135);
        Button refresh = new()
        {
            Content = UiLanguage.T("عرض", "Show"),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        filters.Children.Add(refresh);

        StackPanel footer = new() { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        Children.Add(footer);
        footer.Children.Add(result);
        WrapPanel paging = new();
        footer.Children.Add(paging);
        Button previous = new() { Content = UiLanguage.T("السابق", "Previous") };
        Button next = new() { Content = UiLanguage.T("التالي", "Next") };
        paging.Children.Add(previous);
        paging.Children.Add(next);

        // Show always restarts from the first page.
        refresh.Click += async (_, _) => { page = 0; await Load(); };
        previous.Click += async (_, _) => { if (page > 0) { page--; await Load(); } };
        // Next advances only while the last load reported rows beyond this page.
        next.Click += async (_, _) => { if (next.IsEnabled) { page++; await Load(); } };
        // Filter edits never query; they only invalidate what is shown.
        state.SelectionChanged += (_, _) => MarkOutdated();
        search.TextChanged += (_, _) => MarkOutdated();
        from.SelectedDateChanged += (_, _) => MarkOutdated();
        to.SelectedDateChanged += (_, _) => MarkOutdated();

        foreach (var (header, path, width) in new[]
        {
            (UiLanguage.T("رقم الفاتورة / الإشعار", "Invoice / note number"), nameof(Row.Number), 160.0),
            (UiLanguage.T("حالة الإرسال", "Sending status"), nameof(Row.Status), 220.0),
            (UiLanguage.T("النوع", "Kind"), nameof(Row.Kind), 140.0),
            (UiLanguage.T("البيئة", "Environment"), nameof(Row.Environment), 105.0),
            ("ICV", nameof(Row.Icv), 80.0),
            (UiLanguage.T("الإصدار — السعودية", "Issued — Riyadh"), nameof(Row.Issued), 155.0),
            (UiLanguage.T("قبول الهيئة — السعودية", "Authority acceptance — Riyadh"), nameof(Row.Accepted), 170.0)
        })
            documents.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = width
            });
        ReportColumnOrder.Track(documents, "fiscal-submission-log");
        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(
            documents, ScrollBarVisibility.Auto);
        Children.Add(documents);
        // The first load waits until the pane is loaded, and MarkOutdated ignores filter events
        // raised before then.
        Loaded += async (_, _) => await Load();
        void Field(string label, FrameworkElement input, double width)
        {
            StackPanel box = new()
            {
                Width = width,
                Margin = new Thickness(0, 0, 8, 6)
            };
            box.Children.Add(new TextBlock { Text = label });
            box.Children.Add(input);
            filters.Children.Add(box);
        }

        async Task Load()
        {
            // The number is claimed before waiting, so a newer load or a filter edit made while
            // this call is queued marks it stale.
            int current = ++version;
            await read.WaitAsync();
            // Errors are shown as the footer text, and finally always releases the semaphore, so
            // the next queued load can run.
            try
            {
                // Skips the fetch if something newer arrived while this call waited for the
                // semaphore.
                if (current != version) return;
                FiscalLogPage data = await AppServices.Get<ISalesService>().GetFiscalLogAsync(
                    new FiscalLogFilter(state.SelectedValue as string,
                        search.Text, from.SelectedDate, to.SelectedDate, page, PageSize),
                    default);
                // Checked again after the await, so a slow, outdated response cannot overwrite
                // newer results.
                if (current != version) return;
                documents.ItemsSource = data.Rows.Select(x => new Row(x)).ToArray();
                previous.IsEnabled = page > 0;
                // Example: with Total 120, page 1 holds rows 51–100 and (1 + 1) * 50 = 100 < 120
                // keeps Next on; on page 2, 150 < 120 is false.
                next.IsEnabled = (page + 1) * PageSize < data.Total;
                result.Text = UiLanguage.T(
                    $"{data.Total} مستند — صفحة {page + 1}. يشمل السجل المستندات البديلة؛ ليس إجمالي مبيعات أو إقرارًا ضريبيًا.",
                    $"{data.Total} documents — page {page + 1}. Includes replacement documents; this is not a sales total or VAT return.");
            }
            catch (Exception ex) { result.Text = UiLanguage.Pick(ex.Message); }
            finally { read.Release(); }
        }

        void MarkOutdated()
        {
            if (!IsLoaded) return;
            // Raising version also cancels the effect of any load already in flight.
            page = 0; version++;
            documents.ItemsSource = null;
            result.Text = UiLanguage.T("اضغط عرض لتحديث النتائج.", "Choose Show to refresh results.");
            next.IsEnabled = false;
        }
    }

    /// <summary>
    /// Display wrapper for one grid row; the column bindings refer to these property names.
    /// </summary>
    private sealed record Row(FiscalLogItem Item)
    {
        public string Number => Item.Number;
        /// <summary>
        /// Items flagged Corrected get a replacement suffix after the status label.
        /// </summary>
        public string Status => FiscalStatusUi.Text(Item.State) +
            (Item.Corrected ? UiLanguage.T(" — له مستند بديل", " — replacement issued") : "");
        /// <summary>
        /// Any kind other than the two note kinds shows as a sales invoice.
        /// </summary>
        public string Kind => Item.Kind switch
        {
            "CreditNote" => UiLanguage.T("إشعار دائن / مرتجع", "Credit note / return"),
            "DebitNote" => UiLanguage.T("إشعار مدين", "Debit note"),
            _ => UiLanguage.T("فاتورة بيع", "Sales invoice")
        };
        /// <summary>
        /// Any other environment value, null included, shows as phase one.
        /// </summary>
        public string Environment => Item.Environment switch
        {
            "production" => UiLanguage.T("إنتاج", "Production"),
            "simulation" => UiLanguage.T("محاكاة", "Simulation"),
            _ => UiLanguage.T("مرحلة أولى", "Phase one")
        };
        public long Icv => Item.Icv;
        /// <summary>
        /// Item times are UTC and are converted to Riyadh time only for display.
        /// </summary>
        public string Issued => RiyadhTime.InRiyadh(Item.IssuedAtUtc).ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// A null acceptance time shows as a dash.
        /// </summary>
        public string Accepted => Item.AcceptedAtUtc == null ? "—" :
            RiyadhTime.InRiyadh(Item.AcceptedAtUtc.Value).ToString("yyyy-MM-dd HH:mm");
    }
}
