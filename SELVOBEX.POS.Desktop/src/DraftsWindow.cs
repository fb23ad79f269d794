/*
 * Shows saved quotations or purchase requests in a dialog and can hand one back to the caller. The
 * constructor builds the toolbar, action buttons and grid, and the Loaded event runs the first
 * LoadAsync; after that, a status change or Enter in the search box reloads. LoadAsync asks
 * IDraftDocumentService for summaries matching the chosen status and search text and wraps each
 * one in Row for display. Move and Edit set Selected (and EditRequested) and close the dialog with
 * a true result for the caller to read. Cancel and output do their work here, through the service
 * and PosWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

// عرض العروض والطلبات المسجّلة وحالتها. «نقل…» يعيد المستند المفتوح إلى شاشة البيع
// أو الشراء، و«إلغاء» يُلغي المستند المفتوح. لا يغير المخزون ولا السندات.
internal sealed class DraftsWindow : Window
{
    /// <summary>
    /// Set once in the constructor, this flag decides the title, labels, button permissions, which
    /// service query runs and how Cancel is called.
    /// </summary>
    private readonly bool _quotes; // نطاق الشاشة: عروض أسعار أم طلبات شراء
    private readonly DataGrid _grid = new()
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        HeadersVisibility = DataGridHeadersVisibility.Column
    };
    private readonly ComboBox _status = new() { Width = 170 };
    private readonly TextBox _search;
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    // النص العربي في الأصل، والإنجليزي هو الترجمة
    private static string T(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// Set only by MoveAsync or EditAsync, just before DialogResult closes the window, so the
    /// caller reads it after the dialog returns true.
    /// </summary>
    internal DraftSummary? Selected { get; private set; }
    // «تعديل الطلب» يطلب من شاشة الشراء فتحه مرة أخرى في السلة
    internal bool EditRequested { get; private set; }

    internal DraftsWindow(bool quotes)
    {
        _quotes = quotes;
        Title = quotes ? T("عروض الأسعار", "Quotations") : T("طلبات الشراء", "Purchase requests");
        Width = 940;
        Height = 640;
        MinWidth = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        bar.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });

        (string tag, string label)[] statuses = [("Open", T("المفتوحة", "Open")),
            ("Converted", quotes ? T("المنقولة للمبيعات", "Moved to sales") : T("المنقولة للمشتريات", "Moved to purchases")),
            ("Cancelled", T("الملغاة", "Cancelled"))];
        foreach (var (tag, label) in statuses)
            _status.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        // The first item is selected before the handler below is attached, so this line triggers
        // no load during construction; the first load comes from Loaded.
        _status.SelectedIndex = 0;
        _status.SelectionChanged += async (_, _) => await LoadAsync();
        bar.Children.Add(_status);
        _search = new TextBox { MinWidth = 220, Margin = new Thickness(8, 0, 0, 0) };
        // Typing alone never reloads; only Enter runs a new query with the current text.
        _search.KeyUp += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await LoadAsync(); };
        bar.Children.Add(_search);

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        // Docked bottom items stack upward in the order they are added: actions sit at the very
        // bottom and the message line sits just above them.
        DockPanel.SetDock(_message, Dock.Bottom);
        root.Children.Add(_message);

        // Buttons appear in the WrapPanel in the order Add runs, and the Close button added
        // afterwards comes last.
        var move = Add("DraftMoveButton", quotes ? "نقل إلى المبيعات" : "نقل إلى المشتريات", quotes ? "Move to sales" : "Move to purchases", "transfer", MoveAsync);
        if (quotes)
        {
            // نقل العرض بيع فعلي، فيحتاجه من يملك «المبيعات» فقط
            UiAccess.SetPermission(move, "sales.create");
        }
        else
        {
            // الطلب يُعدَّل قبل وصوله، فيُفتح مرة أخرى في السلة
            Add("DraftEditButton", "تعديل الطلب", "Edit request", "edit", EditAsync);
        }
        move.Background = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
        move.Foreground = System.Windows.Media.Brushes.White;
        var print = Add("DraftPreviewButton", "معاينة", "Preview", "search", () => OutputAsync(true));
        // Keeps the preview button before the print variable is reused for the print button, so
        // each one can get its own permission below.
        var preview = print;
        print = Add("DraftPrintButton", "طباعة", "Print", "print", () => OutputAsync(false));
        var printPrint = print;
        var cancel = Add("DraftCancelButton", quotes ? "إلغاء العرض" : "إلغاء الطلب", quotes ? "Cancel quotation" : "Cancel request", "close", CancelAsync);
        // For purchase requests no permission is attached to preview, print or cancel.
        if (quotes)
        {
            UiAccess.SetPermission(preview, "sales.print");
            UiAccess.SetPermission(printPrint, "sales.print");
            UiAccess.SetPermission(cancel, "sales.quotes.create");
        }
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true };
        close.Click += (_, _) => Close();
        actions.Children.Add(close);

        // Added last so the DockPanel gives the grid all the space left by the docked bar, message
        // and actions.
        root.Children.Add(_grid);
        foreach (var (header, path) in new[] { (T("الرقم", "Number"), "Number"), (T("التاريخ", "Date"), "Date"),
            (quotes ? T("العميل", "Customer") : T("المورد", "Supplier"), "Partner"), (T("الأصناف", "Items"), "Items"), (T("الإجمالي", "Total"), "Total"), (T("الحالة", "Status"), "Status") })
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), Width = path == "Partner" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
        // A double-click goes through the same permission, selection and status checks as the move
        // button.
        _grid.MouseDoubleClick += async (_, _) => await MoveAsync();
        Loaded += async (_, _) => await LoadAsync();

        // Local helper that creates a named, localized button with an icon, runs the given task on
        // click and appends it to the actions panel.
        Button Add(string name, string ar, string en, string icon, System.Func<Task> run)
        {
            var button = new Button { Name = name, Content = T(ar, en), Margin = new Thickness(0, 0, 8, 0) };
            UiStyle.SetIcon(button, icon);
            button.Click += async (_, _) => await run();
            actions.Children.Add(button);
            return button;
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            var tag = (_status.SelectedItem as ComboBoxItem)?.Tag as string;
            // The tags are Open, Converted and Cancelled, so Enum.Parse maps them by name. A tag
            // that is not a DraftStatus member throws, and the catch below shows that error.
            DraftStatus? status = string.IsNullOrEmpty(tag) ? null : Enum.Parse<DraftStatus>(tag);
            var service = AppServices.Get<IDraftDocumentService>();
            // الطلبات تُفرَّق بصاحبها بين الموظفين، فتُمرَّر هوية من تفتح الشاشة
            var user = AppServices.Get<ICurrentUser>().UserId ?? Guid.Empty;
            IReadOnlyList<DraftSummary> rows = _quotes
                ? await service.QuotesAsync(status, _search.Text, user)
                : await service.PurchaseRequestsAsync(status, _search.Text, user);
            // Each summary is wrapped in Row so the grid binds to formatted strings instead of raw
            // values.
            _grid.ItemsSource = rows.Select(x => new Row(x)).ToList();
            // «نقل الطلب» يوصّل ما وصل فقط، فيعيد الناقص إلى الطلب (لا يفقده)
            _message.Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
            // Picks the hint text: the count is checked first, so an empty result always shows "No
            // documents." Otherwise the text depends on the selected status.
            _message.Text = rows.Count == 0 ? T("لا توجد مستندات.", "No documents.")
                : status == DraftStatus.Open ? (_quotes
                    ? T("لا أثر لها على المخزون أو الحسابات. «نقل إلى المبيعات» يضعه في السلة، ويختفي من هنا عند إتمام البيع.",
                        "No stock or accounting effect. «Move to sales» puts it in the cart; it leaves this list when the sale is completed.")
                    : T("لا أثر لها على المخزون أو الحسابات. «نقل إلى المشتريات» يسألك عن الأصناف الواصلة ويضعها في الفاتورة؛ ما لم يصل يبقى في الطلب، ويختفي الطلب من هنا عند استلام كل أصنافه.",
                        "No stock or accounting effect. «Move to purchases» asks which items arrived and puts them in the invoice; what has not arrived stays in the request, which leaves this list once everything is received."))
                : status == DraftStatus.Converted ? T("مستندات نُقلت وحُفظت فواتيرها.", "Documents whose invoices were saved.")
                : T("مستندات ملغاة؛ تبقى للمراجعة ولا يمكن نقلها.", "Cancelled documents; kept for review and cannot be moved.");
        }
        catch (Exception ex)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = UiLanguage.Pick(ex.Message);
        }
    }

    /// <summary>
    /// Returns the summary behind the selected grid row. With nothing selected, it writes a prompt
    /// into the message line and returns null, and each caller stops there.
    /// </summary>
    private DraftSummary? Current()
    {
        if (_grid.SelectedItem is Row row)
            return row.Value;
        _message.Text = T("حدد مستندًا أولًا.", "Select a document first.");
        return null;
    }

    private Task MoveAsync()
    {
        // Only quotations are checked here, and both permissions are required; purchase requests
        // skip straight to the selection checks.
        if (_quotes)
        {
            var user = AppServices.Get<ICurrentUser>();
            if (!user.HasPermission("sales.quotes.view") || !user.HasPermission("sales.create"))
            {
                // لا يُنقل إلى البيع عرض لا يملك المستخدم صلاحيته، فالتحقق هنا قبل فتح السلة
                _message.Text = T("ليست لديك صلاحية نقل عرض السعر إلى البيع.", "No permission to move a quote to sales.");
                return Task.CompletedTask;
            }
        }
        var draft = Current();
        if (draft is null) return Task.CompletedTask;
        // Converted and cancelled documents stay in the list for review, but only an open one may
        // be handed back.
        if (draft.Status != DraftStatus.Open)
        {
            _message.Text = T("المستند ليس مفتوحًا.", "The document is not open.");
            return Task.CompletedTask;
        }
        Selected = draft;
        // Setting DialogResult closes the dialog, so Selected must be assigned first.
        DialogResult = true;
        return Task.CompletedTask;
    }

    private Task EditAsync()
    {
        var draft = Current();
        if (draft is null) return Task.CompletedTask;
        if (draft.Status != DraftStatus.Open)
        {
            _message.Text = T("لا يُعدَّل إلا الطلب المفتوح.", "Only an open request can be edited.");
            return Task.CompletedTask;
        }
        Selected = draft;
        // EditRequested tells the caller to open the request again rather than move it; Selected
        // still carries the document.
        EditRequested = true;
        DialogResult = true;
        return Task.CompletedTask;
    }

    private async Task OutputAsync(bool preview)
    {
        var draft = Current();
        if (draft is null) return;
        // The preview flag chooses between preview and print. Any failure from output is shown in
        // the message line rather than passed to the click handler.
        try { await PosWindow.OutputDraftAsync(draft, _quotes, this, preview); }
        catch (Exception ex)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = UiLanguage.Pick(ex.Message);
        }
    }

    private async Task CancelAsync()
    {
        var draft = Current();
        if (draft is null) return;
        if (draft.Status != DraftStatus.Open)
        {
            _message.Text = T("المستند ليس مفتوحًا.", "The document is not open.");
            return;
        }
        var noun = _quotes ? T("عرض السعر", "quotation") : T("طلب الشراء", "purchase request");
        // Used only in the Arabic question text; the English text picks its partner word inline.
        var partner = _quotes ? "العميل" : "المورد";
        // تأكيد صريح: الإلغاء إجراء لا يُتراجع عنه
        var question = $"هل تريد إلغاء {noun} {draft.Number}؟\n\n{partner}: {draft.PartnerName ?? "—"}\n"
            + $"الأصناف: {draft.Lines.Count} — الإجمالي: {draft.GrandTotal:N2} ⃁\n\n"
            + "لا يمكن التراجع عن الإلغاء، ولن يمكن نقله بعد ذلك. يبقى في «الملغاة» للمراجعة.";
        var questionEn = $"Cancel {noun} {draft.Number}?\n\n{(_quotes ? "Customer" : "Supplier")}: {draft.PartnerName ?? "—"}\nItems: {draft.Lines.Count} — Total: {draft.GrandTotal:N2} ⃁\n\nThis cannot be undone and it can no longer be moved. It stays under «Cancelled» for review.";
        // No is the default button, and any answer other than Yes returns without calling the
        // service.
        if (MessageBox.Show(this, T(question, questionEn), T("تأكيد الإلغاء", "Confirm cancellation"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        try
        {
            await AppServices.Get<IDraftDocumentService>().CancelAsync(draft.Id, _quotes,
                AppServices.Get<ICurrentUser>().UserId!.Value);
            // Reloading with the same filter refreshes the grid; under the Open filter, the
            // cancelled document drops out of the list.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _message.Foreground = ThemeBrushes.Error;
            _message.Text = UiLanguage.Pick(ex.Message);
        }
    }

    /// <summary>
    /// Read-only view over a DraftSummary that exposes display strings whose names match the column
    /// bindings.
    /// </summary>
    private sealed record Row(DraftSummary Value)
    {
        public string Number => Value.Number;
        /// <summary>
        /// Converts the stored UTC time with RiyadhTime.InRiyadh and shows it as year-month-day
        /// with a 24-hour time.
        /// </summary>
        public string Date => RiyadhTime.InRiyadh(Value.CreatedAtUtc).ToString("yyyy-MM-dd HH:mm");
        public string Partner => Value.PartnerName ?? "—";
        /// <summary>
        /// N2 gives two decimals with group separators in the current culture, for example 1234.5
        /// becomes 1,234.50 under an English culture.
        /// </summary>
        public string Total => Value.GrandTotal.ToString("N2") + " ⃁";
        public int Items => Value.Lines.Count;
        /// <summary>
        /// Any status other than Open or Converted is shown as Cancelled.
        /// </summary>
        public string Status => Value.Status switch
        {
            DraftStatus.Open => T("مفتوح", "Open"),
            DraftStatus.Converted => T("منقول", "Moved"),
            _ => T("ملغى", "Cancelled")
        };
    }
}
