/*
 * Keeps a queue of label rows for the barcode printing window and fills it from four sources: the
 * debounced search box with its suggestion popup, products handed in before or after the window
 * loads, the full catalogue picker, and purchase invoice lines. Every addition goes through
 * AddPreparedLabelAsync, which reloads the product, offers to generate a missing barcode and
 * merges the product with an existing row for the same unit. Three single-slot semaphores stop
 * queue changes, product service calls and quick searches from overlapping across the async event
 * handlers. The inline preview pane takes the queue grid's place, and LabelRow holds the unit,
 * price, expiry and copy count that each grid row binds to.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Catalog;
using Controls = System.Windows.Controls;
using Documents = System.Windows.Documents;
using Input = System.Windows.Input;
using Media = System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

public partial class BarcodePrintWindow : Window
{
    /// <summary>
    /// When set, the all-products picker is passed to this function instead of being shown modally,
    /// and the list of products and copy counts it returns is used as the selection.
    /// </summary>
    internal Func<BarcodeAllProductsWindow, IReadOnlyList<(ProductListItem Product, int Copies)>>? PresentAllProductsForCheck { get; set; }

    /// <summary>
    /// When set, the purchase picker is passed to this function instead of being shown modally, and
    /// the purchase id it returns, or null, is used as the choice.
    /// </summary>
    internal Func<BarcodePurchasePickerWindow, Guid?>? PresentPurchasePickerForCheck { get; set; }

    readonly IProductService _products;
    /// <summary>
    /// Holds products given to LoadSelectedProducts or LoadPurchaseProductsAsync until they are
    /// drained into the queue. A null copy count gives a new row one label and leaves a row that is
    /// already queued unchanged.
    /// </summary>
    readonly List<(ProductListItem Product, int? Copies)> _pendingLabels = [];
    /// <summary>
    /// Held by every queue change made in AddPreparedLabelAsync and EnsureQueuedBarcodesAsync, so
    /// two additions cannot both miss an existing row and add a duplicate, or together push the
    /// total past 10,000.
    /// </summary>
    readonly SemaphoreSlim _queueGate = new(1, 1);
    readonly ObservableCollection<LabelRow> _queue = [];
    /// <summary>
    /// Serializes calls into the product service. Each holder releases it right after its call, so
    /// it is never held while waiting on the queue gate.
    /// </summary>
    readonly SemaphoreSlim _loadGate = new(1, 1);
    readonly IApplicationSettingsService _settings;
    /// <summary>
    /// Fallback profile used until LoadedAsync reads the configured one from settings.
    /// </summary>
    BarcodePrinterProfile _profile = new("", 50, 25, 0, 0, true, true, true, true, true, true, "CLASSIC", "", 100, "Center", "Bottom", "Single", "Code");
    string _company = "SELVOBEX";
    /// <summary>
    /// Debounce token for the search box. Each keystroke cancels and replaces it.
    /// </summary>
    CancellationTokenSource? _delay;
    /// <summary>
    /// _ready stays false until settings have loaded, so typing before then does not search.
    /// _closed stops late async work from writing to the window.
    /// </summary>
    bool _ready, _closed;
    string? _purchaseWarning;
    bool _showingLabelPreview;
    /// <summary>
    /// Allows one quick search at a time, so the debounced auto-search and an Enter press cannot
    /// both add the same product.
    /// </summary>
    readonly SemaphoreSlim _quickSearchGate = new(1, 1);
    /// <summary>
    /// Created on the first suggestion search and reused after that.
    /// </summary>
    Controls.Primitives.Popup? _suggestions;
    ListBox? _suggestionList;
    public BarcodePrintWindow(IProductService products, IApplicationSettingsService settings)
    {
        InitializeComponent();
        var statusDescriptor = DependencyPropertyDescriptor.FromProperty(Controls.TextBlock.TextProperty, typeof(Controls.TextBlock));
        // Uses the success brush for status text that starts with the added or sent phrases in
        // either language, the warning brush for skipped or not-found phrases, and the error brush
        // for everything else, including exception messages and empty text.
        EventHandler statusChanged = (_, _) =>
        {
            var status = StatusText.Text.Trim();
            StatusText.Foreground = status.StartsWith("أضيف", StringComparison.Ordinal) || status.StartsWith("تم ", StringComparison.Ordinal) || status.StartsWith("Added", StringComparison.OrdinalIgnoreCase) || status.StartsWith("Sent", StringComparison.OrdinalIgnoreCase) ? ThemeBrushes.Success
                : status.StartsWith("لم ", StringComparison.Ordinal) || status.StartsWith("Skipped", StringComparison.OrdinalIgnoreCase) || status.StartsWith("No matching", StringComparison.OrdinalIgnoreCase) ? ThemeBrushes.Warning
                : ThemeBrushes.Error;
        };
        statusDescriptor.AddValueChanged(StatusText, statusChanged);
        // The descriptor keeps a reference to the handler, so the handler is removed when the
        // window closes.
        Closed += (_, _) => statusDescriptor.RemoveValueChanged(StatusText, statusChanged);
        _products = products; _settings = settings; QueueGrid.ItemsSource = _queue; InstallLabelLayout();
        Title = T("طباعة ملصقات الباركود", "Barcode label printing");
        TitleText.Text = Title; PreviewButton.Content = T("معاينة", "Preview"); PrintButton.Content = T("طباعة", "Print");
        ClearButton.Content = T("تفريغ القائمة", "Clear the list"); CloseButton.Content = T("إغلاق", "Close");
        AllProductsButton.Content = T("كل الأصناف", "All items"); FromPurchaseButton.Content = T("من فاتورة شراء", "From a purchase invoice");
        AutomationProperties.SetName(SearchBox, T("ابحث بالاسم أو رقم الصنف أو الباركود", "Search name, item number or barcode"));
        var user = AppServices.Get<ICurrentUser>();
        // The purchase button is shown only with the import permission and enabled only when the
        // central runtime reports support for purchase label import. When it is disabled, a
        // tooltip explains why.
        FromPurchaseButton.Visibility = user.HasPermission("products.barcode.importPurchase") ? Visibility.Visible : Visibility.Collapsed;
        FromPurchaseButton.IsEnabled = CentralClientRuntime.Supports("purchase-label-import-grant-v1");
        if (!FromPurchaseButton.IsEnabled)
            FromPurchaseButton.ToolTip = T("حدّث الجهاز الرئيسي لإتاحة طباعة الباركود من المشتريات.", "Update the primary to enable purchase barcode labels.");
        DeleteColumn.Header = T("حذف", "Del.");
        Loaded += LoadedAsync;
        Closed += (_, _) =>
        {
            // Cancelling the pending debounce makes a waiting search end with
            // OperationCanceledException instead of running against a closed window.
            _closed = true; _delay?.Cancel(); _delay?.Dispose(); CloseSuggestions();
        };
    }

    static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Inactive products are dropped and the rest are queued with a null copy count. They are added
    /// at once if the window is already loaded, otherwise by LoadedAsync. The drain is not awaited
    /// here, so failures appear only in the status line.
    /// </summary>
    public void LoadSelectedProducts(IEnumerable<ProductListItem> products)
    {
        _pendingLabels.AddRange(from product in products where product.IsActive select (product, (int?)null));
        if (IsLoaded) _ = DrainPendingLabelsAsync();
    }

    /// <summary>
    /// Merges purchase lines per product, turns each summed quantity into a label count with
    /// PurchaseLabelCopies, and queues the product; two lines of 3 and 2 for one product become one
    /// entry for quantity 5. When FromQuantity returns null, the product is queued with zero copies
    /// and named in the warning. Products the lookup cannot find are only counted.
    /// </summary>
    public async Task LoadPurchaseProductsAsync(IEnumerable<(Guid ProductId, decimal Quantity)> lines)
    {
        var manual = new List<string>(); var missing = new List<Guid>();
        foreach (var group in lines.GroupBy(x => x.ProductId))
        {
            var quantity = group.Sum(x => x.Quantity);
            var copies = PurchaseLabelCopies.FromQuantity(quantity);
            // This lookup by id does not filter on IsActive. An inactive product queued here is
            // rejected later, when PrepareLabelProductAsync reloads it.
            var product = (await _products.SearchAsync(null, 1, 1, productId: group.Key)).SingleOrDefault();
            if (product is null) { missing.Add(group.Key); continue; }
            _pendingLabels.Add((product, copies ?? 0));
            if (copies is null) manual.Add(UiLanguage.Name(product.NameAr, product.NameEn));
        }
        _purchaseWarning = manual.Count > 0 ? T("حدد عدد الملصقات يدويًا للأصناف ذات الكمية الكسرية أو التي تتجاوز الحد: ", "Set label counts manually for fractional or oversized quantities: ") + string.Join("، ", manual) : null;
        // Appending to a null warning leaves just the missing-products line.
        if (missing.Count > 0) _purchaseWarning += T($"\nتعذر جلب {missing.Count} صنف؛ لم تتم طباعته.", $"\nCould not load {missing.Count} products; they were not printed.");
        if (IsLoaded)
        {
            await DrainPendingLabelsAsync();
            // The warning is placed before whatever the drain left in the status line, so
            // skipped-item reasons stay visible below it.
            if (_purchaseWarning is not null) StatusText.Text = _purchaseWarning + "\n" + StatusText.Text;
        }
    }

    /// <summary>
    /// Runs once the window is shown. It loads the company name and printer profile, turns search
    /// on, then adds anything queued before loading. If loading settings fails, _ready stays false
    /// and search stays off.
    /// </summary>
    async void LoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            _company = await _settings.GetAsync("Company.Name") ?? "SELVOBEX";
            _profile = await BarcodePrinterSetup.LoadAsync(_settings);
            _ready = true; UpdateCount();
            await DrainPendingLabelsAsync();
            if (_purchaseWarning is not null) StatusText.Text = _purchaseWarning + "\n" + StatusText.Text;
            // Focus goes to the search box only when nothing was preloaded.
            if (_queue.Count == 0) SearchBox.Focus();
        }
        catch (Exception ex) { StatusText.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Waits 180 ms after the last keystroke, then refreshes the suggestions. Terms of 8 or more
    /// characters also try an exact barcode match, so a complete barcode is added without pressing
    /// Enter.
    /// </summary>
    async void SearchBox_TextChanged(object sender, Controls.TextChangedEventArgs e)
    {
        if (!_ready) return;
        _delay?.Cancel(); _delay?.Dispose(); var delay = new CancellationTokenSource(); _delay = delay;
        try
        {
            await Task.Delay(180, delay.Token);
            await ShowSuggestionsAsync(delay.Token);
            // With submit false, only exact barcode matches count; item numbers and a single
            // search result do not.
            if (SearchBox.Text.Trim().Length >= 8) await TryQuickSearchAsync(submit: false, delay.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_closed) StatusText.Text = UiLanguage.Pick(ex.Message); }
    }

    void CloseSuggestions() { if (_suggestions is not null) _suggestions.IsOpen = false; }

    /// <summary>
    /// Looks up at most 30 products for the term and lists the active ones under the search box.
    /// The result is dropped if the window closed, the search was cancelled or the text changed
    /// while waiting.
    /// </summary>
    async Task ShowSuggestionsAsync(CancellationToken ct)
    {
        var term = SearchBox.Text.Trim();
        if (term.Length == 0) { CloseSuggestions(); return; }
        await _loadGate.WaitAsync(ct);
        IReadOnlyList<ProductListItem> page;
        try { page = await _products.SearchAsync(term, 1, 30, ct); }
        finally { _loadGate.Release(); }
        if (_closed || ct.IsCancellationRequested || term != SearchBox.Text.Trim()) return;

        if (_suggestions is null)
        {
            var (outer, list) = PurchaseResultTable.Create(FlowDirection, "LabelSuggestionList", true);
            _suggestionList = list; list.PreviewMouseLeftButtonUp += (_, _) => AddSuggestion();
            _suggestions = new() { Child = outer, PlacementTarget = SearchBox, Placement = Controls.Primitives.PlacementMode.Bottom, StaysOpen = false };
        }
        LabelSuggestion[] suggestions = [.. page.Where(x => x.IsActive).Select(x => new LabelSuggestion(x))];
        _suggestionList!.ItemsSource = suggestions;
        // At least 520 wide, and wider when the search box is.
        _suggestionList.Width = Math.Max(520, SearchBox.ActualWidth);
        if (suggestions.Length > 0) _suggestionList.SelectedIndex = 0;
        // The popup opens only while the search box still has keyboard focus, so a late result
        // does not appear over another control.
        _suggestions.IsOpen = suggestions.Length > 0 && SearchBox.IsKeyboardFocusWithin;
        StatusText.Text = suggestions.Length == 0 ? T("لم يُعثر على صنف مطابق.", "No matching product found.") : "";
    }

    /// <summary>
    /// Adds the highlighted suggestion, or does nothing when nothing is selected.
    /// </summary>
    void AddSuggestion() { if (_suggestionList?.SelectedItem is not LabelSuggestion suggestion) return; CloseSuggestions(); AddQuickProduct(suggestion.Product); }

    /// <summary>
    /// While suggestions are shown, the arrow keys move the selection and Escape closes the list,
    /// and the text box does not receive these keys. Enter cancels the pending debounce and tries a
    /// quick match. If no match is found, it adds the highlighted suggestion.
    /// </summary>
    async void Search_KeyDown(object sender, Input.KeyEventArgs e)
    {
        if (_suggestions?.IsOpen == true && _suggestionList?.Items is { Count: > 0 })
            switch (e.Key)
            {
                case Input.Key.Down or Input.Key.Up:
                    // Clamped at both ends; pressing Down on the last of 5 items stays at index 4.
                    _suggestionList.SelectedIndex = Math.Clamp(_suggestionList.SelectedIndex + (e.Key == Input.Key.Down ? 1 : -1), 0, _suggestionList.Items.Count - 1);
                    _suggestionList.ScrollIntoView(_suggestionList.SelectedItem); e.Handled = true; return;
                case Input.Key.Escape: CloseSuggestions(); e.Handled = true; return;
            }

        if (e.Key != Input.Key.Enter) return;
        e.Handled = true; _delay?.Cancel();
        try
        {
            if (!await TryQuickSearchAsync(submit: true)) { if (_suggestions?.IsOpen == true) AddSuggestion(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Searches at most 200 products and looks for one to add: the only active product whose
    /// barcode or active unit barcode equals the term, or, on submit, whose item number equals it.
    /// On submit with no exact hit, a page holding a single active product counts as the match.
    /// Returns false and adds nothing when no unique product is found.
    /// </summary>
    async Task<bool> TryQuickSearchAsync(bool submit, CancellationToken ct = default)
    {
        var term = SearchBox.Text.Trim();
        if (term.Length == 0) return false;
        await _quickSearchGate.WaitAsync(ct);
        try
        {
        await _loadGate.WaitAsync(ct);
        IReadOnlyList<ProductListItem> page;
        try { page = await _products.SearchAsync(term, 1, 200, ct); }
        finally { _loadGate.Release(); }
        if (_closed || ct.IsCancellationRequested || term != SearchBox.Text.Trim()) return false;

        // Two exact hits, such as a barcode shared by two products, give no match rather than a
        // pick.
        List<ProductListItem> exact = [.. page.Where(p => p.IsActive && (p.Barcode == term || p.UnitChoices.Any(u => u.IsActive && u.Barcode == term) || (submit && p.ProductNumber == term)))];
        ProductListItem? match = exact.Count == 1 ? exact[0] : null;
        if (submit && exact.Count == 0)
        {
            List<ProductListItem> active = [.. page.Where(p => p.IsActive)];
            if (active.Count == 1) match = active[0];
        }
        if (match is null) return false;
        CloseSuggestions();
        if (await AddPreparedLabelAsync(match, increment: true)) { SearchBox.Clear(); SearchBox.Focus(); }
        return true;
        }
        finally { _quickSearchGate.Release(); }
    }

    /// <summary>
    /// Its callers do not await it, so a suggestion pick returns before the addition finishes. The box
    /// is cleared and refocused only when the product was actually added.
    /// </summary>
    async void AddQuickProduct(ProductListItem product)
    {
        if (await AddPreparedLabelAsync(product, increment: true)) { SearchBox.Clear(); SearchBox.Focus(); }
    }

    /// <summary>
    /// Reloads the requested product so only a still-active product is labelled, keeping the unit
    /// it was matched on. If the selected unit has a barcode, the product is returned as is.
    /// Otherwise scale items are refused, the user needs an id and both product permissions, and a
    /// confirmation dialog must be accepted before a barcode is generated for that unit. Returns
    /// null with a status message when the item is skipped.
    /// </summary>
    async Task<ProductListItem?> PrepareLabelProductAsync(ProductListItem requested)
    {
        async Task<ProductListItem> LoadActiveAsync()
        {
            await _loadGate.WaitAsync();
            try
            {
                // The with expression carries MatchedUnitId over, so LabelRow selects the same
                // unit the search matched.
                return ((await _products.SearchAsync(null, 1, 1, productId: requested.Id)).SingleOrDefault(x => x.IsActive)
                    ?? throw new InvalidOperationException(T("الصنف لم يعد فعالًا.", "The product is no longer active.")))
                    with
                    { MatchedUnitId = requested.MatchedUnitId };
            }
            finally { _loadGate.Release(); }
        }
        var product = await LoadActiveAsync();
        var label = new LabelRow(product);
        if (!string.IsNullOrWhiteSpace(label.Barcode)) return product;
        if (product.IsScaleProduct)
        {
            StatusText.Text = T("الصنف الميزاني بدون باركود؛ اضبط كود الميزان في بطاقة الصنف أولًا.", "This scale item has no barcode; configure its scale code in the item card first.");
            return null;
        }
        var user = AppServices.Get<ICurrentUser>();
        if (user.UserId is not { } actor || !user.HasPermission("products.manage") || !user.HasPermission("products.barcodeGenerate"))
        {
            StatusText.Text = T("الصنف بدون باركود؛ تحتاج صلاحية إدارة الأصناف وتوليد الباركود لإضافته للطباعة.", "This item has no barcode. Product management and barcode generation permissions are required.");
            return null;
        }
        // Dialog built in code. Generate sets DialogResult to true, while Skip or Escape sets it
        // to false.
        var confirm = new Window
        {
            Name = "GenerateLabelBarcodeConfirmation",
            Title = T("صنف بدون باركود", "Missing item barcode"), Owner = this,
            Width = 440, MinHeight = 235, MaxHeight = 600, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection
        };
        var sp = new StackPanel { Margin = new(20) }; confirm.Content = sp;
        sp.Children.Add(new Controls.TextBlock { Text = T($"الصنف «{label.Name}» ليس له باركود. هل ترغب بتوليد باركود وحفظه لهذه الوحدة ثم إضافته لقائمة الطباعة؟", $"«{label.Name}» has no barcode. Generate and save a barcode for this unit, then add it to the print queue?"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 18) });
        var actions = new Controls.WrapPanel(); sp.Children.Add(actions);
        var generate = new Controls.Button { Name = "GenerateAndAddButton", Content = T("توليد وإضافة", "Generate and add"), Padding = new(14, 5, 14, 5) };
        var skip = new Controls.Button { Content = T("تخطي الصنف", "Skip item"), IsCancel = true, Padding = new(14, 5, 14, 5), Margin = new(8, 0, 0, 0) };
        generate.Click += (_, _) => confirm.DialogResult = true; skip.Click += (_, _) => confirm.DialogResult = false;
        actions.Children.Add(generate); actions.Children.Add(skip);
        if (confirm.ShowDialog() != true) { StatusText.Text = T("لم يُضف الصنف لعدم وجود باركود.", "The item was skipped because it has no barcode."); return null; }
        await _loadGate.WaitAsync();
        try { await _products.GenerateMissingBarcodeAsync(product.Id, label.SelectedUnit.UnitId, actor); }
        finally { _loadGate.Release(); }
        // Reloaded after generating so the returned product carries the saved barcode. If the
        // barcode still reads blank, the method throws.
        product = await LoadActiveAsync();
        if (string.IsNullOrWhiteSpace(new LabelRow(product).Barcode))
            throw new InvalidOperationException(T("تعذر حفظ باركود الصنف.", "The item barcode could not be saved."));
        return product;
    }

    /// <summary>
    /// Adds one product under the queue gate and reports whether it worked. Open grid edits are
    /// committed first, so an invalid copy count blocks the addition. A new product and unit pair
    /// starts at one copy. An existing row gains one copy only when increment is set and it is
    /// below 10,000, and an explicit copies value replaces the count in either case. Any exception
    /// becomes the status text and a false result, which AddLabelBatchAsync reads back as the
    /// reason.
    /// </summary>
    async Task<bool> AddPreparedLabelAsync(ProductListItem requested, bool increment, int? copies = null)
    {
        await _queueGate.WaitAsync();
        try
        {
        if (_closed) return false;
        if (!QueueGrid.CommitEdit(Controls.DataGridEditingUnit.Cell, true)
            || !QueueGrid.CommitEdit(Controls.DataGridEditingUnit.Row, true))
            throw new InvalidOperationException(T("صحح عدد النسخ أولًا.", "Correct the copy count first."));
        // The cap counts labels already queued plus this addition; 9,999 queued plus one default
        // copy passes, plus two does not. The sum is taken as long.
        if (_queue.Sum(x => (long)x.Copies) + (copies ?? 1) > 10_000)
            throw new InvalidOperationException(T("الحد الأقصى 10000 ملصق لكل أمر.", "Maximum 10,000 labels per job."));
        var product = await PrepareLabelProductAsync(requested);
        if (product is null || _closed) return false;
        var candidate = new LabelRow(product);
        // Rows are keyed on product id and unit, so the same product in another unit gets its own
        // row.
        var row = _queue.FirstOrDefault(x => x.Id == product.Id && x.SelectedUnit.UnitId == candidate.SelectedUnit.UnitId);
        if (row is null)
        {
            // Any property change on the row refreshes the count line.
            row = candidate; row.PropertyChanged += (_, _) => UpdateCount(); _queue.Add(row);
        }
        else if (increment && row.Copies < 10_000) row.Copies++;
        if (copies is int explicitCopies) row.Copies = explicitCopies;
        QueueGrid.SelectedItem = row; UpdateCount();
        StatusText.Text = T($"أضيف: {row.Name} — عدد الملصقات: {row.Copies}", $"Added: {row.Name} — copies: {row.Copies}");
        return true;
        }
        catch (Exception ex) { StatusText.Text = UiLanguage.Pick(ex.Message); return false; }
        finally { _queueGate.Release(); }
    }

    /// <summary>
    /// Copies and clears the pending list before awaiting, so products added during the drain wait
    /// for the next drain instead of changing the list being read.
    /// </summary>
    async Task DrainPendingLabelsAsync()
    {
        var pending = _pendingLabels.ToArray(); _pendingLabels.Clear();
        await AddLabelBatchAsync(pending);
    }

    /// <summary>
    /// Adds items one at a time. After each failure the status text holds that item's reason, and
    /// at the end the collected reasons replace the status line.
    /// </summary>
    async Task AddLabelBatchAsync(IEnumerable<(ProductListItem Product, int? Copies)> items)
    {
        var failures = new List<string>();
        foreach (var item in items)
            if (!await AddPreparedLabelAsync(item.Product, increment: false, copies: item.Copies))
                failures.Add(UiLanguage.Name(item.Product.NameAr, item.Product.NameEn) + ": " + StatusText.Text);
        if (failures.Count > 0)
            StatusText.Text = T($"لم يُضف {failures.Count} صنف:\n", $"Skipped {failures.Count} item(s):\n") + string.Join("\n", failures);
    }

    /// <summary>
    /// Before preview or print, generates barcodes for rows that will print but have none, using
    /// each row's selected unit. A declined or refused row stops the whole pass with false. Each
    /// replacement row keeps the old copies and expiry and takes the old row's index. The array
    /// copy lets the queue change during the loop.
    /// </summary>
    async Task<bool> EnsureQueuedBarcodesAsync()
    {
        await _queueGate.WaitAsync();
        try
        {
            foreach (var row in _queue.Where(x => x.Copies > 0 && string.IsNullOrWhiteSpace(x.Barcode)).ToArray())
            {
                var product = await PrepareLabelProductAsync(row.Product with { MatchedUnitId = row.SelectedUnit.UnitId });
                if (product is null) return false;
                var replacement = new LabelRow(product) { Copies = row.Copies, Expiry = row.Expiry };
                replacement.PropertyChanged += (_, _) => UpdateCount();
                _queue[_queue.IndexOf(row)] = replacement;
            }
            UpdateCount(); return true;
        }
        finally { _queueGate.Release(); }
    }

    /// <summary>
    /// Hides the grid while the preview is shown. Below a height of 650 the status line shrinks to
    /// one unwrapped line at most 28 high. Before the first layout, the requested Height is used
    /// instead of ActualHeight.
    /// </summary>
    void AdaptLabelLayout()
    {
        LabelBodyGrid.Visibility = _showingLabelPreview ? Visibility.Collapsed : Visibility.Visible;
        var compact = (ActualHeight > 0 ? ActualHeight : Height) < 650;
        StatusText.TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap;
        StatusText.MaxHeight = compact ? 28 : double.PositiveInfinity;
        // NaN gives the grid back its automatic height.
        QueueGrid.Height = double.NaN;
    }

    void InstallLabelLayout() => SizeChanged += (_, _) => AdaptLabelLayout();

    /// <summary>
    /// Replaces the queue area with a page viewer for the document, topped by a back button, the
    /// summary, page navigation and zoom controls. Pages narrower than 400 units start at 150%; a
    /// 50 mm roll label is about 189 units wide. Wider pages, such as A4 sheets, start at 65%. Zoom
    /// moves in steps of 0.25 between 0.25 and 4.
    /// </summary>
    void ShowInlineLabelPreview(Documents.FixedDocument document, string summary)
    {
        var root = new DockPanel();
        var header = new StackPanel();
        var back = new Controls.Button { Content = UiLanguage.T("العودة لقائمة الطباعة", "Back to the print list"), HorizontalAlignment = HorizontalAlignment.Left };
        back.Click += (_, _) => CloseLabelPreview();
        header.Children.Add(back);
        header.Children.Add(new Controls.TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap, Margin = new(8) });
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var size = document.DocumentPaginator.PageSize;
        var viewer = new Controls.Primitives.DocumentPageView { DocumentPaginator = document.DocumentPaginator, PageNumber = 0, Width = size.Width, Height = size.Height, Margin = new(12), HorizontalAlignment = HorizontalAlignment.Center };
        int page = 0; double zoom = size.Width < 400 ? 1.5 : 0.65;
        var controls = new Controls.WrapPanel();
        var position = new Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(8) };
        var previous = new Controls.Button { Content = UiLanguage.T("السابق", "Previous") };
        var next = new Controls.Button { Content = UiLanguage.T("التالي", "Next") };
        // Shared by all the buttons: shows the current page and scale, and disables Previous and
        // Next at the ends.
        void Refresh()
        {
            viewer.PageNumber = page;
            viewer.LayoutTransform = new Media.ScaleTransform(zoom, zoom);
            position.Text = UiLanguage.T($"ملصق/صفحة {page + 1} من {document.Pages.Count} — {zoom:P0}", $"Label/page {page + 1} of {document.Pages.Count} — {zoom:P0}");
            previous.IsEnabled = page > 0; next.IsEnabled = page < document.Pages.Count - 1;
        }
        previous.Click += (_, _) => { if (page > 0) { page--; Refresh(); } };
        next.Click += (_, _) => { if (page < document.Pages.Count - 1) { page++; Refresh(); } };
        var minus = new Controls.Button { Content = "−", ToolTip = UiLanguage.T("تصغير المعاينة", "Zoom out") };
        var plus = new Controls.Button { Content = "+", ToolTip = UiLanguage.T("تكبير المعاينة", "Zoom in") };
        minus.Click += (_, _) => { zoom = Math.Max(0.25, zoom - 0.25); Refresh(); };
        plus.Click += (_, _) => { zoom = Math.Min(4, zoom + 0.25); Refresh(); };
        foreach (var c in new UIElement[] { previous, next, minus, plus, position }) controls.Children.Add(c);
        header.Children.Add(controls); Refresh();
        // The Print command inside the preview prints the full queue, not only the previewed
        // pages.
        root.CommandBindings.Add(new Input.CommandBinding(Input.ApplicationCommands.Print, (_, args) => { PrintLabels(); args.Handled = true; }, (_, args) => { args.CanExecute = true; args.Handled = true; }));
        var scroll = new Controls.ScrollViewer { Content = viewer, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Auto, Background = Media.Brushes.White };
        AppThemeMode.SetKeepLight(scroll, true); root.Children.Add(scroll);
        LabelPreviewPane.Child = root; LabelPreviewPane.Visibility = Visibility.Visible; _showingLabelPreview = true;
        AdaptLabelLayout();
    }

    /// <summary>
    /// Discards the preview content so the next preview builds it again.
    /// </summary>
    void CloseLabelPreview()
    {
        _showingLabelPreview = false; LabelPreviewPane.Visibility = Visibility.Collapsed; LabelPreviewPane.Child = null;
        AdaptLabelLayout();
    }

    /// <summary>
    /// Row shown in the suggestion popup, with the price formatted to two decimals and the quantity
    /// to at most three.
    /// </summary>
    internal sealed record LabelSuggestion(ProductListItem Product)
    {
        public string Number => Product.ProductNumber;
        public string Name => UiLanguage.Name(Product.NameAr, Product.NameEn);
        public FlowDirection NameFlow => PurchaseResultTable.NameDirection(Name);
        public string Price => Product.SalePrice.ToString("N2");
        public string Quantity => Product.CurrentQuantity.ToString("0.###");
        public override string ToString() => Number + " " + Name;
    }

    /// <summary>
    /// One queued label line bound by the grid: a product, its chosen unit, an optional expiry and
    /// a copy count. Name, Barcode and Price come from the selected unit.
    /// </summary>
    internal sealed class LabelRow : INotifyPropertyChanged
    {
        readonly ProductListItem _product;
        ProductUnitView _unit;
        public IReadOnlyList<ProductUnitView> Units { get; }
        public bool HasUnitChoice => Units.Count > 1;
        public ProductUnitView SelectedUnit
        {
            get => _unit;
            set
            {
                // Ignores null, a unit not offered for this product, and the current unit.
                // Otherwise it also refreshes the text columns that depend on the unit.
                if (value is null || !Units.Contains(value) || value == _unit) return;
                _unit = value;
                foreach (var property in new[] { nameof(SelectedUnit), nameof(Name), nameof(Barcode), nameof(Price) })
                    PropertyChanged?.Invoke(this, new(property));
            }
        }
        public LabelRow(ProductListItem product)
        {
            _product = product;
            // A product with no unit choices gets a single unit built from its own barcode, price
            // and unit code. Otherwise the active units are offered, plus the base unit even when
            // it is inactive.
            Units = product.UnitChoices.Count == 0
                ? [new(product.BaseUnitId ?? Guid.Empty, product.Unit, null, 1, product.Barcode, product.SalePrice, true, product.UnitCode)]
                : [.. product.UnitChoices.Where(x => x.IsActive || x.UnitId == product.BaseUnitId)];
            // Prefers the unit the search matched, then the base unit, then the first one listed.
            // With no units at all, the constructor throws.
            _unit = Units.SingleOrDefault(x => x.UnitId == product.MatchedUnitId)
                ?? Units.FirstOrDefault(x => x.UnitId == (product.BaseUnitId ?? Guid.Empty))
                ?? Units.FirstOrDefault()
                ?? throw new ArgumentException(T("لا توجد وحدة فعالة للصنف", "No active unit for this item"));
        }
        public ProductListItem Product => _product;
        public Guid Id => _product.Id;
        public string ProductNumber => _product.ProductNumber;
        /// <summary>
        /// The unit name is appended in brackets only when there is a choice of units.
        /// </summary>
        public string Name => UiLanguage.Name(_product.NameAr, _product.NameEn) + (HasUnitChoice ? " [" + UiLanguage.Name(_unit.Name, _unit.NameEn) + "]" : "");
        public string Barcode => _unit.Barcode ?? "";
        public decimal Price => _unit.SalePrice;
        DateTime? _expiry;
        public DateTime? Expiry
        {
            get => _expiry;
            // Only the date part is kept.
            set { _expiry = value?.Date; PropertyChanged?.Invoke(this, new(nameof(Expiry))); }
        }
        /// <summary>
        /// Always a two-digit day and month and a four-digit year, whatever the current culture.
        /// </summary>
        public string? ExpiryText => _expiry?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        int copies = 1;
        public int Copies
        {
            get => copies;
            // Values outside 0 to 10,000 throw. The copies cell binds with ValidatesOnExceptions,
            // so the grid keeps the edit invalid and CommitEdit fails until it is corrected. Zero
            // keeps the row but prints nothing.
            set { if (value is < 0 or > 10_000) throw new ArgumentException(T("العدد من صفر إلى 10000.", "Copies must be 0 to 10,000.")); copies = value; PropertyChanged?.Invoke(this, new(nameof(Copies))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
