/*
 * "Models and sizes": lists product models (one product per size and colour) and creates new ones.
 * The list and the selected model's size-by-colour matrix come from IProductModelService. A new
 * model takes its name, category, unit, comma-separated sizes and colours and prices; SaveAsync
 * creates the variant products and the list reloads. Viewing needs products.view or
 * products.manage, creating needs product creation rights.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

internal sealed class ProductModelsWindow : Window
{
    /// <summary>
    /// Both services come from AppServices when the window is built; _user decides both whether the
    /// form is shown and whether CreateAsync may save.
    /// </summary>
    private readonly IProductModelService _models = AppServices.Get<IProductModelService>();
    private readonly ICurrentUser _user = AppServices.Get<ICurrentUser>();
    private readonly TextBox _search = new() { Width = 240 };
    /// <summary>
    /// Single selection gives the matrix at most one model to show.
    /// </summary>
    private readonly DataGrid _list = new() { Name = "ProductModelsGrid", AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
    /// <summary>
    /// The matrix's columns are rebuilt for each selected model, because each model has its own set
    /// of colours.
    /// </summary>
    private readonly DataGrid _matrix = new() { Name = "ProductModelMatrixGrid", AutoGenerateColumns = false, IsReadOnly = true };
    private readonly TextBox _name = new(), _nameEn = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly ComboBox _category = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    private readonly ComboBox _unit = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>
    /// Sizes and colours are typed as free text, and Split turns them into lists before saving.
    /// </summary>
    private readonly TextBox _sizes = new(), _colors = new();
    private readonly TextBox _sale = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight }, _purchase = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight };
    /// <summary>
    /// Both checkboxes are read as IsChecked == true, so a null state counts as off; their values
    /// go to SaveAsync along with the prices.
    /// </summary>
    private readonly CheckBox _taxable = new() { IsChecked = true }, _barcodes = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Either permission is enough to open the window; creating also needs ProductAccess.CanCreate.
    /// </summary>
    internal static bool Allowed(ICurrentUser user) => user.HasPermission("products.view") || user.HasPermission("products.manage");

    internal ProductModelsWindow()
    {
        Title = T("الموديلات والمقاسات", "Models and sizes");
        Width = 1100; Height = 680; MinWidth = 720; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);

        // New-model form on one side, only for users who may create products.
        var form = new StackPanel { Width = 300, Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(form, Dock.Right);
        void Field(string ar, string en, FrameworkElement control) { form.Children.Add(new TextBlock { Text = T(ar, en), Margin = new Thickness(0, 6, 0, 2) }); form.Children.Add(control); }
        form.Children.Add(new TextBlock { Text = T("موديل جديد", "New model"), FontSize = 16, FontWeight = FontWeights.SemiBold });
        Field("اسم الموديل", "Model name", _name);
        Field("الاسم بالإنجليزية", "English name", _nameEn);
        Field("القسم", "Category", _category);
        Field("الوحدة", "Unit", _unit);
        Field("المقاسات (مفصولة بفواصل)", "Sizes (comma separated)", _sizes);
        Field("الألوان (مفصولة بفواصل)", "Colours (comma separated)", _colors);
        Field("سعر البيع", "Sale price", _sale);
        Field("سعر الشراء", "Purchase price", _purchase);
        _taxable.Content = T("خاضع للضريبة", "Taxable"); _taxable.Margin = new Thickness(0, 8, 0, 0); form.Children.Add(_taxable);
        _barcodes.Content = T("توليد باركود لكل صنف", "Generate a barcode per item"); _barcodes.Margin = new Thickness(0, 4, 0, 0); form.Children.Add(_barcodes);
        var create = new Button { Name = "CreateProductModelButton", Content = T("إنشاء الموديل وأصنافه", "Create model and items"), Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        form.Children.Add(create);
        // Hiding the form only affects what is shown; CreateAsync checks the same rights again
        // before saving.
        if (!ProductAccess.CanCreate(_user)) form.Visibility = Visibility.Collapsed;
        root.Children.Add(form);

        // Status, form and search bar are docked before the body, so the body, added last, fills
        // what space is left.
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) }; DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = T("بحث", "Search"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        top.Children.Add(_search);
        var body = new Grid();
        // Two equal star rows split the body's height evenly between the model list and the
        // matrix.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _list.Columns.Add(new DataGridTextColumn { Header = T("الموديل", "Model"), Binding = new Binding(nameof(ProductModelSummary.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _list.Columns.Add(new DataGridTextColumn { Header = T("الأصناف", "Items"), Binding = new Binding(nameof(ProductModelSummary.Items)), Width = 80 });
        // "0.###" shows up to three decimals and drops trailing zeros, so 12.500 appears as 12.5
        // and 3.000 as 3.
        _list.Columns.Add(new DataGridTextColumn { Header = T("الرصيد", "Stock"), Binding = new Binding(nameof(ProductModelSummary.Stock)) { StringFormat = "0.###" }, Width = 90 });
        _matrix.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(_matrix, 1);
        body.Children.Add(_list); body.Children.Add(_matrix);
        root.Children.Add(body);

        // Every change to the search text reloads the list through ListAsync, using the trimmed
        // text.
        _search.TextChanged += async (_, _) => await LoadAsync();
        _list.SelectionChanged += async (_, _) => await ShowMatrixAsync();
        create.Click += async (_, _) => await CreateAsync();
        Loaded += async (_, _) =>
        {
            try
            {
                var lookups = AppServices.Get<ILookupService>();
                _category.ItemsSource = (await lookups.GetCategoriesAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
                _unit.ItemsSource = (await lookups.GetUnitsAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
                if (_category.Items.Count > 0) _category.SelectedIndex = 0;
                if (_unit.Items.Count > 0) _unit.SelectedIndex = 0;
            }
            catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
            // The list loads after the lookups, even when they failed, starting with whatever the
            // search box holds.
            await LoadAsync();
        };
    }

    private async Task LoadAsync()
    {
        try { _list.ItemsSource = await _models.ListAsync(_search.Text.Trim()); }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Shows the selected model as one row per size and one column per colour; each cell holds the
    /// variant's stock, or is empty when that pair has no product.
    /// </summary>
    private async Task ShowMatrixAsync()
    {
        // Clearing first means that with no selection, or when the fetch fails, the matrix is
        // empty instead of showing the previous model's grid.
        _matrix.Columns.Clear(); _matrix.ItemsSource = null;
        if (_list.SelectedItem is not ProductModelSummary model) return;
        try
        {
            var matrix = await _models.MatrixAsync(model.Id);
            // Each matrix row is a string array, so the Size column binds to index 0 and colour i
            // binds to index i + 1.
            _matrix.Columns.Add(new DataGridTextColumn { Header = T("المقاس", "Size"), Binding = new Binding("[0]"), Width = 100 });
            for (int i = 0; i < matrix.Colors.Count; i++)
                _matrix.Columns.Add(new DataGridTextColumn { Header = matrix.Colors[i], Binding = new Binding($"[{i + 1}]"), Width = 110 });
            // Sizes S and M with colours Red and Blue give the columns Size, Red and Blue and rows
            // such as ["S", "4", ""], where the empty cell is a size and colour pair with no
            // product; stock uses the same "0.###" format as the list.
            _matrix.ItemsSource = matrix.Sizes.Select(size => new[] { size }
                .Concat(matrix.Colors.Select(color => matrix.Cell(size, color)?.Stock.ToString("0.###") ?? "")).ToArray()).ToList();
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Splits on the ASCII comma and the Arabic comma, trims each entry, drops empty ones and
    /// removes exact duplicates, so "S, M,,M، L" becomes S, M, L; Distinct is case-sensitive, so
    /// "m" and "M" are both kept.
    /// </summary>
    private static IReadOnlyList<string> Split(string text)
        => text.Split([',', '،'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();

    /// <summary>
    /// Unlike the new-item dialog's price reader, blank text is not zero here: it fails both parses
    /// and throws. The invariant culture is tried before the current one.
    /// </summary>
    private static decimal Price(TextBox box)
        => decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || decimal.TryParse(box.Text, out value)
            ? value : throw new ArgumentException(T("اكتب سعرًا صحيحًا.", "Enter a valid price."));

    private async Task CreateAsync()
    {
        try
        {
            // Rights are checked again at save time, whatever the form's visibility; a missing
            // user id fails the same way as missing rights, because the id is needed as the actor.
            if (_user.UserId is not { } actor || !ProductAccess.CanCreate(_user))
                throw new UnauthorizedAccessException(T("ليست لديك صلاحية إضافة صنف.", "Item creation permission required."));
            if (string.IsNullOrWhiteSpace(_name.Text)) throw new ArgumentException(T("اكتب اسم الموديل.", "Enter the model name."));
            if (_category.SelectedValue is not Guid category || _unit.SelectedValue is not Guid unit)
                throw new ArgumentException(T("اختر القسم والوحدة.", "Choose the category and unit."));
            // Sizes and colours are checked before the prices, which are only parsed inside the
            // call below; any exception from either check ends up in the status line.
            var sizes = Split(_sizes.Text); var colors = Split(_colors.Text);
            if (sizes.Count == 0 || colors.Count == 0) throw new ArgumentException(T("اكتب مقاسًا ولونًا واحدًا على الأقل.", "Enter at least one size and one colour."));
            var matrix = await _models.SaveAsync(new ProductModelInput(null, _name.Text.Trim(), _nameEn.Text.Trim(), category, unit,
                sizes, colors, Price(_sale), Price(_purchase), _taxable.IsChecked == true, _barcodes.IsChecked == true), actor);
            // The number of cells in the returned matrix is reported as the number of items
            // created.
            _status.Text = T($"أُنشئ الموديل {matrix.Name} بعدد {matrix.Cells.Count} صنف.", $"Model {matrix.Name} created with {matrix.Cells.Count} item(s).");
            // Category, unit, prices and both checkboxes keep their values so a similar model can
            // be entered next; only the name, English name, sizes and colours are cleared.
            _name.Clear(); _nameEn.Clear(); _sizes.Clear(); _colors.Clear();
            // Reloading shows the new model, filtered by the current search text.
            await LoadAsync();
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }
}
