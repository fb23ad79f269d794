/*
 * Licensed bulk deletion of catalog items. The Selected scope starts from the items passed in
 * (found one by one by id); the LatestFilter scope starts from a search the user types. The user
 * ticks rows in the result, gives a reason of at least five characters and confirms; each item
 * then goes through IDataCleanupService.DeleteProductAsync, which refuses items with history, and
 * the summary lists how many were removed and why the others were kept.
 */
using System.Collections.ObjectModel;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>Which items a bulk deletion starts from.</summary>
internal enum BulkProductCatalogCleanupScope
{
    /// <summary>The items selected in the products page.</summary>
    Selected,
    /// <summary>The items of the latest products search.</summary>
    LatestFilter
}

internal sealed class BulkCleanupWindow : Window
{
    private readonly ObservableCollection<ProductListItem> _rows = [];
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended, MinHeight = 260 };
    private readonly TextBox _search = new() { Name = "BulkCleanupSearch" };
    private readonly TextBox _reason = new() { Name = "BulkCleanupReason", MaxLength = 500 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button _delete = new() { Name = "BulkCleanupDeleteButton", MinWidth = 120 };

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>productIds are the selected items, if any.</summary>
    internal BulkCleanupWindow(BulkProductCatalogCleanupScope scope, IReadOnlyList<Guid>? productIds)
    {
        Title = T("حذف جماعي للأصناف", "Bulk item deletion");
        Width = 820; Height = 640; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Text = T("حدد الأصناف المراد حذفها. لا تُحذف الأصناف التي لها حركات أو فواتير؛ تبقى ويُذكر السبب.",
                     "Select the items to delete. Items with movements or invoices are kept and the reason is shown.")
        });
        var searchButton = new Button { Content = T("بحث", "Search"), Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(searchButton, Dock.Right);
        top.Children.Add(new DockPanel { Children = { searchButton, _search } });
        root.Children.Add(top);
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        bottom.Children.Add(new TextBlock { Text = T("سبب الحذف (5 أحرف على الأقل)", "Reason for deletion (at least 5 characters)"), Margin = new Thickness(0, 8, 0, 2) });
        bottom.Children.Add(_reason);
        bottom.Children.Add(_status);
        _delete.Content = T("حذف المحدد", "Delete selected");
        UiStyle.SetIcon(_delete, "delete");
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 90, Margin = new Thickness(6, 0, 0, 0) };
        bottom.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Children = { _delete, close } });
        root.Children.Add(bottom);
        _grid.Columns.Add(new DataGridTextColumn { Header = T("رقم الصنف", "Item number"), Binding = new Binding(nameof(ProductListItem.ProductNumber)), Width = 110 });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الصنف", "Item"), Binding = new Binding(nameof(ProductListItem.NameAr)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الباركود", "Barcode"), Binding = new Binding(nameof(ProductListItem.Barcode)), Width = 140 });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الكمية", "Quantity"), Binding = new Binding(nameof(ProductListItem.CurrentQuantity)) { StringFormat = "0.###" }, Width = 90 });
        _grid.ItemsSource = _rows;
        root.Children.Add(_grid);
        searchButton.Click += async (_, _) => await SearchAsync();
        _search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SearchAsync(); };
        _delete.Click += async (_, _) => await DeleteAsync();
        Loaded += async (_, _) =>
        {
            if (scope == BulkProductCatalogCleanupScope.Selected && productIds is { Count: > 0 }) await LoadAsync(productIds);
            else _search.Focus();
        };
    }

    private async Task LoadAsync(IReadOnlyList<Guid> ids)
    {
        var products = AppServices.Get<IProductService>();
        _rows.Clear();
        foreach (var id in ids.Distinct())
            foreach (var item in await products.SearchAsync("", 1, 1, productId: id))
                _rows.Add(item);
        _grid.SelectAll();
    }

    private async Task SearchAsync()
    {
        try
        {
            var found = await AppServices.Get<IProductService>().SearchAsync(_search.Text.Trim(), 1, 500);
            _rows.Clear();
            foreach (var item in found) _rows.Add(item);
            _status.Text = T($"{found.Count} صنف.", $"{found.Count} item(s).");
        }
        catch (Exception ex) { _status.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Deletes one item at a time, so a refused item does not stop the rest; the removed rows
    /// leave the list.
    /// </summary>
    private async Task DeleteAsync()
    {
        var selected = _grid.SelectedItems.OfType<ProductListItem>().ToList();
        var reason = _reason.Text.Trim();
        if (selected.Count == 0) { _status.Text = T("حدد صنفًا واحدًا على الأقل.", "Select at least one item."); return; }
        if (reason.Length < 5) { _status.Text = T("اكتب سببًا واضحًا.", "Enter a clear reason."); return; }
        if (MessageBox.Show(this, T($"حذف {selected.Count} صنف نهائيًا؟", $"Delete {selected.Count} item(s) permanently?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        var cleanup = AppServices.Get<IDataCleanupService>();
        if (!await cleanup.AvailableAsync("products.delete"))
        {
            _status.Text = T("الحذف غير متاح بالترخيص أو الصلاحيات.", "Deletion is not available for this licence or user.");
            return;
        }
        _delete.IsEnabled = false;
        var removed = 0;
        var kept = new List<string>();
        try
        {
            foreach (var item in selected)
            {
                try
                {
                    await cleanup.DeleteProductAsync(item.Id, reason);
                    _rows.Remove(item);
                    removed++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or ArgumentException)
                {
                    kept.Add(item.NameAr + ": " + UiLanguage.Pick(ex.Message));
                }
            }
        }
        finally { _delete.IsEnabled = true; }
        _status.Text = T($"حُذف {removed} صنف.", $"Deleted {removed} item(s).") + (kept.Count == 0 ? "" : "\n" + string.Join("\n", kept.Take(10)));
    }
}
