/*
 * The voucher register: receipt, payment and expense vouchers and account transfers in a date
 * window, searched through IVoucherRegister one page of 100 at a time. Opened for transfers it
 * starts on the transfer kind (the transfer report). A selected voucher can be previewed and
 * printed, or reversed through VoucherCorrectionUi; a selected transfer can be reversed with a
 * reason or have its amount corrected. Rows already reversed, and reversal rows themselves, cannot
 * be reversed again.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal sealed class VoucherRegisterWindow : Window
{
    private sealed record KindChoice(string Kind, string Name);
    private readonly ComboBox _kind = new() { Width = 170, DisplayMemberPath = nameof(KindChoice.Name) };
    private readonly DatePicker _from = new() { SelectedDate = RiyadhTime.Today.AddDays(-30), Width = 130 };
    private readonly DatePicker _to = new() { SelectedDate = RiyadhTime.Today, Width = 130 };
    private readonly TextBox _search = new() { Width = 220 };
    private readonly DataGrid _grid = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
    private readonly Button _previous = new() { Content = "‹" }, _next = new() { Content = "›" };
    private readonly Button _print = new() { Content = T("معاينة / طباعة", "Preview / print") };
    private readonly Button _reverse = new() { Content = T("عكس المحدد", "Reverse selected") };
    private readonly Button _edit = new() { Content = T("تعديل المبلغ", "Edit amount") };
    private int _page = 1, _count;
    private bool _loading;

    internal VoucherRegisterWindow(bool transfers)
    {
        Title = transfers ? T("تقرير التحويلات", "Transfer report") : T("إدارة السندات", "Manage vouchers");
        Width = 1180; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        _kind.ItemsSource = new[]
        {
            new KindChoice("All", T("الكل", "All")), new KindChoice("Receipt", T("سندات القبض", "Receipts")),
            new KindChoice("Payment", T("سندات الصرف", "Payments")), new KindChoice("Expense", T("المصروفات", "Expenses")),
            new KindChoice("Transfer", T("التحويلات", "Transfers")),
        };
        _kind.SelectedIndex = transfers ? 4 : 0;

        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        void Field(string ar, string en, FrameworkElement control)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            panel.Children.Add(new TextBlock { Text = T(ar, en) });
            panel.Children.Add(control);
            filters.Children.Add(panel);
        }
        Field("النوع", "Kind", _kind);
        Field("من", "From", _from);
        Field("إلى", "To", _to);
        Field("بحث", "Search", _search);
        var show = new Button { Content = T("عرض", "Show"), IsDefault = true, VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(16, 4, 16, 4) };
        filters.Children.Add(show);
        show.Click += async (_, _) => { _page = 1; await LoadAsync(); };
        _kind.SelectionChanged += async (_, _) => { if (IsLoaded) { _page = 1; await LoadAsync(); } };

        _grid.SetResourceReference(StyleProperty, "ReportTable");
        _grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        void Column(string ar, string en, string path, double width, string? format = null) => _grid.Columns.Add(new DataGridTextColumn
        {
            Header = T(ar, en), Binding = new Binding(path) { StringFormat = format },
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        Column("الرقم", "Number", nameof(Row.Number), 110);
        Column("النوع", "Kind", nameof(Row.KindName), 100);
        Column("التاريخ", "Date", nameof(Row.Date), 130, "yyyy-MM-dd HH:mm");
        Column("الحساب", "Account", nameof(Row.Account), 150);
        Column("المقابل", "Counter account", nameof(Row.CounterAccount), 150);
        Column("الطرف", "Party", nameof(Row.Party), 140);
        Column("المبلغ", "Amount", nameof(Row.Amount), 100, "N2");
        Column("البيان", "Description", nameof(Row.Description), 0);
        Column("المستخدم", "User", nameof(Row.User), 110);
        Column("الحالة", "Status", nameof(Row.State), 110);
        _grid.SelectionChanged += (_, _) => UpdateActions();
        _grid.MouseDoubleClick += async (_, _) => await PrintAsync();

        var actions = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { _print, _reverse, _edit }) { button.Margin = new Thickness(0, 0, 8, 0); left.Children.Add(button); }
        var pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        pager.Children.Add(_previous); pager.Children.Add(_status); pager.Children.Add(_next);
        DockPanel.SetDock(pager, Dock.Right);
        actions.Children.Add(pager);
        actions.Children.Add(left);
        _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadAsync(); } };
        _next.Click += async (_, _) => { if (_page * 100 < _count) { _page++; await LoadAsync(); } };
        _print.Click += async (_, _) => await PrintAsync();
        _reverse.Click += async (_, _) => await ReverseAsync();
        _edit.Click += async (_, _) => await EditAsync();

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(filters, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(filters);
        root.Children.Add(actions);
        root.Children.Add(_grid);
        Content = root;
        UpdateActions();
        Loaded += async (_, _) => await LoadAsync();
    }

    private sealed record Row(VoucherRegisterRow Source)
    {
        public string Number => Source.Number;
        public DateTime Date => Source.Date;
        public string Account => Source.Account;
        public string CounterAccount => Source.CounterAccount;
        public string Party => Source.Party;
        public decimal Amount => Source.Amount;
        public string Description => Source.Description;
        public string User => Source.User;
        public bool Transfer => Source.Kind == "Transfer";
        public string KindName => Source.Kind switch
        {
            "Receipt" => T("قبض", "Receipt"), "Payment" => T("صرف", "Payment"), "Expense" => T("مصروف", "Expense"),
            "Transfer" => T("تحويل", "Transfer"), _ => Source.Kind
        };
        public string State => Source.IsCorrection ? T("عكس ", "Reversal of ") + Source.LinkedNumber
            : Source.Reversed ? T("معكوس / ملغى", "Reversed / voided") : T("معتمد", "Posted");
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var actor = AppServices.Get<ICurrentUser>().UserId ?? throw new UnauthorizedAccessException();
            var kind = (_kind.SelectedItem as KindChoice)?.Kind ?? "All";
            var page = await AppServices.Get<IVoucherRegister>().SearchAsync(new VoucherRegisterFilter(kind, _search.Text.Trim(),
                _from.SelectedDate ?? RiyadhTime.Today, _to.SelectedDate ?? RiyadhTime.Today, _page), actor);
            _count = page.Count; _page = page.Page;
            _grid.ItemsSource = page.Rows.Select(x => new Row(x)).ToList();
            var pages = Math.Max(1, (int)Math.Ceiling(_count / 100.0));
            _status.Text = T($"{_count:N0} سجل — صفحة {_page} من {pages}", $"{_count:N0} records — page {_page} of {pages}");
            _previous.IsEnabled = _page > 1; _next.IsEnabled = _page < pages;
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
        finally { _loading = false; UpdateActions(); }
    }

    private void UpdateActions()
    {
        var row = _grid.SelectedItem as Row;
        var user = AppServices.Get<ICurrentUser>();
        _print.IsEnabled = row is { Transfer: false };
        _reverse.IsEnabled = row is { Source.CanReverse: true }
            && (row.Transfer ? user.HasPermission("transfers.create") || user.HasPermission("vouchers.reverse") : VoucherCorrectionUi.CanReverse);
        _edit.IsEnabled = row is { Source.CanReverse: true } && CentralClientRuntime.Supports("financial-edits-v1")
            && user.HasPermission(row.Transfer ? "transfers.edit" : "vouchers.edit");
    }

    private async Task PrintAsync()
    {
        if (_grid.SelectedItem is not Row { Transfer: false } row) return;
        try { await VoucherPrinter.ShowAsync(this, row.Number); }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    private async Task ReverseAsync()
    {
        if (_grid.SelectedItem is not Row { Source.CanReverse: true } row) return;
        try
        {
            if (row.Transfer)
            {
                var reason = VoucherCorrectionUi.AskReason(this, T($"عكس التحويل {row.Number} بمبلغ {row.Amount:N2}. اكتب السبب:",
                    $"Reverse transfer {row.Number} of {row.Amount:N2}. Enter the reason:"));
                if (reason is null) return;
                var number = await AppServices.Get<IVoucherRegister>().ReverseTransferAsync(row.Source.Id, reason,
                    AppServices.Get<ICurrentUser>().UserId ?? throw new UnauthorizedAccessException());
                MessageBox.Show(this, T("تم عكس التحويل برقم: ", "Transfer reversed as: ") + number);
            }
            else if (await VoucherCorrectionUi.ReverseAsync(this, row.Source.Id, row.Number) is null) return;
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    /// <summary>
    /// The amount dialog lives in FinancialEditUi; it is hosted in a small window holding only the
    /// selected row's edit button, and the list reloads when that window closes.
    /// </summary>
    private async Task EditAsync()
    {
        if (_grid.SelectedItem is not Row row) return;
        var host = new Window
        {
            Owner = this, Title = T("تعديل المبلغ — ", "Edit amount — ") + row.Number, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection
        };
        var panel = new StackPanel { Margin = new Thickness(18), MinWidth = 320 };
        panel.Children.Add(new TextBlock { Text = row.KindName + " " + row.Number + " — " + row.Amount.ToString("N2", CultureInfo.InvariantCulture) });
        FinancialEditUi.Add(host, panel, row.Source.Id, row.Number, row.Amount, row.Transfer);
        host.Content = panel;
        host.ShowDialog();
        await LoadAsync();
    }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);
}
