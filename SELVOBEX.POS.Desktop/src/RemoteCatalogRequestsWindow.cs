/*
 * Shows proposals received through the follow-up channel and lets a permitted user approve or
 * reject them. LoadAsync fills the upper grid with up to 200 proposals for the configured source
 * and company, keeping only those whose warehouse the user may see. Selecting a row runs
 * SelectAsync, which decodes the payload into the lower grid and a detail line. ReviewAsync sends
 * the decision to RemoteCatalogService and then reloads. Every path goes through ScopeAsync first,
 * so the primary-cashier check, the user, the permissions and the follow-up configuration are
 * checked again on each action.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Persistence.Stores;
using SELVOBEX.WebManager.Followup;

namespace SELVOBEX.POS.Desktop;

/// <summary>Catalog additions proposed through the cashier's follow-up channel.</summary>
internal sealed class RemoteCatalogRequestsWindow : Window
{
    /// <summary>
    /// Upper grid of proposals; its SelectionChanged event drives SelectAsync.
    /// </summary>
    private readonly DataGrid requests;
    private readonly DataGrid items;
    /// <summary>
    /// The status line receives both guidance and the text of any caught exception.
    /// </summary>
    private readonly TextBlock detail, status;
    private readonly TextBox reason;
    private readonly Button approve, reject;
    private readonly CheckBox history;
    /// <summary>
    /// Incremented by each SelectAsync call so that a slower, older lookup cannot overwrite the
    /// result of a newer one.
    /// </summary>
    private int selectionVersion;
    private static string T(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// Shared setup for both grids: read-only, with single selection, so SelectedItem is always at
    /// most one ProposalRow.
    /// </summary>
    private static DataGrid Table() => new()
    { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, MinRowHeight = 30, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal RemoteCatalogRequestsWindow()
    {
        requests = Table(); items = Table();
        detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        reason = new TextBox { MinWidth = 150, MaxLength = 500 };
        approve = new Button { Content = T("اعتماد الأصناف والافتتاح", "Approve items and opening stock") };
        reject = new Button { Content = T("رفض الإضافة", "Reject proposal") };
        history = new CheckBox { Content = T("إظهار المراجعات السابقة", "Include reviewed proposals"), Margin = new Thickness(8, 4, 8, 4) };
        Title = T("مراجعة إضافات الأصناف من المتابعة", "Review follow-up catalog additions");
        Width = 980; Height = 670; MinWidth = 700; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Arabic text uses right-to-left layout, and English uses left-to-right.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(14) }; Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = T("راجع القسم والوحدة والمستودع والأسعار والكمية. الاعتماد يضيف أصنافًا جديدة ورصيد افتتاح؛ لا ينشئ فاتورة شراء أو ضريبة مدخلات. أرقام الأصناف تُخصص حسب تسلسل القسم وقت الاعتماد.", "Check category, unit, warehouse, prices and quantity. Approval creates new items and opening stock, not a purchase invoice or input VAT. Item numbers follow the category sequence at approval."), TextWrapping = TextWrapping.Wrap });
        var toolbar = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) }; top.Children.Add(toolbar);
        var refresh = new Button { Content = T("تحديث", "Refresh") }; toolbar.Children.Add(refresh); toolbar.Children.Add(history);
        // Toggling the history box reloads at once, because the filter reads IsChecked only while
        // a load runs.
        refresh.Click += async (_, _) => await LoadAsync(); history.Click += async (_, _) => await LoadAsync();
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(detail); bottom.Children.Add(new TextBlock { Text = T("ملاحظة المراجعة", "Review reason") }); bottom.Children.Add(reason); bottom.Children.Add(status);
        var actions = new WrapPanel(); bottom.Children.Add(actions);
        foreach (var b in new[] { approve, reject }) { b.Margin = new Thickness(0, 0, 8, 0); actions.Children.Add(b); }
        approve.Click += async (_, _) => await ReviewAsync(true);
        reject.Click += async (_, _) => await ReviewAsync(false);
        var grid = new Grid();
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = new GridLength(7) });
        // The items grid gets 1.2 shares of the height and the proposals grid gets 1, with a fixed
        // 7-unit splitter row between them.
        grid.RowDefinitions.Add(new() { Height = new GridLength(1.2, GridUnitType.Star) });
        root.Children.Add(grid);
        grid.Children.Add(requests);
        var split = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(split, 1); grid.Children.Add(split);
        Grid.SetRow(items, 2); grid.Children.Add(items);
        Add(requests, T("المرسل", "Sender"), nameof(ProposalRow.Sender), 1);
        Add(requests, T("وقت الإرسال", "Received"), nameof(ProposalRow.Created), 0);
        Add(requests, T("الأصناف", "Items"), nameof(ProposalRow.Count), 0);
        Add(requests, T("الحالة", "State"), nameof(ProposalRow.State), 1);
        Add(items, T("الصنف", "Item"), nameof(ItemRow.Name), 1);
        Add(items, T("الباركود", "Barcode"), nameof(ItemRow.Barcode), 0);
        // "0.####" shows at most four decimals and no trailing zeros, so 2.5000 is shown as 2.5.
        Add(items, T("صافي تكلفة الوحدة", "Net unit cost"), nameof(ItemRow.Cost), 0, "0.####");
        Add(items, T("سعر البيع", "Sale price"), nameof(ItemRow.Price), 0, "0.####");
        Add(items, T("كمية الافتتاح", "Opening qty"), nameof(ItemRow.Quantity), 0, "0.####");
        Add(items, T("قيمة الافتتاح", "Opening value"), nameof(ItemRow.Value), 0, "0.00");
        // The first load waits for Loaded, so it runs only once the window is shown.
        requests.SelectionChanged += async (_, _) => await SelectAsync(); Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// A positive star value makes the column share the free width in proportion, so Sender and
    /// State, each set to 1, split it equally. Zero sizes the column to its content. Every column
    /// is at least 75 wide.
    /// </summary>
    private static void Add(DataGrid grid, string label, string field, int star, string? format = null) =>
        grid.Columns.Add(new DataGridTextColumn { Header = label, Binding = new System.Windows.Data.Binding(field) { StringFormat = format }, Width = star > 0 ? new DataGridLength(star, DataGridLengthUnitType.Star) : DataGridLength.Auto, MinWidth = 75 });

    /// <summary>
    /// Keeps the whole request so that selection and review can read its Id, payload, state and
    /// result.
    /// </summary>
    private sealed record ProposalRow(RemoteCatalogRequest Request, string Sender, string Created, int Count, string State);
    private sealed record ItemRow(string Name, string Barcode, decimal Cost, decimal Price, decimal Quantity, decimal Value);
    private async Task<(PosDbContext Db, Guid Actor, FollowupConfiguration Config)> ScopeAsync()
    {
        // Throws when the app runs as a remote client, so every action in the window fails there
        // with this message.
        if (CentralClientRuntime.IsRemote) throw new UnauthorizedAccessException(T("المراجعة من الكاشير الرئيسي", "Review on the primary cashier"));
        Guid actor = AppServices.Get<ICurrentUser>().UserId ?? throw new UnauthorizedAccessException();
        var db = AppServices.Get<PosDbContext>();
        var codes = await new UserStore(db).GetPermissionCodesAsync(actor);
        // The user must hold all three codes; holding one or two is not enough.
        if (!new[] { "products.view", "products.manage", "web.productsAdd" }.All(codes.Contains))
            throw new UnauthorizedAccessException(T("تلزم صلاحيات الأصناف والإضافة السريعة في المتابعة", "Catalog management and follow-up quick entry permissions are required"));
        // A missing follow-up configuration stops the action here, before any query runs.
        return (db, actor, FollowupFiles.Read(AppPaths.Root) ?? throw new InvalidOperationException(T("اربط المتابعة أولًا", "Configure follow-up first")));
    }
    private async Task LoadAsync()
    {
        try
        {
            var (db, actor, config) = await ScopeAsync();
            // Warehouses the user may access; proposals for other warehouses are hidden.
            var allowed = (await new WarehouseService(db).ListAsync(actor)).Select(w => w.Id).ToHashSet();
            // Bypasses the global query filters so that submitters those filters would hide still
            // get a display name. An unknown id is shown as "—".
            var users = await db.Users.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
            // Unless history is checked, only proposals in the "review" state are fetched. The
            // warehouse filter runs in memory after Take(200), so fewer than 200 rows can appear.
            var source = await db.RemoteCatalogRequests.AsNoTracking()
                .Where(r => r.SourceId == config.SourceId && r.CompanyId == config.CompanyId && (history.IsChecked == true || r.State == "review"))
                .OrderByDescending(r => r.CreatedAtUtc).Take(200).ToListAsync();
            requests.ItemsSource = source.Where(r => allowed.Contains(RemoteCatalogService.Read(r.PayloadJson).WarehouseId)).Select(r => new ProposalRow(r,
                users.GetValueOrDefault(r.SubmitterId, "—"), RiyadhTime.InRiyadh(r.CreatedAtUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                RemoteCatalogService.Read(r.PayloadJson).Rows.Count, r.State == "review" ? T("بانتظار المراجعة", "Awaiting review") : r.State == "completed" ? T("معتمدة", "Approved") : T("مرفوضة", "Rejected"))).ToList();
            // The status text is chosen before selection, so an error in SelectAsync can still
            // replace it.
            status.Text = requests.Items.Count == 0 ? T("لا توجد إضافات ضمن النطاق المختار. استلام الطلب يتطلب مزامنة الكاشير.", "No proposals in this scope. Receiving requests requires cashier synchronization.") : T("اختر طلبًا لعرض أصنافه. التصحيح يكون برفض الطلب وإرساله مجددًا.", "Select a proposal. To correct it, reject it and submit a new proposal.");
            // Setting the index raises SelectionChanged, which runs SelectAsync; returning here
            // avoids a second run.
            if (requests.Items.Count > 0) { requests.SelectedIndex = 0; return; }
            // With no rows, SelectAsync clears the lower pane and disables both buttons.
            await SelectAsync();
        }
        catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); approve.IsEnabled = reject.IsEnabled = false; }
    }
    private async Task SelectAsync()
    {
        // Records which selection this call serves before any await.
        int version = ++selectionVersion;
        // Clearing the reason means text typed for one proposal never carries over to another.
        approve.IsEnabled = reject.IsEnabled = false; items.ItemsSource = null; detail.Text = ""; reason.Text = "";
        if (requests.SelectedItem is not ProposalRow row) return;
        try
        {
            var (db, _, _) = await ScopeAsync();
            var batch = RemoteCatalogService.Read(row.Request.PayloadJson);
            // SingleOrDefaultAsync yields null when an id no longer exists; string.Join then
            // treats it as an empty part.
            string? category = await db.Categories.Where(c => c.Id == batch.CategoryId).Select(c => c.NameAr).SingleOrDefaultAsync();
            string? unit = await db.Units.Where(u => u.Id == batch.UnitId).Select(u => u.NameAr).SingleOrDefaultAsync();
            string? warehouse = await db.Warehouses.Where(w => w.Id == batch.WarehouseId).Select(w => w.NameAr).SingleOrDefaultAsync();
            // If another selection began during the awaits, its call owns the UI and this result
            // is dropped.
            if (version != selectionVersion || !ReferenceEquals(requests.SelectedItem, row)) return; // Superseded by a newer selection.
            // Opening value is cost times quantity, rounded to 2 places with decimal.Round's
            // default half-to-even rule. For example, 1.235 × 3 = 3.705, which rounds to 3.70.
            items.ItemsSource = batch.Rows.Select(r => new ItemRow(r.Name, r.Barcode ?? "—", r.PurchasePrice, r.SalePrice, r.Quantity, decimal.Round(r.PurchasePrice * r.Quantity, 2))).ToList();
            // The total adds the already rounded line values, so it always equals the sum of the
            // Value column.
            detail.Text = string.Join(" • ", CompanyRuntime.Active?.Name, category, unit, warehouse,
                batch.SalePricesIncludeTax ? T("البيع شامل الضريبة", "Sale prices include VAT") : T("البيع قبل الضريبة", "Sale prices exclude VAT"),
                T("صافي تكلفة الافتتاح: ", "Net opening cost: ") + batch.Rows.Sum(r => decimal.Round(r.PurchasePrice * r.Quantity, 2)).ToString("N2")) + "\n" + row.Request.Result;
            // Only proposals still awaiting review can be decided; approved or rejected ones stay
            // read-only.
            approve.IsEnabled = reject.IsEnabled = row.Request.State == "review";
        }
        catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); }
    }
    private async Task ReviewAsync(bool accept)
    {
        if (requests.SelectedItem is not ProposalRow row) return;
        // Disabled before any await, so a second click cannot start a parallel review of the same
        // proposal.
        approve.IsEnabled = reject.IsEnabled = false;
        try
        {
            // The length is checked on the trimmed text, but the untrimmed text is sent. The
            // exception is shown in the status line, and finally turns the buttons back on.
            if (reason.Text.Trim().Length < 3) throw new ArgumentException(T("اكتب سبب المراجعة بثلاثة أحرف على الأقل", "Enter at least three characters for the review reason"));
            // Only approval asks for confirmation. Answering No returns through finally, which
            // turns the buttons back on.
            if (accept && MessageBox.Show(this, T("اعتماد أصناف هذا الطلب وكمياتها الافتتاحية في المنشأة الحالية؟ لن تُنشأ فاتورة شراء.", "Approve this proposal's items and opening quantities in the current company? No purchase invoice will be created."), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var (db, actor, config) = await ScopeAsync();
            await new RemoteCatalogService(db).ReviewAsync(row.Request.Id, config.SourceId, config.CompanyId, accept, reason.Text, actor);
            // The reload selects the first row, which clears the reason box and reads fresh
            // states.
            await LoadAsync();
            // Set after the reload so this message replaces the status text the reload wrote.
            status.Text = T("حُفظ القرار. يظهر في الجوال بعد المزامنة التالية.", "Decision saved. The phone receives it on the next synchronization.");
        }
        catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); }
        finally { if (requests.SelectedItem is ProposalRow current) approve.IsEnabled = reject.IsEnabled = current.Request.State == "review"; }
    }
}
