/*
 * The designer window's frame and state: the constructor lays out the action bar, the list of
 * designs, the free-layout canvas and the two side panels, wires the canvas events and loads the
 * saved designs. The design shown is the list's selection (Current); every edit replaces that
 * entry in _designs through Update and redraws. Saved and RoutesChanged tell the caller what was
 * persisted while the window was open.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class ReceiptDesignerWindow
{
    private readonly IApplicationSettingsService _settings;
    private readonly ICurrentUser _user;
    /// <summary>Design id, "DESIGN:" code or ready-template code to open first.</summary>
    private readonly string? selectedDesign;
    private readonly List<ReceiptDesign> _designs = [];
    private readonly ListBox _list = new() { Name = "DesignList", MinWidth = 190 };
    private readonly StackPanel _editor = new();
    private readonly StackPanel _sourceEditor = new();
    private readonly ReceiptFreeCanvas _freeCanvas = new();
    private readonly TextBlock _empty = new() { TextWrapping = TextWrapping.Wrap, Opacity = .7, Margin = new Thickness(20), Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ComboBox _designLanguage;
    private readonly Dictionary<string, bool> _expanded = [];
    private List<ReceiptFreeElement> _clipboard = [];
    private ReceiptPrintOptions? _options;
    private bool _loading;
    /// <summary>Sample kind picked for the preview; empty follows the design's own kind.</summary>
    private string _sample = "";
    private ReceiptFreeSource.Page? _sourceCache;
    private string? _sourceCacheKey;
    /// <summary>Panel the element tools write into; it is the side editor.</summary>
    private readonly StackPanel? _panel;
    private readonly WrapPanel actions = new() { Margin = new Thickness(0, 0, 0, 6) };
    private readonly Button more = new() { Name = "DesignMoreButton" };
    // Field picker of the toolbox variant that lists fields by group.
    private readonly TextBox search = new() { Name = "FieldSearchBox" };
    private readonly ListBox picker = new() { Name = "FieldPickerList", MaxHeight = 230 };
    private readonly ComboBox band = new() { Name = "FieldBandBox" };
    private readonly WrapPanel tools = new();

    /// <summary>True once the design list was saved.</summary>
    internal bool Saved { get; private set; }
    /// <summary>True once a design was assigned to a printer route or a document key.</summary>
    internal bool RoutesChanged { get; private set; }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>The design selected in the list, or null with an empty list.</summary>
    private ReceiptDesign? Current => _list.SelectedIndex >= 0 && _list.SelectedIndex < _designs.Count ? _designs[_list.SelectedIndex] : null;
    private ReceiptDesign _design => Current!;

    internal ReceiptDesignerWindow(IApplicationSettingsService settings, ICurrentUser user, string? designId = null)
    {
        _settings = settings;
        _user = user;
        selectedDesign = designId;
        _panel = _editor;
        Title = T("محرر نماذج الطباعة", "Print design editor");
        Width = 1320; Height = 860; MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _designLanguage = Choice([("ar", T("عربي", "Arabic")), ("en", T("إنجليزي", "English")), ("both", T("عربي وإنجليزي", "Arabic and English"))], "ar", LanguageChanged);
        _designLanguage.Name = "DesignLanguageBox";
        _empty.Text = T("لا توجد نماذج بعد.", "No designs yet.");

        AddDesignAction("NewA4DesignButton", "نموذج A4 جديد", "New A4 design", "add", async (_, _) => await CreateNamedAsync(FromTemplate("FREE_A4"), T("تصميم A4", "A4 design")));
        AddDesignAction("NewThermalDesignButton", "نموذج حراري جديد", "New thermal design", "add", async (_, _) => await CreateNamedAsync(FromTemplate("FREE_THERMAL"), T("تصميم حراري", "Thermal design")));
        AddDesignAction("DesignGalleryButton", "من قالب جاهز", "From a template", "copy", Gallery_Click);
        AddDesignAction("DuplicateDesignButton", "نسخ النموذج", "Duplicate", "copy", Duplicate_Click);
        AddDesignAction("PreviewDesignButton", "معاينة", "Preview", "print", FreePreview_Click);
        AddDesignAction("SaveDesignsButton", "حفظ النماذج", "Save designs", "save", async (_, _) => await SaveAsync());
        more.Content = T("المزيد…", "More…");
        more.Margin = new Thickness(0, 0, 4, 4);
        more.Click += ApplyAction_Click;
        actions.Children.Add(more);

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        var left = new DockPanel { Width = 210, Margin = new Thickness(0, 0, 10, 0) };
        DockPanel.SetDock(left, Dock.Left);
        var language = Field(T("لغة النموذج", "Design language"), _designLanguage);
        DockPanel.SetDock(language, Dock.Bottom);
        left.Children.Add(language);
        left.Children.Add(_list);
        root.Children.Add(left);
        var side = new ScrollViewer { Width = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _editor, Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);
        var sources = new ScrollViewer { Width = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _sourceEditor, Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(sources, Dock.Right);
        root.Children.Add(sources);
        var center = new Grid();
        center.Children.Add(_freeCanvas);
        center.Children.Add(_empty);
        root.Children.Add(center);
        Content = root;

        _list.SelectionChanged += async (_, _) =>
        {
            if (_loading) return;
            _freeCanvas.Reset();
            Render();
            await EnsureFreeAsync();
        };
        _freeCanvas.Selected += _ => { if (!_loading) RenderEditor(); };
        _freeCanvas.Changed += MoveElements;
        _freeCanvas.DeleteRequested += RemoveElement;
        _freeCanvas.Command += command =>
        {
            switch (command)
            {
                case "COPY": CopySelection(); break;
                case "PASTE": Paste(); break;
                case "DUPLICATE": CopySelection(); Paste(); break;
            }
        };
        Loaded += (_, _) => LoadDesignsAsync();
    }

    /// <summary>
    /// Replaces the current design with change's copy. rebuild drops the cached sample render so
    /// the page is generated again; renderEditor rebuilds the side panels too, otherwise only the
    /// canvas and the list caption follow.
    /// </summary>
    private void Update(Func<ReceiptDesign, ReceiptDesign> change, bool rebuild = true, bool renderEditor = true)
    {
        var index = _list.SelectedIndex;
        if (_loading || index < 0 || index >= _designs.Count) return;
        _designs[index] = change(_designs[index]);
        if (_list.Items[index] is ListBoxItem item) item.Content = ReceiptDesigns.Caption(_designs[index]);
        if (rebuild) (_sourceCache, _sourceCacheKey) = (null, null);
        // While the user types in a box of the side panels, rebuilding them would take the box
        // away under the caret, so only the page is redrawn then.
        if (renderEditor && !TypingInPanels()) Render();
        else _ = ShowFreeAsync();
    }

    private bool TypingInPanels()
        => Keyboard.FocusedElement is TextBox box && (_editor.IsAncestorOf(box) || _sourceEditor.IsAncestorOf(box));

    /// <summary>Edits of the item-table card keep the side panel as it is.</summary>
    private void Change(Func<ReceiptDesign, ReceiptDesign> change) => Update(change, false, renderEditor: false);

    /// <summary>
    /// Changes the single selected element. rebuild regenerates the sample render, for edits that
    /// change what the element prints; the side panel stays, so typing keeps its focus.
    /// </summary>
    private void ApplySelected(Func<ReceiptFreeElement, ReceiptFreeElement> change, bool rebuild = true)
    {
        if (_freeCanvas.SelectedId is not { } id || id == "ITEMS") return;
        SetElement(id, change, rebuild);
    }

    /// <summary>Redraws only the side panels, keeping the canvas and its selection.</summary>
    private void RenderEditor()
    {
        if (Current is not { Mode: "FREE" } design) return;
        _loading = true;
        try
        {
            _editor.Children.Clear();
            _sourceEditor.Children.Clear();
            FreeEditor(design);
        }
        finally { _loading = false; }
    }

    private void NameChange(string name) => Update(d => d with { Name = name }, false, false);

    private void KindChange(string kind) => DocumentKindChanged(kind);

    private void Fail(string message)
    {
        _status.Foreground = ThemeBrushes.Error;
        _status.Text = message;
    }

    /// <summary>
    /// Adds " 2", " 3" … until no design in the list carries the name, ignoring case.
    /// </summary>
    private string UniqueName(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? T("نموذج", "Design") : name.Trim();
        var candidate = name;
        for (var n = 2; ReceiptDesignNaming.Taken(_designs, candidate); n++) candidate = name + " " + n;
        return candidate;
    }

    private void AddDesign(ReceiptDesign design)
    {
        _designs.Add(design);
        RefreshList(_designs.Count - 1);
    }

    /// <summary>
    /// Refills the list from _designs and selects index, or the first design when index is out
    /// of range, then shows it.
    /// </summary>
    private void RefreshList(int index)
    {
        _loading = true;
        try
        {
            _list.Items.Clear();
            foreach (var design in _designs) _list.Items.Add(new ListBoxItem { Content = ReceiptDesigns.Caption(design) });
            _list.SelectedIndex = _designs.Count == 0 ? -1 : Math.Clamp(index, 0, _designs.Count - 1);
        }
        finally { _loading = false; }
        _freeCanvas.Reset();
        Render();
        _ = EnsureFreeAsync();
    }

    /// <summary>
    /// A flow design opens in the free editor as a converted copy that keeps the flow design as
    /// its source, so the original can be restored.
    /// </summary>
    private async Task EnsureFreeAsync()
    {
        if (Current is not { } design || design.Mode == "FREE") return;
        var index = _list.SelectedIndex;
        try
        {
            _options ??= await ReceiptPrintOptions.LoadAsync(_settings, false);
            var free = ReceiptFreeSource.Open(design, _options);
            if (index < _designs.Count && ReferenceEquals(_designs[index], design))
            {
                _designs[index] = free;
                if (_list.SelectedIndex == index) Render();
            }
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>Removes every listed element the rules allow; required fields are kept.</summary>
    private void RemoveFreeElements(IEnumerable<string> selected)
    {
        var ids = selected.ToHashSet();
        if (Current is not { Free: { } layout } design) return;
        var removable = layout.Elements.Where(x => ids.Contains(x.Id) && Removable(design, x)).Select(x => x.Id).ToHashSet();
        if (removable.Count < ids.Count)
            Fail(T("بعض العناصر إلزامية للفاتورة الضريبية فلم تُحذف.", "Some elements are required on a tax invoice and were kept."));
        if (removable.Count == 0) return;
        _freeCanvas.Reset();
        Update(d => d with { Free = d.Free! with { Elements = d.Free.Elements.Where(x => !removable.Contains(x.Id)).ToList() } }, rebuild: true);
    }

    /// <summary>
    /// Saves the designs, then binds the current one: index points at a printer route whose
    /// template becomes this design; otherwise key names the document setting to write.
    /// </summary>
    private async Task<bool> AssignAsync(int index, string? key)
    {
        if (Current is not { } design || !await SaveAsync()) return false;
        if (_user.UserId is not { } userId) return false;
        try
        {
            var code = ReceiptDesigns.Code(design);
            if (index >= 0)
            {
                var routes = await PrinterRoutes.LoadAsync(_settings);
                if (index >= routes.Count) throw new ArgumentException(T("الطابعة غير موجودة", "The printer no longer exists"));
                if (design.DocumentKind != "SALE")
                    throw new ArgumentException(T("الطابعات تطبع فواتير المبيعات فقط", "Printers print sales invoices only"));
                routes[index] = routes[index] with { Template = code, Paper = design.A4 ? "A4" : design.Roll };
                await _settings.SetAsync("Print.Routes", System.Text.Json.JsonSerializer.Serialize(routes), userId);
            }
            else if (key is not null) await _settings.SetAsync(key, code, userId);
            else return false;
            RoutesChanged = true;
            _status.Foreground = ThemeBrushes.Success;
            _status.Text = T("✓ اعتُمد النموذج «", "✓ Design «") + design.Name + T("».", "» is in use.");
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            Fail(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Offers the printer routes for a sales design, or the document setting of its kind.
    /// </summary>
    private async Task AssignMenuAsync(Button button)
    {
        if (Current is not { } design) return;
        var menu = new ContextMenu();
        try
        {
            if (design.DocumentKind == "SALE")
            {
                var routes = await PrinterRoutes.LoadAsync(_settings);
                for (var i = 0; i < routes.Count; i++)
                {
                    var route = routes[i];
                    menu.Items.Add(CheckedMenuEntry(string.IsNullOrWhiteSpace(route.Name) ? route.Role : route.Name,
                        route.Template == ReceiptDesigns.Code(design), AssignRoute(i)));
                }
            }
            else
            {
                var key = design.DocumentKind switch
                {
                    "SALE_RETURN" => "Print.SalesReturnDesign",
                    "PURCHASE" => "Print.PurchaseDesign",
                    _ => "Print.PurchaseReturnDesign",
                };
                menu.Items.Add(CheckedMenuEntry(T("هذا النوع من المستندات", "This document type"),
                    await _settings.GetAsync(key) == ReceiptDesigns.Code(design), AssignKey(key)));
            }
        }
        catch (Exception ex) { Fail(ex.Message); return; }
        if (menu.Items.Count == 0) { Fail(T("لا توجد طابعات", "No printers")); return; }
        OpenMenu(button, menu);
    }

    /// <summary>True when the current free design came from a flow design that can be restored.</summary>
    private bool CanRestoreOriginal => Current is { Mode: "FREE", Free.SourceDesign: not null };

    private async Task RestoreOriginalAsync()
    {
        if (!CanRestoreOriginal || Current is not { } design) return;
        if (MessageBox.Show(this, T("استعادة الشكل الأساسي وإلغاء الترتيب الحر؟", "Restore the original layout and drop the free arrangement?"), Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        try
        {
            _options ??= await ReceiptPrintOptions.LoadAsync(_settings, false);
            _freeCanvas.Reset();
            var original = ReceiptFreeSource.Open(ReceiptFreeSource.Original(design), _options);
            Update(_ => original with { Id = design.Id, Name = design.Name }, rebuild: true);
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private void ExportDesign_Click(object sender, RoutedEventArgs e) => Export();

    private void ImportDesign_Click(object sender, RoutedEventArgs e) => Import();

    /// <summary>Item-table column sizes; an empty box clears the size.</summary>
    private TextBox IntegerBox(string name, double? value, Func<ReceiptFreeColumn, double?, ReceiptFreeColumn> apply, string key, string tip)
    {
        var box = new TextBox { Name = name, Text = value?.ToString(CultureInfo.InvariantCulture) ?? "", ToolTip = tip, MinWidth = 48 };
        box.TextChanged += (_, _) =>
        {
            if (_loading) return;
            double? size = null;
            if (box.Text.Trim().Length > 0)
            {
                if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed is < 5 or > 24) return;
                size = parsed;
            }
            Change(d => d with { Free = d.Free! with { Columns = d.Free.Columns.Select(c => c.Key == key ? apply(c, size) : c).ToList() } });
        };
        return box;
    }

    private static IEnumerable<string> WindowsFontNames => InstalledFonts.Value;

    private string ToolBand() => SelectedBand();

    private double ToolWidth(double wanted) => FitWidth(wanted);
}
