/*
 * Looks up warranty records by a scanned serial, invoice number or phone number and lists each
 * record as a Row in a read-only grid. Pressing Enter in the query box, or loading the window,
 * calls SearchAsync, which asks IWarrantyService.LookupAsync for records, rebuilds _rows, selects
 * the first line and reports the outcome through Status. The print, open-invoice and activation
 * actions all work on the grid's selected Row, and activation searches again afterwards so the
 * refreshed record replaces the old one. Every Row is judged against the single _today value
 * captured when the window was built.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// سجل الضمان وشهاداته: امسح الرقم التسلسلي للجهاز وستجد الفاتورة والعميل والمدة والانتهاء، وتطبع شهادة.
/// </summary>
internal sealed partial class WarrantyWindow : Window
{
    /// <summary>
    /// Wraps one WarrantyRecord for display; every text property is computed from the record on
    /// each read, and the date passed in decides the expiry and the days left.
    /// </summary>
    internal sealed class Row
    {
        /// <summary>
        /// Every row gets the window's _today, so all lines are judged against the same day, even
        /// if the window stays open past midnight.
        /// </summary>
        private readonly DateTime today;

        public Row(WarrantyRecord record, DateTime today)
        {
            this.today = today;
            Record = record;
        }
        public WarrantyRecord Record { get; }

        public string Invoice => Record.InvoiceNumber;
        /// <summary>
        /// The UTC sale time goes through BusinessPeriod.Local and is then formatted with the
        /// invariant culture, so digits and separators don't change with the UI culture.
        /// </summary>
        public string Sold => BusinessPeriod.Local(Record.SoldAtUtc).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        public string Item => UiLanguage.Name(Record.Product, Record.ProductEn);
        public string Serials => string.Join("، ", Record.Serials);
        /// <summary>
        /// The phone follows two spaces inside Unicode left-to-right isolate marks, so its digits
        /// keep their order inside right-to-left text; a blank phone adds nothing.
        /// </summary>
        public string Customer => UiLanguage.Pick(Record.Customer)
            + (string.IsNullOrWhiteSpace(Record.Phone) ? "" : "  ⁦" + Record.Phone + "⁩");
        /// <summary>
        /// A null GrantId shows a dash; otherwise a null Arabic warranty name becomes an empty
        /// string before UiLanguage.Name picks a name.
        /// </summary>
        public string Warranty => Record.GrantId is null
            ? "—"
            : UiLanguage.Name(Record.Warranty ?? "", Record.WarrantyEn) + " · " + WarrantyText.Months(Record.Months);
        public string Ends => Record.EndsOn?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
            // مدة تبدأ بالتفعيل: الانتهاء يصير معلومًا حين يُسجل التفعيل.
            ?? (Record.AwaitingActivation ? T("بعد التفعيل", "After activation") : "—");
        /// <summary>
        /// The order of checks matters: a fully returned device shows Returned even if its warranty
        /// still runs, while a partial return (Returned 1 of Quantity 2) falls through to the
        /// warranty checks. In the valid case, an EndsOn 30 days after today passes 30 to
        /// StockExpiry.Days.
        /// </summary>
        public string State => Record.Returned >= Record.Quantity
            ? T("مرتجع", "Returned")
            : Record.GrantId is null
                ? T("بلا ضمان", "No warranty")
                : Record.AwaitingActivation
                    ? T("بانتظار التفعيل", "Awaiting activation")
                    : !Record.Active(today)
                        ? T("منتهٍ", "Expired")
                        : T("ساري — باقٍ ", "Valid — ") + StockExpiry.Days((Record.EndsOn!.Value - today).Days)
                          + T("", " left");
        /// <summary>
        /// Foreground for the State column: the success brush only when the record is active today
        /// and not fully returned; every other case uses the error brush.
        /// </summary>
        public Brush Tone => Record.Active(today) && Record.Returned < Record.Quantity
            ? ThemeBrushes.Success
            : ThemeBrushes.Error;
    }

    /// <summary>
    /// The grid's ItemsSource; each successful search clears and refills it, and Rows exposes it
    /// read-only.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    /// <summary>
    /// Forced left-to-right so typed serials, invoice numbers and phone numbers keep their order in
    /// the Arabic layout.
    /// </summary>
    private readonly TextBox _query = new()
    {
        Name = "WarrantyQuery",
        MinHeight = 36,
        FontSize = 16,
        FlowDirection = FlowDirection.LeftToRight,
    };
    private readonly DataGrid _grid = new()
    {
        Name = "WarrantyGrid",
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        MinRowHeight = 34,
        SelectionMode = DataGridSelectionMode.Single,
    };
    private readonly TextBlock _status = new()
    {
        Name = "WarrantyLookupStatus",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
    };

    /// <summary>
    /// Starts at _today in the constructor; ActivateAsync sends whatever date it holds.
    /// </summary>
    private readonly DatePicker _activation = new()
    {
        Name = "WarrantyActivationDate", Width = 140, Margin = new Thickness(0, 4, 6, 0),
    };
    /// <summary>
    /// The business-local date, computed once per window.
    /// </summary>
    private readonly DateTime _today = BusinessPeriod.Local(DateTime.UtcNow).Date;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>يراه من له سجل الفواتير لا تقارير المالك فقط: هو ما يسأل عنه العميل أمام الفني.</summary>
    internal static bool Allowed(ICurrentUser user) => !CentralClientRuntime.IsRemote && user.HasPermission("sales.history.view");

    internal IReadOnlyList<Row> Rows => _rows;

    internal WarrantyWindow()
    {
        Title = T("الضمان", "Warranty");
        Width = 1120;
        Height = 620;
        MinWidth = 680;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The layout mirrors for Arabic and runs left-to-right only when UiLanguage.English is
        // set.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        DockPanel content = new() { Margin = new Thickness(18) };
        Content = content;

        StackPanel searchRow = new();
        searchRow.Children.Add(new TextBlock
        {
            Text = T(
                "امسح الرقم التسلسلي للجهاز، أو اكتب رقم الفاتورة أو جوال العميل ثم اضغط الإدخال",
                "Scan the device's serial, or type the invoice number or the customer's mobile, then press Enter"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 6),
        });
        searchRow.Children.Add(_query);
        DockPanel.SetDock(searchRow, Dock.Top);
        content.Children.Add(searchRow);

        WrapPanel buttons = new() { HorizontalAlignment = HorizontalAlignment.Right };
        Button print = new()
        {
            Name = "WarrantyPrint",
            Content = T("شهادة الضمان", "Warranty certificate"),
            MinWidth = 150,
            Margin = new Thickness(0, 4, 8, 0),
            Foreground = Brushes.White,
        };
        // A resource reference, not a fixed brush, so the button follows the PrimaryBrush resource
        // if it changes.
        print.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(print, "print");
        Button open = new()
        {
            Name = "WarrantyOpenInvoice",
            Content = T("فتح الفاتورة", "Open invoice"),
            MinWidth = 120,
            Margin = new Thickness(0, 4, 8, 0),
        };
        UiStyle.SetIcon(open, "receipt");
        Button activate = new()
        {
            Name = "WarrantyActivate",
            Content = T("تسجيل التفعيل", "Record activation"),
            MinWidth = 120,
            Margin = new Thickness(0, 4, 8, 0),
        };
        UiStyle.SetIcon(activate, "calendar");
        Button close = new()
        {
            Content = T("إغلاق", "Close"),
            IsCancel = true,
            MinWidth = 100,
            Margin = new Thickness(0, 4, 0, 0),
        };

        // Async lambdas handle the clicks; OpenAsync and ActivateAsync catch their own errors and
        // show them in the status line.
        print.Click += async (_, _) => await PrintAsync();
        open.Click += async (_, _) => await OpenAsync();
        activate.Click += async (_, _) => await ActivateAsync();
        close.Click += (_, _) => Close();
        _activation.SelectedDate = _today;

        buttons.Children.Add(print);
        buttons.Children.Add(open);
        buttons.Children.Add(_activation);
        buttons.Children.Add(activate);
        buttons.Children.Add(close);
        StackPanel footer = new() { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(buttons);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        content.Children.Add(footer);

        (string Header, string Binding, double Width)[] columns =
        [
            (T("الفاتورة", "Invoice"), nameof(Row.Invoice), 0.7),
            (T("تاريخ البيع", "Sold"), nameof(Row.Sold), 0.9),
            (T("الصنف", "Item"), nameof(Row.Item), 1.5),
            (T("الرقم التسلسلي", "Serial"), nameof(Row.Serials), 1.4),
            (T("العميل", "Customer"), nameof(Row.Customer), 1.3),
            (T("الضمان", "Warranty"), nameof(Row.Warranty), 1.5),
            (T("ينتهي", "Ends"), nameof(Row.Ends), 0.9),
            (T("الحالة", "State"), nameof(Row.State), 1.3),
        ];
        // Star widths share the free width in proportion, so Item at 1.5 gets about twice the
        // width of Invoice at 0.7; no column shrinks below 64.
        foreach (var spec in columns)
        {
            DataGridTextColumn column = new()
            {
                Header = spec.Header,
                Binding = new Binding(spec.Binding),
                Width = new DataGridLength(spec.Width, DataGridLengthUnitType.Star),
                MinWidth = 64,
            };
            // Only the State column gets a TextBlock style whose Foreground binds to the row's
            // Tone, colouring the status text.
            if (spec.Binding == nameof(Row.State))
            {
                Style foreground = new(typeof(TextBlock));
                foreground.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(nameof(Row.Tone))));
                foreground.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
                column.ElementStyle = foreground;
            }
            _grid.Columns.Add(column);
        }
        _grid.ItemsSource = _rows;
        // The grid is added after the docked header and footer, so as the DockPanel's last child
        // it fills the space between them.
        content.Children.Add(new Border { Margin = new Thickness(0, 12, 0, 0), Child = _grid });
        _query.KeyDown += async (_, e) =>
        {
            // Enter is marked handled before the search runs, so the key goes no further; other
            // keys are left alone.
            if (e.Key == Key.Enter) { e.Handled = true; await SearchAsync(_query.Text); }
        };
        // The first search uses the box's text, which is empty at load, so the window opens on the
        // recent-warranties list.
        Loaded += async (_, _) => await SearchAsync(_query.Text);
    }

    internal async Task SearchAsync(string query)
    {
        // The query text is selected and focused first, so the next scan replaces it instead of
        // appending.
        _query.SelectAll();
        _query.Focus();
        try
        {
            var records = await AppServices.Get<IWarrantyService>().LookupAsync(query);
            // Rows are cleared only after the lookup succeeds, so a failed lookup leaves the
            // previous lines on screen beside the error.
            _rows.Clear();
            foreach (WarrantyRecord record in records) _rows.Add(new Row(record, _today));
            if (_rows.Count > 0) _grid.SelectedIndex = 0;
            // An empty query and no results is not flagged as an error, but a typed query that
            // finds nothing is.
            if (string.IsNullOrWhiteSpace(query))
                Status(_rows.Count == 0
                    ? T("لا توجد ضمانات مسجلة في الفواتير.", "No recorded invoice warranties.")
                    : T("أحدث الضمانات المسجلة (حتى 100 سطر بيع). ابحث للوصول إلى الفواتير الأقدم.",
                        "Recent warranties (up to 100 sale lines). Search to find older invoices."), false);
            else
                Status(_rows.Count == 0
                    ? T("لم يُعثر على بيع بهذا الرقم.", "No sale was found for this number.")
                    : T($"{_rows.Count:N0} جهاز أو سطر.", $"{_rows.Count:N0} devices or lines."), _rows.Count == 0);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(error.Message), true);
        }
    }

    private async Task OpenAsync()
    {
        if (_grid.SelectedItem is not Row row) { Status(T("اختر سطرًا.", "Choose a line."), true); return; }
        try
        {
            // Builds a LedgerRow from the sale time, invoice number and invoice id with the kind
            // "SALE", and blank or zero values elsewhere, for LedgerDocumentView.
            await LedgerDocumentView.OpenAsync(
                this, new LedgerRow(row.Record.SoldAtUtc, row.Invoice, "", "", 0m, 0m, 0m, row.Record.InvoiceId, "SALE"));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(error.Message), true);
        }
    }

    internal async Task<bool> ActivateAsync()
    {
        // The pattern requires a selected row with a non-null GrantId, captured as id, and the
        // record must still be awaiting activation.
        if (_grid.SelectedItem is not Row { Record: { GrantId: { } id } rec } row || !rec.AwaitingActivation)
        {
            Status(T("اختر جهازًا ضمانه يبدأ من التفعيل ولم يُسجل تفعيله.",
                "Choose a device whose warranty starts on activation and is not activated yet."), true);
            return false;
        }
        // With no signed-in user id or no chosen date, this returns false without setting any
        // status message.
        if (AppServices.Get<ICurrentUser>().UserId is not { } actor || _activation.SelectedDate is not { } date)
            return false;
        try
        {
            await AppServices.Get<IWarrantyService>().ActivateAsync(id, date, actor);
            // Searching by the invoice number reloads the record so its new end date and state
            // appear; the success message comes after this because SearchAsync overwrites the
            // status.
            await SearchAsync(row.Invoice);
            Status(T("سُجل تاريخ التفعيل.", "Activation date recorded."), false);
            return true;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(error.Message), true);
            return false;
        }
    }

    private async Task PrintAsync()
    {
        if (_grid.SelectedItem is not Row row) { Status(T("اختر سطرًا.", "Choose a line."), true); return; }
        // Without a grant there is nothing to certify, so printing stops here.
        if (row.Record.GrantId is null)
        {
            Status(T("هذا الجهاز بيع بلا ضمان.", "This device was sold without a warranty."), true);
            return;
        }
        // The company name comes from the saved receipt print options and is placed on the
        // certificate built by Certificate, which DocumentOutput shows with its print button.
        string name = (await ReceiptPrintOptions.LoadAsync(
            AppServices.Get<IApplicationSettingsService>())).CompanyName;
        DocumentOutput.Show(Certificate(row.Record, name), Title, this);
    }

    /// <summary>
    /// One status line serves every action, so the last call wins; error picks the error brush and
    /// anything else the success brush.
    /// </summary>
    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

    private static void Field(TableRowGroup group, string label, string value, bool ltr = false)
    {
        // Blank values skip the whole row, so the certificate leaves out fields that have no data.
        if (string.IsNullOrWhiteSpace(value)) return;
        Paragraph paragraph = new(new Run(value)) { Margin = new Thickness(0, 3, 0, 3) };
        // Left-to-right values, such as numbers, keep their digit order; they align left in
        // English and right in the Arabic layout.
        if (ltr)
        {
            paragraph.FlowDirection = FlowDirection.LeftToRight;
            paragraph.TextAlignment = UiLanguage.English ? TextAlignment.Left : TextAlignment.Right;
        }
        TableRow row = new();
        row.Cells.Add(new TableCell(new Paragraph(new Run(label))
            { Margin = new Thickness(0, 3, 0, 3), Foreground = Brushes.DimGray }));
        row.Cells.Add(new TableCell(paragraph));
        group.Rows.Add(row);
    }
}
