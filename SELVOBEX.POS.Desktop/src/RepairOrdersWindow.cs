/*
 * The repair desk: a searchable list of repair orders (open ones, or all with closed ones) beside
 * the intake form of the selected or a new order (customer, phone, device, serial, problem,
 * accessories, condition, estimate, technician, diagnosis, labour and warranty days). Saving goes
 * through IRepairOrderService and keeps the parts already on the order; the status buttons move the
 * order along (in progress, waiting for parts, ready, delivered against an invoice number,
 * cancelled) and History lists its dated status changes. Staff who receive or work on repairs may
 * open it.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Domain.Service;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// The window's controls are fields built in code. The grid shows one Row per order, and Fill
/// copies the chosen order into the form. Each button routes through Run, which lets one action run
/// at a time and shows failures in the status line.
/// </summary>
internal sealed class RepairOrdersWindow : Window
{
    /// <summary>
    /// The service is taken from AppServices once and used for the whole life of the window.
    /// </summary>
    private readonly IRepairOrderService _service = AppServices.Get<IRepairOrderService>();
    private readonly TextBox _search = new() { Width = 240 };
    private readonly CheckBox _closed = new() { Content = T("عرض المغلقة", "Show closed"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 4) };
    private readonly DataGrid _grid = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBox _customer = new(), _phone = new() { FlowDirection = FlowDirection.LeftToRight }, _device = new(), _serial = new() { FlowDirection = FlowDirection.LeftToRight },
        _problem = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 50 }, _accessories = new(), _condition = new(),
        _estimate = new() { FlowDirection = FlowDirection.LeftToRight }, _diagnosis = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 40 },
        _labour = new() { FlowDirection = FlowDirection.LeftToRight }, _warranty = new() { FlowDirection = FlowDirection.LeftToRight };
    /// <summary>
    /// SelectedValue is the technician's UserId. Guid.Empty is the "No technician" entry added on
    /// load, and SaveAsync turns it into null.
    /// </summary>
    private readonly ComboBox _technician = new() { DisplayMemberPath = nameof(RepairTechnicianView.Name), SelectedValuePath = nameof(RepairTechnicianView.UserId) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly WrapPanel _statusButtons = new() { Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Null means the form describes a new order; otherwise its Id is sent with a save, so the
    /// existing order is updated.
    /// </summary>
    private RepairOrderView? _selected;
    /// <summary>
    /// Set while Run executes an action. Clicks that arrive meanwhile are dropped, not queued.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Either permission alone is enough to open the window.
    /// </summary>
    internal static bool Allowed(ICurrentUser user) => user.HasPermission("repairs.receive") || user.HasPermission("repairs.work");

    public RepairOrdersWindow()
    {
        Title = T("الصيانة", "Repairs");
        Width = 1200; Height = 760; MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");

        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(Labelled(T("بحث: رقم، عميل، جوال، جهاز، تسلسلي", "Search: number, customer, phone, device, serial"), _search));
        top.Children.Add(_closed);
        // Because this is the default button, pressing Enter in the search box runs the search.
        var find = new Button { Content = T("بحث", "Search"), IsDefault = true, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(14, 4, 14, 4) };
        top.Children.Add(find);
        var create = new Button { Content = T("استلام جهاز جديد", "Receive a new device"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(14, 4, 14, 4) };
        top.Children.Add(create);

        _grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        // A width of 0 or less gives a star column that takes the remaining width; only Device
        // uses it.
        void Column(string ar, string en, string path, double width, string? format = null) => _grid.Columns.Add(new DataGridTextColumn
        {
            Header = T(ar, en), Binding = new Binding(path) { StringFormat = format },
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        Column("الرقم", "Number", nameof(Row.Number), 90);
        Column("الاستلام", "Received", nameof(Row.Received), 120);
        Column("العميل", "Customer", nameof(Row.Customer), 140);
        Column("الجهاز", "Device", nameof(Row.Device), 0);
        Column("الفني", "Technician", nameof(Row.Technician), 110);
        Column("الحالة", "Status", nameof(Row.State), 110);

        var form = new StackPanel { Width = 420, Margin = new Thickness(12, 0, 0, 0) };
        foreach (var (ar, en, control) in new (string, string, FrameworkElement)[]
        {
            ("العميل", "Customer", _customer), ("الجوال", "Phone", _phone), ("الجهاز", "Device", _device), ("الرقم التسلسلي", "Serial number", _serial),
            ("العطل", "Problem", _problem), ("الملحقات", "Accessories", _accessories), ("حالة الجهاز عند الاستلام", "Condition on receipt", _condition),
            ("التكلفة التقديرية", "Estimated cost", _estimate), ("الفني", "Technician", _technician), ("التشخيص", "Diagnosis", _diagnosis),
            ("أجور العمل", "Labour", _labour), ("أيام ضمان الصيانة", "Repair warranty days", _warranty),
        })
            form.Children.Add(Labelled(T(ar, en), control));
        var formActions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var save = new Button { Content = T("حفظ", "Save"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        var history = new Button { Content = T("سجل الحالة", "Status history"), Padding = new Thickness(14, 4, 14, 4) };
        formActions.Children.Add(save); formActions.Children.Add(history);
        form.Children.Add(formActions);
        form.Children.Add(_statusButtons);
        form.Children.Add(_status);
        // Received has no button, so an order cannot be moved back to it from here. Each button's
        // Tag holds its status, which Fill compares with the order's current one.
        foreach (var (status, ar, en) in new[]
        {
            (RepairStatus.InProgress, "قيد العمل", "In progress"), (RepairStatus.WaitingParts, "بانتظار قطع", "Waiting for parts"),
            (RepairStatus.Ready, "جاهز للتسليم", "Ready"), (RepairStatus.Delivered, "تسليم", "Deliver"), (RepairStatus.Cancelled, "إلغاء", "Cancel"),
        })
        {
            var button = new Button { Content = T(ar, en), Tag = status, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6) };
            // The foreach variable is new on each pass, so every handler keeps its own status.
            button.Click += async (_, _) => await Run(() => ChangeStatusAsync(status));
            _statusButtons.Children.Add(button);
        }

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        // Scrolling keeps the lower fields and the status buttons reachable in a short window.
        var scroll = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Right);
        root.Children.Add(scroll);
        // Added last, the grid fills the space beside the form.
        root.Children.Add(_grid);
        Content = root;

        find.Click += async (_, _) => await Run(() => LoadAsync(null));
        // Toggling closed orders reloads the list and reselects the current order if it is still
        // listed.
        _closed.Click += async (_, _) => await Run(() => LoadAsync(_selected?.Id));
        create.Click += (_, _) => Fill(null);
        save.Click += async (_, _) => await Run(SaveAsync);
        history.Click += async (_, _) => await Run(ShowHistoryAsync);
        // The form is refilled only when a row is selected. A cleared selection, such as when
        // LoadAsync replaces the rows, leaves the form and _selected as they were.
        _grid.SelectionChanged += (_, _) => { if (_grid.SelectedItem is Row row) Fill(row.Order); };
        Fill(null);
        Loaded += async (_, _) => await Run(async () =>
        {
            // Technicians are loaded before the orders so the combo already has its entries when a
            // row fills the form; the "No technician" entry goes first.
            _technician.ItemsSource = (await _service.TechniciansAsync(false)).Prepend(new RepairTechnicianView(Guid.Empty, T("بدون فني", "No technician"), 0, true)).ToList();
            await LoadAsync(null);
        });
    }

    /// <summary>
    /// Wraps an order for grid binding; each property formats one column.
    /// </summary>
    private sealed record Row(RepairOrderView Order)
    {
        public string Number => Order.Number;
        public string Received => RiyadhTime.InRiyadh(Order.ReceivedAtUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        /// <summary>
        /// Falls back to the phone number, then to a dash.
        /// </summary>
        public string Customer => Order.CustomerName ?? Order.Phone ?? "—";
        /// <summary>
        /// A serial number is appended after a dot, as in "Laptop · 5521".
        /// </summary>
        public string Device => Order.Device + (string.IsNullOrWhiteSpace(Order.SerialNumber) ? "" : " · " + Order.SerialNumber);
        public string Technician => Order.Technician ?? "—";
        public string State => StatusText(Order.Status);
    }

    /// <summary>
    /// Any value not listed prints its enum name.
    /// </summary>
    private static string StatusText(RepairStatus status) => status switch
    {
        RepairStatus.Received => T("مستلم", "Received"),
        RepairStatus.InProgress => T("قيد العمل", "In progress"),
        RepairStatus.WaitingParts => T("بانتظار قطع", "Waiting for parts"),
        RepairStatus.Ready => T("جاهز", "Ready"),
        RepairStatus.Delivered => T("مُسلّم", "Delivered"),
        RepairStatus.Cancelled => T("ملغى", "Cancelled"),
        _ => status.ToString()
    };

    private async Task LoadAsync(Guid? select)
    {
        // A blank search sends null. The checkbox decides whether closed orders are included.
        var orders = await _service.ListAsync(string.IsNullOrWhiteSpace(_search.Text) ? null : _search.Text.Trim(), _closed.IsChecked == true);
        var rows = orders.Select(x => new Row(x)).ToList();
        _grid.ItemsSource = rows;
        // With select null no row matches, because no order Id equals null, so nothing is
        // selected.
        if (rows.FirstOrDefault(x => x.Order.Id == select) is { } row) _grid.SelectedItem = row;
        // Resets the colour that Run switches to Error after a failure.
        _status.Foreground = ThemeBrushes.Text;
        _status.Text = T($"{rows.Count} أمر صيانة", $"{rows.Count} repair orders");
    }

    private void Fill(RepairOrderView? order)
    {
        _selected = order;
        if (order is null) _grid.SelectedItem = null;
        _customer.Text = order?.CustomerName ?? "";
        _phone.Text = order?.Phone ?? "";
        _device.Text = order?.Device ?? "";
        _serial.Text = order?.SerialNumber ?? "";
        _problem.Text = order?.Problem ?? "";
        _accessories.Text = order?.Accessories ?? "";
        _condition.Text = order?.Condition ?? "";
        // Amounts print with at most two decimals, for example 150.50 as "150.5"; a new order
        // shows "0".
        _estimate.Text = (order?.EstimatedCost ?? 0).ToString("0.##", CultureInfo.InvariantCulture);
        _diagnosis.Text = order?.Diagnosis ?? "";
        _labour.Text = (order?.LabourAmount ?? 0).ToString("0.##", CultureInfo.InvariantCulture);
        _warranty.Text = (order?.WarrantyDays ?? 0).ToString(CultureInfo.InvariantCulture);
        // For a new order or one without a technician, Guid.Empty selects the "No technician"
        // entry.
        _technician.SelectedValue = order?.TechnicianId ?? Guid.Empty;
        // Delivered and cancelled orders count as closed, and a new order (null) is not open, so
        // either way every status button is disabled.
        var open = order is not null && order.Status is not (RepairStatus.Delivered or RepairStatus.Cancelled);
        foreach (var button in _statusButtons.Children.OfType<Button>())
            button.IsEnabled = open && (RepairStatus)button.Tag != order!.Status;
    }

    private static decimal Number(TextBox box, string ar, string en)
    {
        // Any Unicode decimal digit is mapped to ASCII first, so Arabic-Indic "١٢٥" becomes "125".
        var text = new string(box.Text.Trim().Select(c => char.IsDigit(c) ? (char)('0' + char.GetNumericValue(c)) : c).ToArray());
        if (text.Length == 0) return 0;
        // NumberStyles.Number accepts group separators and a decimal point, so "1,250.5" gives
        // 1250.5. Negative or unparsable text throws, naming the field, and Run shows that
        // message.
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0)
            throw new ArgumentException(T($"قيمة غير صحيحة في {ar}", $"Invalid value in {en}"));
        return value;
    }

    private async Task SaveAsync()
    {
        // Only the device and the problem are required; the other blank texts are sent as null,
        // except the phone, which is sent trimmed even when empty.
        if (string.IsNullOrWhiteSpace(_device.Text) || string.IsNullOrWhiteSpace(_problem.Text))
            throw new ArgumentException(T("اكتب الجهاز والعطل.", "Enter the device and the problem."));
        var technician = _technician.SelectedValue is Guid id && id != Guid.Empty ? id : (Guid?)null;
        // The arguments are evaluated in order, so an invalid estimate is reported before the
        // labour or warranty field. The warranty cast truncates, so "7.9" becomes 7. Existing
        // parts are sent back unchanged, and a new order sends an empty list.
        var input = new RepairOrderInput(_selected?.Id, _selected?.CustomerId, string.IsNullOrWhiteSpace(_customer.Text) ? null : _customer.Text.Trim(),
            _phone.Text.Trim(), _device.Text.Trim(), string.IsNullOrWhiteSpace(_serial.Text) ? null : _serial.Text.Trim(), _problem.Text.Trim(),
            string.IsNullOrWhiteSpace(_accessories.Text) ? null : _accessories.Text.Trim(), string.IsNullOrWhiteSpace(_condition.Text) ? null : _condition.Text.Trim(),
            Number(_estimate, "التكلفة التقديرية", "estimated cost"), technician, string.IsNullOrWhiteSpace(_diagnosis.Text) ? null : _diagnosis.Text.Trim(),
            Number(_labour, "أجور العمل", "labour"), (int)Number(_warranty, "أيام الضمان", "warranty days"),
            _selected?.Parts.Select(x => new RepairPartInput(x.ProductId, x.Quantity, x.UnitPrice)).ToList() ?? []);
        var saved = await _service.SaveAsync(input, Actor());
        await LoadAsync(saved.Id);
        // Written after LoadAsync, this message replaces the order count that LoadAsync set.
        _status.Text = T("تم حفظ أمر الصيانة ", "Saved repair order ") + saved.Number;
    }

    private async Task ChangeStatusAsync(RepairStatus status)
    {
        if (_selected is not { } order) return;
        string? invoice = null;
        if (status == RepairStatus.Delivered)
        {
            // Delivery asks for the invoice number. Cancelling that dialog aborts the change, and
            // "-" records delivery without an invoice.
            invoice = VoucherCorrectionUi.AskReason(this, T("رقم فاتورة البيع التي حُصّلت بها الصيانة (اكتب - إن لم توجد فاتورة):",
                "Sales invoice number the repair was charged on (type - when there is none):"), T("تسليم الجهاز", "Deliver device"));
            if (invoice is null) return;
            if (invoice == "-") invoice = null;
        }
        else if (status == RepairStatus.Cancelled && MessageBox.Show(this, T("إلغاء أمر الصيانة؟", "Cancel this repair order?"), Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        var saved = await _service.ChangeStatusAsync(order.Id, status, null, invoice, Actor());
        await LoadAsync(saved.Id);
        // The status line shows the saved number and the new status, for example "R-12 — Ready".
        _status.Text = saved.Number + " — " + StatusText(saved.Status);
    }

    private async Task ShowHistoryAsync()
    {
        if (_selected is not { } order) return;
        var events = await _service.HistoryAsync(order.Id);
        // One line per event: Riyadh time, status, user and note.
        MessageBox.Show(this, events.Count == 0 ? T("لا يوجد سجل.", "No history.")
            : string.Join("\n", events.Select(x => $"{RiyadhTime.InRiyadh(x.AtUtc):yyyy-MM-dd HH:mm}  {StatusText(x.Status)}  {x.User}  {x.Note}")),
            T("سجل الحالة — ", "Status history — ") + order.Number);
    }

    private async Task Run(Func<Task> action)
    {
        // A second action started while one is running is ignored, for example a double click on
        // Save.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = UiLanguage.Pick(ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// With no signed-in user id this throws, and Run reports it in the status line before anything
    /// is saved.
    /// </summary>
    private static Guid Actor() => AppServices.Get<ICurrentUser>().UserId ?? throw new UnauthorizedAccessException();

    private static StackPanel Labelled(string label, FrameworkElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12 });
        panel.Children.Add(control);
        return panel;
    }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);
}
