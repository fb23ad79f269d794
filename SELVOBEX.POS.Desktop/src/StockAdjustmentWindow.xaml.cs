/*
 * Lets a user set a product's new counted quantity in one warehouse and save it with a reason that
 * cannot be left empty. Configure must be called before the window is shown. It stores the
 * product, places the warehouse selector in the layout and hooks Loaded so that the current and
 * new quantity boxes are filled from the selected warehouse. Choosing another warehouse refills
 * both boxes. Save checks the reason and the quantity, then calls the product service. While that
 * call runs, the _saving flag blocks a second save, a warehouse change and closing the window.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

public partial class StockAdjustmentWindow : Window
{
    private readonly IProductService _products;
    private readonly ICurrentUser _currentUser;
    private readonly WarehouseSelector _warehouse = new(allowAll: false);
    private ProductListItem? _product;
    /// <summary>
    /// True only while AdjustStockAsync is running. The Closing handler and the selector's
    /// CanChange both read it.
    /// </summary>
    private bool _saving;

    public StockAdjustmentWindow(IProductService products, ICurrentUser currentUser)
    {
        InitializeComponent();
        _products = products;
        _currentUser = currentUser;
        AdjustmentReasonLabel.Text = UiLanguage.T("سبب التسوية (مطلوب)", "Adjustment reason (required)");
        Closing += (_, e) =>
        {
            if (_saving) e.Cancel = true;
        };
    }

    public void Configure(ProductListItem product, Guid? warehouseId = null)
    {
        _product = product;
        ProductText.Text = product.ProductNumber + " — " + product.NameAr;
        // After the read-only Current balance: the count is taken in one place.
        ((StackPanel)ProductText.Parent).Children.Insert(1, _warehouse);
        if (warehouseId is { } warehouse) _warehouse.Select(warehouse);
        _warehouse.CanChange = () => !_saving;
        _warehouse.Changed = RefreshWarehouse;
        // The balance is read only once the window is shown. If that read fails, saving stays
        // disabled because no current quantity is known.
        Loaded += async (_, _) =>
        {
            try
            {
                await RefreshWarehouse();
            }
            catch (Exception ex)
            {
                ErrorText.Text = UiLanguage.Pick(ex.Message);
                SaveAdjustmentButton.IsEnabled = false;
            }
        };
    }

    private async Task RefreshWarehouse()
    {
        if (_product is null) return;
        var current = await WarehouseSelector.QuantityAsync(_product.Id, _warehouse.WarehouseId);
        CurrentQuantityBox.Text = current.ToString("0.####");
        // The new quantity starts out equal to the current one, so saving without editing sends
        // the same count again. Switching warehouse throws away any value the user typed.
        NewQuantityBox.Text = CurrentQuantityBox.Text;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing, with no message, while a save is running, before Configure has run, or
        // when the current user has no UserId.
        if (_saving || _product is null || _currentUser.UserId is not Guid userId) return;
        if (string.IsNullOrWhiteSpace(NotesBox.Text))
        {
            ErrorText.Text = UiLanguage.T("اكتب سبب التسوية أولًا.", "Enter the adjustment reason first.");
            NotesBox.BringIntoView();
            NotesBox.Focus();
            return;
        }

        // Tries the user's culture first and falls back to the invariant culture. The quantity is
        // not range-checked here, so any decimal, including a negative one, goes to the service.
        if (!decimal.TryParse(NewQuantityBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity)
            && !decimal.TryParse(NewQuantityBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity))
        {
            ErrorText.Text = "أدخل كمية صحيحة.";
            return;
        }

        _saving = true;
        SaveAdjustmentButton.IsEnabled = false;
        // Disabling the scroll container freezes every editor inside it for the length of the
        // save.
        EditorScroll.IsEnabled = false;
        try
        {
            // Sends the quantity typed in NewQuantityBox as entered, not as a difference. The
            // warehouse is read from the selector at the moment of saving.
            await _products.AdjustStockAsync(new StockAdjustmentInput(
                _product.Id, quantity, NotesBox.Text) { WarehouseId = _warehouse.WarehouseId }, userId);
            // The flag is cleared before DialogResult is set, because setting DialogResult closes
            // the window and the Closing handler would otherwise cancel that close.
            _saving = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Shows the inner exception's message when there is one, otherwise the outer message.
            // The window stays open so the user can try again.
            ErrorText.Text = ex.InnerException?.Message ?? ex.Message;
        }
        finally
        {
            _saving = false;
            SaveAdjustmentButton.IsEnabled = true;
            EditorScroll.IsEnabled = true;
        }
    }
}
