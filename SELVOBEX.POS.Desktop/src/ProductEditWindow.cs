/*
 * The small "new item" dialog the purchase window opens when a typed or scanned item is missing.
 * A term of digits is put in the barcode box, any other term in the name box. The quick fields are
 * the name, barcode and prices; an expander offers category, unit and tax. Result is a
 * ProductEditor.SimpleCreationResult, or an AdvancedResult when the expander was used, and is set
 * only when Save passes its checks.
 */
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

internal sealed class ProductEditWindow : Window
{
    private readonly IProductService _products;
    /// <summary>
    /// The barcode and price boxes are kept left-to-right so their digits read in order even when
    /// the window runs right-to-left for Arabic.
    /// </summary>
    private readonly TextBox _name = new(), _barcode = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBox _purchase = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight }, _sale = new() { Text = "0", FlowDirection = FlowDirection.LeftToRight };
    /// <summary>
    /// SelectedValuePath is Id, so SelectedValue yields the lookup's Id; Save needs it to be a Guid
    /// and treats anything else, including no selection, as a missing category or unit.
    /// </summary>
    private readonly ComboBox _category = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" }, _unit = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    private readonly CheckBox _taxable = new() { IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Expander _more = new();
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Stays null unless Save passes every check, so a dialog closed by Cancel or Escape leaves it
    /// null.
    /// </summary>
    internal ProductEditor.Result? Result { get; private set; }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal ProductEditWindow(IProductService products, ProductCreateRequest request)
    {
        _products = products;
        Title = T("إضافة صنف جديد", "Add new item"); Width = 460; Height = 560; MinWidth = 380; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        _error.Foreground = ThemeBrushes.Error;
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        // IsDefault lets Enter run Save; the Cancel button's IsCancel closes the dialog on Escape
        // without touching Result.
        var save = new Button { Name = "SaveNewPurchaseProductButton", Content = T("حفظ وإضافة للفاتورة", "Save and add to invoice"), IsDefault = true, Padding = new Thickness(14, 4, 14, 4) };
        buttons.Children.Add(save);
        buttons.Children.Add(new Button { Content = T("إلغاء", "Cancel"), IsCancel = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) });
        var form = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Puts a caption above each control in the given panel, so the quick fields go straight
        // into the form and category, unit and tax go into the expander's panel.
        void Field(Panel host, string ar, string en, FrameworkElement control) { host.Children.Add(new TextBlock { Text = T(ar, en), Margin = new Thickness(0, 6, 0, 2) }); host.Children.Add(control); }
        Field(form, "اسم الصنف (مطلوب)", "Item name (required)", _name);
        Field(form, "الباركود", "Barcode", _barcode);
        Field(form, "سعر الشراء", "Purchase price", _purchase);
        Field(form, "سعر البيع", "Sale price", _sale);
        var more = new StackPanel();
        Field(more, "القسم", "Category", _category);
        Field(more, "الوحدة", "Unit", _unit);
        _taxable.Content = T("خاضع للضريبة", "Taxable"); more.Children.Add(_taxable);
        _more.Header = T("تفاصيل إضافية", "More details"); _more.Content = more; _more.Margin = new Thickness(0, 10, 0, 0);
        form.Children.Add(_more);
        form.Children.Add(_error);
        var term = request.Term.Trim();
        // Only a term made wholly of digits fills the barcode box, and char.IsDigit also accepts
        // other Unicode decimal digits; "6281234" fills Barcode, "Milk 1L" fills the name, and an
        // empty term leaves both boxes empty.
        if (term.Length > 0 && term.All(char.IsDigit)) _barcode.Text = term; else _name.Text = term;
        save.Click += (_, _) => Save();
        // Lookups load once the window is shown, and the first category and unit are preselected
        // so the quick path can save without opening the expander; after a load failure the
        // message goes to the error line and focus is still set.
        Loaded += async (_, _) =>
        {
            try
            {
                var lookups = AppServices.Get<ILookupService>();
                // The with-expression copies each lookup with its display name chosen by
                // UiLanguage.Name, leaving Id unchanged for SelectedValue.
                _category.ItemsSource = (await lookups.GetCategoriesAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
                _unit.ItemsSource = (await lookups.GetUnitsAsync()).Select(x => x with { Name = UiLanguage.Name(x.Name, x.NameEn) }).ToList();
                if (_category.Items.Count > 0) _category.SelectedIndex = 0;
                if (_unit.Items.Count > 0) _unit.SelectedIndex = 0;
            }
            catch (Exception ex) { _error.Text = UiLanguage.Pick(ex.Message); }
            (_name.Text.Length == 0 ? _name : _purchase).Focus();
        };
    }

    /// <summary>
    /// Reads a price: blank text counts as zero, then the invariant culture is tried before the
    /// current one, so "12.50" reads as 12.50; a negative or unreadable value throws, and Save
    /// shows that message in the error line.
    /// </summary>
    private static decimal Number(TextBox box)
    {
        var text = box.Text.Trim();
        if (text.Length == 0) return 0m;
        return (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || decimal.TryParse(text, out value)) && value >= 0
            ? value : throw new ArgumentException(T("اكتب سعرًا صحيحًا غير سالب.", "Enter a valid price that is not negative."));
    }

    private void Save()
    {
        try
        {
            // Checks stop at the first failure, and a missing name also moves focus to the name
            // box.
            if (string.IsNullOrWhiteSpace(_name.Text)) { _name.Focus(); throw new ArgumentException(T("اكتب اسم الصنف.", "Enter the item name.")); }
            // With no categories or units loaded nothing is selected, so SelectedValue is null and
            // the user is told to add them to the catalog first.
            if (_category.SelectedValue is not Guid category || _unit.SelectedValue is not Guid unit)
                throw new ArgumentException(T("أضف قسمًا ووحدة في الدليل أولًا.", "Add a category and a unit to the catalog first."));
            var name = _name.Text.Trim();
            // The trimmed name fills both name arguments and a blank barcode becomes null; the
            // prices are parsed here, inside the try, so a bad price shows like the checks above,
            // and IsChecked == true turns the checkbox's null state into false.
            var input = new ProductInput(null, null, name, name, null, string.IsNullOrWhiteSpace(_barcode.Text) ? null : _barcode.Text.Trim(),
                category, unit, Number(_purchase), Number(_sale), 0m, 0m, _taxable.IsChecked == true, true);
            // The variant depends only on whether the expander is open at this moment: opening it
            // without changing anything still gives an AdvancedResult, and collapsing it again
            // gives a SimpleCreationResult.
            Result = _more.IsExpanded ? new ProductEditor.AdvancedResult(input) : new ProductEditor.SimpleCreationResult(input);
            // Result is set first because setting DialogResult closes the dialog, and the caller
            // reads Result after that.
            DialogResult = true;
        }
        catch (Exception ex) { _error.Text = UiLanguage.Pick(ex.Message); }
    }
}
