/*
 * Builds the product catalogue view inside the main window. It inserts kind, category, show-all,
 * paging and count controls into existing panels, then sends every search, filter, page, sort,
 * favourite toggle and bulk unit change through LoadProductsAsync. That loader stamps each request
 * with a generation number and waits on a shared gate, and it drops its rows whenever a newer
 * request has bumped the generation, so only the latest request reaches the grid.
 * InstallProductKindFilter must run first because it adds the controls that
 * InstallProductPageFilters positions against. Purchase prices are fetched separately on each load
 * and shown only with permission and server support.
 */
using SELVOBEX.POS.Application.Catalog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace SELVOBEX.POS.Desktop
{
    /// <summary>Adds the shared, non-destructive product search and filter controls.</summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Expects the kind filter already in the search header and the Previous button already in
        /// the filters bar, because the new controls are inserted relative to them. If the kind
        /// filter is missing, IndexOf returns -1 and the category filter goes to position 0.
        /// </summary>
        private void InstallProductPageFilters()
        {
            RegisterName("ProductCategoryFilter", _categoryFilter);
            RegisterName("ProductShowAll", _showAllProducts);
            RegisterName("ProductCountText", _productCount);
            var header = (Panel)ProductSearchBox.Parent;
            header.Children.Insert(header.Children.IndexOf(_productKindFilter) + 1, _categoryFilter);
            ProductFiltersBar.Children.Insert(ProductFiltersBar.Children.IndexOf(_catalogPrevious), _showAllProducts);
            ProductFiltersBar.Children.Add(_productCount);
            // Show-all defaults to on: a missing file, any content other than "false" after
            // trimming, or an IO failure all leave it checked.
            try { _showAllProducts.IsChecked = !File.Exists(ShowAllPath) || File.ReadAllText(ShowAllPath).Trim() != "false"; }
            catch (System.IO.IOException) { _showAllProducts.IsChecked = true; }
            LabelProductPageFilters();
            // The _categoriesLoaded guard ignores selection changes raised while the category list
            // is being rebuilt, so only a user's choice starts a reload. Every filter change goes
            // back to page 1.
            _categoryFilter.SelectionChanged += async (_, _) => { if (!IsLoaded || !_categoriesLoaded) return; _catalogPage = 1; try { await LoadProductsAsync(); } catch (Exception exception) { MessageBox.Show(PanelOwner, UiLanguage.Pick(exception.Message)); } };
            // The choice is saved before reloading. A failed save is only logged, so the reload
            // still runs with the new setting.
            _showAllProducts.Click += async (_, _) => { try { Directory.CreateDirectory(Path.GetDirectoryName(ShowAllPath)!); File.WriteAllText(ShowAllPath, _showAllProducts.IsChecked == true ? "true" : "false"); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { App.Log(exception); } _catalogPage = 1; try { await LoadProductsAsync(); } catch (Exception exception) { MessageBox.Show(PanelOwner, UiLanguage.Pick(exception.Message)); } };
        }

        private void LabelProductPageFilters()
        {
            _showAllProducts.Content = UiLanguage.T("عرض الكل", "Show all");
        }

        /// <summary>
        /// Remembers the selected category id, rebuilds the list with a null "All categories" entry
        /// first, and then restores the selection. If the saved category no longer exists,
        /// SelectedIndex stays -1 and falls back to 0. The flag is false during the rebuild so
        /// SelectionChanged is ignored.
        /// </summary>
        private async Task LoadCategoryChoicesAsync()
        {
            var selected = _categoryFilter.SelectedValue as Guid?;
            var categories = await _services.GetRequiredService<ILookupService>().GetCategoriesAsync();
            _categoriesLoaded = false;
            _categoryFilter.ItemsSource = new[] { new CategoryChoice(null, UiLanguage.T("كل الأقسام", "All categories")) }
                .Concat(categories.Select(x => new CategoryChoice(x.Id, UiLanguage.Name(x.Name, x.NameEn)))).ToArray();
            _categoryFilter.SelectedValue = selected;
            if (_categoryFilter.SelectedIndex < 0) _categoryFilter.SelectedIndex = 0;
            _categoriesLoaded = true;
        }

        /// <summary>
        /// In paged mode this returns one page of 100 at _catalogPage. In show-all mode it pulls
        /// pages of 200 until a short page arrives, capped at 250 pages (50,000 rows). Example: 430
        /// matches gives pages of 200, 200 and 30, then stops. Exactly 400 needs a third, empty
        /// call.
        /// </summary>
        private async Task<IReadOnlyList<ProductListItem>> ReadProductsAsync(string query, bool? kind, Guid? category)
        {
            var all = _showAllProducts.IsChecked == true;
            if (!all)
                return await _products.SearchAsync(query, _catalogPage, 100, categoryId: category, scaleProducts: kind, warehouseId: _catalogWarehouse.WarehouseId, sortBy: _catalogSort, descending: _catalogSortDescending);
            var rows = new List<ProductListItem>();
            for (var page = 1; page <= 250; page++)
            {
                var batch = await _products.SearchAsync(query, page, 200, categoryId: category, scaleProducts: kind, warehouseId: _catalogWarehouse.WarehouseId, sortBy: _catalogSort, descending: _catalogSortDescending);
                rows.AddRange(batch);
                if (batch.Count < 200) break;
            }
            return rows;
        }

        /// <summary>
        /// The order of steps here matters: the kind filter joins the header and the paging buttons
        /// join the filters bar before InstallProductPageFilters places its controls beside them.
        /// </summary>
        private void InstallProductKindFilter()
        {
            InstallWarehouseTools();
            ProductToolsButton.Content = UiLanguage.T("أدوات وتقارير", "Tools and reports");
            _useBaseSaleUnits.Header = UiLanguage.T("البيع بالوحدة الأساسية للمحدد", "Use base sale units for selected");
            _useBaseSaleUnits.Click += UseBaseSaleUnits_Click;
            ProductToolsButton.ContextMenu.Items.Add(_useBaseSaleUnits);
            RegisterName("ProductKindFilter", _productKindFilter);
            LabelProductKindFilter();
            _productKindFilter.SelectedIndex = 0;
            ((Panel)ProductSearchBox.Parent).Children.Add(_productKindFilter);
            // The grid's own sorting is replaced by CatalogSorting.
            ProductsGrid.Sorting += CatalogSorting;
            ProductSearchBox.TextChanged += (_, _) => ScheduleCatalogSearch();
            // Bumping the generation on close makes any load still running discard its rows.
            Closed += (_, _) => { _catalogSearchTimer.Stop(); _catalogGeneration++; };
            // The timer is stopped first so each pause in typing fires it only once.
            _catalogSearchTimer.Tick += async (_, _) => { _catalogSearchTimer.Stop(); await SearchCatalogAsync(); };
            foreach (var control in new UIElement[] { _catalogPrevious, _catalogPageText, _catalogNext }) ProductFiltersBar.Children.Add(control);
            _catalogPrevious.Click += async (_, _) => await ChangeCatalogPageAsync(-1);
            _catalogNext.Click += async (_, _) => await ChangeCatalogPageAsync(1);
            _productKindFilter.SelectionChanged += async (_, _) =>
            {
                // Changing the kind always restarts at page 1. Changes before the window has
                // loaded, such as the initial SelectedIndex, are ignored.
                if (!IsLoaded) return; _catalogPage = 1; try { await LoadProductsAsync(); }
                catch (System.Exception exception) { MessageBox.Show(PanelOwner, UiLanguage.Pick(exception.Message)); }
            };
            InstallProductPageFilters();
        }

        /// <summary>
        /// Restarting the timer debounces typing, so only the last keystroke of a burst searches.
        /// </summary>
        private void ScheduleCatalogSearch()
        {
            if (!IsLoaded) return;
            _catalogGeneration++; // The typed text supersedes the older full-catalog search.
            _catalogPage = 1;
            _catalogSearchTimer.Stop();
            _catalogSearchTimer.Start();
        }

        /// <summary>
        /// Searches and renders page one immediately. A slow earlier query may finish
        /// later, so every continuation checks its captured generation before UI.
        /// </summary>
        private async Task SearchCatalogAsync()
        {
            // Stops the timer in case a search runs directly while one is pending.
            _catalogSearchTimer.Stop();
            _catalogPage = 1;
            try { await LoadProductsAsync(); }
            catch (Exception exception)
            {
                App.Log(exception);
                // The message appears only while the window is visible, so a load that fails after
                // closing is just logged.
                if (IsVisible) MessageBox.Show(PanelOwner, UiLanguage.Pick(exception.Message));
            }
        }

        /// <summary>
        /// The page never goes below 1. Example: on page 1 with direction -1, Math.Max(1, 0)
        /// reloads page 1.
        /// </summary>
        private async Task ChangeCatalogPageAsync(int direction)
        {
            var previous = _catalogPage;
            _catalogPage = Math.Max(1, previous + direction);
            // Both buttons stay disabled during the load so repeated clicks cannot stack page
            // changes. A successful load re-enables them.
            _catalogPrevious.IsEnabled = _catalogNext.IsEnabled = false;
            try { await LoadProductsAsync(); }
            catch (Exception exception)
            {
                // On failure the page number goes back to where it was and the buttons are enabled
                // as for that page.
                _catalogPage = previous;
                _catalogPrevious.IsEnabled = previous > 1;
                _catalogNext.IsEnabled = true;
                MessageBox.Show(this, UiLanguage.Pick(exception.Message));
            }
        }

        /// <summary>
        /// Menu items carry their required permission in Tag. Items without a string Tag are always
        /// collapsed.
        /// </summary>
        private void ProductTools_Click(object sender, RoutedEventArgs e)
        {
            // Conditional actions are hidden, not rendered as impossible controls.
            foreach (var item in ProductToolsButton.ContextMenu.Items.OfType<MenuItem>())
            {
                var permission = item.Tag as string;
                item.Visibility = permission is not null && _currentUser.HasPermission(permission)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            ProductToolsButton.ContextMenu.PlacementTarget = ProductToolsButton;
            // Copying FlowDirection makes the menu follow the window's right-to-left or
            // left-to-right layout.
            ProductToolsButton.ContextMenu.FlowDirection = FlowDirection;
            ProductToolsButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Re-applies every label in the current language. Replacing ItemsSource drops the
        /// selection, so the kind value is saved first, with "ALL" as the default.
        /// </summary>
        private void LabelProductKindFilter()
        {
            var previous = _productKindFilter.SelectedValue as string ?? "ALL";
            _useBaseSaleUnits.Header = UiLanguage.T("البيع بالوحدة الأساسية للمحدد", "Use base sale units for selected");
            ProductToolsButton.Content = UiLanguage.T("أدوات وتقارير", "Tools and reports");
            _catalogPrevious.Content = UiLanguage.T("السابق", "Previous");
            _catalogNext.Content = UiLanguage.T("التالي", "Next");
            LabelProductPageFilters();
            // Clearing the flag makes the next load rebuild the category list with names in the
            // new language.
            _categoriesLoaded = false;
            _productKindFilter.ItemsSource = new[]
            {
                new ProductKindChoice("ALL", UiLanguage.T("كل أنواع الأصناف", "All product types")),
                new ProductKindChoice("STOCK", UiLanguage.T("أصناف مخزنية", "Stock products")),
                new ProductKindChoice("SCALE", UiLanguage.T("أصناف ميزانية", "Scale products"))
            };
            // Restoring the value raises SelectionChanged, which reloads the grid once the window
            // is loaded.
            _productKindFilter.SelectedValue = previous;
        }

        private async void UseBaseSaleUnits_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Problems are raised as exceptions so the single catch below shows them as a
                // message.
                if (!_currentUser.HasPermission("products.manage") || _currentUser.UserId is not { } actor)
                    throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية تعديل الأصناف.", "No permission to edit products."));
                var products = ProductsGrid.SelectedItems.OfType<ProductListItem>().Select(x => x.Id).ToArray();
                if (products.Length == 0) throw new InvalidOperationException(UiLanguage.T("حدد الأصناف أولًا.", "Select products first."));
                // Answering anything but Yes leaves the products unchanged.
                if (System.Windows.MessageBox.Show(this, UiLanguage.T($"جعل الوحدة الأساسية هي الافتراضية للبيع لـ {products.Length} صنف؟ لا تتغير الأسعار أو الأرصدة أو الفواتير السابقة.", $"Use the base unit as the sale default for {products.Length} products? Prices, stock and old invoices remain unchanged."), UiLanguage.T("الوحدة الافتراضية للبيع", "Default sale unit"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                await _services.GetRequiredService<IProductUnitService>().UseBaseSaleUnitsAsync(products, actor);
                await LoadProductsAsync();
            }
            catch (System.Exception exception) { System.Windows.MessageBox.Show(this, UiLanguage.Pick(exception.Message)); }
        }

        /// <summary>
        /// SCALE maps to true and STOCK to false. ALL or no selection gives null, which is passed
        /// to the search as the kind.
        /// </summary>
        private bool? ProductKind() => (_productKindFilter.SelectedValue as string) switch
        {
            "SCALE" => true,
            "STOCK" => false,
            _ => null
        };

        private async Task LoadProductsAsync()
        {
            // The generation, page, query and kind are captured before waiting, so the load uses
            // the request as it was when it started.
            var generation = ++_catalogGeneration;
            var page = _catalogPage;
            var query = ProductSearchBox.Text;
            var kind = ProductKind();
            // The gate runs one load at a time, so rows and button states from two loads cannot
            // interleave.
            await _catalogLoadGate.WaitAsync();
            try
            {
                // While this search waited for the gate, a newer request, filter or save
                // already started. Drop this stale one before it can publish old rows.
                if (generation != _catalogGeneration) return;
                if (!_categoriesLoaded) await LoadCategoryChoicesAsync();
                var all = _showAllProducts.IsChecked == true;
                var rows = await ReadProductsAsync(query, kind, _categoryFilter.SelectedValue as Guid?);
                // The generation is checked again after every await, since a newer request can
                // start during any of them.
                if (generation != _catalogGeneration) return;
                await LoadPurchasePricesAsync(rows, generation);
                if (generation != _catalogGeneration) return;
                _productCount.Text = all ? UiLanguage.T($"عدد الأصناف: {rows.Count:N0}", $"Items: {rows.Count:N0}") : UiLanguage.T($"في هذه الصفحة: {rows.Count:N0}", $"On this page: {rows.Count:N0}");
                foreach (var control in new UIElement[] { _catalogPrevious, _catalogNext, _catalogPageText })
                    control.Visibility = all ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                // A localised copy of each row is made with `with`, so the fetched rows are not
                // modified.
                ProductsGrid.ItemsSource = rows.Select(x => x with { NameAr = UiLanguage.Name(x.NameAr, x.NameEn), Category = UiLanguage.Name(x.Category, x.CategoryEn) }).ToList();
                ShowCatalogSort();
                _catalogPrevious.IsEnabled = page > 1;
                // Next is enabled only when a full page of 100 came back. A total of exactly 100
                // matches still enables Next, and that next page is empty.
                _catalogNext.IsEnabled = !all && rows.Count == 100;
                _catalogPageText.Text = string.Concat(UiLanguage.T("صفحة ", "Page "), page);
                _deleteProduct.Content = UiLanguage.T("حذف آمن", "Safe delete");
                _deleteProduct.Visibility = await _services.GetRequiredService<IDataCleanupService>().AvailableAsync("products.delete")
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            finally
            {
                // The gate is released even when a load fails or returns early as stale.
                _catalogLoadGate.Release();
            }
        }

        // Sort the bounded catalog page, on the server so the whole filtered list is
        // ordered rather than just the rows already on screen.
        private async void CatalogSorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the DataGrid's in-memory sort. Columns not in
            // CatalogSortable are ignored.
            e.Handled = true;
            var path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path) || !CatalogSortable.Contains(path)) return;
            // Clicking the current sort column flips its direction, and a new column starts
            // ascending. Example: SalePrice gives ascending, SalePrice again gives descending,
            // then another column gives ascending.
            _catalogSortDescending = _catalogSort == path && !_catalogSortDescending;
            _catalogSort = path;
            _catalogPage = 1;
            try { await LoadProductsAsync(); }
            catch (Exception exception) { System.Windows.MessageBox.Show(this, UiLanguage.Pick(exception.Message)); }
        }

        /// <summary>
        /// The built-in sort is suppressed, so the arrow is drawn here on the single column that
        /// matches the server sort.
        /// </summary>
        private void ShowCatalogSort()
        {
            foreach (var column in ProductsGrid.Columns)
                column.SortDirection = _catalogSort is not null && column.SortMemberPath == _catalogSort
                    ? _catalogSortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending : null;
        }

        private async void ProductFavorite_Click(object sender, RoutedEventArgs e)
        {
            // The row travels in the button's Tag. Marking the click handled keeps it from also
            // acting on the row.
            if (sender is not Button { Tag: ProductListItem item }) return;
            e.Handled = true;
            try
            {
                if (AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().UserId is not { } actor) return;
                // The new state is the opposite of what the row showed, and the reload then shows
                // the stored value.
                await _products.SetFavoriteAsync(item.Id, !item.IsFavorite, actor);
                await LoadProductsAsync();
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, UiLanguage.Pick(exception.Message));
            }
        }

        private async Task LoadPurchasePricesAsync(IReadOnlyList<ProductListItem> rows, int generation)
        {
            // Headers are matched by binding path so they follow the current language whatever the
            // column order.
            ProductsGrid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
            foreach (var column in ProductsGrid.Columns.OfType<DataGridBoundColumn>())
            {
                if (column.Binding is not System.Windows.Data.Binding { Path.Path: { } path }) continue;
                var header = path switch { "ProductNumber" => UiLanguage.T("رقم الصنف", "Item code"), "NameAr" => UiLanguage.T("الصنف", "Item"), "Category" => UiLanguage.T("التصنيف", "Category"), "Unit" => UiLanguage.T("الوحدة", "Unit"), "SalePrice" => UiLanguage.T("سعر البيع", "Sale price"), "CurrentQuantity" => UiLanguage.T("الرصيد", "Stock"), "IsScaleProduct" => UiLanguage.T("النوع", "Type"), _ => null };
                if (header is not null) column.Header = header;
            }
            // The map is emptied first, so the converter shows no price for rows from an earlier
            // load.
            _catalogPurchasePrices = new Dictionary<Guid, decimal>();
            if (_catalogPurchasePriceColumn is null)
            {
                // The column is created once. Its converter reads the _catalogPurchasePrices field
                // on each call, so replacing the map later changes what it shows.
                _catalogPurchasePriceColumn = new DataGridTextColumn
                {
                    IsReadOnly = true,
                    Width = new System.Windows.Controls.DataGridLength(75),
                    CanUserSort = false,
                    Visibility = System.Windows.Visibility.Collapsed,
                    Binding = new System.Windows.Data.Binding("Id")
                    {
                        Converter = new PurchasePriceDisplay(id => _catalogPurchasePrices.TryGetValue(id, out var price) ? price : null)
                    }
                };
                ProductsGrid.Columns.Add(_catalogPurchasePriceColumn);
                UiAccess.SetPermission(_catalogPurchasePriceColumn, "products.purchasePrice.view");
                var salePrice = ProductsGrid.Columns.OfType<DataGridBoundColumn>()
                    .FirstOrDefault(x => x.Binding is System.Windows.Data.Binding { Path.Path: nameof(ProductListItem.SalePrice) });
                // Taking the sale price's display slot places purchase price just before sale
                // price, pushing sale price one place right.
                if (salePrice is not null) _catalogPurchasePriceColumn.DisplayIndex = salePrice.DisplayIndex >= 0
                    ? salePrice.DisplayIndex
                    : ProductsGrid.Columns.IndexOf(salePrice);
            }
            _catalogPurchasePriceColumn.Header = UiLanguage.T("سعر الشراء", "Purchase price");
            // The column stays hidden unless the user may see purchase prices and the server
            // supports the feature.
            _catalogPurchasePriceColumn.Visibility = System.Windows.Visibility.Collapsed;
            if (!_currentUser.HasPermission("products.purchasePrice.view") || !CentralClientRuntime.Supports("product-purchase-prices-v1")) return;
            var actor = _currentUser.UserId;
            var service = _services.GetRequiredService<IProductPurchasePrices>();
            var prices = new Dictionary<Guid, decimal>();
            // Ids are deduplicated and requested in chunks of 500. Example: 1,200 ids take three
            // calls of 500, 500 and 200.
            foreach (var page in rows.Select(x => x.Id).Distinct().Chunk(500))
            {
                var price = await service.ReadAsync(page);
                // After each chunk the load gives up, leaving the column hidden, if it has been
                // superseded, the user has changed, or the permission has been revoked.
                if (generation != _catalogGeneration || actor != _currentUser.UserId || !_currentUser.HasPermission("products.purchasePrice.view")) return;
                foreach (var item in price) prices[item.Key] = item.Value;
            }
            // Prices are published only after every chunk has arrived, never partly.
            _catalogPurchasePrices = prices;
            _catalogPurchasePriceColumn.Visibility = System.Windows.Visibility.Visible;
        }

        private void InstallSerialStockActions()
        {
            // The button appears only when the selected row tracks serial numbers and the user has
            // the serial view permission.
            var serial = new Button { Content = UiLanguage.T("الأرقام التسلسلية", "Serial numbers"), Visibility = System.Windows.Visibility.Collapsed };
            ProductActionsBar.Children.Add(serial);
            ProductsGrid.SelectionChanged += (_, _) =>
                serial.Visibility = ProductsGrid.SelectedItem is ProductListItem { TracksSerialNumbers: true } && _currentUser.HasPermission("products.serial.view")
                    ? Visibility.Visible : Visibility.Collapsed;
            serial.Click += (_, _) =>
            {
                // The selection is checked again on click because it may have changed since the
                // button became visible.
                if (ProductsGrid.SelectedItem is ProductListItem item && item.TracksSerialNumbers)
                    new SerialStockWindow(item.Id, item.NameAr) { Owner = this }.ShowDialog();
            };
        }
    }
}
