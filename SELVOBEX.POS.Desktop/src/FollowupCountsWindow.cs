/*
 * Lists stock counts that sit as machine-protected JSON files in the follow-up "counts" folder and
 * shows one grid row for each reconciliation proposal. LoadAsync decrypts each file, keeps lines
 * whose product is known and whose warehouse is assigned to the user, and passes them to
 * StockCountReconciliation.ProposeAsync. Rows share a Reference, the count Id, so the approve and
 * reject actions work on the whole count of the selected row. Before closing a count, both actions
 * call RequireSessionAsync to check rights again. CloseCount then writes a review record, and
 * LoadAsync skips any count that has one, so a closed count drops off the grid on the next load.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.WebManager.Followup;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using DataGridSelectionMode = System.Windows.Controls.DataGridSelectionMode;
using DataGridTemplateColumn = System.Windows.Controls.DataGridTemplateColumn;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using Orientation = System.Windows.Controls.Orientation;
using TextBlock = System.Windows.Controls.TextBlock;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace SELVOBEX.POS.Desktop;

/// <summary>Reviews stock counts received from the phone; ticked differences are posted as stock adjustments.</summary>
internal sealed class FollowupCountsWindow : Window
{
    /// <summary>
    /// Single selection matters because the selected row decides which count the approve, reject
    /// and manual adjustment actions apply to.
    /// </summary>
    private readonly DataGrid grid = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        MinRowHeight = 36
    };
    /// <summary>
    /// Every action reports here, including errors, because each catch block writes the exception
    /// message to this text rather than rethrowing it.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 6) };

    internal FollowupCountsWindow()
    {
        Title = UiLanguage.T("مراجعة الجرد الوارد", "Review received stock counts");
        Width = 1100;
        Height = 650;
        MinWidth = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        DockPanel root = new() { Margin = new Thickness(16) };
        Content = root;
        TextBlock help = new()
        {
            Text = UiLanguage.T(
                "الرصيد وقت العد = الرصيد الحالي ناقص حركات الصنف بعد وقت العد، فلا تُلغى مبيعات أو مشتريات تمت بعده. حدد الأصناف ثم «اعتماد التسوية» لتسجيلها في حركات المخزون؛ الرفض لا يغيّر أي رصيد.",
                "Balance at count = current balance minus the item's movements after the count, so later sales or receipts are kept. Tick items and approve to post them as stock adjustments; rejecting changes no balance."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(help, System.Windows.Controls.Dock.Top);
        root.Children.Add(help);
        StackPanel bottom = new();
        DockPanel.SetDock(bottom, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(status);
        WrapPanel actions = new();
        bottom.Children.Add(actions);
        // Read once when the window is built, so the buttons keep this state while the window is
        // open. RequireSessionAsync checks permissions again before any count is closed.
        bool canManage = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("products.manage");
        Button approve = new()
        {
            Content = UiLanguage.T("اعتماد التسوية وإغلاق الجلسة", "Approve adjustment and close count"),
            MinHeight = 44,
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = canManage
        };
        // The handlers are async lambdas. ApproveAsync, RejectAsync and LoadAsync catch their own
        // exceptions inside a try block, so failures end up in the status text.
        approve.Click += async (_, _) => await ApproveAsync();
        actions.Children.Add(approve);
        Button reject = new()
        {
            Content = UiLanguage.T("رفض جلسة الجرد", "Reject count"),
            MinHeight = 44,
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = canManage
        };
        reject.Click += async (_, _) => await RejectAsync();
        actions.Children.Add(reject);
        Button adjust = new()
        {
            Content = UiLanguage.T("تسوية يدوية للصنف المحدد", "Manual adjustment for selected item"),
            MinHeight = 44,
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = canManage
        };
        adjust.Click += Adjust;
        actions.Children.Add(adjust);
        Button refresh = new() { Content = UiLanguage.T("تحديث الأرصدة", "Refresh balances"), MinHeight = 44 };
        refresh.Click += async (_, _) => await LoadAsync();
        actions.Children.Add(refresh);
        // The checkbox binds two-way with PropertyChanged, so a tick updates Row.Approve at once.
        // IsEnabled follows CanApprove, so rows with nothing to post cannot be ticked.
        FrameworkElementFactory check = new(typeof(System.Windows.Controls.CheckBox));
        check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("Approve")
            { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        check.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("CanApprove"));
        check.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = UiLanguage.T("اعتماد", "Approve"),
            CellTemplate = new System.Windows.DataTemplate { VisualTree = check },
            Width = DataGridLength.Auto
        });
        // Each tuple holds the Arabic header, the English header and the Row property to bind.
        // Only the decimal properties get the "0.###" format, because AtSync and Adjustment are
        // already formatted strings.
        foreach (var column in new[]
        {
            ("رقم الصنف", "Item no.", "ProductNumber"),
            ("الصنف", "Item", "Product"),
            ("المستودع", "Warehouse", "Warehouse"),
            ("القائم بالعد", "Counted by", "Employee"),
            ("العدد الفعلي", "Counted", "Counted"),
            ("الرصيد على الجوال", "Phone balance", "AtSync"),
            ("الرصيد وقت العد", "Balance at count", "BalanceAtCount"),
            ("الرصيد الحالي", "Current", "Current"),
            ("التسوية", "Adjustment", "Adjustment"),
            ("ملاحظة", "Note", "Note"),
            ("وقت العد", "Counted at", "ObservedAt")
        })
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = UiLanguage.T(column.Item1, column.Item2),
                Binding = new System.Windows.Data.Binding(column.Item3)
                {
                    StringFormat = column.Item3 is "Counted" or "Current" or "BalanceAtCount" ? "0.###" : null
                },
                IsReadOnly = true,
                Width = column.Item3 == "Product" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
                MinWidth = column.Item3 == "Note" ? 140 : 80
            });
        root.Children.Add(grid);
        // Loading waits for the Loaded event, so the window is shown before the files are read and
        // decrypted.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// There is one Row for each proposal. All rows with the same Reference come from the same
    /// count file.
    /// </summary>
    private sealed class Row
    {
        public required string Reference { get; init; }
        public required StockCountLine Line { get; init; }
        public required string ProductNumber { get; init; }
        public required string Product { get; init; }
        public required string Warehouse { get; init; }
        public required string Employee { get; init; }
        public required string ObservedAt { get; init; }
        public required StockCountProposal Proposal { get; init; }
        public bool CanApprove { get; init; }
        /// <summary>
        /// This is the only mutable property, set by the checkbox. LoadAsync starts it equal to
        /// CanApprove, so every postable item begins ticked.
        /// </summary>
        public bool Approve { get; set; }
        public decimal Counted => Line.Counted;
        /// <summary>
        /// A missing phone balance shows as an em dash. A value of 12.5 shows as "12.5".
        /// </summary>
        public string AtSync => Line.SystemAtSync?.ToString("0.###") ?? "—";
        public decimal BalanceAtCount => Proposal.BalanceAtCount;
        public decimal Current => Proposal.Current;
        /// <summary>
        /// The three format sections give an explicit sign: 3 shows as "+3", -2.5 as "-2.5" and
        /// zero as "0".
        /// </summary>
        public string Adjustment => Proposal.Adjustment.ToString("+0.###;-0.###;0");

        public string Note
        {
            get
            {
                // A posted adjustment shows only this text, and the other flags are skipped.
                if (Proposal.AlreadyApplied)
                    return UiLanguage.T("اعتُمدت التسوية", "Adjustment posted");
                // The flags are joined with bullets. For example, an adjustment of 0 with current
                // 14 and balance at count 10 gives "Matches • Moved after count +4, kept".
                var parts = new List<string>();
                if (Proposal.Adjustment == 0)
                    parts.Add(UiLanguage.T("مطابق", "Matches"));
                if (Proposal.ChangedSinceCount)
                    parts.Add(UiLanguage.T("تحرك بعد العد ", "Moved after count ") +
                              (Current - BalanceAtCount).ToString("+0.###;-0.###") +
                              UiLanguage.T(" ويُحفظ", ", kept"));
                // This flags a phone-side balance that differs from the balance at count, for
                // example 8 on the phone against 10 at count time.
                if (Line.SystemAtSync is { } atSync && atSync != BalanceAtCount)
                    parts.Add(UiLanguage.T("تغيّر بعد آخر تحديث للجوال", "Changed after the phone's last sync"));
                return string.Join(" • ", parts);
            }
        }
    }

    /// <summary>
    /// Rebuilds every row from scratch. It runs on Loaded, on Refresh, after a manual adjustment,
    /// and after approve or reject whether they succeed or fail.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var current = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>();
            // An exception here reaches the catch block below, so the status shows the message and
            // the grid keeps whatever it showed before.
            if (!current.HasPermission("settings.manage") || !current.HasPermission("products.view"))
                throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية مراجعة جرد المنشأة.", "No permission to review business stock counts."));
            bool canApprove = current.HasPermission("products.manage");
            PosDbContext db = AppServices.Get<PosDbContext>();
            var products = await db.Products.AsNoTracking().ToDictionaryAsync(product => product.Id);
            // The ids of warehouses assigned to the current user, used to filter count lines. A
            // user without an id throws, which ends the load with an error status.
            var assigned = (await new WarehouseService(db).ListAsync(current.UserId ?? throw new UnauthorizedAccessException())).Select(warehouse => warehouse.Id).ToHashSet();
            var names = await db.Warehouses.AsNoTracking().ToDictionaryAsync(warehouse => warehouse.Id, warehouse => warehouse.NameAr);
            // IgnoreQueryFilters means authors excluded by the context's query filters still
            // resolve to a display name.
            var users = await db.Users.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(user => user.Id, user => user.DisplayName);
            var rows = new List<Row>();
            string folder = Path.Combine(FollowupFiles.Folder(AppPaths.Root), "counts");
            if (Directory.Exists(folder))
                foreach (string path in Directory.EnumerateFiles(folder, "*.machine")
                    .Where(file => !File.Exists(FollowupCountReview.PathFor(AppPaths.Root, Path.GetFileNameWithoutExtension(file))))
                    .Take(100))
                {
                    // Skips counts that already have a review file, which CloseCount writes. Also
                    // skips files larger than 1 MiB, so they are never decrypted.
                    if (File.Exists(FollowupCountReview.PathFor(AppPaths.Root, Path.GetFileNameWithoutExtension(path))) ||
                        new FileInfo(path).Length > 1024 * 1024)
                        continue;
                    // Decrypted with LocalMachine scope and no extra entropy. This call is outside
                    // the inner try, so a file that fails to decrypt ends the whole load and no
                    // rows are shown.
                    byte[] secret = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine);
                    try
                    {
                        FollowupCount? count = JsonSerializer.Deserialize<FollowupCount>(secret, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                        if (count is null)
                            continue;
                        // A UserId that cannot be parsed, or an unknown user, shows as an em dash.
                        string author = Guid.TryParse(count.UserId, out Guid authorId) ? users.GetValueOrDefault(authorId, "—") : "—";
                        var lines = new List<StockCountLine>();
                        // A line is kept only when both ids parse, the product exists and the
                        // warehouse is assigned. Other lines are left out silently. A missing
                        // productId, warehouseId or quantity throws, while observedAt and
                        // systemQuantity are optional through Utc and Number.
                        foreach (JsonElement line in count.Data.GetProperty("lines").EnumerateArray())
                            if (Guid.TryParse(line.GetProperty("productId").GetString(), out var productId) &&
                                Guid.TryParse(line.GetProperty("warehouseId").GetString(), out var warehouseId) &&
                                products.ContainsKey(productId) && assigned.Contains(warehouseId))
                                lines.Add(new(productId, warehouseId, line.GetProperty("quantity").GetDecimal(),
                                    Utc(line, "observedAt"), Number(line, "systemQuantity")));
                        // The products indexer below relies on every proposal line naming a
                        // product that was checked against the dictionary while the lines were
                        // filtered.
                        var proposals = await StockCountReconciliation.ProposeAsync(db, count.Id, lines);
                        foreach (var proposal in proposals)
                        {
                            var product = products[proposal.Line.ProductId];
                            // A row can be ticked only if the user may manage products, the
                            // adjustment is not already posted and the difference is not zero.
                            bool allowed = canApprove && !proposal.AlreadyApplied && proposal.Adjustment != 0;
                            rows.Add(new()
                            {
                                Reference = count.Id,
                                Line = proposal.Line,
                                Proposal = proposal,
                                ProductNumber = product.ProductNumber,
                                Product = product.NameAr,
                                Warehouse = names.GetValueOrDefault(proposal.Line.WarehouseId, "—"),
                                Employee = author,
                                CanApprove = allowed,
                                Approve = allowed,
                                ObservedAt = proposal.Line.ObservedAtUtc is { } observedAt
                                    ? RiyadhTime.InRiyadh(observedAt).ToString("yyyy-MM-dd HH:mm")
                                    : "—"
                            });
                        }
                    }
                    finally
                    {
                        // Wipes the decrypted JSON bytes, both after the rows are built and when a
                        // step throws.
                        CryptographicOperations.ZeroMemory(secret);
                    }
                }
            // A new list replaces the old one, so ticks changed before a reload are lost and each
            // row starts again from CanApprove.
            grid.ItemsSource = rows;
            status.Text = rows.Count == 0
                ? UiLanguage.T("لا توجد جلسات جرد بانتظار المراجعة.", "No stock counts waiting for review.")
                : UiLanguage.T("حدد صنفًا من الجلسة ثم «اعتماد التسوية»؛ تُسجل الأصناف المؤشرة فقط.",
                    "Select an item of the count and approve; only ticked items are posted.");
        }
        catch (Exception ex)
        {
            status.Text = UiLanguage.Pick(ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the property is missing, is not a JSON number, or does not fit a decimal.
    /// A quoted "5", for example, gives null.
    /// </summary>
    internal static decimal? Number(JsonElement line, string name) =>
        line.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal number)
            ? number : null;

    /// <summary>
    /// Parsed with the invariant culture. Text with an explicit offset is converted to UTC, and
    /// text without one is taken as UTC because of AssumeUniversal. Non-string values give null.
    /// </summary>
    internal static DateTime? Utc(JsonElement line, string name) =>
        line.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String &&
        DateTimeOffset.TryParse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset time) ? time.UtcDateTime : null;

    /// <summary>
    /// This is an async void event handler, so everything after the selection check sits in the try
    /// block and failures go to the status text.
    /// </summary>
    private async void Adjust(object? sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Row row)
            return;
        try
        {
            // Searches by product number, first page of up to 100 results, then matches on the
            // exact Id. If the product is not among those results, the manual adjustment stops
            // with a message.
            var products = await AppServices.Get<SELVOBEX.POS.Application.Catalog.IProductService>().SearchAsync(
                row.ProductNumber, 1, 100);
            var product = products.SingleOrDefault(x => x.Id == row.Line.ProductId)
                ?? throw new InvalidOperationException(UiLanguage.T("الصنف لم يعد متاحًا.", "The item is no longer available."));
            var window = new StockAdjustmentWindow(AppServices.Get<SELVOBEX.POS.Application.Catalog.IProductService>(),
                AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>()) { Owner = this };
            // The adjustment dialog opens with the product and warehouse already chosen. Its title
            // shows the counted quantity and unit, and its notes start with the count Reference.
            window.Configure(product, row.Line.WarehouseId);
            window.Title = UiLanguage.T("مراجعة الجرد — العدد المبلغ ", "Review count — observed quantity ") +
                row.Counted.ToString("0.###") + " " + product.Unit;
            window.NotesBox.Text = UiLanguage.T("مراجعة جرد وارد: ", "Received count review: ") + row.Reference;
            window.ShowDialog();
            // Reloads after the dialog closes whatever its outcome, so balances and differences
            // reflect any posted adjustment. A manual adjustment does not close the count.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            status.Text = UiLanguage.Pick(ex.Message);
        }
    }

    private static void CloseCount(string reference, string state, Guid actor, string result)
    {
        // The review record holds the reference, state, actor, UTC time and result text. Its
        // existence makes LoadAsync skip this count from now on.
        new FollowupCountReview(reference, state, actor, DateTime.UtcNow, result).Save(AppPaths.Root);
        // Writes empty content atomically at FollowupRunner's refresh path after the review is
        // saved.
        SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(FollowupRunner.RefreshPath(AppPaths.Root), []);
    }

    private async Task RejectAsync()
    {
        if (grid.SelectedItem is not Row row)
            return;
        try
        {
            // Rights and warehouse access are checked before the confirmation, so a user who is
            // refused never sees the prompt.
            Guid actor = await RequireSessionAsync(row.Reference);
            if (MessageBox.Show(this, UiLanguage.T("رفض جلسة الجرد المحددة كاملة دون تغيير الأرصدة؟",
                    "Reject this entire count without changing balances?"),
                    "SELVOBEX متابعة", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            // Rejecting only records the review. Nothing is posted to stock, whatever is ticked in
            // the grid.
            CloseCount(row.Reference, "rejected", actor,
                "لم يعتمد المدير جلسة الجرد؛ لا يوجد تغيير في المخزون بهذا الإجراء.");
            await LoadAsync();
            status.Text = UiLanguage.T("حفظت المراجعة، وتُرسل حالتها للجوال عند الاتصال.",
                "Review saved; its status will sync to the phone when connected.");
        }
        catch (Exception ex)
        {
            status.Text = UiLanguage.Pick(ex.Message);
        }
    }

    // Closing a count requires stock and settings rights and access to every warehouse in it.
    private async Task<Guid> RequireSessionAsync(string reference)
    {
        // Permission codes are read from the user store for this actor, rather than through
        // ICurrentUser.HasPermission as LoadAsync does.
        var current = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>();
        Guid actor = current.UserId ?? throw new UnauthorizedAccessException();
        var permissions = await AppServices.Get<SELVOBEX.POS.Application.Abstractions.IUserStore>().GetPermissionCodesAsync(actor);
        if (!permissions.Contains("settings.manage") || !permissions.Contains("products.manage"))
            throw new UnauthorizedAccessException();
        var allowed = (await new SELVOBEX.POS.Persistence.Services.WarehouseService(AppServices.Get<SELVOBEX.POS.Persistence.PosDbContext>())
            .ListAsync(actor)).Select(x => x.Id).ToHashSet();
        // The count file is decrypted again so the warehouse check covers every line. That
        // includes lines LoadAsync left off the grid because their warehouse is unassigned, and
        // lines whose warehouseId does not parse.
        byte[] secret = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(
            SELVOBEX.WebManager.Followup.FollowupFiles.Folder(AppPaths.Root), "counts", reference + ".machine")), null,
            System.Security.Cryptography.DataProtectionScope.LocalMachine);
        try
        {
            var count = JsonSerializer.Deserialize<FollowupCount>(secret, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new InvalidDataException();
            if (count.Data.GetProperty("lines").EnumerateArray().Any(x => !Guid.TryParse(x.GetProperty("warehouseId").GetString(), out var id) || !allowed.Contains(id)))
                throw new UnauthorizedAccessException(UiLanguage.T("إغلاق هذه الجلسة يحتاج صلاحية جميع مستودعاتها.",
                    "Closing this count requires access to all its warehouses."));
        }
        finally
        {
            // The decrypted bytes are cleared whether the check passes or throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret);
        }
        return actor;
    }

    private async Task ApproveAsync()
    {
        if (grid.SelectedItem is not Row selected)
        {
            status.Text = UiLanguage.T("حدد صنفًا من جلسة الجرد المطلوب اعتمادها.", "Select an item of the count to approve.");
            return;
        }
        // Commits any pending checkbox edit to its Row before the Approve flags are read.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Collects all rows of the selected row's count. Only rows that are both ticked and
        // allowed are sent for posting.
        var session = ((IEnumerable<Row>)grid.ItemsSource!).Where(x => x.Reference == selected.Reference).ToList();
        var chosen = session.Where(x => x.Approve && x.CanApprove).ToList();
        try
        {
            Guid actor = await RequireSessionAsync(selected.Reference);
            // When nothing is ticked, confirming still closes the count as completed, with no
            // stock change.
            string prompt = chosen.Count == 0
                ? UiLanguage.T("لا توجد تسوية محددة في هذه الجلسة. إغلاقها دون تغيير المخزون؟",
                    "No adjustment is ticked in this count. Close it without changing stock?")
                : UiLanguage.T($"تسجيل تسوية {chosen.Count} صنف من جلسة الجرد ثم إغلاقها؟ يُحتسب الفرق على الرصيد وقت العد ويُعاد احتسابه الآن، وما لم يُحدد لا يتغير.",
                    $"Post the adjustment for {chosen.Count} item(s) and close the count? Differences are recalculated now against the balance at count time; unticked items are not changed.");
            if (MessageBox.Show(this, prompt, "SELVOBEX متابعة", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            // Only the chosen lines are passed on. The returned number of posted items is used in
            // the result text and the status.
            int posted = await StockCountReconciliation.ApproveAsync(AppServices.Get<SELVOBEX.POS.Persistence.PosDbContext>(),
                AppServices.Get<SELVOBEX.POS.Application.Catalog.IProductService>(), selected.Reference,
                chosen.Select(x => x.Line), actor);
            // Counts items that still had a non-zero, unposted difference but were not chosen. For
            // example, 5 such items with 3 ticked gives 2.
            int untouched = session.Count(x => !x.Proposal.AlreadyApplied && x.Proposal.Adjustment != 0) - chosen.Count;
            string result = $"اعتمد المدير الجرد في الكاشير: سُجلت تسوية {posted} صنف" +
                (untouched > 0 ? $"، و{untouched} صنف دون تسوية" : "") + ". التسويات تظهر في حركات المخزون.";
            // The count is closed only after posting returns. If posting or the checks throw, the
            // count stays open for another try.
            CloseCount(selected.Reference, "completed", actor, result);
            await LoadAsync();
            status.Text = UiLanguage.T($"سُجلت تسوية {posted} صنف وأُغلقت الجلسة، وتُرسل حالتها للجوال عند الاتصال.",
                $"{posted} adjustment(s) posted and the count closed; its status syncs to the phone when connected.");
        }
        catch (Exception ex)
        {
            // The grid reloads after a failure so it shows current balances and which items were
            // already posted, then the error is written to the status.
            await LoadAsync();
            status.Text = UiLanguage.Pick(ex.Message) + UiLanguage.T(
                " — ما سُجل من الأصناف لا يتكرر عند إعادة الاعتماد.",
                " — items already posted are not repeated on a new approval.");
        }
    }
}
