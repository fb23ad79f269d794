/*
 * Manages a point-of-sale cart tied to a restaurant table and adapts its touch controls to the
 * screen. Opening a table loads its saved order into the cart as rebuilt rows. Saving sends the
 * cart back and prints a kitchen ticket for new items. Paying saves the table first, then marks it
 * paid against the invoice. These steps share _currentTable, _currentGuests, _requestId and
 * _tablePaid. Other handlers move a cart line's editors between one row and two rows as width
 * changes, scale touch-size resources, and show a code-built dialog for choosing a product's sale
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    /// <summary>
    /// Yields nothing when there is no tables button. The send and leave entries appear only while
    /// a table is current, ahead of the table map entry, which is always last.
    /// </summary>
    private IEnumerable<(string Automation, string ToolTip, Func<Task> Open)> TableMenuItems()
    {
        if (_tablesButton is null) yield break;
        if (_currentTable is { } currentTable)
        {
            yield return ("ToolsSendTable",
                UiLanguage.T("حفظ طاولة " + currentTable + " وإرسالها للمطبخ",
                              "Save table " + currentTable + " and send to the kitchen"),
                async () => await SendTableAsync(true));
            yield return ("ToolsLeaveTable",
                UiLanguage.T("ترك الطاولة دون حفظ التغييرات", "Leave the table without saving changes"),
                () => { NewInvoice(); return Task.CompletedTask; });
        }
        yield return ("ToolsTables", UiLanguage.T("خريطة الطاولات", "Table map"), OpenTablesAsync);
    }

    /// <summary>
    /// Forgets the table and its guest count, then refreshes the button so it reads as the plain
    /// table-map entry again.
    /// </summary>
    private void ClearCurrentTable()
    {
        _currentTable = null;
        _currentGuests = 0;
        ShowCurrentTable();
    }

    /// <summary>
    /// While a table is current, the button caption names that table and ends with a drop-down
    /// mark, and its tooltip offers sending or the map.
    /// </summary>
    private void ShowCurrentTable()
    {
        if (_tablesButton is null) return;
        _tablesButton.Content = _currentTable is null
            ? UiLanguage.T("الطاولات", "Tables")
            : UiLanguage.T("طاولة ", "Table ") + _currentTable + " ▾";
        _tablesButton.ToolTip = _currentTable is null
            ? UiLanguage.T("خريطة الطاولات", "Table map")
            : UiLanguage.T("إرسال للمطبخ أو خريطة الطاولات",
                           "Send to the kitchen or open the table map");
    }

    /// <summary>
    /// Continues only when the modal dialog returns true and a table was actually chosen;
    /// cancelling leaves the cart and current table untouched.
    /// </summary>
    internal async Task OpenTablesAsync()
    {
        var window = new TablesWindow { Owner = this };
        if (window.ShowDialog() != true || window.Chosen is not { } table) return;
        await UseTableAsync(table);
    }

    /// <summary>
    /// Any failure, including a product that can no longer be found, is caught at the end and shown
    /// in a message box. Lines already added to the cart stay there, but the table state below is
    /// not updated.
    /// </summary>
    internal async Task UseTableAsync(string table)
    {
        try
        {
            IReadOnlyList<ProductListItem> childProducts;
            List<ModifierOption> childModifiers;
            TableOrderView? order = await AppServices.Get<ITableOrderService>()
                .GetAsync(table, CancellationToken.None);
            // A table with no saved order is adopted with zero guests. A cart that already belongs
            // to a table is saved and cleared first. A cart with no table is kept and becomes this
            // table's cart.
            if (order is null)
            {
                if (_currentTable is not null && _cart.Count > 0 && await SendTableAsync(true) is null) return;
                _currentTable = table;
                _currentGuests = 0;
                MarkDineIn(table);
                ShowCurrentTable();
                return;
            }
            // A different table's non-empty cart is saved and sent before switching. A table-less
            // cart needs the cashier's consent to be discarded, and declining leaves everything as
            // it was. Reopening the current table reloads the saved order over unsaved edits.
            if (_currentTable is not null && _currentTable != table && _cart.Count > 0)
            {
                if (await SendTableAsync(true) is null) return;
            }
            else if (_currentTable is null && _cart.Count > 0
                     && System.Windows.MessageBox.Show(this,
                           UiLanguage.T("السلة الحالية ليست لطاولة وستُفرغ. المتابعة؟",
                                        "The current cart has no table and will be cleared. Continue?"),
                           Title, System.Windows.MessageBoxButton.YesNo,
                           System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;
            NewInvoice();
            foreach (TableOrderLine line in order.Lines)
            {
                // Looks the product up by id in the sale warehouse so each saved line maps to at
                // most one current product.
                childProducts = await _products.SearchAsync(null, 1, 1, usage: "WAREHOUSE",
                    productId: line.ProductId, warehouseId: _saleWarehouse.WarehouseId);
                ProductListItem product = childProducts.SingleOrDefault() ??
                    throw new InvalidOperationException(UiLanguage.T(
                        "الصنف " + line.Name + " لم يعد متاحًا", "Item " + line.Name + " is no longer available"));
                var options = await AppServices.Get<IModifierService>().GetAsync(product.Id, true);
                // Keeps only the modifier options whose ids were saved on the line; a line with no
                // saved ids gets none.
                childModifiers = options.Where(x => line.ModifierIds?.Contains(x.Id) == true).ToList();
                // The flag tells the row whether the product has any options at all. A line
                // without a saved unit falls back to the product's base unit.
                var row = new CartRow(product, _defaultTax, _taxEnabled, childModifiers,
                    options.Count > 0, line.UnitId ?? product.BaseUnitId)
                {
                    Quantity = line.Quantity,
                    Discount = line.Discount,
                    LineNote = line.Note
                };
                // Saved prices exclude option prices (TableLines subtracts them), so they are
                // added back here. For example, a saved 10.00 with 2.00 of options shows 12.00 and
                // is saved again as 10.00.
                row.UnitPrice = line.UnitPrice + row.OptionPrice;
                _cart.Add(row);
            }
            // Table state is set only after every line loaded, so a failure part-way never marks
            // the half-filled cart as this table.
            _currentTable = order.Table;
            _currentGuests = order.Guests;
            _requestId = order.RequestId;
            MarkDineIn(order.Table);
            ShowCurrentTable();
            Recalculate();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            System.Windows.MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title); 
        }
    }

    /// <summary>
    /// Only touches controls that are visible, so layouts without an order-type panel or dining
    /// label are left alone.
    /// </summary>
    private void MarkDineIn(string table)
    {
        if (OrderTypePanel.IsVisible) { DineInButton.IsChecked = true; TakeawayButton.IsChecked = false; }
        if (DiningLabelBox.IsVisible) DiningLabelBox.Text = table;
    }

    /// <summary>
    /// Turns each cart row into a saved table line, storing the price without its options so
    /// reloading can add current option prices back.
    /// </summary>
    private List<TableOrderLine> TableLines() =>
        _cart.Select(x => new TableOrderLine(x.ProductId, x.KitchenName, x.Quantity,
            x.UnitPrice - x.OptionPrice, x.Discount, x.LineNote, x.OptionIds, x.UnitId)).ToList();

    /// <summary>
    /// Returns null without saving when there is no table, no signed-in user id, an empty cart
    /// (with a toast), or a failure (with a message box). Otherwise it returns the kitchen ticket
    /// for the save.
    /// </summary>
    internal async Task<KitchenTicket?> SendTableAsync(bool clearAfter)
    {
        if (_currentTable is null || _currentUser.UserId is not { } user) return null;
        if (_cart.Count == 0)
        {
            Toast.Show(UiLanguage.T("السلة فارغة؛ لا شيء يُرسل.", "The cart is empty; nothing to send."), false);
            return null;
        }
        try
        {
            // Recalculates first so the saved total matches the cart lines being sent.
            decimal total = Recalculate().GrandTotal;
            var (order, ticket) = await AppServices.Get<ITableOrderService>().SaveAsync(
                _currentTable, _currentGuests, TableLines(), total, NotesBox.Text, user);
            await PrintKitchenTicketAsync(ticket);
            string table = order.Table;
            // When the cart stays open, it keeps the request id the service assigned, so later
            // saves and payment refer to the same order.
            if (clearAfter) NewInvoice();
            else _requestId = order.RequestId;
            // An empty ticket means the save found nothing new for the kitchen, and the toast says
            // so instead of a line count.
            Toast.Show(ticket.IsEmpty
                ? UiLanguage.T("حُفظت طاولة " + table + "؛ لا جديد للمطبخ.",
                               "Table " + table + " saved; nothing new for the kitchen.")
                : UiLanguage.T($"حُفظت طاولة {table} وأُرسل للمطبخ {ticket.Lines.Count} سطر.",
                               $"Table {table} saved; {ticket.Lines.Count} lines sent to the kitchen."),
                false);
            return ticket;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            System.Windows.MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title);
            return null;
        }
    }

    /// <summary>
    /// Clears _tablePaid for every payment attempt. It returns null for a sale with no table, or
    /// the table name to pass to CloseTableAfterSaleAsync after the sale.
    /// </summary>
    private async Task<string?> PrepareTablePaymentAsync()
    {
        _tablePaid = false;
        if (_currentTable is null) return null;
        // Saves without clearing, so the cart remains for payment. A null result throws, which
        // blocks payment rather than selling an unsaved table order.
        var ticket = await SendTableAsync(false);
        if (ticket is null) throw new InvalidOperationException(
            UiLanguage.T("تعذر حفظ طلب الطاولة قبل الدفع.",
                         "The table order could not be saved before payment."));
        return _currentTable;
    }

    /// <summary>
    /// Does nothing for a sale with no table or without a user id. _tablePaid is set before the
    /// service call, so it stays true even when closing fails. That failure only raises a toast and
    /// never undoes the sale.
    /// </summary>
    private async Task CloseTableAfterSaleAsync(string? table, Guid invoiceId)
    {
        if (table is null || _currentUser.UserId is not { } user) return;
        _tablePaid = true;
        try { await AppServices.Get<ITableOrderService>().MarkPaidAsync(table, invoiceId, user); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { Toast.Show(UiLanguage.T("بيعت الطاولة وتعذر إغلاقها: ", "The table was sold but not closed: ") + UiLanguage.Pick(ex.Message), false); }
    }

    /// <summary>
    /// Anchors the customer popup to the clicked button, falling back to CustomerActionButton when
    /// the sender is not a button.
    /// </summary>
    private void CustomerMenu_Open(object sender, System.Windows.RoutedEventArgs e)
    {
        var button = sender as System.Windows.Controls.Button ?? CustomerActionButton;
        if (_customerPopup is not null)
            _customerPopup.PlacementTarget = button;
        SelectCustomer_Click(button, e);
    }

    private void TouchCartLine_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Grid root)
            AdaptTouchCartLine(root);
    }

    /// <summary>
    /// Only width changes matter, since the layout choice depends on width alone.
    /// </summary>
    private void TouchCartLine_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.Grid root && e.WidthChanged)
            AdaptTouchCartLine(root);
    }

    /// <summary>
    /// Walks up the visual tree from the resized content to the nearest grid named
    /// TouchCartLineRoot and relays it once.
    /// </summary>
    private void TouchCartLine_ContentSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        for (System.Windows.DependencyObject? current = sender as System.Windows.DependencyObject;
             current is not null;
             current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Grid root && root.Name == "TouchCartLineRoot")
            {
                AdaptTouchCartLine(root);
                break;
            }
        }
    }

    /// <summary>
    /// Decides whether a cart line's editors sit inline in the header or on their own row below it.
    /// Nothing happens until the line has a width.
    /// </summary>
    private static void AdaptTouchCartLine(System.Windows.Controls.Grid root)
    {
        if (root.ActualWidth <= 0) return;
        // The header, editors, name, total and delete parts are found once and cached in the
        // root's Tag. Single throws if the line template lacks any of them.
        if (root.Tag is not TouchLineLayout layout)
        {
            System.Windows.Controls.Grid header = root.Children.OfType<System.Windows.Controls.Grid>()
                .Single(x => x.Name == "CartLineHeader");
            System.Windows.Controls.WrapPanel editors = root.Children.OfType<System.Windows.Controls.WrapPanel>()
                .Single(x => x.Name == "CartLineEditors");
            System.Windows.Controls.TextBlock name = header.Children.OfType<System.Windows.Controls.DockPanel>()
                .Single().Children.OfType<System.Windows.Controls.TextBlock>().Single();
            System.Windows.Controls.TextBlock total = header.Children.OfType<System.Windows.Controls.TextBlock>().Single();
            System.Windows.Controls.Button delete = header.Children.OfType<System.Windows.Controls.Button>().Single();
            layout = new TouchLineLayout(header, editors, name, total, delete);
            root.Tag = layout;
        }
        // Guards against re-entry, since moving the editors below triggers further size-changed
        // events for this same line.
        if (layout.Busy) return;
        layout.Busy = true;
        try
        {
            // Measuring with infinite space gives each part's natural, unwrapped width.
            var measure = new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity);
            layout.Editors.Measure(measure);
            layout.Name.Measure(measure);
            layout.Total.Measure(measure);
            layout.Delete.Measure(measure);
            double actions = 0;
            foreach (var action in ((System.Windows.Controls.DockPanel)layout.Name.Parent)
                .Children.OfType<System.Windows.Controls.Button>().Where(x => x.IsVisible))
            {
                action.Measure(measure);
                actions += action.DesiredSize.Width;
            }
            // The name counts as its width clamped between max(64, 4 × font size) and 120. For
            // example, at font size 14 with a 200-wide name, visible actions of 40, editors of
            // 180, total of 60 and delete of 36: 120+40+180+60+36+12 = 448. A 400-wide line
            // therefore stacks.
            double desired = Math.Clamp(layout.Name.DesiredSize.Width, Math.Max(64, layout.Name.FontSize * 4), 120)
                + actions + layout.Editors.DesiredSize.Width + layout.Total.DesiredSize.Width
                + layout.Delete.DesiredSize.Width + 12;
            bool inline = root.ActualWidth >= desired;
            // Leaves the tree alone when the mode has not changed, avoiding needless re-parenting
            // on every resize.
            if (inline == layout.Inline) return;
            // The editors must be detached first because a WPF element can have only one parent.
            if (layout.Editors.Parent is System.Windows.Controls.Panel parent) parent.Children.Remove(layout.Editors);
            // Inline mode opens header column 1 to fit the editors. Stacked mode collapses it to
            // zero and places the editors in row 2 of the root.
            layout.Header.ColumnDefinitions[1].Width = inline ? System.Windows.GridLength.Auto : new System.Windows.GridLength(0);
            System.Windows.Controls.Grid.SetColumn(layout.Editors, inline ? 1 : 0);
            System.Windows.Controls.Grid.SetRow(layout.Editors, inline ? 0 : 2);
            layout.Editors.Margin = inline ? new System.Windows.Thickness(4, 0, 4, 0)
                : new System.Windows.Thickness(0, 4, 0, 0);
            layout.Editors.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            (inline ? (System.Windows.Controls.Panel)layout.Header : root).Children.Add(layout.Editors);
            layout.Inline = inline;
        }
        finally { layout.Busy = false; }
    }

    /// <summary>
    /// Scaled fonts round and never drop below 13. For example, 12 × 1.2 = 14.4 becomes 14, and 10
    /// × 1.0 becomes 13. Unscaled values pass through unchanged.
    /// </summary>
    private double ScaleScreenFont(double value) => _screenSizingEnabled
        ? Math.Max(13, Math.Round(value * _screenSizingFactor))
        : value;

    /// <summary>
    /// Only a changed factor or mode triggers work; mode "Current" turns scaling off.
    /// </summary>
    internal void RefreshScreenSizing()
    {
        double factor = ScreenLayoutSettings.Factor(this);
        bool enabled = ScreenLayoutSettings.Mode != "Current";
        if (_screenSizingFactor == factor && _screenSizingEnabled == enabled) return;
        _screenSizingFactor = factor;
        _screenSizingEnabled = enabled;
        // Clearing the applied pair forces ApplyTouchTargets to rewrite its resources even if the
        // computed target comes out the same.
        _appliedTouchTarget = null;
        ApplyTouchTargets();
        ApplyDisplaySize();
    }

    private void ApplyTouchTargets()
    {
        // Before first layout the actual size is zero, so the requested Width and Height are used
        // instead.
        _touchTarget = DesktopLayoutMetrics.TouchTarget(
            ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height);
        if (_screenSizingEnabled)
            _touchTarget = Math.Clamp(Math.Round(_touchTarget * _screenSizingFactor), 44, 56);
        // The barcode layout sets no minimum, so each size resource keeps its own value there.
        double minimum = _barcodeLayout ? 0 : _touchTarget;
        if (_appliedTouchTarget?.Target == _touchTarget && _appliedTouchTarget?.IsBarcode == _barcodeLayout) return;
        _appliedTouchTarget = (_touchTarget, _barcodeLayout);
        Resources["Pos.FooterTarget"] = _touchTarget;
        // Each Pos.T{value} resource becomes at least the target. For example, with value 32 and
        // target 48 it becomes 48; in the barcode layout it stays 32.
        foreach (int value in TouchSizes)
            Resources[$"Pos.T{value}"] = Math.Max(value, minimum);
        ApplyCartTableMetrics();
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or closed. Otherwise it returns the unit that
    /// ProductUnitSelection.ForSale resolves for the tapped unit.
    /// </summary>
    private ProductUnitView? ChooseTouchProductUnit(ProductListItem product)
    {
        ProductUnitView? selected = null;
        var dialog = new Window
        {
            Name = "TouchUnitPicker",
            Title = UiLanguage.T("اختيار الوحدة", "Choose unit"),
            Owner = this,
            Width = 440,
            Height = 320,
            MinWidth = 360,
            MinHeight = 280,
            MaxHeight = Math.Max(300, ActualHeight - 60),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            FlowDirection = FlowDirection,
            Background = System.Windows.Media.Brushes.White
        };
        var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(18) };
        dialog.Content = root;
        var heading = new System.Windows.Controls.StackPanel { Margin = new Thickness(4, 0, 4, 12) };
        System.Windows.Controls.DockPanel.SetDock(heading, System.Windows.Controls.Dock.Top);
        root.Children.Add(heading);
        heading.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = UiLanguage.Name(product.NameAr, product.NameEn),
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        heading.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = UiLanguage.T("اختر الوحدة لإضافة الصنف إلى السلة",
                "Choose a unit to add this product to the cart"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.DimGray,
            Margin = new Thickness(0, 6, 0, 0)
        });
        var cancel = new System.Windows.Controls.Button
        {
            Name = "CancelTouchUnitButton",
            Content = UiLanguage.T("إلغاء", "Cancel"),
            IsCancel = true,
            MinHeight = 44,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(4, 10, 4, 0)
        };
        System.Windows.Controls.DockPanel.SetDock(cancel, System.Windows.Controls.Dock.Bottom);
        // Heading and cancel are docked before the scroll viewer is added, because a DockPanel
        // lets its last child fill the remaining space.
        root.Children.Add(cancel);
        cancel.Click += (_, _) => dialog.DialogResult = false;

        var grid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 2,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        root.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            Content = grid,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            PanningMode = System.Windows.Controls.PanningMode.VerticalOnly
        });
        // The unit that ProductUnitSelection.ForSale picks without an explicit choice is shown as
        // the default, with a thicker border and the selected-row brush.
        System.Guid? defaultUnitId = ProductUnitSelection.ForSale(product, null)?.UnitId;
        // Only active units are offered, two per row.
        foreach (ProductUnitView unit in product.UnitChoices.Where(x => x.IsActive))
        {
            var content = new System.Windows.Controls.StackPanel { Margin = new Thickness(4) };
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = UiLanguage.Name(unit.Name, unit.NameEn),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            });
            var price = new System.Windows.Controls.TextBlock
            {
                Text = $"{unit.SalePrice:N2} ⃁",
                FontSize = 14,
                Margin = new Thickness(0, 4, 0, 1),
                TextAlignment = TextAlignment.Center
            };
            // A resource reference rather than a fixed brush, so the colour follows the current
            // theme.
            price.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                "PrimaryDarkBrush");
            content.Children.Add(price);
            // The conversion line appears only for units that are not one base unit. For example,
            // a factor of 12 shows "12 × " followed by the product's unit.
            if (unit.BaseFactor != 1)
                content.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = unit.BaseFactor.ToString("0.####") + " × " + product.Unit,
                    FontSize = 12,
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
            var button = new System.Windows.Controls.Button
            {
                Tag = unit,
                Content = content,
                MinWidth = 0,
                MinHeight = 72,
                Margin = new Thickness(3),
                Padding = new Thickness(6),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(unit.UnitId == defaultUnitId ? 2 : 1)
            };
            button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
                "PrimaryBrush");
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                unit.UnitId == defaultUnitId ? "Pos.CartRowSelectedBrush" : "Pos.CartRowBackgroundBrush");
            button.Click += (_, _) =>
            {
                selected = ProductUnitSelection.ForSale(product, unit.UnitId);
                dialog.DialogResult = true;
            };
            grid.Children.Add(button);
        }

        return dialog.ShowDialog() == true ? selected : null;
    }

    /// <summary>
    /// Builds the sale lines from the cart. Like TableLines, it stores prices without option
    /// prices, assigns every line to the sale warehouse, and copies into an array fixed at call
    /// time.
    /// </summary>
    internal IReadOnlyList<SaleLineInput> CurrentSaleLines() => _cart.Select(x =>
        new SaleLineInput(x.ProductId, x.Quantity, x.UnitPrice - x.OptionPrice, x.Discount,
            x.OptionIds, x.LineNote, x.ScaleBarcode)
        {
            WarehouseId = _saleWarehouse.WarehouseId,
            UnitId = x.UnitId,
            ExpectedUnitFactor = x.ExpectedUnitFactor,
            SerialNumbers = x.SerialNumbers
        }).ToArray();
}
