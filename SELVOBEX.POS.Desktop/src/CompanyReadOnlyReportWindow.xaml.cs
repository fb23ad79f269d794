/*
 * Builds a read-only report viewer entirely in code and fills it by running RunAsync when the
 * window loads and each time the button is clicked. RunAsync checks the user's live rights and
 * resolves the selected company's SQLite file. On a worker thread it opens that file read-only,
 * refuses it if migrations are pending or its recorded identity does not match, and runs the
 * report. It then checks the rights again, removes profit data if that right is missing, and binds
 * the rows. Closing the window cancels the shared token, which silently ends any run still in
 * progress.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Deliberately read-only history aid for old single-company clients.
/// SQLite's read-only mode makes a migration, write, WAL creation or backup impossible.
/// </summary>
internal sealed class CompanyReadOnlyReportWindow : Window
{
    private readonly Guid companyId;
    private readonly DataGrid grid;
    private readonly DatePicker from;
    private readonly DatePicker to;
    private readonly ComboBox kind;
    private readonly TextBlock status;
    /// <summary>
    /// Shared by every run. It is cancelled on Closed, and the OperationCanceledException this
    /// raises is swallowed in RunAsync, so closing mid-query shows no error.
    /// </summary>
    private readonly CancellationTokenSource stop = new();

    internal CompanyReadOnlyReportWindow(Guid selected)
    {
        // Columns are defined by hand below, so AutoGenerateColumns stays off.
        grid = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false };
        from = new() { SelectedDate = RiyadhTime.Today, Width = 140 };
        to = new() { SelectedDate = RiyadhTime.Today, Width = 140 };
        // Each item is an anonymous object with Kind and Name. SelectedValuePath makes
        // SelectedValue the ReportKind itself, and SelectedIndex 0 makes Core the default.
        kind = new()
        {
            ItemsSource = new[]
            {
                (ReportKind.Core, UiLanguage.T("ملخص النشاط", "Business")),
                (ReportKind.Sales, UiLanguage.T("المبيعات", "Sales")),
                (ReportKind.Purchases, UiLanguage.T("المشتريات", "Purchases")),
                (ReportKind.Inventory, UiLanguage.T("المخزون", "Inventory")),
                (ReportKind.Vouchers, UiLanguage.T("السندات", "Vouchers")),
                (ReportKind.Vat, UiLanguage.T("الضريبة", "VAT"))
            }.Select(x => new { Kind = x.Item1, Name = x.Item2 }).ToList(),
            DisplayMemberPath = "Name",
            SelectedValuePath = "Kind",
            SelectedIndex = 0,
            Width = 150
        };
        status = new() { TextWrapping = TextWrapping.Wrap };
        companyId = selected;
        // The profile is read here only for the title. RunAsync looks it up again from companyId
        // on every run.
        CompanyProfile profile = CompanyRuntime.Catalog.Get(selected);
        Title = UiLanguage.T("تقارير للقراءة — ", "Read-only reports — ") + profile.Name;
        Width = 1080;
        Height = 700;
        MinWidth = 650;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new(16) };
        Content = root;
        WrapPanel filters = new() { Margin = new(0, 0, 0, 8) };
        DockPanel.SetDock(filters, Dock.Top);
        root.Children.Add(filters);
        filters.Children.Add(new TextBlock { Text = UiLanguage.T("من", "From"), Margin = new(0, 4, 6, 0) });
        filters.Children.Add(from);
        filters.Children.Add(new TextBlock { Text = UiLanguage.T("إلى", "To"), Margin = new(8, 4, 6, 0) });
        filters.Children.Add(to);
        filters.Children.Add(kind);
        Button button = new() { Content = UiLanguage.T("عرض التقرير", "Show report"), Margin = new(8, 0, 0, 0) };
        filters.Children.Add(button);
        button.Click += async (_, _) => await RunAsync();
        // Each binding path comes from nameof(ReportRow.X) and must match the property names of
        // the anonymous rows built in RunAsync, or the cell stays empty. Description is 220 wide
        // and every other column is 120.
        foreach ((string property, string ar, string en) in new (string, string, string)[]
        {
            (nameof(ReportRow.Date), "التاريخ", "Date"), (nameof(ReportRow.Number), "الرقم", "Number"),
            (nameof(ReportRow.Type), "النوع", "Type"), (nameof(ReportRow.Party), "الطرف", "Party"),
            (nameof(ReportRow.Employee), "الموظف", "Employee"),
            (nameof(ReportRow.Description), "البيان", "Description"), (nameof(ReportRow.Quantity), "الكمية", "Quantity"),
            (nameof(ReportRow.Amount), "المبلغ", "Amount"), (nameof(ReportRow.Net), "الصافي", "Net"), (nameof(ReportRow.Tax), "الضريبة", "VAT")
        })
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = UiLanguage.T(ar, en),
                Binding = new System.Windows.Data.Binding(property),
                Width = property == nameof(ReportRow.Description) ? 220 : 120
            });
        // Created after the columns exist. The layout key changes with the report kind, for
        // example "company-read-only.Sales", so each kind keeps its own column order. The direct
        // call applies the key for the initial Core selection.
        ReportColumnOrder columnOrder = new(grid);
        kind.SelectionChanged += (_, _) => columnOrder.Use("company-read-only." + kind.SelectedValue?.ToString());
        columnOrder.Use("company-read-only." + kind.SelectedValue?.ToString());
        // Status is docked and added before the grid, so the grid, as the last child, fills the
        // remaining space.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(grid);
        // The first run uses today for both dates and the Core report.
        Loaded += async (_, _) => await RunAsync();
        Closed += (_, _) => stop.Cancel();
    }

    private async Task RunAsync()
    {
        try
        {
            // When no user is signed in, this throws, and the catch shows the message in the
            // status line instead of the report.
            System.Guid actor = AppServices.Get<ICurrentUser>().UserId
                ?? throw new UnauthorizedAccessException();
            IReadOnlySet<string> rights = await OperationalHealthWindow.LiveRightsAsync(actor);
            if (!rights.Contains("companies.overview") || !rights.Contains("reports.view"))
                throw new UnauthorizedAccessException("All-company overview permission required");
            CompanyCatalog catalog = CompanyRuntime.Catalog;
            CompanyProfile profile = catalog.Get(companyId);
            string database = AppPaths.Database(catalog.Root(profile));
            ReportKind selected = kind.SelectedValue is ReportKind known ? known : ReportKind.Core;
            // Cleared dates fall back: start becomes today, and end becomes start. Clearing both
            // therefore gives a one-day range for today.
            DateTime start = from.SelectedDate ?? RiyadhTime.Today;
            DateTime end = to.SelectedDate ?? start;
            // All UI values are read before this point, because the worker thread must not touch
            // the controls.
            ReportResult result = await Task.Run(async () =>
            {
                DbContextOptionsBuilder<PosDbContext> options = new();
                // Pooling is off, so the file is released once the context is disposed.
                // DefaultTimeout is in seconds.
                _ = options.UseSqlite(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = database, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                    Pooling = false, DefaultTimeout = 10
                }.ToString());
                await using PosDbContext db = new(options.Options);
                // A read-only connection cannot apply migrations, so an outdated database is
                // refused rather than queried against a newer model.
                if ((await db.Database.GetPendingMigrationsAsync(stop.Token)).Any())
                    throw new InvalidOperationException("Open this company once to complete its upgrade");
                string? identity = await db.AppSettings.AsNoTracking().Where(x => x.Key == "Company.ProfileId")
                    .Select(x => x.Value).SingleOrDefaultAsync(stop.Token);
                // The database is accepted when its Company.ProfileId setting parses to
                // profile.Id. It is also accepted when the setting is absent and profile.Slot is 1
                // or less. An unparsable value, a different GUID, or an absent value with Slot 2
                // all throw.
                if (identity is not null && (!Guid.TryParse(identity, out Guid recorded) || recorded != profile.Id) ||
                    identity is null && profile.Slot > 1)
                    throw new InvalidDataException("Company database identity mismatch");
                return await new ReportService(db).RunAsync(new(selected, start, end, null, null), stop.Token);
            }, stop.Token);
            // A profit-free teammate must not receive retained-data costs or margins
            // merely because the window uses its own read-only database copy.
            rights = await OperationalHealthWindow.LiveRightsAsync(actor);
            if (!rights.Contains("companies.overview") || !rights.Contains("reports.view"))
                throw new UnauthorizedAccessException("All-company overview permission required");
            // Profit data is removed after the query and only when reports.profit is missing, so
            // the grid never binds the full result for such users.
            if (!rights.Contains("reports.profit")) result = ReportVisibility.WithoutProfit(result);
            grid.ItemsSource = result.Rows.Select(x => new
            {
                Date = RiyadhTime.InRiyadh(x.Date).ToString("yyyy-MM-dd HH:mm"),
                x.Number, x.Type, x.Party, x.Employee, x.Description, x.Quantity, x.Amount, x.Net, x.Tax
            }).ToList();
            // Any notice from the report service is added after the fixed explanation.
            status.Text = UiLanguage.T("قراءة مستقلة من قاعدة المنشأة المحددة؛ لا ترحيل أو دمج أرصدة. ",
                "Read independently from the selected company; no posting or merging balances. ") + result.Notice;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Clearing the grid keeps rows from an earlier run from appearing beside the error
            // message.
            grid.ItemsSource = null;
            status.Text = ex.Message;
        }
    }
}
