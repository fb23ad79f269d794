/*
 * Adds or edits one product. The window is built in code: number, Arabic and English names,
 * barcode, category, unit, purchase and sale prices, reorder level, tax and active flags, and for a
 * new product the opening quantity and its warehouse. ConfigureForEdit loads an existing product
 * and ConfigureFromSaleSearch prefills a new one from a term typed at the till. Save sends a
 * ProductInput to the product service; an edit keeps every other stored setting of the product
 * through a `with` copy of the loaded input. SavedProductId is set and the dialog closes with true
 * only after the service accepted the product.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Edits one product in a window built in code. ConfigureForEdit or ConfigureFromSaleSearch must be
/// called before the window is shown, since LoadAsync runs on Loaded and reads the fields they set.
/// LoadAsync fills the category and unit lists, checks the create or edit permission, then either
/// copies the stored ProductInput into the boxes or fetches the next number, the auto-barcode
/// default and the opening warehouse. SaveAsync validates the boxes, builds a ProductInput and
/// awaits the service, while _saving blocks a second save and any close. A load failure disables
/// Save for good and shows the message in _error.
/// </summary>
public sealed class ProductDialog : Window
{
    private readonly IProductService _products;
    private readonly ILookupService _lookups;
    private readonly ICurrentUser _user;
    private readonly TextBox _number = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBox _nameAr = new();
    private readonly TextBox _nameEn = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBox _barcode = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly ComboBox _category = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    private readonly ComboBox _unit = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>
    /// The four numeric boxes start at "0" and get Decimal touch input in the constructor; Number
    /// treats a blank box as zero.
    /// </summary>
    private readonly TextBox _purchase = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBox _sale = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBox _reorder = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBox _opening = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight };
    private readonly WarehouseSelector _openingWarehouse = new(false);
    private readonly CheckBox _taxable = new() { IsChecked = true };
    private readonly CheckBox _active = new() { IsChecked = true };
    /// <summary>
    /// Shown only with the barcode-generate permission; LoadAsync reads the auto-barcode setting
    /// only when the box is visible.
    /// </summary>
    private readonly CheckBox _generateBarcode = new();
    /// <summary>
    /// Groups the opening quantity and warehouse so edit mode can hide both; an edit always sends
    /// the stored opening values.
    /// </summary>
    private readonly StackPanel _openingFields = new();
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _save = new() { Name = "SaveProductButton", IsDefault = true, Padding = new Thickness(16, 4, 16, 4) };
    /// <summary>
    /// The stored product being edited; null while adding.
    /// </summary>
    private ProductInput? _editing;
    /// <summary>
    /// Set by ConfigureForEdit; LoadAsync uses it to choose between edit and add.
    /// </summary>
    private Guid? _editId;
    /// <summary>
    /// Set from a till search and applied after the default warehouse loads, so it takes precedence
    /// over that default.
    /// </summary>
    private Guid? _openingWarehouseId;
    /// <summary>
    /// True while the service call runs; SaveAsync returns at once and Closing cancels while it is
    /// set.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Set after a successful save; callers use it to find the product again.
    /// </summary>
    public Guid? SavedProductId { get; private set; }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    public ProductDialog(IProductService products, ILookupService lookups, ICurrentUser user)
    {
        _products = products; _lookups = lookups; _user = user;
        Title = T("إضافة صنف", "Add item"); Width = 640; Height = 680; MinWidth = 480; MinHeight = 420;
        MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        _error.Foreground = ThemeBrushes.Error;
        var panel = new DockPanel { Margin = new Thickness(18) }; Content = panel;
        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        footer.Children.Add(_error);
        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) }; footer.Children.Add(buttons);
        _save.Content = T("حفظ الصنف", "Save item"); buttons.Children.Add(_save);
        buttons.Children.Add(new Button { Content = T("إلغاء", "Cancel"), IsCancel = true, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(8, 0, 0, 0) });
        _save.Click += async (_, _) => await SaveAsync();
        var form = new StackPanel();
        panel.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        void Field(StackPanel host, string label, FrameworkElement control)
        {
            host.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
            host.Children.Add(control);
        }
        Field(form, T("رقم الصنف", "Item number"), _number);
        Field(form, T("اسم الصنف بالعربية (مطلوب)", "Arabic name (required)"), _nameAr);
        Field(form, T("الاسم بالإنجليزية", "English name"), _nameEn);
        Field(form, T("الباركود", "Barcode"), _barcode);
        _generateBarcode.Content = T("توليد باركود تلقائي عند الحفظ إذا كان فارغًا", "Generate a barcode on save when empty");
        _generateBarcode.Visibility = _user.HasPermission("products.barcodeGenerate") ? Visibility.Visible : Visibility.Collapsed;
        form.Children.Add(_generateBarcode);
        Field(form, T("القسم", "Category"), _category);
        Field(form, T("الوحدة", "Unit"), _unit);
        Field(form, T("سعر الشراء", "Purchase price"), _purchase);
        Field(form, T("سعر البيع", "Sale price"), _sale);
        Field(form, T("حد إعادة الطلب", "Reorder level"), _reorder);
        Field(_openingFields, T("الكمية الافتتاحية", "Opening quantity"), _opening);
        Field(_openingFields, T("مستودع الافتتاح", "Opening warehouse"), _openingWarehouse);
        form.Children.Add(_openingFields);
        _taxable.Content = T("خاضع للضريبة", "Taxable"); _taxable.Margin = new Thickness(0, 10, 0, 0); form.Children.Add(_taxable);
        _active.Content = T("صنف نشط", "Active item"); _active.Margin = new Thickness(0, 6, 0, 0); form.Children.Add(_active);
        foreach (var box in new[] { _purchase, _sale, _reorder, _opening }) NumericTouchInput.SetMode(box, "Decimal");
        // This also blocks Cancel and Escape during a save, so the window cannot close before the
        // service answers.
        Closing += (_, e) => { if (_saving) e.Cancel = true; };
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Switches the dialog to editing the given product; it is loaded when the window opens.
    /// </summary>
    public void ConfigureForEdit(Guid id)
    {
        _editId = id;
        Title = T("تعديل صنف", "Edit item");
        // The opening fields are hidden because SaveAsync sends zero opening stock for an edit.
        _openingFields.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Prefills a new product from a search term: a term of digits only is taken as the barcode,
    /// anything else as the name. The opening stock goes to the till's warehouse.
    /// </summary>
    public void ConfigureFromSaleSearch(string term, Guid? warehouseId)
    {
        term = term.Trim();
        // Digits only go to the barcode, e.g. "6281234567890"; anything else, such as "12a", goes
        // to the Arabic name.
        if (term.Length > 0 && term.All(char.IsDigit)) _barcode.Text = term; else _nameAr.Text = term;
        _openingWarehouseId = warehouseId;
    }

    private async Task LoadAsync()
    {
        try
        {
            // Each name is chosen by UiLanguage.Name from the Arabic and English names on a `with`
            // copy, so the service's items are not changed.
            var categories = (await _lookups.GetCategoriesAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
            var units = (await _lookups.GetUnitsAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
            // The lists are set before SelectedValue is assigned below, so the stored ids can
            // match items.
            _category.ItemsSource = categories; _unit.ItemsSource = units;
            if (_editId is { } id)
            {
                if (!ProductAccess.CanEdit(_user)) throw new UnauthorizedAccessException(T("ليست لديك صلاحية تعديل الأصناف.", "Item editing permission required."));
                // A null result from the service means the product was deleted, which is reported
                // as an error.
                _editing = await _products.GetAsync(id) ?? throw new InvalidOperationException(T("لم يعد الصنف موجودًا.", "The item no longer exists."));
                _number.Text = _editing.ProductNumber ?? "";
                _nameAr.Text = _editing.NameAr; _nameEn.Text = _editing.NameEn;
                _barcode.Text = _editing.Barcode ?? "";
                _category.SelectedValue = _editing.CategoryId; _unit.SelectedValue = _editing.UnitId;
                // Up to four decimals without trailing zeros, in invariant culture, e.g. 12.5000
                // shows as "12.5" and Number reads it back.
                _purchase.Text = _editing.PurchasePrice.ToString("0.####", CultureInfo.InvariantCulture);
                _sale.Text = _editing.SalePrice.ToString("0.####", CultureInfo.InvariantCulture);
                _reorder.Text = _editing.ReorderLevel.ToString("0.###", CultureInfo.InvariantCulture);
                _taxable.IsChecked = _editing.IsTaxable; _active.IsChecked = _editing.IsActive;
            }
            else
            {
                if (!ProductAccess.CanCreate(_user)) throw new UnauthorizedAccessException(T("ليست لديك صلاحية إضافة صنف.", "Item creation permission required."));
                _number.Text = await _products.GetNextProductNumberAsync();
                var settings = AppServices.Get<IApplicationSettingsService>();
                // The && stops the setting being read when the box is hidden, so users without the
                // permission never get auto barcodes.
                _generateBarcode.IsChecked = _generateBarcode.IsVisible && await UiSettings.Flag(settings, "Products.AutoBarcode", false);
                await _openingWarehouse.LoadDefaultAsync(settings);
                if (_openingWarehouseId is { } warehouse) _openingWarehouse.Select(warehouse);
                // With no selection the first category and unit are picked, so a new product can
                // be saved without touching the lists.
                if (_category.SelectedIndex < 0 && categories.Count > 0) _category.SelectedIndex = 0;
                if (_unit.SelectedIndex < 0 && units.Count > 0) _unit.SelectedIndex = 0;
            }
            (_nameAr.Text.Length == 0 ? _nameAr : _number).Focus();
        }
        catch (Exception ex)
        {
            _error.Text = UiLanguage.Pick(ex.Message);
            // Disabling Save keeps a dialog that failed to load or lacked permission from saving
            // partial input.
            _save.IsEnabled = false;
        }
    }

    /// <summary>
    /// Reads a decimal in the invariant or the current culture; a blank box counts as zero.
    /// </summary>
    private static decimal Number(TextBox box, string ar, string en)
    {
        var text = box.Text.Trim();
        if (text.Length == 0) return 0m;
        // The invariant culture is tried first and then the current culture, e.g. "1234.5" gives
        // 1234.5.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || decimal.TryParse(text, out value))
            return value;
        // Focus moves to the bad box before the throw, and SaveAsync shows the message.
        box.Focus();
        throw new ArgumentException(T("قيمة غير صحيحة: " + ar, "Invalid value: " + en));
    }

    private async Task SaveAsync()
    {
        // Without a user or during a save the click does nothing and shows no message.
        if (_saving || _user.UserId is not { } userId) return;
        try
        {
            if (string.IsNullOrWhiteSpace(_nameAr.Text))
            {
                _nameAr.Focus();
                throw new ArgumentException(T("اكتب اسم الصنف.", "Enter the item name."));
            }
            // SelectedValue is a Guid because both lists use Id as SelectedValuePath; no selection
            // fails this check.
            if (_category.SelectedValue is not Guid categoryId) throw new ArgumentException(T("اختر القسم.", "Choose the category."));
            if (_unit.SelectedValue is not Guid unitId) throw new ArgumentException(T("اختر الوحدة.", "Choose the unit."));
            decimal purchase = Number(_purchase, "سعر الشراء", "purchase price"), sale = Number(_sale, "سعر البيع", "sale price");
            // Opening stock is read only while adding; an edit sends zero and never parses the
            // hidden box.
            decimal reorder = Number(_reorder, "حد إعادة الطلب", "reorder level"), opening = _editing is null ? Number(_opening, "الكمية الافتتاحية", "opening quantity") : 0m;
            if (purchase < 0 || sale < 0 || reorder < 0 || opening < 0)
                throw new ArgumentException(T("لا تقبل الأسعار والكميات قيمًا سالبة.", "Prices and quantities cannot be negative."));
            // Blank number and barcode become null rather than empty strings.
            string? number = string.IsNullOrWhiteSpace(_number.Text) ? null : _number.Text.Trim();
            string? barcode = string.IsNullOrWhiteSpace(_barcode.Text) ? null : _barcode.Text.Trim();
            // An edit copies the loaded input with `with`, so stored settings not shown in this
            // form are sent back unchanged.
            var input = _editing is { } stored
                ? stored with
                {
                    ProductNumber = number, NameAr = _nameAr.Text.Trim(), NameEn = _nameEn.Text.Trim(), Barcode = barcode,
                    CategoryId = categoryId, UnitId = unitId, PurchasePrice = purchase, SalePrice = sale, ReorderLevel = reorder,
                    IsTaxable = _taxable.IsChecked == true, IsActive = _active.IsChecked == true
                }
                : new ProductInput(null, number, _nameAr.Text.Trim(), _nameEn.Text.Trim(), null, barcode, categoryId, unitId,
                    purchase, sale, reorder, opening, _taxable.IsChecked == true, _active.IsChecked == true,
                    GenerateBarcode: barcode is null && _generateBarcode.IsChecked == true)
                { OpeningWarehouseId = opening > 0 ? _openingWarehouse.WarehouseId : null };
            // Set before the await so a second click or a close during the call is refused.
            _saving = true; _save.IsEnabled = false; _error.Text = "";
            SavedProductId = await _products.SaveAsync(input, userId);
            // Cleared before DialogResult closes the window, since Closing cancels while _saving
            // is true.
            _saving = false;
            DialogResult = true;
        }
        catch (Exception ex) { _error.Text = UiLanguage.Pick(ex.InnerException?.Message ?? ex.Message); }
        finally { _saving = false; _save.IsEnabled = true; }
    }
}
