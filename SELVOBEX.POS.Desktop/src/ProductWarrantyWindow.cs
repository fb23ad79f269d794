/*
 * Builds a modal WPF dialog where staff choose which warranty templates a product allows and,
 * optionally, one default. Loading fetches every template and the product's current selection from
 * IWarrantyService and rebuilds one Option row per template. Each row gets a Preferred callback so
 * that marking one default clears the others and the "no default" radio button. The Option setters
 * keep a default row always allowed. Saving commits pending grid edits, sends the allowed template
 * ids and at most one default id with the signed-in user's id, and reports the outcome in the
 * status line.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

// Which warranties a product accepts and which one, if any, is its default.
internal sealed class ProductWarrantyWindow : Window
{
    private readonly Guid _productId;
    /// <summary>
    /// Bound to the grid and cleared and refilled on every load, so Option objects never outlive a
    /// reload.
    /// </summary>
    private readonly ObservableCollection<Option> _options = new();
    private readonly DataGrid _rows = new()
    {
        Name = "ProductWarrantyRows", AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
        IsReadOnly = false, SelectionMode = DataGridSelectionMode.Single, MinRowHeight = 34,
    };
    /// <summary>
    /// Checking this clears IsDefault on every row. It is unchecked again whenever a row becomes
    /// the default through Preferred.
    /// </summary>
    private readonly RadioButton _none = new() { Name = "ProductWarrantyNoDefault", Content = T("بلا ضمان افتراضي", "No default warranty"), GroupName = "WarrantyDefault", Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _status = new() { Name = "ProductWarrantyStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    // Screen labels dispatch on the active UI language.
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Exposes the live rows read-only, in grid order.
    /// </summary>
    internal IReadOnlyList<Option> Options => _options;

    internal ProductWarrantyWindow(Guid productId, string productName)
    {
        _productId = productId;
        Title = T("الضمان — ", "Warranty — ") + productName;
        // Prefers 860 wide but shrinks to the work area minus 24 on small screens. MinWidth is
        // capped the same way, so it never exceeds the screen.
        Width = Math.Min(860, SystemParameters.WorkArea.Width - 24);
        Height = 500; MinWidth = Math.Min(620, SystemParameters.WorkArea.Width); MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var help = new TextBlock { Text = T("اختر الضمانات المسموحة لهذا الصنف وحدد الافتراضي.", "Tick the warranties allowed for this item and mark the default."), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(help, Dock.Top); root.Children.Add(help);

        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var save = new System.Windows.Controls.Button { Name = "ProductWarrantySave", Content = T("حفظ", "Save"), MinWidth = 100, Margin = new Thickness(0, 0, 8, 0), Foreground = Brushes.White }; save.SetResourceReference(BackgroundProperty, "PrimaryBrush"); UiStyle.SetIcon(save, "save");
        // Shown only when WarrantyText.CanManageTemplates approves the current user; otherwise
        // collapsed.
        var templates = new System.Windows.Controls.Button { Name = "ProductWarrantyTemplates", Content = T("قوالب الضمان", "Warranty templates"), MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Visibility = WarrantyText.CanManageTemplates(AppServices.Get<ICurrentUser>()) ? Visibility.Visible : Visibility.Collapsed }; UiStyle.SetIcon(templates, "settings");
        var close = new System.Windows.Controls.Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 100 };
        save.Click += async (_, _) => await SaveAsync();
        close.Click += (_, _) => Close();
        // After the templates dialog closes, the rows are rebuilt from the service. Ticks that
        // were not saved are therefore replaced by the stored selection.
        templates.Click += async (_, _) => { new WarrantyTemplatesWindow { Owner = this }.ShowDialog(); await LoadAsync(); };
        actions.Children.Add(save); actions.Children.Add(templates); actions.Children.Add(close);
        // Both bottom panels are docked before the grid is added, so the grid, as the last child,
        // fills the space left between them and the help text.
        var bottom = new StackPanel { Children = { actions, _status } }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        var gridTools = new StackPanel { Children = { _none } }; DockPanel.SetDock(gridTools, Dock.Bottom); root.Children.Add(gridTools);
        _none.Checked += (_, _) => { foreach (var option in _options) option.IsDefault = false; };

        // Builds the two checkbox columns. TwoWay binding with a PropertyChanged trigger writes
        // each click straight into the Option, so its setter rules run at once instead of waiting
        // for the cell to commit.
        foreach (var (header, path) in new[] { (T("مسموح", "Allowed"), nameof(Option.Allowed)), (T("افتراضي", "Default"), nameof(Option.IsDefault)) })
        {
            var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkFactory.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            checkFactory.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            checkFactory.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            _rows.Columns.Add(new DataGridTemplateColumn { Header = header, CellTemplate = new DataTemplate { VisualTree = checkFactory }, Width = 70 });
        }
        foreach (var (header, path, star) in new[]
        {
            (T("اسم الضمان", "Warranty"), nameof(Option.Label), 2.0), (T("النوع", "Type"), nameof(Option.Kind), 1.0),
            (T("الجهة", "Provider"), nameof(Option.Provider), 1.5), (T("المدة", "Duration"), nameof(Option.Duration), 1.0),
        })
            _rows.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), IsReadOnly = true, Width = new DataGridLength(star, DataGridLengthUnitType.Star), MinWidth = 80 });
        // The text columns are read-only and share the width in star ratios of 2 : 1 : 1.5 : 1.
        _rows.ItemsSource = _options; _rows.SetResourceReference(FontSizeProperty, "Ui.TableSize"); TableAlignment.Center(_rows, "product-warranty-v2");
        root.Children.Add(_rows);
        Loaded += async (_, _) => await LoadAsync();
    }

    internal async Task LoadAsync()
    {
        try
        {
            var service = AppServices.Get<IWarrantyService>();
            // Both service calls finish before the collection is touched. If either throws, the
            // previous rows stay on screen and only the status shows the error.
            var templates = await service.TemplatesAsync(false);
            var selected = await service.OptionsAsync(_productId);
            _options.Clear(); _none.IsChecked = false;
            foreach (var template in templates)
            {
                // Preferred is attached only after these initial flags are set. Loading the stored
                // default therefore does not run the clearing of other rows.
                var option = new Option(template)
                {
                    Allowed = selected.Any(item => item.Template.Id == template.Id),
                    IsDefault = selected.Any(item => item.Template.Id == template.Id && item.IsDefault),
                };
                _options.Add(option);
                // When a row becomes default, this unchecks the radio and clears IsDefault on
                // every other row. For example, if A is the default and the user ticks Default on
                // B, B.IsDefault becomes true, then B.Allowed becomes true, then Preferred(B) sets
                // A.IsDefault to false.
                option.Preferred = selected => { _none.IsChecked = false; foreach (var item in _options.Where(item => !ReferenceEquals(item, selected))) item.IsDefault = false; };
            }
            // The radio ends up checked exactly when no row is a default. Its Checked handler then
            // finds nothing to clear.
            _none.IsChecked = !_options.Any(option => option.IsDefault);
            // An empty template list is reported in the error colour, since nothing can be chosen.
            if (_options.Count == 0) Status(T("لا توجد قوالب ضمان؛ أنشئها من «قوالب الضمان».", "There are no warranty templates; create them from «Warranty templates»."), true);
            else Status(T("حدد المسموح للصنف، ثم اختر ضمانًا افتراضيًا واحدًا أو اتركه بلا افتراضي.", "Allow warranties for this item, then choose one default or leave it without a default."), false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Status(UiLanguage.Pick(ex.Message), true); }
    }

    internal async Task<bool> SaveAsync()
    {
        // Without a signed-in user id, this returns false at once, with no save and no status
        // message.
        if (AppServices.Get<ICurrentUser>().UserId is not { } actor) return false;
        try
        {
            // Commits the cell first and then the row, so a checkbox still in edit mode reaches
            // its Option before the flags are read.
            _rows.CommitEdit(DataGridEditingUnit.Cell, true); _rows.CommitEdit(DataGridEditingUnit.Row, true);
            // Default rows are counted as allowed even if Allowed were false. For example, A
            // allowed and B default gives [A, B] with defaultId B.
            var allowed = _options.Where(option => option.Allowed || option.IsDefault).Select(option => option.Template.Id).ToList();
            // Takes the first default row, or null when the radio "no default" is in effect.
            var defaultId = _options.FirstOrDefault(option => option.IsDefault)?.Template.Id;
            await AppServices.Get<IWarrantyService>().SetOptionsAsync(_productId, allowed, defaultId, actor);
            // An empty allowed list is reported as "no warranty". Otherwise the count and the
            // short text of the default template are shown.
            Status(allowed.Count == 0
                ? T("الصنف بلا ضمان.", "The item has no warranty.")
                : T($"حُفظ: {allowed.Count} مسموح، والافتراضي {(_options.FirstOrDefault(option => option.IsDefault) is { } d ? WarrantyText.Short(d.Template) : "لا يوجد")}.",
                    $"Saved: {allowed.Count} allowed, default {(_options.FirstOrDefault(option => option.IsDefault) is { } e ? WarrantyText.Short(e.Template) : "none")}."), false);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Status(UiLanguage.Pick(ex.Message), true); return false; }
    }

    /// <summary>
    /// One status line serves both outcomes; only the brush tells error from success.
    /// </summary>
    private void Status(string text, bool error) { _status.Text = text; _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success; }

    /// <summary>
    /// One grid row per template. It keeps the rule that a default row is always allowed, and that
    /// un-allowing a row drops its default.
    /// </summary>
    internal sealed class Option(WarrantyTemplateView template) : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _allowed;
        private bool _default;
        internal Action<Option>? Preferred;

        public WarrantyTemplateView Template { get; } = template;

        public bool Allowed
        {
            get => _allowed;
            // Clearing Allowed also clears IsDefault before Allowed's own change notification is
            // raised.
            set { if (_allowed == value) return; _allowed = value; if (!value) IsDefault = false; Changed(nameof(Allowed)); }
        }

        public bool IsDefault
        {
            get => _default;
            // Setting true forces Allowed on and then lets Preferred clear the other rows before
            // this row notifies. The equality guards at the top of both setters stop Allowed and
            // IsDefault from calling each other endlessly.
            set { if (_default == value) return; _default = value; if (value) { Allowed = true; Preferred?.Invoke(this); } Changed(nameof(IsDefault)); }
        }

        public string Label => UiLanguage.Name(Template.Name, Template.NameEn);
        public string Kind => WarrantyText.Kind(Template.Kind);
        /// <summary>
        /// A template without a provider shows a dash instead of an empty cell.
        /// </summary>
        public string Provider => Template.Provider ?? "—";
        public string Duration => WarrantyText.Months(Template.Months);
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Changed(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
