/*
 * A WPF button that holds the chosen warehouse id and shows that warehouse's name as its label.
 * The constructor starts on either all warehouses (a null id) or the main warehouse.
 * LoadDefaultAsync then checks a saved setting against the user's active warehouses. A click opens
 * a menu of those warehouses, and picking one sets the id and label and then awaits Changed. If
 * Changed throws, the previous id and label come back.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Desktop;
public sealed class WarehouseSelector : Button
{
    /// <summary>
    /// When true, a null WarehouseId means all warehouses, and the menu lists an all-warehouses
    /// item first.
    /// </summary>
    private readonly bool _all;
    public Guid? WarehouseId { get; private set; }
    public Func<bool>? CanChange { get; set; }
    public Func<Task>? Changed { get; set; }

    internal void Select(Guid id)
    {
        WarehouseId = id;
        Content = UiLanguage.T("المستودع المحدد ▾", "Selected warehouse ▾");
    }

    internal async Task LoadDefaultAsync(IApplicationSettingsService settings)
    {
        try
        {
            var value = await settings.GetAsync("POS.DefaultWarehouseId");
            // A missing or unparsable setting falls back to the main warehouse id.
            var preferred = Guid.TryParse(value, out var parsed) ? parsed : Warehouse.MainId;
            var userId = AppServices.Get<ICurrentUser>().UserId;
            if (userId is not null)
            {
                var warehouses = (await AppServices.Get<IWarehouseLookupService>().ListAsync(userId.Value)).Where(x => x.IsActive).ToList();
                // Fallback order is the saved id, then the main warehouse, then the first active
                // one. For example, a saved id that is now inactive resolves to the main warehouse
                // when the user may use it.
                var actual = warehouses.FirstOrDefault(x => x.Id == preferred) ?? warehouses.FirstOrDefault(x => x.Id == Warehouse.MainId) ?? warehouses.FirstOrDefault();
                if (actual is not null)
                {
                    WarehouseId = actual.Id;
                    var name = UiLanguage.Name(actual.NameAr, actual.NameEn);
                    Content = name + " ▾";
                    ToolTip = name;
                    return;
                }
            }
            // Reached when there is no user or no active warehouse: the preferred id is kept and
            // the label is left as it was.
            WarehouseId = preferred;
        }
        catch { }
    }
    public WarehouseSelector(bool allowAll = false)
    {
        SetResourceReference(StyleProperty, typeof(Button));
        _all = allowAll;
        WarehouseId = allowAll ? null : Warehouse.MainId;
        Content = allowAll ? UiLanguage.T("كل المستودعات ▾", "All warehouses ▾") : UiLanguage.T("المستودع الرئيسي ▾", "Main warehouse ▾");
        MaxWidth = 190;
        MinWidth = 100;
        ToolTip = UiLanguage.T("اختيار المستودع", "Choose warehouse");
        Click += Open;
    }
    private void Open(object sender, RoutedEventArgs e) => ShowMenuAt(this);
    internal async void ShowMenuAt(FrameworkElement anchor)
    {
        // Comparing with false lets a missing callback count as permission.
        if (CanChange?.Invoke() == false)
        {
            MessageBox.Show(Window.GetWindow(this), UiLanguage.T("أكمل أو امسح السلة قبل تغيير المستودع.", "Complete or clear the cart before changing warehouses."));
            return;
        }
        try
        {
            // The list is fetched each time the menu opens, so it reflects current access and
            // active flags.
            var warehouses = await AppServices.Get<IWarehouseLookupService>().ListAsync(AppServices.Get<ICurrentUser>().UserId!.Value);
            var menu = new ContextMenu { PlacementTarget = anchor, FlowDirection = FlowDirection };
            if (_all) Add(null, UiLanguage.T("كل المستودعات", "All warehouses"), menu);
            foreach (var w in warehouses.Where(x => x.IsActive))
                Add(w.Id, UiLanguage.Name(w.NameAr, w.NameEn), menu);
            ContextMenu = menu;
            menu.IsOpen = true;
        }
        catch (Exception ex) { MessageBox.Show(UiLanguage.Pick(ex.Message)); }
    }
    /// <summary>
    /// Asks for at most one search result, limited to this product in the given warehouse; no match
    /// yields 0.
    /// </summary>
    internal static async Task<decimal> QuantityAsync(Guid productId, Guid? location) =>
        (await AppServices.Get<IProductService>().SearchAsync(null, 1, 1, productId: productId, usage: "WAREHOUSE", warehouseId: location)).SingleOrDefault()?.CurrentQuantity ?? 0;
    private void Add(Guid? id, string name, ContextMenu menu)
    {
        // Nullable ids compare equal when both are null, so the all-warehouses item is checked
        // when WarehouseId is null.
        var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = WarehouseId == id };
        item.Click += async (_, _) =>
        {
            // Checked again because the cart may have changed while the menu was open.
            if (CanChange?.Invoke() == false) return;
            var old = WarehouseId;
            var label = Content;
            WarehouseId = id;
            Content = name + " ▾"; ToolTip = name;
            try { if (Changed is not null) await Changed(); }
            catch (Exception ex)
            {
                WarehouseId = old; Content = label;
                // Changed runs again after the rollback so dependents reload with the old id. A
                // second failure is swallowed so that the first error is the one shown.
                try { if (Changed is not null) await Changed(); } catch { }
                MessageBox.Show(UiLanguage.Pick(ex.Message));
            }
        };
        menu.Items.Add(item);
    }
}
