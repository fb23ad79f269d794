/*
 * Manages the catalog's categories and units. A switch picks which list is shown; selecting a row
 * loads it into the editor below, and Save sends the editor to ICatalogAdminService (a null id adds
 * a new entry). Category entries carry a sort order and where they are used (sales, purchases or
 * both); unit entries carry a symbol and an optional standard code. Needs categories.manage.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// One editor serves both lists. The Units radio decides what the second text field means, whether
/// the usage box shows, and which service call Save makes.
/// </summary>
public sealed class CatalogWindow : Window
{
    private readonly ICatalogAdminService _catalog;
    private readonly ICurrentUser _user;
    /// <summary>
    /// Categories is checked in its initializer, before any handler is attached, so no load starts
    /// here; the first load comes from Loaded. Both radios share the same parent, so WPF groups
    /// them and checking one unchecks the other.
    /// </summary>
    private readonly RadioButton _categories = new() { IsChecked = true, Margin = new Thickness(0, 0, 12, 0) };
    private readonly RadioButton _units = new();
    private readonly DataGrid _grid = new() { Name = "CatalogGrid", AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBox _nameAr = new(), _nameEn = new() { FlowDirection = FlowDirection.LeftToRight };
    /// <summary>
    /// This field holds the symbol for units and the sort order for categories; Edit switches its
    /// label to match.
    /// </summary>
    private readonly TextBox _secondary = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBlock _secondaryLabel = new() { Margin = new Thickness(0, 6, 0, 2) };
    private readonly ComboBox _usage = new();
    /// <summary>
    /// The usage label and combo sit in this wrapper so that both collapse together when units are
    /// shown.
    /// </summary>
    private readonly StackPanel _usageField = new();
    private readonly CheckBox _active = new() { IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// The entry in the editor; null while a new one is being typed.
    /// </summary>
    private CatalogItem? _editing;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// The radio is read on every call, so Edit, LoadAsync and SaveAsync always follow the list
    /// currently chosen.
    /// </summary>
    private bool Units => _units.IsChecked == true;

    public CatalogWindow(ICatalogAdminService catalog, ICurrentUser user)
    {
        _catalog = catalog; _user = user;
        Title = T("الأقسام والوحدات", "Categories and units");
        Width = 900; Height = 620; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) }; DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        _categories.Content = T("الأقسام", "Categories"); _units.Content = T("الوحدات", "Units");
        top.Children.Add(_categories); top.Children.Add(_units);
        // The status line is docked before the editor and the grid, so it spans the full width at
        // the bottom.
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);

        var editor = new StackPanel { Width = 280, Margin = new Thickness(12, 0, 0, 0) };
        // The editor is docked right at a fixed width. The grid is added last and fills what is
        // left.
        DockPanel.SetDock(editor, Dock.Right); root.Children.Add(editor);
        // A local helper that adds a caption above the control. It is used both for the editor and
        // for the usage wrapper.
        void Field(Panel host, string ar, string en, FrameworkElement control) { host.Children.Add(new TextBlock { Text = T(ar, en), Margin = new Thickness(0, 6, 0, 2) }); host.Children.Add(control); }
        Field(editor, "الاسم بالعربية", "Arabic name", _nameAr);
        Field(editor, "الاسم بالإنجليزية", "English name", _nameEn);
        editor.Children.Add(_secondaryLabel); editor.Children.Add(_secondary);
        // The tags BOTH, SALE and PURCHASE are the values sent to the service; Edit selects the
        // combo entry by comparing against them.
        foreach (var (code, ar, en) in new[] { ("BOTH", "البيع والشراء", "Sales and purchases"), ("SALE", "البيع فقط", "Sales only"), ("PURCHASE", "الشراء فقط", "Purchases only") })
            _usage.Items.Add(new ComboBoxItem { Content = T(ar, en), Tag = code });
        Field(_usageField, "الاستخدام", "Used for", _usage);
        editor.Children.Add(_usageField);
        _active.Content = T("نشط", "Active"); editor.Children.Add(_active);
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; editor.Children.Add(buttons);
        var save = new Button { Name = "SaveCatalogItemButton", Content = T("حفظ", "Save"), Padding = new Thickness(14, 4, 14, 4), IsDefault = true };
        var add = new Button { Content = T("جديد", "New"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(save); buttons.Children.Add(add);

        // Columns bind to CatalogItem properties; Secondary is shown under the "Detail" header.
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الاسم", "Name"), Binding = new Binding(nameof(CatalogItem.NameAr)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الاسم بالإنجليزية", "English name"), Binding = new Binding(nameof(CatalogItem.NameEn)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("بيان", "Detail"), Binding = new Binding(nameof(CatalogItem.Secondary)), Width = 110 });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = T("نشط", "Active"), Binding = new Binding(nameof(CatalogItem.IsActive)), Width = 60 });
        root.Children.Add(_grid);

        // Only Checked is handled. Switching lists raises it on the newly checked radio, so each
        // switch reloads once.
        _categories.Checked += async (_, _) => await LoadAsync();
        _units.Checked += async (_, _) => await LoadAsync();
        // A null selection is ignored, so clearing the selection leaves the editor as it is; the
        // New button clears it explicitly.
        _grid.SelectionChanged += (_, _) => { if (_grid.SelectedItem is CatalogItem item) Edit(item); };
        // Clearing the selection first keeps the grid from still showing the old row while the
        // editor holds a new, empty entry.
        add.Click += (_, _) => { _grid.SelectedItem = null; Edit(null); _nameAr.Focus(); };
        save.Click += async (_, _) => await SaveAsync();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // After a reload, Edit(null) resets the editor, so _editing never points at an item
            // from a list that has been replaced.
            _grid.ItemsSource = Units ? await _catalog.GetUnitsAsync() : await _catalog.GetCategoriesAsync();
            Edit(null);
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Fills the editor from the entry, or clears it for a new one.
    /// </summary>
    private void Edit(CatalogItem? item)
    {
        _editing = item;
        _secondaryLabel.Text = Units ? T("الرمز", "Symbol") : T("ترتيب العرض", "Sort order");
        _usageField.Visibility = Units ? Visibility.Collapsed : Visibility.Visible;
        _nameAr.Text = item?.NameAr ?? "";
        _nameEn.Text = item?.NameEn ?? "";
        // For categories, the sort order is shown as an invariant integer, and a new category
        // starts at 0.
        _secondary.Text = Units ? item?.Secondary ?? "" : (item?.SortOrder ?? 0).ToString(CultureInfo.InvariantCulture);
        // The combo falls back to BOTH for a new entry or a missing usage. A usage that matches no
        // tag leaves nothing selected, and Save then sends BOTH.
        _usage.SelectedItem = _usage.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == (item?.Usage ?? "BOTH"));
        _active.IsChecked = item?.IsActive ?? true;
    }

    private async Task SaveAsync()
    {
        try
        {
            // Permission is checked at save time, and a signed-in user id is required as the
            // actor. Both failures surface in the status line through the catch.
            if (_user.UserId is not { } actor || !_user.HasPermission("categories.manage"))
                throw new UnauthorizedAccessException(T("ليست لديك صلاحية إدارة التصنيفات.", "Category management permission required."));
            // Only the Arabic name is required; the English name may be blank.
            if (string.IsNullOrWhiteSpace(_nameAr.Text)) throw new ArgumentException(T("اكتب الاسم بالعربية.", "Enter the Arabic name."));
            // For units, the second field is sent as the symbol. StandardCode is not editable
            // here: it is carried over from the edited entry, and a new unit sends null.
            if (Units)
                await _catalog.SaveUnitAsync(_editing?.Id, _nameAr.Text.Trim(), _secondary.Text.Trim(), _active.IsChecked == true, actor,
                    standardCode: _editing?.StandardCode, nameEn: _nameEn.Text.Trim());
            else
            {
                // Parsing uses the current culture. An empty field fails, so a category cannot be
                // saved without a sort order.
                if (!int.TryParse(_secondary.Text, out var order)) throw new ArgumentException(T("ترتيب العرض رقم صحيح.", "The sort order is a whole number."));
                await _catalog.SaveCategoryAsync(_editing?.Id, _nameAr.Text.Trim(), _nameEn.Text.Trim(), order, _active.IsChecked == true, actor,
                    usage: (_usage.SelectedItem as ComboBoxItem)?.Tag as string ?? "BOTH");
            }
            _status.Text = T("تم الحفظ.", "Saved.");
            // The reload ends in Edit(null), so after a save the editor is cleared for a new
            // entry.
            await LoadAsync();
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }
}
