/*
 * Lets the user manage the list of receipt printer routes, one Entry per route pairing an embedded
 * RouteEditor with a summary card button. LoadAsync reads local print queues, categories and
 * designs, may move old printer customisations into the design store once, then builds the
 * entries. Disabled, unnamed kitchen or extra routes with no printer or address are held aside in
 * _unusedDefaults instead of shown; AddNew reuses them and SaveAsync writes them back. Every edit
 * raises Changed, and HasChanges compares a JSON snapshot of all editors with the baseline taken
 * after the last load or save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;
using System.Threading.Tasks;

namespace SELVOBEX.POS.Desktop;

sealed class PrinterRoutesPanel : DockPanel
{
    private readonly IApplicationSettingsService _settings;
    /// <summary>
    /// Visible entries in card order; each entry's card lives in _cards, so both lists are always
    /// added to and removed from together.
    /// </summary>
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Hidden routes from settings; they count toward the 32-printer cap and are appended after the
    /// visible routes on save, so they survive a save.
    /// </summary>
    private readonly List<PrinterRoute> _unusedDefaults = [];
    private readonly WrapPanel _cards = new();
    private readonly WrapPanel _actions = new() { Margin = new Thickness(0, 0, 0, 5) };
    /// <summary>
    /// Stays disabled until LoadAsync finishes, so no printer can be added before queues and
    /// categories are known.
    /// </summary>
    private readonly Button _add = new() { Name = "AddPrinterButton", IsEnabled = false };
    /// <summary>
    /// Select shows this button only when a non-cashier entry is selected.
    /// </summary>
    private readonly Button _remove = new() { Name = "RemovePrinterButton", Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Stretch };
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ContentControl _editorHost = new();
    /// <summary>
    /// Full names of local print queues; LoadAsync reassigns it only when the print server answers,
    /// so a failure keeps the previous list.
    /// </summary>
    private List<string> _queues = [];
    private IReadOnlyList<LookupItem> _categories = [];
    /// <summary>
    /// JSON snapshot of all editor values after the last load or successful save.
    /// </summary>
    private string _baseline = "";
    private Entry? _selected;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);
    internal TextBlock Status { get; }
    internal event System.Action? Changed;
    /// <summary>
    /// False during a reload, which makes HasChanges report no changes while entries are being
    /// rebuilt.
    /// </summary>
    internal bool IsReady { get; private set; }
    internal int Count => _entries.Count;

    internal string? InvoiceTemplate => InvoiceRoute()?.Template;

    internal void AddHeaderAction(Button action) => _actions.Children.Add(action);

    /// <summary>
    /// Points the cashier editor at the given design code. Returns false when there is no cashier
    /// entry or the editor rejects the code; only on success does it select that entry, refresh its
    /// card and raise Changed.
    /// </summary>
    internal bool UseForInvoice(string code)
    {
        var invoice = _entries.FirstOrDefault(x => x.Editor.Role == "cashier");
        if (invoice == null || !invoice.Editor.UseTemplate(code))
            return false;
        Select(invoice);
        Describe(invoice);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Tears down every entry, hidden default and the selection before loading again, with IsReady
    /// and the add button off so nothing is added or counted as changed against a half-built list.
    /// </summary>
    internal async Task ReloadAsync()
    {
        IsReady = false;
        _add.IsEnabled = false;
        foreach (var entry in _entries) _cards.Children.Remove(entry.Card);
        _entries.Clear();
        _unusedDefaults.Clear();
        _selected = null;
        _editorHost.Content = null;
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Refreshes each editor's design list and its card text after designs are saved elsewhere,
    /// then raises Changed once for all of them.
    /// </summary>
    internal void DesignsSaved()
    {
        foreach (var entry in _entries)
        {
            entry.Editor.RefreshTemplates();
            Describe(entry);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Builds the layout: a top-docked stack with actions, cards, an explanatory note, the status
    /// line and a title row with the remove button, followed by the editor host, which as the last
    /// child fills the remaining space.
    /// </summary>
    internal PrinterRoutesPanel(IApplicationSettingsService settings)
    {
        _settings = settings;
        Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        _add.Content = T("إضافة طابعة", "Add printer");
        UiStyle.SetIcon(_add, "add");
        _add.ToolTip = T("طابعة الفواتير واحدة دائمًا؛ أضف طابعة مطبخ أو طابعة بيع إضافية.", "There is always one invoice printer; add a kitchen or extra sales printer.");
        var menu = new ContextMenu { PlacementTarget = _add, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (role, ar, en) in new[] { ("kitchen", "طابعة مطبخ / تحضير", "Kitchen / prep printer"), ("extra", "طابعة بيع إضافية", "Extra sales printer") })
        {
            var item = new MenuItem { Header = T(ar, en), Tag = role };
            item.Click += (_, _) => AddNew(role);
            menu.Items.Add(item);
        }
        _add.ContextMenu = menu;
        // A plain click opens the role menu, so a new printer always starts with a role chosen
        // from the menu.
        _add.Click += (_, _) => menu.IsOpen = true;
        _remove.Content = T("إزالة هذه الطابعة", "Remove this printer");
        UiStyle.SetIcon(_remove, "delete");
        _remove.Click += (_, _) => Remove();

        var results = new StackPanel();
        SetDock(results, Dock.Top);
        Children.Add(results);
        _actions.Children.Add(_add);
        results.Children.Add(_actions);
        results.Children.Add(_cards);
        var note = new TextBlock
        {
            Text = T("طابعة الفواتير للمبيعات والمشتريات وإعادة الطباعة. المطبخ والإضافية للبيع الجديد فقط.", "The invoice printer serves sales, purchases and reprints. Kitchen and extra printers print new sales only."),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.7
        };
        note.SetResourceReference(TextBlock.FontSizeProperty, "Dashboard.CaptionSize");
        results.Children.Add(note);
        results.Children.Add(Status);
        var header = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
        SetDock(_remove, Dock.Right);
        header.Children.Add(_remove);
        header.Children.Add(_title);
        _title.FontSize = 13.5;
        results.Children.Add(header);
        Children.Add(_editorHost);
    }

    /// <summary>
    /// Must finish before the panel is usable, since it sets the baseline and then enables adding
    /// and IsReady.
    /// </summary>
    internal async Task LoadAsync()
    {
        try
        {
            using var server = new LocalPrintServer();
            _queues = server.GetPrintQueues().Select(x => x.FullName).ToList();
        }
        catch (PrintSystemException) { }
        var categories = await AppServices.Get<ILookupService>().GetCategoriesAsync();
        _categories = categories;
        await ReceiptDesigns.RefreshAsync(_settings);
        // On a remote terminal the design sent by the primary is applied first; the status names
        // it from saved designs, then built-in template labels, and otherwise shows the raw code.
        if (CentralClientRuntime.IsRemote)
        {
            var sent = await TerminalDesigns.ApplyAsync(_settings);
            if (sent != null)
            {
                Status.Foreground = ThemeBrushes.Success;
                Status.Text = T("طُبق نموذج الفواتير الذي أرسله الجهاز الرئيسي: ", "The invoice design sent by the primary is applied: ") +
                              (ReceiptDesigns.Find(sent)?.Name ?? ReceiptTemplates.All.FirstOrDefault(x => x.Code == sent)?.Label ?? sent);
            }
        }
        var routes = await PrinterRoutes.LoadAsync(_settings);
        var current = AppServices.Get<ICurrentUser>();
        // Remote terminals get no user id, so the migration below never runs on them.
        var userId = CentralClientRuntime.IsRemote ? null : current.UserId;
        // The migration runs at most once: it needs a local user with settings.manage and an unset
        // flag. The flag is written even when nothing moved, but not after an exception, so a
        // failed migration is retried on the next load.
        if (userId.HasValue && current.HasPermission("settings.manage") &&
            await _settings.GetAsync("Print.PrinterDesignsMigrated") != "true")
        {
            try
            {
                // A non-null result carries the changed routes and designs; designs are stored
                // before the routes that refer to them, and the migrated routes replace the loaded
                // ones.
                var moved = ReceiptDesigns.MigratePrinters(routes, ReceiptDesigns.Current);
                if (moved is { } transfer)
                {
                    await ReceiptDesigns.SaveAsync(_settings, transfer.Item2, userId.Value);
                    await _settings.SetAsync("Print.Routes", JsonSerializer.Serialize(transfer.Item1), userId.Value);
                    routes = transfer.Item1;
                    Status.Foreground = ThemeBrushes.Success;
                    Status.Text = T("نُقل تخصيص الطابعات إلى محرر النماذج دون تغيير المطبوع. عدّل الشكل من «محرر النماذج».",
                        "Printer customization moved to the design editor without changing the printout. Edit it in the Design editor.");
                }
                await _settings.SetAsync("Print.PrinterDesignsMigrated", "true", userId.Value);
            }
            catch (System.Exception ex)
            {
                // Re-reads designs from settings so the in-memory list matches what was actually
                // stored after the failure.
                await ReceiptDesigns.RefreshAsync(_settings);
                Status.Foreground = ThemeBrushes.Error;
                Status.Text = T("تعذر نقل تخصيص الطابعات إلى محرر النماذج: ", "Could not move printer customization to the design editor: ") + ex.Message;
            }
        }
        // Hidden defaults skip Add, so they get no card or editor.
        foreach (var route in routes)
            if (IsUnusedDefault(route)) _unusedDefaults.Add(route);
            else Add(route);
        // Prefers the cashier entry; with no routes at all the selection is null and the editor
        // area stays empty.
        Select(_entries.FirstOrDefault(x => x.Editor.Role == "cashier") ?? _entries.FirstOrDefault());
        // Taken only after every entry exists, so the freshly loaded state reads as unchanged.
        _baseline = Snapshot();
        _add.IsEnabled = true;
        IsReady = true;
    }

    internal PrinterRoute? SelectedRoute() => _selected?.Editor.Value(false);
    internal string SelectedName => _selected == null ? "" : DisplayName(_selected);

    internal PrinterRoute? InvoiceRoute() => _entries.FirstOrDefault(x => x.Editor.Role == "cashier")?.Editor.Value(false);

    internal bool HasChanges => IsReady && Snapshot() != _baseline;

    /// <summary>
    /// Throws ArgumentException on invalid input. An editor error selects the offending entry and
    /// prefixes its display name; then the totals are checked, e.g. 31 visible plus 2 hidden routes
    /// is 33 and is refused, as is a list with zero or two cashier routes. The baseline moves only
    /// after the settings write succeeds.
    /// </summary>
    internal async Task SaveAsync(System.Guid userId)
    {
        var routes = new List<PrinterRoute>();
        foreach (var entry in _entries)
        {
            try { routes.Add(entry.Editor.Value(true)); }
            catch (System.ArgumentException ex)
            {
                Select(entry);
                throw new System.ArgumentException(DisplayName(entry) + ": " + ex.Message, ex);
            }
        }
        if (routes.Count + _unusedDefaults.Count > 32 || routes.Count(x => x.Role == "cashier") != 1)
            throw new System.ArgumentException(T("يلزم مسار فواتير واحد وحد أقصى32طابعة", "One invoice route is required; maximum 32 printers"));
        await _settings.SetAsync("Print.Routes", JsonSerializer.Serialize(routes.Concat(_unusedDefaults)), userId);
        _baseline = Snapshot();
    }

    /// <summary>
    /// A4 designs force A4 paper whatever the route says; the layout is decoded against the
    /// normalised template and the kitchen flag follows the route's role.
    /// </summary>
    internal static async Task<System.Windows.Documents.FlowDocument> SampleAsync(IApplicationSettingsService settings, PrinterRoute route, ReceiptPrintOptions options)
    {
        options = options with
        {
            PaperSize = ReceiptDesigns.IsA4(route.Template) ? "A4" : route.Paper,
            Template = route.Template
        };
        var layout = ReceiptLayoutSettings.Decode(route.Layout, AndroidReceipt.Normalize(route.Template));
        return ReceiptPrinter.Create(await ReceiptPreview.FromSettingsAsync(settings, options), options, route.Language, route.Role == "kitchen", layout);
    }

    /// <summary>
    /// A failing editor yields "invalid: " plus its message, which normally differs from the
    /// baseline, so an invalid form counts as a change.
    /// </summary>
    private string Snapshot()
    {
        try { return JsonSerializer.Serialize(_entries.Select(x => x.Editor.Value(false))); }
        catch (System.Exception ex) { return "invalid: " + ex.Message; }
    }

    /// <summary>
    /// Each editor shares the panel's queue list, categories and Status block; it is embedded
    /// before being shown in the editor host.
    /// </summary>
    private void Add(PrinterRoute route)
    {
        var editor = new PrinterRoutesWindow.RouteEditor(route, _queues, _categories, Status);
        editor.Embed();
        var card = new Button { Width = 195, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 6, 5), HorizontalContentAlignment = HorizontalAlignment.Right, VerticalContentAlignment = VerticalAlignment.Top };
        var entry = new Entry(editor, card);
        _entries.Add(entry);
        _cards.Children.Add(card);
        card.Click += (_, _) => Select(entry);
        // Routed handlers on the editor catch text, check and selection changes from any nested
        // control, so every field edit refreshes the card.
        editor.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Edited(entry)));
        editor.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => Edited(entry)));
        editor.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => Edited(entry)));
        // Selection changes raised by a TabControl are ignored because switching tabs does not
        // change the route.
        editor.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, e) => { if (e.OriginalSource is not TabControl) Edited(entry); }));
        Describe(entry);
    }

    /// <summary>
    /// The cap is waived when a hidden default of that role exists, since reusing it does not grow
    /// the total. Example: 30 entries and 2 hidden kitchen routes make 32; adding a kitchen printer
    /// reuses one, adding an extra printer is refused.
    /// </summary>
    private void AddNew(string role)
    {
        if (_entries.Count + _unusedDefaults.Count >= 32 && !_unusedDefaults.Any(x => x.Role == role))
        {
            Status.Foreground = ThemeBrushes.Error;
            Status.Text = T("الحد 32 طابعة", "Maximum 32 printers");
            return;
        }
        // Numbers by role, e.g. two existing kitchen entries give the name "Prep 3".
        var number = _entries.Count(x => x.Editor.Role == role) + 1;
        var name = T(role == "kitchen" ? "تحضير " : "إضافية ", role == "kitchen" ? "Prep " : "Extra ") + number;
        var saved = _unusedDefaults.FirstOrDefault(x => x.Role == role);
        if (saved != null)
        {
            _unusedDefaults.Remove(saved);
            // The reused route keeps its id, or gets a new 32-hex-digit id if blank, and takes the
            // generated name so it no longer matches IsUnusedDefault.
            Add(saved with { Id = string.IsNullOrWhiteSpace(saved.Id) ? System.Guid.NewGuid().ToString("N") : saved.Id, Name = name });
        }
        else
        {
            // Fresh route using kitchen's KitchenBilingual template or CLASSIC otherwise, a new id
            // and the generated name.
            Add(new PrinterRoute(role, "", "ar", "80mm", role == "kitchen" ? "KitchenBilingual" : "CLASSIC",
                false, 1, [], "windows", "", 9100, "GENERIC", "DEFAULT", false, 0,
                "{}", System.Guid.NewGuid().ToString("N"), name));
        }
        // Add appends, so the last entry is the one just created.
        var entry = _entries[^1];
        Select(entry);
    }

    /// <summary>
    /// Only kitchen or extra routes that are disabled and have no name, queue or network address
    /// count as hidden defaults; invoice routes never do.
    /// </summary>
    private static bool IsUnusedDefault(PrinterRoute route) =>
        route.Role is "kitchen" or "extra" && !route.Enabled &&
        string.IsNullOrWhiteSpace(route.Name) && string.IsNullOrWhiteSpace(route.Printer) && string.IsNullOrWhiteSpace(route.Address);

    /// <summary>
    /// The cashier entry can never be removed. After confirmation the entry is dropped from the
    /// panel only; settings change on the next save, and the removed route is not kept as a hidden
    /// default.
    /// </summary>
    private void Remove()
    {
        var entry = _selected;
        if (entry == null || entry.Editor.Role == "cashier")
            return;
        var text = T("إزالة «" + DisplayName(entry) + "» من البرنامج؟ لا تُحذف من Windows، ولا يتغير شيء قبل الحفظ.",
                     "Remove «" + DisplayName(entry) + "» from the application? It stays in Windows, and nothing changes until you save.");
        var owner = Window.GetWindow(this);
        // Uses the owning window as dialog owner when the panel is hosted in one.
        if ((owner == null ? MessageBox.Show(text, T("الطابعات", "Printers"), MessageBoxButton.YesNo)
                          : MessageBox.Show(owner, text, T("الطابعات", "Printers"), MessageBoxButton.YesNo)) != MessageBoxResult.Yes)
            return;
        _entries.Remove(entry);
        _cards.Children.Remove(entry.Card);
        Select(_entries.FirstOrDefault(x => x.Editor.Role == "cashier") ?? _entries.FirstOrDefault());
    }

    /// <summary>
    /// Accepts null to clear the selection. The selected card uses resource references so theme
    /// changes restyle it; the others are cleared back to their style values.
    /// </summary>
    private void Select(Entry? entry)
    {
        _selected = entry;
        foreach (var item in _entries)
        {
            var selected = ReferenceEquals(item, entry);
            item.Card.BorderThickness = new Thickness(selected ? 2 : 1);
            if (selected)
            {
                item.Card.SetResourceReference(Control.BorderBrushProperty, "PrimaryBrush");
                item.Card.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
            }
            else
            {
                item.Card.ClearValue(Control.BorderBrushProperty);
                item.Card.ClearValue(Control.BackgroundProperty);
            }
        }
        _editorHost.Content = entry?.Editor;
        _remove.Visibility = entry != null && entry.Editor.Role != "cashier" ? Visibility.Visible : Visibility.Collapsed;
        _title.Text = entry == null ? "" : T("إعدادات: ", "Settings: ") + DisplayName(entry);
        Changed?.Invoke();
    }

    /// <summary>
    /// Besides redrawing the card, keeps the title in step when the edited entry is the one shown.
    /// </summary>
    private void Edited(Entry entry)
    {
        Describe(entry);
        if (ReferenceEquals(entry, _selected))
            _title.Text = T("إعدادات: ", "Settings: ") + DisplayName(entry);
        Changed?.Invoke();
    }

    /// <summary>
    /// If the editor's current value throws ArgumentException, the card keeps its previous content.
    /// Network routes show address:port, others the queue name.
    /// </summary>
    private void Describe(Entry entry)
    {
        PrinterRoute route;
        try { route = entry.Editor.Value(false); }
        catch (System.ArgumentException) { return; }
        var destination = route.Connection == "network" ? route.Address + ":" + route.Port : route.Printer;
        // Design name comes from saved designs, then template labels by exact code, then by
        // normalised code, then a generic kitchen label for codes starting with Kitchen, else the
        // raw code.
        var design = ReceiptDesigns.Find(route.Template)?.Name ?? ReceiptTemplates.All.FirstOrDefault(x => x.Code == route.Template)?.Label ??
                    ReceiptTemplates.All.FirstOrDefault(x => x.Code == AndroidReceipt.Normalize(route.Template))?.Label ??
                    (route.Template.StartsWith("Kitchen", System.StringComparison.Ordinal) ? T("نموذج المطبخ", "Kitchen template") : route.Template);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = DisplayName(entry, route), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        Add(string.IsNullOrWhiteSpace(destination) ? T("لم تُحدد الطابعة", "No printer selected") : destination);
        // Paper text is localised, e.g. "80mm" becomes "80 mm" in English.
        Add((route.Paper == "A4" ? "A4" : route.Paper.Replace("mm", T(" ملم", " mm"), System.StringComparison.Ordinal)) + " · " + design);
        // A saved design's language overrides the route's own language setting.
        var language = ReceiptDesigns.Find(route.Template)?.Language ?? route.Language;
        Add(T("لغة الطباعة: ", "Print language: ") + (language == "en" ? T("إنجليزي", "English") : language == "both" ? T("عربي وإنجليزي", "Arabic and English") : T("عربي", "Arabic")));
        var state = Add(RoleName(route.Role) + " · " + (route.Enabled ? "● " + T("مفعلة", "Enabled") : "○ " + T("متوقفة", "Disabled")));
        // The state line is drawn at full opacity, unlike the other detail lines, and green only
        // when enabled.
        state.Opacity = 1;
        state.Foreground = route.Enabled ? ThemeBrushes.Success : Brushes.Gray;
        entry.Card.Content = stack;
        // The tooltip repeats every card line, since each line is trimmed to the card width.
        entry.Card.ToolTip = string.Join(System.Environment.NewLine, stack.Children.OfType<TextBlock>().Select(x => x.Text));
        AutomationProperties.SetName(entry.Card, DisplayName(entry, route));

        // Local helper that appends a caption-sized detail line to this card's stack.
        TextBlock Add(string text)
        {
            var item = new TextBlock { Text = text, Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
            item.SetResourceReference(TextBlock.FontSizeProperty, "Dashboard.CaptionSize");
            stack.Children.Add(item);
            return item;
        }
    }

    private static string RoleName(string role) => role switch
    {
        "cashier" => T("طابعة الفواتير", "Invoice printer"),
        "kitchen" => T("مطبخ / تحضير", "Kitchen / prep"),
        _ => T("بيع إضافية", "Extra sales")
    };

    /// <summary>
    /// Falls back to the role name when the editor's value cannot be read.
    /// </summary>
    private static string DisplayName(Entry entry)
    {
        try { return DisplayName(entry, entry.Editor.Value(false)); }
        catch (System.ArgumentException) { return RoleName(entry.Editor.Role); }
    }

    private static string DisplayName(Entry entry, PrinterRoute route)
        => string.IsNullOrWhiteSpace(route.Name) ? RoleName(entry.Editor.Role) : route.Name;

    /// <summary>
    /// Pairs one route editor with its card so clicks, edits and removal act on both.
    /// </summary>
    sealed class Entry(PrinterRoutesWindow.RouteEditor editor, Button card)
    {
        internal PrinterRoutesWindow.RouteEditor Editor { get; } = editor;
        internal Button Card { get; } = card;
    }
}
