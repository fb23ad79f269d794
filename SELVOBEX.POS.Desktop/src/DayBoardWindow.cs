/*
 * Loads the three filter lists and then builds the day-board from them. Each list starts with an
 * "All" entry whose Id is null. Once the lists are filled, each one selects that first entry and
 * ReloadAsync runs. ReloadAsync tidies the date range, reads the board with the chosen filters,
 * turns the device and employee rows into grid rows with each row's share of the total net, and
 * writes the summary line. Any error is logged and shown in the summary text in the error brush.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Desktop;

/// <summary>Day-board: per-device and per-employee totals with the four payment buckets, filtered by date range, branch, device and employee.</summary>
sealed class DayBoardWindow : Window
{
    readonly DatePicker _from, _to;
    readonly ComboBox _branch, _device, _employee;
    readonly DataGrid _devices, _employees;
    readonly TextBlock _total;
    /// <summary>
    /// Becomes true only after all three lists are filled and set to their first entry.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Starts as a completed task. Reload swaps in the running reload so callers can await the
    /// latest refresh.
    /// </summary>
    internal Task Loading { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Set only after a read succeeds, so a failed reload keeps the previous board.
    /// </summary>
    internal DayBoard? Board { get; private set; }

    /// <summary>
    /// One entry in a filter list; a null Id marks the leading "All" entry.
    /// </summary>
    sealed record Choice(Guid? Id, string Name);

    static string T(string ar, string en) => UiLanguage.T(ar, en);

    static DataGrid Grid(string name) => new()
    {
        Name = name, IsReadOnly = true, AutoGenerateColumns = false,
        HeadersVisibility = DataGridHeadersVisibility.Column, CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
    };

    /// <summary>
    /// The Name column uses star width with a minimum of 140; every other column is auto width with
    /// a minimum of 70. Null values show as a dash. The Branch column is added only when branch is
    /// true, giving eleven columns instead of ten.
    /// </summary>
    static void Columns(DataGrid grid, string first, bool branch)
    {
        void Add(string header, string path, string? format = null, bool star = false)
            => grid.Columns.Add(new DataGridTextColumn
            {
                Header = header, Binding = new Binding(path) { StringFormat = format, TargetNullValue = "—" },
                Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star)
                             : new DataGridLength(1, DataGridLengthUnitType.Auto),
                MinWidth = star ? 140 : 70,
            });
        Add(first, "Name", star: true);
        if (branch) Add(T("الفرع", "Branch"), "Branch");
        Add(T("الفواتير", "Invoices"), "Invoices", "N0");
        Add(T("المبيعات", "Sales"), "Sales", "N2");
        Add(T("المرتجعات", "Returns"), "Returns", "N2");
        Add(T("الصافي", "Net"), "Net", "N2");
        Add(T("نقدي", "Cash"), "Cash", "N2");
        Add(T("شبكة", "Card"), "Card", "N2");
        Add(T("تحويل", "Transfer"), "Transfer", "N2");
        Add(T("آجل", "Credit"), "Credit", "N2");
        // P0 shows a fraction as a whole percent, so 0.25 appears as 25 %.
        Add(T("من الإجمالي", "Share"), "Share", "P0");
    }

    async Task LoadChoicesAsync()
    {
        try
        {
            var db = AppServices.Get<PosDbContext>();
            var branches = new[] { new Choice(null, T("الكل", "All")) }.Concat(
                (await db.BusinessBranches.AsNoTracking().OrderBy(x => x.Name)
                    .Select(x => new Choice(x.Id, x.Name)).ToListAsync()));
            _branch.ItemsSource = branches.ToArray();
            var devices = new[] { new Choice(null, T("الكل", "All")) }.Concat(
                (await db.CashierTerminals.AsNoTracking().OrderBy(x => x.Name)
                    .Select(x => new Choice(x.Id, x.Name)).ToListAsync()));
            _device.ItemsSource = devices.ToArray();
            var employees = new[] { new Choice(null, T("الكل", "All")) }.Concat(
                (await db.Users.AsNoTracking().Where(x => !x.IsDeleted).OrderBy(x => x.DisplayName)
                    .Select(x => new Choice(x.Id, x.DisplayName)).ToListAsync()));
            _employee.ItemsSource = employees.ToArray();
            // Index 0 is the "All" entry, so the first reload runs with no branch, device or
            // employee chosen.
            foreach (var combo in new[] { _branch, _device, _employee }) combo.SelectedIndex = 0;
            _ready = true;
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
            _total.Text = UiLanguage.Pick(ex.Message);
        }
    }

    void Reload() => Loading = ReloadAsync();

    internal async Task ReloadAsync()
    {
        try
        {
            // With no start date, today in Riyadh time is used; with no end date, the start date
            // is used, which gives a single day.
            var from = _from.SelectedDate ?? RiyadhTime.Today;
            var to = _to.SelectedDate ?? from;
            // A reversed range is swapped, so from the 10th to the 5th becomes the 5th to the
            // 10th.
            if (to < from) (from, to) = (to, from);
            var board = await DayBoardQuery.ReadAsync(AppServices.Get<PosDbContext>(), new DayBoardFilter(
                from, to, _branch.SelectedValue as Guid?,
                _device.SelectedValue as Guid?, _employee.SelectedValue as Guid?));
            Board = board;
            decimal net = board.Total.Net;
            // An empty name is replaced by the placeholder. Share is the row net divided by the
            // total net, for example 250 / 1000 = 0.25. When the total net is zero or negative,
            // Share is null and the grid shows a dash.
            static Row RowOf(DayBoardRow x, string empty, decimal net) => new(
                x.Name.Length > 0 ? x.Name : empty, x.Branch, x.Invoices, x.Sales, x.Returns, x.Net,
                x.Cash, x.Card, x.Transfer, x.Credit,
                net > 0 ? x.Net / net : null);
            string primary = T("الجهاز الرئيسي (بلا جهاز مسجل)", "Primary (no registered device)");
            string unknown = T("غير معروف", "Unknown");
            _devices.ItemsSource = board.Devices.Select(x => RowOf(x, primary, net)).ToList();
            _employees.ItemsSource = board.Employees.Select(x => RowOf(x, unknown, net)).ToList();
            var t = board.Total;
            _total.Text = T(
                $"الإجمالي: {t.Invoices:N0} فاتورة — المبيعات {t.Sales:N2} − المرتجعات {t.Returns:N2} = الصافي {t.Net:N2} ⃁   •   نقدي {t.Cash:N2}   شبكة {t.Card:N2}   تحويل {t.Transfer:N2}   آجل {t.Credit:N2}",
                $"Total: {t.Invoices:N0} invoices — sales {t.Sales:N2} − returns {t.Returns:N2} = net {t.Net:N2} ⃁   •   cash {t.Cash:N2}   card {t.Card:N2}   transfer {t.Transfer:N2}   credit {t.Credit:N2}");
            // Resets the colour, because an earlier failed reload may have left the error brush.
            _total.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PrimaryDarkBrush");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
            _total.Foreground = ThemeBrushes.Error;
            _total.Text = UiLanguage.Pick(ex.Message);
        }
    }

    /// <summary>
    /// Flat row type for both grids; its property names match the binding paths set in Columns.
    /// </summary>
    sealed record Row(string Name, string Branch, int Invoices, decimal Sales, decimal Returns, decimal Net,
        decimal Cash, decimal Card, decimal Transfer, decimal Credit, decimal? Share);
}
