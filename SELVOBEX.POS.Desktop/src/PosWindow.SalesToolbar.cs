/*
 * Builds and drives the cashier sales screen's chrome: a one-time toolbar that takes over existing
 * header controls, and a tools menu whose entries are filtered by the current user's permissions
 * and laid out in balanced columns. Choosing a sales view or menu design goes through guards that
 * refuse while a payment, hold, scan or missing-product add is in progress and that first commit
 * any open cart edit. The choice is then written to a file and the screen is rebuilt and products
 * reloaded from page 1. The assigned employee label is refreshed together with a scheduled cart
 * save.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using SELVOBEX.POS.Application;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using QRCoder;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    #region من العرض التقليدي: تبديل واجهة البيع

    private void EnsureSalesToolbar()
    {
        // Runs only once per window, which also keeps RegisterName from seeing a duplicate name
        // and keeps the Closed handler from being attached twice.
        if (_salesToolbar is not null) return;
        var root = (Grid)Content;
        // Hides the original header row; Single throws unless exactly one Border sits in row 0 of
        // the root grid.
        root.Children.OfType<Border>().Single(x => Grid.GetRow(x) == 0).Visibility = Visibility.Collapsed;
        _salesToolbar = new Grid { Name = "SalesToolbar", Margin = new Thickness(6, 4, 6, 4), FlowDirection = FlowDirection.LeftToRight };
        RegisterName(_salesToolbar.Name, _salesToolbar);
        // Eleven columns, only column 3 (the search host) is star-sized so it absorbs spare width;
        // column 5 receives no element here.
        for (var i = 0; i < 11; i++)
            _salesToolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        var toolbarBorder = new Border { Background = (Brush)FindResource("BackgroundBrush"), BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Child = _salesToolbar };
        // Resource references replace the FindResource values so the toolbar follows later theme
        // changes instead of keeping the brushes found at creation.
        toolbarBorder.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
        toolbarBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // Added without a row, so the new toolbar takes the root grid's row 0 where the hidden
        // header was.
        root.Children.Add(toolbarBorder);
        Place(HomeButton, 0);
        // Moves the panel holding the brand text, not the text alone, so the logo images beside it
        // move too.
        Place((FrameworkElement)PosBrandText.Parent, 1);
        Place(TrialStatusButton, 2); PosBrandText.FontSize = 18;
        if (PosBrandText.Parent is Panel brandSide)
            foreach (var logo in brandSide.Children.OfType<Image>()) { logo.Width = 34; logo.Height = 34; }
        _salesSearchHost = new ContentControl { Name = "SalesSearchHost", HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), MinWidth = 170, MaxWidth = 640 };
        RegisterName(_salesSearchHost.Name, _salesSearchHost);
        // Place detaches each element from its current parent first, because WPF allows a visual
        // only one parent.
        Place(_salesSearchHost, 3); Place(HistoryButton, 4); Place(ShiftButton, 6); Place(SalesEmployeeButton, 7); Place(FiscalBellButton, 8);
        foreach (var b in new[] { HomeButton, HistoryButton, ShiftButton, SalesEmployeeButton, FiscalBellButton }) { b.Height = 44; b.MinHeight = 44; b.MinWidth = 44; }
        HistoryButton.MaxWidth = 155; SalesEmployeeButton.MaxWidth = 170; ShiftButton.MaxWidth = 155;
        _salesToolsButton = new Button
        {
            Name = "SalesToolsButton",
            Content = "☰",
            FontSize = 22,
            Width = 44,
            Height = 44,
            MinWidth = 44,
            MinHeight = 44,
            Padding = new Thickness(2),
            Margin = new Thickness(3, 0, 0, 0)
        };
        RegisterName(_salesToolsButton.Name, _salesToolsButton);
        Place(_salesToolsButton, 9);
        var language = new Button
        {
            Name = "SalesLanguageButton",
            Content = UiLanguage.English ? "عربي" : "EN",
            ToolTip = "تبديل لغة الواجهة / Switch interface language",
            MinWidth = 44,
            MinHeight = 44,
            Padding = new Thickness(4),
            Margin = new Thickness(2)
        };
        // Toggle returning true means the language changed; the window closes and the owning main
        // window opens a fresh sales window in the new language.
        language.Click += (_, _) => { if (UiLanguage.Toggle()) { Close(); (Owner as MainWindow)?.OpenSales(); } };
        // The language button normally sits inside the brand panel right after the brand text;
        // column 10 is used only when that parent is not a Panel.
        if (PosBrandText.Parent is Panel brand)
        {
            language.Margin = new Thickness(8, 0, 0, 0);
            language.VerticalAlignment = VerticalAlignment.Center;
            brand.Children.Insert(brand.Children.IndexOf(PosBrandText) + 1, language);
        }
        else
        {
            Place(language, 10);
        }
        _salesToolsButton.ToolTip = UiLanguage.T("أدوات البيع وطريقة العرض", "Sales tools and view");
        // Gives screen readers the same localized text as the tooltip, since the visible content
        // is only a symbol.
        AutomationProperties.SetName(_salesToolsButton, _salesToolsButton.ToolTip as string);
        _salesToolsButton.Click += (_, _) =>
        {
            // Relies on a ContextMenu having been assigned to the button before the first click.
            _salesToolsButton.ContextMenu.IsOpen = true;
        };
        Closed += async (_, _) =>
        {
            // Stops the pending save timer before the final save so the two do not run against
            // each other after close.
            _sessionSaveTimer?.Stop();
            await SaveSessionStateAsync();
        };

        // Detaches the element from whichever container kind holds it, then puts it in the given
        // toolbar column.
        void Place(FrameworkElement element, int column)
        {
            switch (element.Parent)
            {
                case Panel panel: panel.Children.Remove(element); break;
                case Decorator decorator: decorator.Child = null; break;
                case ContentControl host: host.Content = null; break;
            }
            Grid.SetColumn(element, column);
            _salesToolbar.Children.Add(element);
        }
    }

    private ContextMenu CreateSalesToolsMenu()
    {
        // Prepends a header row to a column only when the section has actions, so empty sections
        // leave no orphan title.
        void Section(List<MenuItem> column, string ar, string en, List<MenuItem> actions)
        {
            if (actions.Count == 0) return;
            var text = new TextBlock
            {
                Text = UiLanguage.T(ar, en),
                FontWeight = FontWeights.SemiBold
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryDarkBrush");
            // The header uses a bare template that only presents the Header content, so it shows
            // as a label without menu item chrome or highlight.
            var label = new FrameworkElementFactory(typeof(ContentPresenter));
            label.SetValue(ContentPresenter.ContentSourceProperty, nameof(MenuItem.Header));
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            label.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
            column.Add(new MenuItem
            {
                Header = text,
                IsEnabled = false,
                Focusable = false,
                IsHitTestVisible = false,
                Template = new ControlTemplate(typeof(MenuItem)) { VisualTree = label }
            });
            column.AddRange(actions);
        }
        // MaxHeight follows the window, e.g. a 700 high window gives 620, while a 350 high window
        // is held at the 300 minimum.
        var menu = new ContextMenu { PlacementTarget = _salesToolsButton, Placement = PlacementMode.Bottom, FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft, MinWidth = 235, MaxHeight = Math.Max(300, ActualHeight - 80) };
        var invoiceItems = new List<MenuItem>();
        var inventoryItems = new List<MenuItem>();
        var viewItems = new List<MenuItem>();
        var designItems = new List<MenuItem>();
        var zoomItems = new List<MenuItem>();
        var adminItems = new List<MenuItem>();
        var dropdownHeldSales = true;
        // Returns null and adds nothing when the user lacks permission; callers that set check
        // marks must allow for null.
        MenuItem? Action(List<MenuItem> column, string name, string ar, string en, string permission, Action action)
        {
            // An empty permission skips the check; a list containing "|" passes if any entry is
            // held, otherwise entries split on "&" must all be held, e.g.
            // "sales.hold&sales.create" needs both.
            if (permission.Length > 0 && (permission.Contains('|')
                    ? !permission.Split('|').Any(p => _currentUser.HasPermission(p))
                    : !permission.Split('&').All(p => _currentUser.HasPermission(p))))
                return null;
            var item = new MenuItem { Name = name, Header = UiLanguage.T(ar, en), Padding = new Thickness(10, 7, 10, 7) };
            item.Click += (_, _) => action();
            column.Add(item);
            return item;
        }
        Action(invoiceItems, "ToolsHoldSale", "تعليق الفاتورة", "Hold invoice", "sales.hold&sales.create", () => { _ = HoldSaleAsync(); });
        // The held count is taken when the menu is built and counts only orders that are not
        // active.
        Action(invoiceItems, "ToolsHeldSales", $"الفواتير المعلقة ({_heldSales.Orders.Count(x => !x.Active)})", $"Held invoices ({_heldSales.Orders.Count(x => !x.Active)})", "sales.hold&sales.create", () => ShowHeldSalesList(!dropdownHeldSales));
        Action(invoiceItems, "ToolsSalesHistory", "الفواتير السابقة", "Previous invoices", "sales.history.view", () => _ = ShowHistoryAsync());
        // Table entries are added without a permission check and their async actions are awaited
        // in the click handler.
        foreach (var (name, label, action) in TableMenuItems())
        {
            var item = new MenuItem { Name = name, Header = label, Padding = new Thickness(10, 7, 10, 7) };
            item.Click += async (_, _) => await action();
            invoiceItems.Add(item);
        }
        if (_hasFitments && FitmentSearchWindow.Allowed(_currentUser))
            Action(inventoryItems, "ToolsFitment", "بحث قطع الغيار بالسيارة", "Find parts by vehicle", "", OpenFitmentSearch);
        Action(invoiceItems, "ToolsQuotes", "عروض الأسعار", "Quotations", "sales.quotes.view", () => _ = ShowQuotesAsync());
        Action(invoiceItems, "ToolsSaveQuote", "حفظ عرض سعر", "Save quotation", "sales.quotes.create&sales.create", () => _ = SaveQuoteAsync());
        // تُخفى هذه المجموعة عندما إعداد الفاتورة يمنع الملاحظات والولاء؛ فلا إجراء وسيط يفتح لوحة مفتاح بلا قيمة عملية.
        if (_showNotesAndLoyalty)
            Action(invoiceItems, "ToolsInvoiceOptions", "الملاحظات وخيارات الفاتورة", "Notes and invoice options", "", () => _ = OpenInvoiceOptionsAsync());
        if (_canRecordEarlier)
            Action(invoiceItems, "ToolsEarlierSale", "تسجيل بيع سابق", "Record earlier sale", "sales.recordEarlier", () => _ = RecordEarlierSaleAsync());
        if (_showNotesAndLoyalty && _loyalty.Enabled)
            Action(invoiceItems, "ToolsLoyalty", "استبدال نقاط الولاء", "Redeem loyalty points", "sales.discount|customers.manage", () => _ = RedeemLoyaltyAsync());
        if (DrawerButton.Visibility == Visibility.Visible)
            Action(invoiceItems, "ToolsDrawer", "فتح درج النقد", "Open cash drawer", "cashdrawer.open", () => _ = OpenCashDrawerAsync());
        if (_saleWarehouse.Visibility == Visibility.Visible)
            Action(inventoryItems, "ToolsWarehouse", "اختيار المستودع", "Choose warehouse", "", () => _ = ChooseSaleWarehouseAsync());
        if (_currentUser.HasPermission("sales.screenLayout"))
        {
            var touchView = Action(viewItems, "ToolsTouchView", "لمس وباركود", "Touch and barcode", "sales.screenLayout", () => ChangeSalesView(false, false));
            var hybridView = Action(viewItems, "ToolsHybridView", "منيو وباركود — سلة جدولية", "Menu and barcode — table cart", "sales.screenLayout", () => ChangeSalesView(false, true));
            var barcodeView = Action(viewItems, "ToolsBarcodeView", "باركود", "Barcode", "sales.screenLayout", () => ChangeSalesView(true, false));
            // Check marks reflect the layout at build time: touch when neither barcode nor hybrid,
            // hybrid when hybrid without barcode, barcode whenever barcode is on.
            foreach (var (item, selected) in new (MenuItem? Item, bool Value)[] { (touchView, !_barcodeLayout && !_hybridLayout), (hybridView, !_barcodeLayout && _hybridLayout), (barcodeView, _barcodeLayout) })
                if (item is not null) { item.IsCheckable = true; item.IsChecked = selected; }
            var classicDesign = Action(designItems, "ToolsClassicDesign", "التصميم المرن", "Flexible layout", "sales.screenLayout", () => ChangeSalesDesign(false));
            var squareDesign = Action(designItems, "ToolsSquareDesign", "تصميم المربعات", "Square layout", "sales.screenLayout", () => ChangeSalesDesign(true));
            foreach (var (item, selected) in new (MenuItem? Item, bool Value)[] { (classicDesign, !_squareDesign), (squareDesign, _squareDesign) })
                if (item is not null) { item.IsCheckable = true; item.IsChecked = selected; }
            Action(designItems, "ToolsMenuLayout", "تنسيق الشاشة", "Screen layout", "sales.screenLayout", () => _ = ChooseMenuLayoutAsync());
        }
        if (ShortcutHelpButton.Visibility == Visibility.Visible)
            Action(adminItems, "ToolsShortcuts", "اختصارات لوحة المفاتيح", "Keyboard shortcuts", "", () => _ = ShowShortcutHelpAsync());
        Action(inventoryItems, "ToolsPrintBarcodes", "طباعة الباركود", "Print barcodes", "products.view|products.manage", () => _ = PrintBarcodeAsync(snapshotRows: true));
        // Zoom is grouped with the other durable window adjustments.
        zoomItems.AddRange(WindowLayoutMenu.Actions(this));
        Action(zoomItems, "ToolsZoomIn", "تكبير", "Zoom in", "", () => SetZoom(_padding + 1));
        Action(zoomItems, "ToolsZoomReset", "الحجم الافتراضي", "Reset zoom", "", () => SetZoom(0));
        Action(zoomItems, "ToolsZoomOut", "تصغير", "Zoom out", "", () => SetZoom(_padding - 1));
        if (CentralClientRuntime.IsRemote)
            Action(adminItems, "ToolsDeviceShortcuts", "تعديل اختصارات هذا الجهاز", "Edit this device's shortcuts", "settings.manage",
                () => new ClientShortcutsWindow(this).ShowDialog());
        else Action(adminItems, "ToolsSettings", "إعدادات البرنامج", "Program settings", "settings.manage", () => { new SettingsWindow(_products, this).ShowDialog(); _ = LoadProductsAsync(); });
        if (TrialStatusButton.Visibility == Visibility.Visible)
            Action(adminItems, "ToolsActivation", "التفعيل والاشتراك", "Activation and subscription", "", () => _ = OpenLicenseStatusAsync());
        var invoiceColumn = new List<MenuItem>();
        var viewColumn = new List<MenuItem>();
        var inventoryColumn = new List<MenuItem>();
        // At 960 pixels or wider the menu may use a third column; narrower windows fold those
        // sections into the two others.
        var wide = ActualWidth >= 960;
        Section(invoiceColumn, "الفواتير والطلبات", "Invoices and orders", invoiceItems);
        Section(inventoryColumn, "الأصناف والمخزون", "Items and inventory", inventoryItems);
        Section(viewColumn, "طريقة البيع", "Sales view", viewItems);
        Section(viewColumn, "تصميم المنيو", "Menu design", designItems);
        // Wide windows put window and column actions under inventory; narrow ones put them under
        // the view column.
        Section(wide ? inventoryColumn : viewColumn, "النافذة والأعمدة", "Window and columns", zoomItems);
        // Device settings go to the shorter of invoice and view when wide, otherwise always to the
        // view column.
        Section(wide && invoiceColumn.Count < viewColumn.Count ? invoiceColumn : viewColumn, "إدارة الجهاز", "Device settings", adminItems);
        var columns = new List<List<MenuItem>> { invoiceColumn, viewColumn };
        // Wide order is invoice, inventory, view; otherwise inventory joins the shorter of invoice
        // and view, with a tie going to invoice.
        if (wide && inventoryColumn.Count > 0) columns.Insert(1, inventoryColumn);
        else (invoiceColumn.Count <= viewColumn.Count ? invoiceColumn : viewColumn).AddRange(inventoryColumn);
        columns.RemoveAll(group => group.Count == 0);
        var columnCount = columns.Count;
        // A UniformGrid fills row by row, so items must be added in row-major order across the
        // columns.
        var itemsPanel = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.UniformGrid));
        itemsPanel.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, columnCount);
        menu.ItemsPanel = new ItemsPanelTemplate(itemsPanel);
        // Barcode layout uses shorter 30 pixel rows, other layouts 40.
        var rowHeight = _barcodeLayout ? 30d : 40d;
        void AddColumn(MenuItem? item)
        {
            // An empty, non-hit-testable Border fills the cell of a column that has run out of
            // items so later cells stay in their own columns.
            if (item is null)
            {
                menu.Items.Add(new Border { Height = rowHeight, IsHitTestVisible = false });
                return;
            }
            item.MinHeight = rowHeight;
            menu.Items.Add(item);
        }
        // Example: invoice with 5 entries and view with 3 gives 5 rows, and rows 4 and 5 get a
        // placeholder in the view column; no columns gives 0 rows and an empty menu.
        var maximumRows = columns.Select(group => group.Count).DefaultIfEmpty(0).Max();
        for (var row = 0; row < maximumRows; row++)
            foreach (var group in columns) AddColumn(group.ElementAtOrDefault(row));
        return menu;
    }

    /// <summary>
    /// async void entry point for menu clicks; any failure is logged and shown instead of escaping
    /// the handler.
    /// </summary>
    private async void ChangeSalesDesign(bool squares)
    {
        try { await SetSalesDesignAsync(squares); }
        catch (Exception ex) { App.Log(ex); MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    internal async Task SetSalesDesignAsync(bool squares)
    {
        // Lacking permission throws, unlike the busy states below, which return quietly.
        if (!_currentUser.HasPermission("sales.screenLayout")) throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية تغيير شاشة البيع", "No permission to change the sales screen"));
        if (_paying || _holdingSale || _scanning || _addingMissingProduct) return;
        // A cart edit that fails to commit aborts the change, so a pending value is neither lost
        // nor taken into the rebuilt screen.
        if (!CommitPresentationEditors()) return;
        Directory.CreateDirectory(Path.GetDirectoryName(SalesDesignFile)!);
        // The file is written before the field changes, so a failed write leaves the in-memory
        // design untouched.
        SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(SalesDesignFile, Encoding.UTF8.GetBytes(squares ? "Squares" : "Classic"));
        _squareDesign = squares;
        ApplySalesDesign();
        UpdateMenuResources();
        // Reset to the first page because the new design can show a different number of items per
        // page.
        _page = 1;
        await LoadProductsAsync();
        FocusProductSearch();
    }

    private bool CommitPresentationEditors()
    {
        // Raising a synthetic LostKeyboardFocus lets a cart text box run its commit handler
        // without actually moving focus.
        if (Keyboard.FocusedElement is TextBox { Tag: CartRow } editor)
            editor.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, Environment.TickCount, editor, null)
            {
                RoutedEvent = UIElement.LostKeyboardFocusEvent
            });
        // Passes when the cart table is hidden; otherwise the row is committed only if the cell
        // commit succeeded, and false means a commit was refused.
        return !CartTable.IsVisible || (CartTable.CommitEdit(DataGridEditingUnit.Cell, true) && CartTable.CommitEdit(DataGridEditingUnit.Row, true));
    }

    private async void ChangeSalesView(bool barcode, bool hybrid)
    {
        // Unlike SetSalesDesignAsync, a missing permission returns silently here.
        if (!_currentUser.HasPermission("sales.screenLayout") || _paying || _holdingSale || _scanning || _addingMissingProduct) return;
        try
        {
            // Moving into or out of barcode mode is handed entirely to the layout switch, which
            // receives the hybrid choice.
            if (barcode != _barcodeLayout)
            {
                await SwitchSalesLayoutAsync(hybrid);
                return;
            }
            // Already in barcode mode with barcode chosen means nothing to do; otherwise only the
            // touch and hybrid cart toggle remains.
            if (barcode || !CommitPresentationEditors()) return;
            SetHybridPreference(hybrid);
            ApplyHybridCart();
            UpdateMenuResources();
            _page = 1;
            await LoadProductsAsync();
            FocusProductSearch();
        }
        catch (Exception ex) { App.Log(ex); MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    private void SetHybridPreference(bool value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HybridLayoutFile)!);
        // Stores the value as the text of bool.ToString, "True" or "False".
        File.WriteAllText(HybridLayoutFile, value.ToString());
        _hybridLayout = value;
        // Turning hybrid on when the invoice area is under 470 pixels rebalances the columns to
        // 1.1 to 1 stars so the table cart gets room; turning it off leaves widths as they are.
        if (value && InvoiceContainer.ActualWidth < 470)
        {
            ProductsColumn.Width = new GridLength(1.1, GridUnitType.Star);
            InvoiceColumn.Width = new GridLength(1, GridUnitType.Star);
        }
    }

    private ComboBox AddSalesDesignOptions(Panel panel)
    {
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("تصميم شاشة البيع", "Sales screen design"), Margin = new Thickness(0, 10, 0, 0) });
        // Index 0 is the flexible design and index 1 the square design, matching the bool given to
        // SetSalesDesignAsync; the caller reads the returned box's selection.
        var choice = new ComboBox
        {
            Name = "SalesDesignChoice",
            ItemsSource = new[] { UiLanguage.T("التصميم المرن", "Flexible layout"), UiLanguage.T("تصميم المربعات", "Square layout") },
            SelectedIndex = _squareDesign ? 1 : 0
        };
        panel.Children.Add(choice);
        return choice;
    }

    private void ApplySalesDesign()
    {
        // Does nothing before the window is loaded; the toolbar is ensured first, then actions,
        // search and footer are arranged.
        if (!IsLoaded) return; EnsureSalesToolbar(); ArrangeSalesActions(); PlaceProductSearch(); ApplySalesFooter();
        BarcodeEntryRow.Visibility = _barcodeLayout ? Visibility.Visible : Visibility.Collapsed;
        // The barcode title is installed only in barcode layout and merely hidden, when it exists,
        // in the other layouts.
        if (_barcodeLayout) InstallBarcodeTitle();
        else if (_barcodeTitle is not null) _barcodeTitle.Visibility = Visibility.Collapsed;
    }

    private async Task InitializeSaleEmployeeAsync()
    {
        // Without a user id the label is not refreshed at all.
        if (_currentUser.UserId is not { } actor) return;
        // An employee already set is kept; otherwise the employee list is fetched and the current
        // user chosen, and if absent the field stays null.
        if (_saleEmployee is null)
        {
            var employees = await _sales.GetEmployeesAsync(actor);
            _saleEmployee = employees.FirstOrDefault(x => x.Id == actor);
        }
        UpdateEmployeeLabel();
    }

    private void UpdateEmployeeLabel()
    {
        // Every label refresh also schedules a cart save.
        ScheduleCartSave();
        // Falls back to the signed-in user's display name when no sale employee is set.
        SalesEmployeeButton.Content = UiLanguage.T("الموظف: ", "Employee: ") + (_saleEmployee?.Name ?? _currentUser.DisplayName);
        // Only users with the assign permission can click the button to choose another employee.
        SalesEmployeeButton.IsEnabled = _currentUser.HasPermission("sales.assignEmployee");
    }

    #endregion
}
