/*
 * Runs the promotions screen: a list of existing promotions on the left and an edit form on the
 * right. Loading the window fills the category and product pickers and the promotion list. Picking
 * a promotion copies it into the form, and Save sends the form back through the marketing service
 * and then reloads the list. The selected promotion's Id is held between selection and Save, and
 * the product and category pickers clear each other so that only one target is sent.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

internal sealed class PromotionsWindow : Window
{
    private readonly ListBox list = new() { DisplayMemberPath = "NameAr" };
    private readonly StackPanel form = new() { Margin = new Thickness(20, 0, 0, 0) };
    private readonly IMarketingService service = AppServices.Get<IMarketingService>();
    private readonly ComboBox category = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    private readonly ComboBox product = new() { DisplayMemberPath = "NameAr", SelectedValuePath = "Id" };
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox search = new();
    /// <summary>
    /// Id of the promotion being edited. It is null before any selection and after New, and Save
    /// passes it as it stands.
    /// </summary>
    private Guid? id;
    private TextBox? ar;
    private TextBox? en;
    private DatePicker? from;
    private DatePicker? to;
    private CheckBox? percent;
    private TextBox? amount;
    private CheckBox? active;
    private Button? save;

    internal PromotionsWindow()
    {
        Title = UiLanguage.T("العروض", "Promotions"); Width = 950; Height = 730; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var grid = new Grid { Margin = new Thickness(20) };
        grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new()); Content = grid;
        grid.Children.Add(list); Grid.SetColumn(form, 1);
        grid.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Grid.SetColumn(grid.Children[1], 1);
        // Box appends a label and a text box to the form, so the order of these calls fixes the
        // order on screen.
        ar = Box(UiLanguage.T("اسم العرض", "Arabic name")); en = Box("English name"); search = Box(UiLanguage.T("بحث الصنف", "Search product"));
        var find = new Button { Content = UiLanguage.T("بحث", "Search") };
        form.Children.Add(find);
        product = new() { DisplayMemberPath = "NameAr", SelectedValuePath = "Id" }; form.Children.Add(product);
        category = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        form.Children.Add(new TextBlock { Text = UiLanguage.T("أو القسم", "Or category") }); form.Children.Add(category);
        form.Children.Add(new TextBlock { Text = UiLanguage.T("من", "From") }); from = new() { SelectedDate = RiyadhTime.Today }; form.Children.Add(from);
        form.Children.Add(new TextBlock { Text = UiLanguage.T("إلى شامل", "Through") }); to = new() { SelectedDate = RiyadhTime.Today }; form.Children.Add(to);
        percent = new CheckBox { Content = UiLanguage.T("نسبة مئوية، وإلا مبلغ لكل وحدة", "Percentage, otherwise amount per unit"), IsChecked = true };
        form.Children.Add(percent);
        amount = Box(UiLanguage.T("قيمة الخصم", "Discount value")); NumericTouchInput.Mark(amount, false);
        active = new CheckBox { Content = UiLanguage.T("فعال", "Active"), IsChecked = true }; form.Children.Add(active);
        var actions = new WrapPanel { }; form.Children.Add(actions);
        save = new Button { Content = UiLanguage.T("حفظ", "Save") }; actions.Children.Add(save);
        var fresh = new Button { Content = UiLanguage.T("جديد", "New") }; actions.Children.Add(fresh);
        form.Children.Add(error);
        // Loads categories, then the first 200 products with no search term, then the promotions.
        // A failure at any step stops the later ones and shows only the message.
        Loaded += async (_, _) => { try { category.ItemsSource = await AppServices.Get<ILookupService>().GetCategoriesAsync(); product.ItemsSource = await AppServices.Get<IProductService>().SearchAsync(null, 1, 200); await LoadAsync(); } catch (Exception ex) { error.Text = ex.Message; } };
        // Replaces the product choices with up to 200 matches, which drops any product picked
        // before.
        find.Click += async (_, _) => { try { product.ItemsSource = await AppServices.Get<IProductService>().SearchAsync(search.Text, 1, 200); } catch (Exception ex) { error.Text = ex.Message; } };
        // Clearing the other picker raises its own handler, but SelectedValue is then no Guid, so
        // the two handlers do not loop.
        product.SelectionChanged += (_, _) => { if (product.SelectedValue is Guid) category.SelectedIndex = -1; };
        category.SelectionChanged += (_, _) => { if (category.SelectedValue is Guid) product.SelectedIndex = -1; };
        // The stored end is exclusive, so one day is taken off to show the inclusive "Through"
        // date. A promotion's product that is not among the products loaded in the picker is
        // loaded into it first, so it can be selected.
        list.SelectionChanged += async (_, _) => { if (list.SelectedItem is not PromotionItem item) return; id = item.Id; ar.Text = item.NameAr; en.Text = item.NameEn; if (item.ProductId is Guid promoted && product.Items.OfType<ProductListItem>().All(x => x.Id != promoted)) try { product.ItemsSource = await AppServices.Get<IProductService>().SearchAsync(null, 1, 200, productId: promoted); } catch (Exception ex) { error.Text = ex.Message; } product.SelectedValue = item.ProductId; category.SelectedValue = item.CategoryId; from.SelectedDate = BusinessPeriod.Local(item.StartsUtc).Date; to.SelectedDate = BusinessPeriod.Local(item.EndsUtc).AddDays(-1).Date; percent.IsChecked = item.Percent; amount.Text = item.Value.ToString(); active.IsChecked = item.IsActive; };
        // Dates, the percentage box and the active box keep their current values.
        fresh.Click += (_, _) => { id = null; list.SelectedIndex = -1; ar.Clear(); en.Clear(); product.SelectedIndex = -1; category.SelectedIndex = -1; amount.Clear(); };
        save.Click += async (_, _) =>
        {
            // Disabled while saving so a second click cannot send the same form twice. The finally
            // block turns it back on, even after the early return when no user is signed in.
            save.IsEnabled = false; try
            {
                if (AppServices.Get<ICurrentUser>().UserId is not Guid userId) return;
                // decimal.TryParse reads the amount in the current culture.
                if (!decimal.TryParse(amount.Text, out var value) || from.SelectedDate is not DateTime start || to.SelectedDate is not DateTime end) throw new ArgumentException(UiLanguage.T("تحقق من التاريخ والقيمة", "Check dates and value"));
                await service.SavePromotionAsync(new(id, ar.Text, en.Text, product.SelectedValue is Guid product0 ? product0 : null, category.SelectedValue is Guid category0 ? category0 : null, BusinessPeriod.Utc(start), BusinessPeriod.Utc(end.AddDays(1)), percent.IsChecked == true, value, active.IsChecked == true), userId);
                // Reloading replaces the list's items and clears its selection, but id is kept, so
                // saving again sends the same id.
                await LoadAsync(); error.Text = UiLanguage.T("تم الحفظ", "Saved");
            }
            catch (Exception ex) { error.Text = ex.Message; }
            finally { save.IsEnabled = true; }
        };
    }

    private TextBox Box(string label) { form.Children.Add(new TextBlock { Text = label }); var box = new TextBox(); form.Children.Add(box); return box; }
    private async Task LoadAsync() => list.ItemsSource = await service.GetPromotionsAsync();
}
