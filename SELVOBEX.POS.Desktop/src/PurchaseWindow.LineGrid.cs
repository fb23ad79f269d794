/*
 * Handles the purchase invoice's line grid and its helper actions: keyboard commits and moves
 * between line cells, the line snapshot for saving, the unit menu, the expiry-dates button and
 * reorder suggestions. Keyboard moves and unit changes first commit the pending grid edit through
 * CommitLineEdit, then call Refresh, so totals always reflect committed values. Lines live in
 * _lines and are read back as PurchaseLineInput records stamped with the current purchase
 * warehouse. A suggestion can add only a product not already on the order, priced through the same
 * Line constructor as other lines and in its base unit.
 */
using System.Net.Mail;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Persistence.Services;
using System.Runtime.Versioning;
namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
	    /// <summary>
	    /// Handles only Tab, Enter and arrow keys, plain or with Shift, on a real Line row; keys in
	    /// the placeholder entry row and other keys fall through to the grid's default handling.
	    /// </summary>
	    private void PurchaseTable_KeyDown(object sender, KeyEventArgs e)
	    {
	        if (_savingPurchase || _purchaseEntryBusy
	            || e.Key is not (Key.Tab or Key.Enter or Key.Left or Key.Up or Key.Right or Key.Down)
            || Keyboard.Modifiers is not (ModifierKeys.None or ModifierKeys.Shift)
	            || LinesGrid.CurrentItem is not Line line
	            || e.OriginalSource is TextBox { DataContext: PurchaseEntryPlaceholder })
	        {
	            return;
	        }
	        var editor = e.OriginalSource as TextBox;
	        // Shift only counts with Tab, and multi-line editors keep Enter and the arrows for
	        // their own text.
	        if (e.Key != Key.Tab && (Keyboard.Modifiers != ModifierKeys.None || editor?.AcceptsReturn == true)) return;
	        e.Handled = true;
	        _purchaseEntryMode = true;
	        var initialColumn = LinesGrid.CurrentColumn;
	        // Snapshot taken before the editor text is pushed, so a rejected value can be rolled
	        // back to the last accepted numbers.
	        var committedValues = (line.Quantity, line.Price, line.Discount);
	        if (editor != null)
	        {
	            editor.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
	            // A binding validation error keeps focus in the cell; the key is already marked
	            // handled, so the grid does not move either.
	            if (Validation.GetHasError(editor)) return;
	        }
	        // Discount may not exceed the line gross rounded to two places, e.g. quantity 2 at
	        // price 4.50 caps the discount at 9.00; anything out of range restores the snapshot
	        // and reselects the editor text for retyping.
	        if (line.Quantity <= 0 || line.Price < 0 || line.Discount < 0
	            || line.Discount > Math.Round(line.Quantity * line.Price, 2, MidpointRounding.AwayFromZero))
	        {
	            (line.Quantity, line.Price, line.Discount) = committedValues;
	            editor?.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
	            editor?.SelectAll();
	            return;
	        }
	        // A failed commit leaves the caret where it is without refreshing.
	        try { CommitLineEdit(); }
	        catch (InvalidOperationException) { return; }
	        Refresh();
	        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
	        {
	            FocusPurchaseEntryRow();
	            return;
	        }
	        if (e.Key == Key.Enter)
	        {
	            if (Keyboard.Modifiers != ModifierKeys.None) return;
	            // Enter from quantity goes on to price when price is shown and editable; otherwise
	            // it returns to the entry row for the next item.
	            if (initialColumn == QuantityColumn && PriceColumn.Visibility == Visibility.Visible && !PriceColumn.IsReadOnly)
	                FocusPurchaseCell(line, PriceColumn);
	            else FocusPurchaseEntryRow();
	            return;
	        }
	        // Only visible, editable columns take part, in the order the user sees them.
	        var columns = new DataGridColumn[] { QuantityColumn, PriceColumn, DiscountColumn, TotalColumn }
	            .Where(x => x.Visibility == Visibility.Visible && !x.IsReadOnly).OrderBy(x => x.DisplayIndex).ToArray();
	        if (e.Key is Key.Up or Key.Down)
	        {
	            var target = _lines.IndexOf(line) + (e.Key == Key.Down ? 1 : -1);
	            // Down from the last line lands on the entry row, while Up from the first line
	            // does nothing; the column is kept if it is editable, otherwise the first editable
	            // column is used.
	            if (target == _lines.Count) { FocusPurchaseEntryRow(); return; }
	            if (target >= 0 && target < _lines.Count) FocusPurchaseCell(_lines[target], columns.Contains(initialColumn) ? initialColumn : columns[0]);
	            return;
	        }
	        // Only Shift+Tab reaches this point, so Tab always steps back one column.
	        var step = e.Key == Key.Tab ? -1 : e.Key == Key.Right ? 1 : -1;
	        // In right-to-left layout the arrows are swapped so Left still moves visually
	        // leftward; Tab order is unaffected.
	        if (e.Key != Key.Tab && FlowDirection == FlowDirection.RightToLeft) step = -step;
	        var index = Array.IndexOf(columns, initialColumn) + step;
	        // Movement stops at the first and last editable column instead of wrapping.
	        if (index >= 0 && index < columns.Length) FocusPurchaseCell(line, columns[index]);
	    }

	    /// <summary>
	    /// Builds a fresh array each call, so later edits to _lines do not change a list already
	    /// handed out; every line takes the current purchase warehouse.
	    /// </summary>
	    internal IReadOnlyList<PurchaseLineInput> CurrentPurchaseLines()
	        => _lines.Select(x => new PurchaseLineInput(x.ProductId, x.Quantity, x.Price, x.Discount)
	            {
	                WarehouseId = _purchaseWarehouse.WarehouseId, UnitId = x.UnitId,
	                ExpectedUnitFactor = x.ExpectedUnitFactor, SerialNumbers = x.SerialNumbers
	            })
	            .ToArray();

    private void ChoosePurchaseUnit_Click(object sender, RoutedEventArgs e)
    {
        // Only rows whose units may change get a menu.
        if (sender is not Button { Tag: Line row } button || !row.CanChangeUnit) return;
        try
        {
            // Commits the pending cell edit first so the unit switch works on the values the user
            // just typed.
            CommitLineEdit();
            var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, FlowDirection = FlowDirection };
            foreach (var unit in row.Units)
            {
                // The current unit is shown checked; choosing an item switches the row's unit and
                // refreshes, with failures reported like add errors.
                var item = new MenuItem { Header = UiLanguage.Name(unit.Name, unit.NameEn), IsCheckable = true, IsChecked = unit.UnitId == row.UnitId };
                item.Click += (_, _) => { try { row.SelectUnit(unit.UnitId); Refresh(); } catch (Exception ex) { ShowAddError(ex); } };
                menu.Items.Add(item);
            }
            button.ContextMenu = menu;
            // The menu is attached and opened in code, directly below the button and in the
            // window's flow direction.
            menu.IsOpen = true;
        }
        catch (Exception ex) { ShowAddError(ex); }
    }

    /// <summary>
    /// Adds the expiry-dates button only when the user may write expiry data and expiry tracking is
    /// switched on, which is off unless set.
    /// </summary>
    private async Task AddExpiryActionAsync(WrapPanel actions, CompletedPurchase result)
    {
        try
        {
            if (!StockExpiry.CanWrite(_user)) return;
            if (!await UiSettings.Flag(AppServices.Get<IApplicationSettingsService>(), "Inventory.TrackExpiry", false)) return;
            var button = new Button { Name = "PurchaseExpiryAction", Content = UiLanguage.T("تواريخ الصلاحية", "Expiry dates") };
            UiStyle.SetIcon(button, "calendar");
            button.SetResourceReference(BackgroundProperty, "PrimaryBrush");
            button.Foreground = Brushes.White;
            button.Click += (_, _) => new PurchaseExpiryWindow(result.Id, result.InvoiceNumber) { Owner = this }.ShowDialog();
            // Inserted first so it leads the post-save action buttons.
            actions.Children.Insert(0, button);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

	    private async Task SuggestPurchasesAsync()
	    {
	        // Needs a signed-in user id and a local session; otherwise nothing happens.
	        if (_user.UserId is not { } actor) return;
	    if (CentralClientRuntime.IsRemote) return;
	        try
	        {
	            if (_requestId != null)
	                throw new InvalidOperationException(UiLanguage.T("أكمل استلام الطلب الحالي قبل إعداد اقتراح جديد", "Complete the current receipt before preparing a suggestion"));
	            // Lead time is stored per supplier under a key built from the supplier id in
	            // 32-digit form; with no supplier chosen nothing is read or saved.
	            var key = (SupplierBox.SelectedValue as Guid?) is { } id ? "Purchases.SupplierLeadDays." + id.ToString("N") : null;
	            var settings = AppServices.Get<IApplicationSettingsService>();
	            var saved = key == null ? null : await settings.GetAsync(key);
	            // A saved value outside 1-365 or not a number falls back to 7 days.
	            var days = new TextBox { Text = int.TryParse(saved, out var value) && value is >= 1 and <= 365 ? saved : "7", Width = 65 };
	            var refresh = new Button { Content = UiLanguage.T("احسب", "Calculate") };
	            var controls = new WrapPanel();
	            controls.Children.Add(new TextBlock { Text = UiLanguage.T("مهلة المورد بالأيام", "Supplier lead time (days)"), VerticalAlignment = VerticalAlignment.Center });
	            controls.Children.Add(days); controls.Children.Add(refresh);
	            Button? saveLead = null;
	            if (key != null)
	            {
	                saveLead = new Button { Content = UiLanguage.T("حفظ مدة المورد", "Save supplier lead time") };
	                controls.Children.Add(saveLead);
	                // Saving validates the same 1-365 range that Load uses.
	                saveLead.Click += async (_, _) =>
	                {
	                    if (!int.TryParse(days.Text, out var v) || v is < 1 or > 365)
	                        throw new ValidationException(UiLanguage.T("أدخل مدة بين 1 و365 يومًا", "Enter 1-365 days"));
	                    await settings.SetAsync(key, v.ToString(CultureInfo.InvariantCulture), actor);
	                };
	            }
	            var add = new Button { Content = UiLanguage.T("إضافة المحدد للطلب", "Add selected to order") };
		            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false };
		            foreach (var (header, path) in new[] { (UiLanguage.T("الصنف", "Item"), nameof(PurchaseSuggestion.Name)), (UiLanguage.T("صافي مبيعات 30 يومًا", "30-day net sales"), nameof(PurchaseSuggestion.Sold)), (UiLanguage.T("المتاح", "On hand"), nameof(PurchaseSuggestion.Stock)), (UiLanguage.T("تحت الطلب", "On order"), nameof(PurchaseSuggestion.Incoming)), (UiLanguage.T("حد الطلب", "Minimum"), nameof(PurchaseSuggestion.Minimum)), (UiLanguage.T("الكمية المقترحة", "Suggested"), nameof(PurchaseSuggestion.Quantity)) })
		                grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) });
		            var layout = new DockPanel { Margin = new Thickness(12) };
		            DockPanel.SetDock(controls, Dock.Top); DockPanel.SetDock(add, Dock.Bottom);
		            layout.Children.Add(controls); layout.Children.Add(add); layout.Children.Add(grid);
		            var reason = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(3, 8, 3, 8) };
		            DockPanel.SetDock(reason, Dock.Bottom);
		            // Inserted ahead of the grid and docked bottom, so the reason text sits above
		            // the add button while the grid, as the last child, fills the rest.
		            layout.Children.Insert(layout.Children.IndexOf(grid), reason);
	            // Validates the day count, then asks the stock service for suggestions for that
	            // many days, user and warehouse, and preselects the first row so its reason shows.
	            async Task Load()
	            {
	                if (!int.TryParse(days.Text, out var v) || v is < 1 or > 365)
	                    throw new ValidationException(UiLanguage.T("أدخل مدة بين 1 و365 يومًا", "Enter 1-365 days"));
	                grid.ItemsSource = await PurchaseSuggestions.ReadAsync(AppServices.Get<Persistence.PosDbContext>(), actor, v, DateTime.UtcNow); grid.SelectedIndex = grid.Items.Count == 0 ? -1 : 0;
	            }
	            grid.SelectionChanged += (_, _) => reason.Text = grid.SelectedItem is PurchaseSuggestion s ? UiLanguage.T(
	                $"بيع {s.Sold:0.###} في 30 يومًا، المتاح {s.Stock:0.###}، تحت الطلب {s.Incoming:0.###}، حد الطلب {s.Minimum:0.###}؛ المقترح {s.Quantity:0.###}.",
	                $"Sold {s.Sold:0.###} in 30 days, on hand {s.Stock:0.###}, on order {s.Incoming:0.###}, minimum {s.Minimum:0.###}; suggested {s.Quantity:0.###}.") : "";
	            var dialog = new Window { Title = UiLanguage.T("اقتراحات الشراء للمنشأة بالوحدة الأساسية", "Company purchase suggestions in base units"), Content = layout, FlowDirection = FlowDirection, Owner = this, Width = 760, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner };
	            // Every edit of the day box reloads; an invalid or failing load shows a warning
	            // and keeps the dialog open.
	            async void Days_TextChanged(object sender, TextChangedEventArgs args) { try { await Load(); } catch (Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); } }
	            // The button is disabled during a load so repeated clicks cannot overlap.
	            async void Refresh_Click(object sender, RoutedEventArgs args) { try { refresh.IsEnabled = false; await Load(); } catch (Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); } finally { refresh.IsEnabled = true; } }
	            days.TextChanged += Days_TextChanged;
	            refresh.Click += Refresh_Click;
	            // Setting DialogResult closes the dialog, with true only when a row is selected.
	            add.Click += (_, _) => dialog.DialogResult = grid.SelectedItem is PurchaseSuggestion;
	            // A failing first load goes to the outer catch and the dialog is never shown.
	            await Load();
	            if (dialog.ShowDialog() != true || grid.SelectedItem is not PurchaseSuggestion row) return;
	            var warehouseId = _purchaseWarehouse.WarehouseId;
	            // Looks the product up again by id, limited to products purchasable in the current
	            // warehouse; SingleOrDefault also rejects more than one match.
	            var products = await _products.SearchAsync(null, 1, 1, default, null, row.ProductId, "PURCHASE", null, warehouseId, null, false, false);
	            var p = products.SingleOrDefault()
	                ?? throw new InvalidOperationException(UiLanguage.T("الصنف غير متاح للشراء في المستودع المختار", "Item unavailable in selected warehouse"));
	            // Commits the open edit before the duplicate check so it sees the latest lines.
	            CommitLineEdit();
	            if (_lines.Any(x => x.ProductId == p.Id))
	                throw new InvalidOperationException(UiLanguage.T("الصنف موجود في الطلب الحالي؛ عدّل كميته", "Item already on the order; edit its quantity"));
	            var unit = ProductUnitSelection.ForPurchase(p, p.BaseUnitId);
	            // Suggested quantities are in base units, so the chosen purchase unit must have
	            // factor 1 or the quantity would be scaled.
	            if ((unit?.BaseFactor ?? 1) != 1) throw new InvalidOperationException(UiLanguage.T("تحقق من الوحدة الأساسية للصنف", "Verify the base unit"));
	            var full = await _products.GetAsync(p.Id) ?? throw new InvalidOperationException();
	            // Tax applies only when tax is enabled and the product is taxable, using the
	            // product rate or else the default; the line is then set to the same inclusive or
	            // exclusive entry basis as the rest of the invoice.
	            var line = new Line(p, full.PurchasePrice, unit, await _purchases.GetLastPurchaseBasePriceAsync(p.Id, actor)) { Quantity = row.Quantity,
	                TaxRate = _taxEnabled && p.IsTaxable ? p.TaxRate ?? _defaultTax : 0 };
	            line.SetEntryBasis(_purchaseEntryInclusive);
	            _lines.Add(line); Refresh();
	        }
	        catch (Exception ex) { ShowAddError(ex); }
	    }

	private static WarehouseSelector CreateWarehouseSelector()
	{
	    var selector = new WarehouseSelector(false)
	    { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 4, 8, 4) };
	    // Bound as a resource reference so the height follows later changes to ControlHeight.
	    selector.SetResourceReference(HeightProperty, "ControlHeight");
	    return selector;
	}
}
