/*
 * Lists a shop's sales or purchase invoices and lets staff view, print, return or, in trial
 * cleanup, delete them. The list comes from IDocumentService.SearchAsync, is narrowed to a local
 * date range, and gets per-invoice discounts. Choosing a row loads that invoice's lines into _rows
 * as EditLine objects and sets _id. Save and delete act only on that loaded invoice.
 * _selectionVersion and _listVersion drop async results that arrive after a newer request, and
 * _saving blocks re-entry and closing while a change is being written. For purchases outside trial
 * cleanup, the detail controls are moved into one panel that ShowPurchaseDetails hosts in a modal
 * child window, either as a preview or as a return form.
 */
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
namespace SELVOBEX.POS.Desktop;

/// <summary>
/// The whole UI is built in code in the constructor. The mode comes from the purchase and
/// trialCleanup flags, and most handlers end by calling LoadData so the list reflects the stored
/// data.
/// </summary>
internal sealed class DocumentBrowser : Window
{
    /// <summary>
    /// Wraps a DocumentSummary with flat properties so the list grid can bind to simple paths.
    /// Discount starts null and is filled through a with-copy in LoadData.
    /// </summary>
    internal sealed record ListRow(DocumentSummary Item)
    {
        public Guid Id => Item.Id;
        public string Number => Item.Number;
        public string Party => Item.Party;
        public decimal Total => Item.Total;
        public decimal Paid => Item.Paid;
        public decimal Due => Item.Due;
        /// <summary>
        /// The stored date goes through BusinessPeriod.Local and is formatted with the invariant
        /// culture, so digits and separators do not change with the UI language.
        /// </summary>
        public string DateText => BusinessPeriod.Local(Item.Date).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        /// <summary>مجموع خصم السطور؛ null = بلا عمود وبلا قيمة.</summary>
        public decimal? Discount { get; init; }
    }
    /// <summary>
    /// One choice in the refund account combo. The Guid.Empty entry stands for the original payment
    /// account, and Save sends it as a null refund account.
    /// </summary>
    sealed record RefundOption(Guid Id, string Name);
    readonly IDocumentService _service;
    readonly Application.Abstractions.ICurrentUser _user;
    /// <summary>
    /// Chooses the purchase or sales side and is passed to every IDocumentService call, so one
    /// window serves both.
    /// </summary>
    readonly bool _purchase;
    readonly DataGrid _list = new() { AutoGenerateColumns = false, IsReadOnly = true };
    /// <summary>
    /// Left editable so return quantities can be typed. The sales path turns it read-only in the
    /// constructor.
    /// </summary>
    readonly DataGrid _lines = new() { AutoGenerateColumns = false, IsReadOnly = false };
    readonly TextBox _search = new();
    readonly TextBox _reason = new();
    /// <summary>
    /// Assigned by InvoiceLineSearch.Install near the end of the constructor. It is focused for
    /// scanner input and registered by name in the purchase detail window.
    /// </summary>
    TextBox _invoiceLineSearch;
    readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds one EditLine per line of the invoice in _id. It is cleared on every selection change
    /// and after a successful save or delete.
    /// </summary>
    readonly ObservableCollection<EditLine> _rows = [];
    /// <summary>
    /// Set only once the details for the current selection have arrived, so print, return, save and
    /// delete do nothing while it is null.
    /// </summary>
    Guid? _id;
    readonly ComboBox _refundAccount = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>
    /// True while an update or delete is in progress. It stops a second Save, refuses line-search
    /// commits and scanner focus, and cancels closing of both windows.
    /// </summary>
    bool _saving;
    readonly Button _delete = new() { Visibility = Visibility.Collapsed, Content = UiLanguage.T("حذف آمن", "Safe delete") };
    readonly bool _trialCleanup;
    readonly DatePicker _from = new() { Name = "DocumentsFrom", MinWidth = 150 };
    readonly DatePicker _to = new() { Name = "DocumentsTo", MinWidth = 150 };
    readonly TextBlock _count = new() { Name = "DocumentsCount", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    readonly TextBlock _selectedTitle = new() { Name = "DocumentsSelectedTitle", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _purchaseNotes = new() { Name = "PurchaseDocumentNotes", Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap, MaxHeight = 64, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 6) };
    readonly TextBlock _selectedTotal = new() { FontWeight = FontWeights.SemiBold };
    readonly TextBlock _selectedPaid = new() { FontWeight = FontWeights.SemiBold };
    readonly TextBlock _selectedDue = new() { FontWeight = FontWeights.SemiBold };
    readonly StackPanel _discountFooter = new() { Name = "PurchaseDiscountTotals", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 6) };
    GridTotalsBar _totalsBar;
    StackPanel _linesSearchHost;
    FrameworkElement _amounts;
    DockPanel _purchaseDetails;
    /// <summary>
    /// The modal purchase preview/return window while it is open. Save uses it as the owner of its
    /// message boxes and closes it after a successful save.
    /// </summary>
    Window _detailWindow;
    /// <summary>
    /// Incremented on each selection change. An awaited detail load continues only if the counter
    /// still matches the value it captured.
    /// </summary>
    int _selectionVersion;
    /// <summary>
    /// True while an invoice's details are loading. ShowPurchaseDetails refuses to open during that
    /// time, so the panel is never shown half filled.
    /// </summary>
    bool _loadingSelection;
    /// <summary>
    /// Incremented on each LoadData call. After the awaits, only the latest call may replace the
    /// list.
    /// </summary>
    int _listVersion;
    TextBlock _returnHint;
    /// <summary>
    /// Stays collapsed until LoadData finds a non-zero discount. Rows whose discount is unknown
    /// show a dash through TargetNullValue.
    /// </summary>
    readonly DataGridTextColumn _discountColumn = new()
    {
        Header = UiLanguage.T("الخصم", "Discount"),
        Binding = new Binding("Discount") { StringFormat = "N2", TargetNullValue = "—" },
        Width = 85,
        MinWidth = 70,
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Set by the "Order again" menu just before the window closes, so the caller can read it
    /// afterwards. It stays null when the window closes any other way.
    /// </summary>
    internal Guid? ReorderInvoiceId { get; private set; }

    internal DocumentBrowser(IDocumentService service, Application.Abstractions.ICurrentUser user, bool purchase, bool trialCleanup = false, bool startPurchaseReturn = false)
    {
        _service = service; _user = user; _purchase = purchase; _trialCleanup = trialCleanup;
        // A request to open straight into a purchase return is kept only for purchase lists
        // outside trial cleanup whose user holds purchases.return. Otherwise double-clicking opens
        // a preview.
        startPurchaseReturn = startPurchaseReturn && purchase && !trialCleanup && user.HasPermission("purchases.return");
        Title = startPurchaseReturn ? UiLanguage.T("اختر فاتورة لإرجاعها", "Select an invoice to return") : purchase ? UiLanguage.T("فواتير المشتريات والمرتجع", "Purchase invoices and returns") : UiLanguage.T("فواتير المبيعات والإرجاع", "Sales invoices and returns");
        Width = 1150;
        Height = 740;
        FlowDirection = FlowDirection.RightToLeft;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var workingArea = SystemParameters.WorkArea;
        // The size is clamped to the work area minus a 40 px margin. For a 1366×728 work area, the
        // width is min(1280, 1326) = 1280 and the height is min(880, 688) = 688.
        Width = Math.Min(1280, workingArea.Width - 40);
        Height = Math.Min(880, workingArea.Height - 40);
        MinWidth = Math.Min(820, workingArea.Width);
        MinHeight = Math.Min(600, workingArea.Height);
        // اتجاه النافذة يتبع لغة الواجهة (عربي RTL، إنجليزي LTR) كبقية شاشات التطبيق.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        DockPanel root = new() { Margin = new Thickness(16, 12, 16, 12) }; Content = root;
        StackPanel top = new(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        TextBlock titleLabel = new() { Text = Title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
        titleLabel.SetResourceReference(TextBlock.FontSizeProperty, "Ui.TitleSize"); titleLabel.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryDarkBrush"); top.Children.Add(titleLabel);
        WrapPanel filters = new() { Margin = new Thickness(0, 0, 0, 6) };
        top.Children.Add(filters);
        // مرشّحات مساعدة: الوصف أعلى الحقل، مع ترك مساحة العمل للقائمة والتفاصيل.
        void filter(string label, FrameworkElement input, double width)
        {
            var field = new StackPanel { Margin = new Thickness(0, 0, 10, 4) };
            field.Children.Add(new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(2, 0, 2, 2) });
            // The width is set on the input control itself, so the label above it wraps or
            // stretches independently.
            input.Width = width;
            field.Children.Add(input);
            filters.Children.Add(field);
        }
        _search.Name = "DocumentsSearch";
        filter(purchase ? UiLanguage.T("الفاتورة أو المورد أو رقم فاتورته أو الملاحظات أو الرقم التسلسلي", "Invoice no., supplier, supplier invoice no., notes or serial") : UiLanguage.T("رقم الفاتورة أو العميل أو الملاحظات أو الرقم التسلسلي", "Invoice no., customer, notes or serial"), _search, 330);
        filter(
            UiLanguage.T("من تاريخ", "From"),
            _from,
            160);
        filter(
            UiLanguage.T("إلى تاريخ", "To"),
            _to,
            160);
        // The Show button reruns LoadData with the current search text and dates.
        Button refresh = new() { Name = "DocumentsShow", Content = UiLanguage.T("عرض", "Show"), MinWidth = 100, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 4), Foreground = Brushes.White }; refresh.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush"); UiStyle.SetIcon(refresh, "search"); refresh.Click += async (_, _) => await LoadData(); filters.Children.Add(refresh);
        filters.Children.Add(_count);
        _search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await LoadData(); };
        // The IsLoaded guard stops date changes made before the window appears from searching. The
        // Loaded handler performs the first load.
        _from.SelectedDateChanged += async (_, _) => { if (IsLoaded) await LoadData(); };
        _to.SelectedDateChanged += async (_, _) => { if (IsLoaded) await LoadData(); };
        StackPanel statusLines = new() { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(statusLines, Dock.Bottom);
        root.Children.Add(statusLines);
        statusLines.Children.Add(_summary);
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush"); _summary.FontSize = 12;

        // Two-column form with the reason box on the 1.4-star left, a 12 px gap, and the refund
        // account panel on the right. The refund panel is filled only for purchases.
        Grid form = new();
        statusLines.Children.Add(form);
        form.ColumnDefinitions.Add(new() { Width = new GridLength(1.4, GridUnitType.Star) });
        form.ColumnDefinitions.Add(new() { Width = new GridLength(12) });
        form.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        StackPanel reasonPanel = new(); form.Children.Add(reasonPanel);
        reasonPanel.Children.Add(new TextBlock { Text = purchase && !trialCleanup ? UiLanguage.T("سبب المرتجع (إلزامي)", "Return reason (required)") : UiLanguage.T("سبب التعديل أو المرتجع (إلزامي)", "Reason for the change or return (required)"), Margin = new Thickness(0, 0, 0, 2) });
        reasonPanel.Children.Add(_reason);
        _reason.Name = "DocumentsReason";
        StackPanel refundPanel = new(); Grid.SetColumn(refundPanel, 2); form.Children.Add(refundPanel);

        WrapPanel actions = new(); statusLines.Children.Add(actions);
        Button save = new() { Content = "حفظ تعديل الفاتورة", IsEnabled = user.HasPermission(purchase ? "purchases.edit" : "sales.edit") }; save.Click += async (_, _) => await Save(false); actions.Children.Add(save);
        // For sales, lines are read-only and the reason box is hidden. Return opens
        // CreditNoteWindow modally for the loaded invoice and reloads the list only when the
        // dialog returns true.
        if (!purchase) { actions.Children.Remove(save); _reason.Visibility = Visibility.Collapsed; _lines.IsReadOnly = true; Button returnSale = new() { Content = UiLanguage.T("إرجاع", "Return"), IsEnabled = user.HasPermission("sales.return") }; returnSale.Click += async (_, _) => { if (_id is { } id && new CreditNoteWindow(id) { Owner = this }.ShowDialog() == true) await LoadData(); }; actions.Children.Add(returnSale); }
        if (purchase)
        {
            save.Visibility = Visibility.Collapsed;
            Button returnSelected = new() { Content = UiLanguage.T("إرجاع الكميات المحددة", "Return selected quantities"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, Visibility = user.HasPermission("purchases.return") ? Visibility.Visible : Visibility.Collapsed };
            returnSelected.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
            returnSelected.Click += async (_, _) => await Save(true); actions.Children.Add(returnSelected); refundPanel.Children.Add(new TextBlock { Text = UiLanguage.T("طريقة / حساب استرداد مبلغ المرتجع", "Return refund method / account"), Margin = new Thickness(0, 0, 0, 2) }); refundPanel.Children.Add(_refundAccount);
            var returnHelp = new TextBlock { Text = UiLanguage.T("للإرجاع: اكتب كمية المرتجع في سطر الصنف. السعر والخصم النسبي والضريبة من الأصل تلقائيًا؛ يُخفض الآجل أولًا ثم يُسترد المدفوع عبر الحساب المختار.", "Enter the return quantity on the item's line. Original prices, proportional discounts and VAT apply automatically; credit is reduced first, then paid funds are refunded via the selected account."), TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0,4,0,0) };
            returnHelp.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            statusLines.Children.Insert(0, returnHelp);
            // Fills the refund choices once the window loads. "Original payment account" comes
            // first, followed only by cash, bank and e-wallet accounts. On failure the message is
            // shown and the combo stays empty.
            Loaded += async (_, _) => {
                try {
                    var accounts = await AppServices.Get<Application.Finance.IFinanceService>().GetAccountsAsync();
                    _refundAccount.ItemsSource = new[] { new RefundOption(Guid.Empty, UiLanguage.T("حساب الدفع الأصلي", "Original payment account")) }
                        .Concat(accounts.Where(x => x.Type is Domain.Finance.AccountType.Cash or Domain.Finance.AccountType.Bank or Domain.Finance.AccountType.Wallet).Select(x => new RefundOption(x.Id, x.Name))).ToList();
                    _refundAccount.SelectedIndex = 0;
                } catch (Exception ex) { MessageBox.Show(UiLanguage.Pick(ex.Message)); }
            };
        }
        Button print = new() { Content = UiLanguage.T("معاينة / طباعة الفاتورة", "Preview / print invoice") };
        // The button is disabled while printing so a second click cannot start a parallel print.
        // The finally block always turns it back on.
        print.Click += async (_, _) =>
        {
            if (_id is not { } id) return;
            print.IsEnabled = false;
            try
            {
                // Purchases print from the full document details. Sales print from the receipt
                // that ISalesService returns.
                if (_purchase) await PurchaseReceiptPrinting.PrintAsync(await _service.GetAsync(true, id), this, false);
                else
                {
                    var settings = AppServices.Get<Application.Settings.IApplicationSettingsService>();
                    // A sales reprint needs both sales.print and sales.reprint and the
                    // POS.AllowReprint setting, which defaults to true. Otherwise the thrown
                    // UnauthorizedAccessException ends up in the message box below.
                    if (!_user.HasPermission("sales.print") || !_user.HasPermission("sales.reprint") || !await UiSettings.Flag(settings, "POS.AllowReprint", true)) throw new UnauthorizedAccessException();
                    var receipt = await AppServices.Get<Application.Sales.ISalesService>().GetReceiptAsync(id);
                    await InvoiceHistoryPrinting.SalesAsync(receipt, settings, this);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message), Title); }
            finally { print.IsEnabled = true; }
        };
        actions.Children.Add(print);

        Grid grids = new(); root.Children.Add(grids);
        // Three rows: the invoice list at 1.15 star (at least 180 px), an auto-height header for
        // the selected invoice, and the lines grid at 1 star (at least 160 px).
        grids.RowDefinitions.Add(new() { Height = new GridLength(1.15, GridUnitType.Star), MinHeight = 180 });
        grids.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grids.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        _list.Name = "DocumentsList";
        _lines.Name = "DocumentsLines";
        foreach (var g in new[] { _list, _lines })
        {
            g.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
            g.MinRowHeight = 32;
            // Each grid gets its own header style based on the application's header style. It
            // keeps the font size tied to Ui.TableSize and lets long captions wrap centred.
            var rowStyle = new Style(typeof(DataGridColumnHeader), (Style)FindResource(typeof(DataGridColumnHeader)));
            rowStyle.Setters.Add(new Setter(Control.FontSizeProperty, new DynamicResourceExtension("Ui.TableSize")));
            var header = new FrameworkElementFactory(typeof(TextBlock));
            header.SetBinding(TextBlock.TextProperty, new Binding());
            header.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            header.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            rowStyle.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = header }));
            g.Resources[typeof(DataGridColumnHeader)] = rowStyle;
        }
        _list.Columns.Add(_discountColumn);
        // The totals bar is attached to the list grid. LoadData supplies a sum for each money
        // column.
        _totalsBar = new GridTotalsBar(_list) { Name = "DocumentsTotalsBar" };
        DockPanel invoiceList = new();
        DockPanel.SetDock(_totalsBar, Dock.Bottom);
        invoiceList.Children.Add(_totalsBar);
        invoiceList.Children.Add(_list);
        grids.Children.Add(invoiceList);
        StackPanel selectedPanel = new() { Margin = new Thickness(0, 10, 0, 4) };
        Grid.SetRow(selectedPanel, 1);
        grids.Children.Add(selectedPanel);
        DockPanel selectedHeader = new() { Margin = new Thickness(0, 0, 0, 4) };
        selectedPanel.Children.Add(selectedHeader);
        _linesSearchHost = new StackPanel();
        selectedPanel.Children.Add(_linesSearchHost);
        StackPanel amounts = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        _amounts = amounts;
        DockPanel.SetDock(amounts, Dock.Right);
        selectedHeader.Children.Add(amounts);
        foreach (var (label, value) in new[] { (UiLanguage.T("الإجمالي", "Total"), _selectedTotal), (UiLanguage.T("المدفوع", "Paid"), _selectedPaid), (UiLanguage.T("المتبقي", "Due"), _selectedDue) })
        {
            var box = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
            box.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            box.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var layer = new StackPanel { Orientation = Orientation.Horizontal };
            var caption = new TextBlock { Text = label + "  ", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            layer.Children.Add(caption);
            // Amounts are forced left-to-right so numbers and separators read correctly inside the
            // right-to-left layout.
            value.FlowDirection = FlowDirection.LeftToRight;
            layer.Children.Add(value);
            box.Child = layer;
            amounts.Children.Add(box);
        }
        _selectedTitle.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryDarkBrush");
        selectedHeader.Children.Add(_selectedTitle);
        Grid.SetRow(_lines, 2);
        grids.Children.Add(_lines);
        _lines.ItemsSource = _rows;
        _lines.CanUserAddRows = false;
        _lines.CanUserDeleteRows = false;

        foreach (var (title, path) in new[] { (UiLanguage.T("الرقم", "Number"), "Number"), (UiLanguage.T("التاريخ", "Date"), "DateText"), (purchase ? UiLanguage.T("المورد", "Supplier") : UiLanguage.T("العميل", "Customer"), "Party"), (UiLanguage.T("الإجمالي", "Total"), "Total"), (UiLanguage.T("المدفوع", "Paid"), "Paid"), (UiLanguage.T("المتبقي", "Due"), "Due") })
            Column(_list, title, path);
        // Display indices shift when this is set, so the final order is Number, Date, party,
        // Total, Discount, Paid, Due.
        _discountColumn.DisplayIndex = 4;

        Column(_lines, UiLanguage.T("الكود", "Code"), "Code", true);
        Column(_lines, UiLanguage.T("الصنف", "Item"), "Name", true);
        Column(_lines, UiLanguage.T("الكمية", "Quantity"), "Quantity");
        Column(_lines, UiLanguage.T("السعر", "Price"), "Price");
        Column(_lines, UiLanguage.T("الخصم", "Discount"), "Discount");
        if (purchase)
        {
            // Return columns exist only for purchases. Returned and Remaining come from the stored
            // line, and ReturnQuantity is the editable amount.
            Column(_lines, UiLanguage.T("أُرجع سابقًا", "Returned"), "Returned", readOnly: true);
            Column(_lines, UiLanguage.T("المتبقي للإرجاع", "Left to return"), "Remaining", readOnly: true);
            Column(_lines, UiLanguage.T("كمية المرتجع", "Return quantity"), "ReturnQuantity");
            // كمية المرتجع تستحق عمودًا أوسع من كمية الأصل.
            _lines.Columns[^1].MinWidth = 110;
            // ReturnQuantity moves to display position 2 and Remaining to 3, so the quantity to
            // return sits next to the item name.
            _lines.Columns[^1].DisplayIndex = 2;
            _lines.Columns.Single(x => x.SortMemberPath == "Remaining").DisplayIndex = 3;
        }
        if (purchase)
        {
            var codeColumn = _lines.Columns.Single(c => c.SortMemberPath == "Code");
            _lines.Columns.Remove(codeColumn);
            // The plain Code column is replaced by one built from the Code and Selected paths.
            // Selected is the per-line full-return toggle on EditLine.
            _lines.Columns.Insert(0, ReturnTablePresentation.CodeColumn("Code", "Selected"));
            _lines.Columns.Single(c => c.SortMemberPath == "ReturnQuantity").Header = UiLanguage.T("عدد المرتجع", "Return quantity");
            _lines.Columns.Single(c => c.SortMemberPath == "Remaining").Header = UiLanguage.T("المتبقي", "Remaining");
            if (!trialCleanup)
            foreach (var column in _lines.Columns.OfType<DataGridTextColumn>())
                column.MinWidth = column.SortMemberPath switch { "Code" => 90, "Name" => 110, "ReturnQuantity" => 84, "Price" => 65, _ => 58 };
        }
        // Per-row serial button. Its caption is SerialSummary, its Tag is the row's EditLine, it
        // shows only for serial-tracked lines, and it is enabled only with products.serial.manage.
        var serialButton = new FrameworkElementFactory(typeof(Button));
        serialButton.SetBinding(ContentControl.ContentProperty, new Binding("SerialSummary"));
        serialButton.SetBinding(FrameworkElement.TagProperty, new Binding());
        serialButton.SetBinding(UIElement.VisibilityProperty, new Binding("TracksSerialNumbers") { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        serialButton.SetValue(FrameworkElement.MinWidthProperty, 0d);
        serialButton.SetValue(Control.PaddingProperty, new Thickness(4,2,4,2)); serialButton.SetValue(UIElement.IsEnabledProperty, user.HasPermission("products.serial.manage"));
        serialButton.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, _) => {
            if (sender is not Button button || button.Tag is not EditLine line || !line.TracksSerialNumbers) return;
            try {
                // Pending cell and row edits are committed first, so a quantity just typed is in
                // the line before the dialog opens. If a commit fails, nothing happens.
                if (!_lines.CommitEdit(DataGridEditingUnit.Cell, true) || !_lines.CommitEdit(DataGridEditingUnit.Row, true)) return;
                // The device count is in base units: Remaining times BaseFactor, rounded. For
                // example, 2 boxes left with a factor of 12 allows 24 devices.
                var serialsBaseCount = (int)decimal.Round(line.Remaining * line.BaseFactor, 0);
                if (serialsBaseCount <= 0) throw new InvalidOperationException(UiLanguage.T("لا توجد أجهزة متبقية للإرجاع", "No devices remain to return"));
                // The fixed-list flag is true only when the line has no returnable serial list.
                var dialog = new SerialNumbersWindow(line.Name, serialsBaseCount, line.AvailableSerials, line.SerialNumbers, (int)line.Unregistered, null, line.AvailableSerials == null, 0) { Owner = this };
                if (dialog.ShowDialog() == true) {
                    line.SerialNumbers = dialog.Numbers;
                    var selectedBaseCount = dialog.Numbers.Count + dialog.Unassigned;
                    // The selection is converted back to line units. Choosing all devices gives
                    // exactly Remaining, which avoids division rounding. Choosing 6 of 24 with a
                    // factor of 12 gives 0.5. Choosing none leaves ReturnQuantity as it was.
                    if (selectedBaseCount > 0) line.ReturnQuantity = selectedBaseCount == serialsBaseCount ? line.Remaining : selectedBaseCount / line.BaseFactor;
                    // Only ReturnQuantity raises change notifications on EditLine, so the grid is
                    // refreshed to show the new serial caption.
                    _lines.Items.Refresh();
                }
            } catch (Exception ex) { _summary.Text = UiLanguage.Pick(ex.Message); }
        }));
        var serialColumn = new System.Windows.Controls.DataGridTemplateColumn { Header = UiLanguage.T("الأجهزة المرتجعة", "Returned devices"), SortMemberPath = "SerialSummary", CellTemplate = new DataTemplate { VisualTree = serialButton }, Width = 105, Visibility = Visibility.Collapsed };
        _lines.Columns.Add(serialColumn);
        // Visibility is recalculated whenever the rows change. The column shows only for
        // purchases, with products.serial.view, and when at least one loaded line tracks serial
        // numbers.
        _rows.CollectionChanged += (_, _) => serialColumn.Visibility = _purchase && _user.HasPermission("products.serial.view") && _rows.Any(x => x.TracksSerialNumbers) ? Visibility.Visible : Visibility.Collapsed;
        if (purchase) ReturnTablePresentation.Apply(_lines);
        _list.SelectionChanged += async (_, _) =>
        {
            var version = ++_selectionVersion;
            // State is cleared at once so buttons cannot act on the previous invoice while the new
            // one loads. An empty selection leaves everything cleared.
            _id = null; _rows.Clear(); _loadingSelection = false;
            _purchaseNotes.Visibility = Visibility.Collapsed;
            DocumentSummary item = (_list.SelectedItem as ListRow)?.Item;
            if (item is null) return;
            _loadingSelection = true;
            try
            {
                var details = await _service.GetAsync(purchase, item.Id);
                // A newer selection arrived during the await, so this result is dropped without
                // touching the UI.
                if (version != _selectionVersion) return;
                _id = item.Id; foreach (var line in details.Lines) _rows.Add(new EditLine(line));
                // Invoices that use independent purchase corrections keep their original values,
                // so editing and deleting are turned off for them.
                save.IsEnabled = user.HasPermission(purchase ? "purchases.edit" : "sales.edit") && !details.UsesIndependentPurchaseCorrections; _delete.IsEnabled = !details.UsesIndependentPurchaseCorrections;
                // Quantity, price and discount are locked for purchases outside trial cleanup and
                // for any invoice with independent corrections.
                foreach (var column in _lines.Columns.Where(c => c.SortMemberPath is "Quantity" or "Price" or "Discount")) column.IsReadOnly = purchase && !trialCleanup || details.UsesIndependentPurchaseCorrections;
                // Each new invoice starts with an empty reason and the refund set back to the
                // original payment account.
                _reason.Clear(); _refundAccount.SelectedValue = Guid.Empty;
                _summary.Text = details.UsesIndependentPurchaseCorrections ? UiLanguage.T("قيم الفاتورة الأصلية محفوظة. راجع المرتجعات من سجل المرتجعات.", "Original invoice amounts are preserved. View returns in the return history.") : "";
                _selectedTitle.Text = UiLanguage.T("فاتورة ", "Invoice ") + item.Number + "  —  " + item.Party + "  —  " + BusinessPeriod.Local(item.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (purchase)
                {
                    _purchaseNotes.Text = string.IsNullOrWhiteSpace(details.Notes) ? "" : UiLanguage.T("الملاحظات: ", "Notes: ") + details.Notes;
                    _purchaseNotes.ToolTip = _purchaseNotes.Text;
                    _purchaseNotes.Visibility = _purchaseNotes.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                }
                if (_amounts is not null) _amounts.Visibility = Visibility.Visible;
                _selectedTotal.Text = item.Total.ToString("N2"); _selectedPaid.Text = item.Paid.ToString("N2"); _selectedDue.Text = item.Due.ToString("N2");
                // The footer uses the header's DiscountTotal. When that is zero it falls back to
                // the sum of the line discounts.
                InvoiceTotalsFooter.Set(_discountFooter, details.Subtotal,
                    details.DiscountTotal != 0 ? details.DiscountTotal : details.Lines.Sum(x => x.Discount),
                    details.TaxTotal, details.Header.Total,
                    null, true);
                // For sales with scanner focus on, the line search box is focused after the
                // current dispatcher work. This is skipped while saving or when the window is not
                // active.
                if (!purchase && ScannerFocusSettings.Enabled) _ = Dispatcher.BeginInvoke(new Action(() => { if (IsActive && !_saving) _invoiceLineSearch?.Focus(); }));
            }
            catch (Exception ex) { if (version == _selectionVersion) MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
            finally { if (version == _selectionVersion) _loadingSelection = false; }
        };
        Loaded += async (_, _) => await LoadData();
        // The "Order again" menu appears only on the normal purchase list, not in trial cleanup or
        // return-selection mode, and needs purchases.manage.
        if (purchase && !trialCleanup && !startPurchaseReturn && user.HasPermission("purchases.manage"))
        {
            var reorderItem = new MenuItem { Name = "PurchaseReorderItem", Header = UiLanguage.T("إعادة طلب", "Order again") };
            reorderItem.Click += (_, _) => {
                var invoiceId = (_list.SelectedItem as ListRow)?.Item?.Id;
                if (invoiceId is null) return;
                ReorderInvoiceId = invoiceId; Close();
            };
            _list.ContextMenu = new ContextMenu { FlowDirection = FlowDirection, Items = { reorderItem } };
            // The menu is suppressed when no invoice row is selected, so ReorderInvoiceId is never
            // set to nothing.
            _list.ContextMenuOpening += (_, e) => { if (_list.SelectedItem is not ListRow) e.Handled = true; };
        }
        _delete.Click += async (_, _) =>
        {
            if (_id is not { } id) return;
            // CleanupConfirmation.Reason returns null when the user cancels, and nothing is
            // deleted in that case.
            var reason = CleanupConfirmation.Reason(this, _summary.Text);
            if (reason is null) return;
            _saving = true;
            // On success the loaded invoice is dropped and the list reloaded, so the deleted
            // invoice disappears. _saving blocks closing meanwhile.
            try { await _service.DeleteAsync(_purchase, id, reason); _id = null; _rows.Clear(); await LoadData(); }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
            finally { _saving = false; }
        };
        actions.Children.Add(_delete);
        if (purchase)
        {
            Button returns = new() { Content = UiLanguage.T("المرتجعات المحفوظة وطباعتها", "Saved returns and printing") };
            returns.Click += (_, _) => { if (_id is { } id) new PurchaseReturnsWindow(id) { Owner = this }.ShowDialog(); };
            actions.Children.Add(returns);
        }
        // Re-adding moves the action buttons to the end of the status area, below the reason and
        // refund form.
        statusLines.Children.Remove(actions);
        actions.Margin = new Thickness(0, 8, 0, 0);
        statusLines.Children.Add(actions);

        // Installs line search over the current rows. Its commit check refuses while saving or
        // when the pending grid edit cannot be committed, so searches never overwrite an
        // unfinished edit.
        _invoiceLineSearch = InvoiceLineSearch.Install(this, _linesSearchHost ?? top, _lines, () => _rows.Select(x => new InvoiceLineSearch.Line(x, x.Name, x.Unit, x.AvailableSerials, x.LookupBarcodes)).ToList(), () => !_saving && _lines.CommitEdit(DataGridEditingUnit.Cell, true) && _lines.CommitEdit(DataGridEditingUnit.Row, true));

        // Purchase layout outside trial cleanup: the header, notes, lines, status area and form
        // are moved into _purchaseDetails for the child window. The main window keeps the list,
        // the filters and the action buttons.
        if (purchase && !trialCleanup)
        {
            root.Children.Remove(statusLines);
            statusLines.Children.Remove(actions);
            grids.Children.Remove(selectedPanel);
            grids.Children.Remove(_lines);
            grids.RowDefinitions.Clear();
            selectedHeader.Children.Remove(_selectedTitle);
            selectedPanel.Children.Insert(0, _selectedTitle);
            selectedPanel.Children.Insert(1, _purchaseNotes);
            _purchaseDetails = new() { Margin = new Thickness(16) };
            // Inserted ahead of the return help, so the help stays the first TextBlock other than
            // _summary and the next line can find it.
            statusLines.Children.Insert(0, _discountFooter);
            _returnHint = statusLines.Children.OfType<TextBlock>().FirstOrDefault(t => t != _summary);
            DockPanel.SetDock(selectedPanel, Dock.Top);
            _purchaseDetails.Children.Add(selectedPanel);
            DockPanel.SetDock(statusLines, Dock.Bottom);
            _purchaseDetails.Children.Add(statusLines);
            _purchaseDetails.Children.Add(_lines);
            // The return button is found by its localized caption, the same text used when it was
            // created.
            Button returnAction = actions.Children.OfType<Button>().SingleOrDefault(b => b.Content?.ToString() == UiLanguage.T("إرجاع الكميات المحددة", "Return selected quantities"));
            WrapPanel detailControls = new() { Margin = new Thickness(0, 8, 0, 0) };
            statusLines.Children.Add(detailControls);
            if (user.HasPermission("purchases.return"))
            {
                Button all = new() { Name = "PurchaseReturnAll", Content = UiLanguage.T("إرجاع الفاتورة كاملة", "Return full invoice") };
                // Full return sets Selected on every line, which sets each ReturnQuantity to
                // Remaining and picks all available serials. A default reason is filled in only if
                // none was typed.
                all.Click += (_, _) => { foreach (var line in _rows) line.Selected = true; _lines.Items.Refresh(); if (string.IsNullOrWhiteSpace(_reason.Text)) _reason.Text = UiLanguage.T("إرجاع الفاتورة كاملة", "Full invoice return"); };
                detailControls.Children.Add(all);
            }
            if (returnAction is not null) { actions.Children.Remove(returnAction); detailControls.Children.Add(returnAction); }
            actions.Children.Remove(save);
            Button close = new() { Content = UiLanguage.T("إغلاق", "Close"), IsCancel = true };
            close.Click += (_, _) => _detailWindow?.Close();
            detailControls.Children.Add(close);
            Button preview = new() { Name = "PurchaseInvoicePreview", Content = UiLanguage.T("معاينة الفاتورة", "Preview invoice") };
            preview.Click += (_, _) => ShowPurchaseDetails(false, form, returnAction);
            actions.Children.Insert(0, preview);
            if (user.HasPermission("purchases.return"))
            {
                Button returnButton = new() { Name = "PurchaseInvoiceReturn", Content = UiLanguage.T("إرجاع", "Return") };
                returnButton.Click += (_, _) => ShowPurchaseDetails(true, form, returnAction);
                actions.Children.Insert(1, returnButton);
            }
            // Only a double-click inside a data row opens the details. Clicks on the header or
            // empty space are ignored. Return mode is used when the window was opened for a
            // return.
            _list.MouseDoubleClick += (_, e) => { if (e.OriginalSource is FrameworkElement sourceElement && ItemsControl.ContainerFromElement(_list, sourceElement) is DataGridRow) ShowPurchaseDetails(startPurchaseReturn, form, returnAction); };
            // The action buttons are docked above the grids in the main window.
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Insert(root.Children.IndexOf(grids), actions);
        }
        Closing += (_, e) => { if (_saving) e.Cancel = true; };
    }

    /// <summary>
    /// Reuses the single _purchaseDetails panel for both preview and return. It resets the return
    /// inputs, sets column editability and visibility for the mode, and shows it in a new modal
    /// window. It requires a fully loaded invoice.
    /// </summary>
    void ShowPurchaseDetails(bool returns, FrameworkElement form, Button returnAction)
    {
        if (_loadingSelection) { MessageBox.Show(this, UiLanguage.T("جارٍ تحميل الفاتورة.", "Loading invoice.")); return; }
        if (_id is null || _purchaseDetails is null) { MessageBox.Show(this, UiLanguage.T("اختر فاتورة أولًا.", "Select an invoice first.")); return; }
        if (returns && !_user.HasPermission("purchases.return")) return;
        // Every opening starts with no return quantities and no chosen serials. Values from a
        // previous opening are never sent.
        foreach (var line in _rows) { line.ReturnQuantity = 0; line.SerialNumbers = null; }
        _lines.Items.Refresh();
        _lines.IsReadOnly = !returns;
        foreach (var column in _lines.Columns) {
            // Only the return quantity and the full-return toggle can be edited. In preview the
            // grid itself is read-only as well.
            column.IsReadOnly = !(column.SortMemberPath is "ReturnQuantity" or "Selected");
            // Preview shows the original quantity and discount. Return hides them and shows
            // Remaining and ReturnQuantity instead. Returned is always hidden, and the serial
            // column appears only in return mode under the same conditions as in the constructor.
            column.Visibility = column.SortMemberPath switch { "Quantity" or "Discount" => returns ? Visibility.Collapsed : Visibility.Visible, "Returned" => Visibility.Collapsed, "ReturnQuantity" or "Remaining" => returns ? Visibility.Visible : Visibility.Collapsed, "SerialSummary" => returns && _rows.Any(x => x.TracksSerialNumbers) && _user.HasPermission("products.serial.view") ? Visibility.Visible : Visibility.Collapsed, _ => Visibility.Visible };
        }
        form.Visibility = returns ? Visibility.Visible : Visibility.Collapsed;
        // The discount footer shows only in preview, and only when it holds more than one child
        // element.
        _discountFooter.Visibility = !returns && _discountFooter.Children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // The full-return button sits in a WrapPanel inside the status StackPanel, hence the
        // two-level search by name.
        foreach (var button in _purchaseDetails.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<WrapPanel>()).SelectMany(p => p.Children.OfType<Button>()).Where(b => b.Name == "PurchaseReturnAll")) button.Visibility = returns ? Visibility.Visible : Visibility.Collapsed;
        if (_returnHint is not null) _returnHint.Visibility = returns ? Visibility.Visible : Visibility.Collapsed;
        if (returnAction is not null) returnAction.Visibility = returns ? Visibility.Visible : Visibility.Collapsed;
        var workingArea = WindowBoundsPolicy.AvailableArea(this);
        _detailWindow = new Window { Name = "PurchaseInvoiceDetails", Owner = this, Title = UiLanguage.T(returns ? "إرجاع مشتريات" : "معاينة فاتورة المشتريات", returns ? "Purchase return" : "Purchase invoice preview"), Content = _purchaseDetails, Width = Math.Min(1040, workingArea.Width - 24), Height = Math.Min(700, workingArea.Height - 24), MinWidth = Math.Min(680, workingArea.Width), MinHeight = Math.Min(460, workingArea.Height), WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection, ShowInTaskbar = false };
        _detailWindow.Closing += (_, e) => { if (_saving) e.Cancel = true; };
        if (_invoiceLineSearch is not null)
        {
            // بحث سطور الفاتورة المنبثقة: سكوب جديد + عنصر مراقب، ثم تركيز الماسح بعد فتح النافذة.
            NameScope.SetNameScope(_detailWindow, new NameScope());
            // The search box is registered under a known name in the new window's scope so it can
            // be found there by name.
            _detailWindow.RegisterName("InvoiceLineSearchBox", _invoiceLineSearch);
            ScannerFocusBehavior.Attach(_detailWindow, _invoiceLineSearch, () => ScannerFocusSettings.Enabled, () => _lines.CommitEdit(DataGridEditingUnit.Cell, true) && _lines.CommitEdit(DataGridEditingUnit.Row, true), [_lines]);
        }
        // In the finally block the content is detached so the panel has no parent again and the
        // next opening can host it.
        try { _detailWindow.ShowDialog(); }
        finally { _detailWindow.Content = null; _detailWindow = null; }
    }

    /// <summary>
    /// Adds a text column bound by path. The path also becomes SortMemberPath, which the rest of
    /// the window uses to find columns.
    /// </summary>
    static void Column(DataGrid grid, string title, string path, bool readOnly = false)
    {
        var money = path is "Total" or "Paid" or "Due" or "Price" or "Discount";
        var quantity = path is "Quantity" or "Returned" or "Remaining" or "ReturnQuantity";
        // Money shows as N2. Quantities use 0.###, so 3 shows as 3, 2.5 as 2.5 and 1.23456 as
        // 1.235. Invariant culture keeps typed decimals parsing the same in both languages, and
        // the source updates on every keystroke.
        var binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, StringFormat = money ? "N2" : quantity ? "0.###" : null, ConverterCulture = CultureInfo.InvariantCulture };
        grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = binding, Width = new DataGridLength(path is "Name" or "Party" ? 1.6 : 1, DataGridLengthUnitType.Star), MinWidth = path == "Number" ? 110 : path is "Name" or "Party" ? 140 : path == "DateText" ? 120 : 80, IsReadOnly = readOnly, SortMemberPath = path });
    }
    /// <summary>
    /// Reloads the list from the service using the search text, then filters by date, adds
    /// discounts, fills the totals bar and the count, and decides whether safe delete is offered.
    /// </summary>
    async Task LoadData()
    {
        // إعادة تحميل سريعة تلغي النتائج المتأخرة.
        var version = ++_listVersion;
        try {
            var found = await _service.SearchAsync(_purchase, _search.Text);
            DateTime? from = _from.SelectedDate?.Date;
            // The upper bound is the start of the day after the chosen "To" date and is exclusive.
            // Choosing the 10th keeps everything before the 11th at 00:00.
            DateTime? to = _to.SelectedDate?.Date.AddDays(1);
            var shown = found.Where(x => {
                // «من/إلى التاريخ» تطابق اليوم المعروض محليًا لا الزمن الخام.
                DateTime local = BusinessPeriod.Local(x.Date);
                return (!from.HasValue || local >= from) && (!to.HasValue || local < to);
            }).Select(x => new ListRow(x)).ToList();
            // Discounts are requested only when the runtime reports document-presentation-v1.
            // Otherwise every row keeps a null discount and the column stays hidden.
            var discounts = CentralClientRuntime.Supports("document-presentation-v1") ? await AppServices.Get<IDocumentPresentation>().DiscountsAsync(_purchase, shown.Select(x => x.Id).ToArray()) : new Dictionary<Guid, decimal>();
            // A newer LoadData started during the awaits, so this result is discarded.
            if (version != _listVersion) return;
            shown = [.. shown.Select(x => x with { Discount = discounts.TryGetValue(x.Id, out var value) ? value : null })];
            _discountColumn.Visibility = shown.Any(x => (x.Discount ?? 0) != 0) ? Visibility.Visible : Visibility.Collapsed;
            _list.ItemsSource = shown;
            // The "latest 500" note depends on the count before date filtering. It can appear even
            // when the date range shows fewer rows.
            _count.Text = $"{shown.Count}{UiLanguage.T(" فاتورة", " invoices")}" + (found.Count >= 500 ? UiLanguage.T(" — أحدث 500؛ ضيّق البحث للأقدم", " — latest 500; narrow the search for older ones") : "");
            // Totals are summed per column by binding path. A null discount counts as 0, and
            // columns without a match get no total.
            if (shown.Count == 0) _totalsBar?.Clear(); else _totalsBar?.Show(UiLanguage.T($"الإجمالي ({shown.Count})", $"Total ({shown.Count})"),
                column =>
                    {
                        string path = ((column as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path;
                        return path switch
                        {
                            "Total" => shown.Sum(x => x.Total).ToString("N2"),
                            "Paid" => shown.Sum(x => x.Paid).ToString("N2"),
                            "Due" => shown.Sum(x => x.Due).ToString("N2"),
                            "Discount" => shown.Sum(x => x.Discount ?? 0).ToString("N2"),
                            _ => null
                        };
                    });
            // Safe delete is shown only in trial cleanup mode and only when the cleanup service
            // reports the matching delete action as available.
            _delete.Visibility = _trialCleanup && await AppServices.Get<SELVOBEX.POS.Application.Catalog.IDataCleanupService>().AvailableAsync(_purchase ? "purchases.delete" : "sales.delete") ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    /// <summary>
    /// Writes the loaded invoice's lines back through UpdateAsync, either as an edit or as a
    /// purchase return. It validates, asks for confirmation, and reloads the list afterwards.
    /// </summary>
    async Task Save(bool returns)
    {
        if (_saving || _id is null) return;
        // Pending grid edits are committed first so the values sent match what is on screen. A
        // failed commit stops the save.
        if (!_lines.CommitEdit(DataGridEditingUnit.Cell, true) || !_lines.CommitEdit(DataGridEditingUnit.Row, true)) return;
        // Messages go to the detail window when it is open, so they appear above it.
        Window owner = _detailWindow ?? this;
        if (returns)
        {
            if (!_rows.Any(r => r.ReturnQuantity > 0)) { MessageBox.Show(owner, UiLanguage.T("حدد كمية الصنف المطلوب إرجاعه.", "Enter the quantity to return.")); return; }
            // Each return quantity must lie between 0 and the line's Remaining. With 5 bought and
            // 2 returned, at most 3 can be entered.
            if (_rows.Any(r => r.ReturnQuantity < 0 || r.ReturnQuantity > r.Remaining)) { MessageBox.Show(owner, UiLanguage.T("كمية المرتجع يجب أن تكون ضمن المتبقي للإرجاع.", "Return quantities must be within the remaining quantities.")); return; }
            if (string.IsNullOrWhiteSpace(_reason.Text)) { MessageBox.Show(owner, UiLanguage.T("أدخل سبب المرتجع.", "Enter a return reason.")); return; }
        }
        if (MessageBox.Show(owner, UiLanguage.T("سيتم تحديث المخزون والأرصدة وتسجيل العملية. هل تريد الاعتماد؟", "Stock and balances will be updated. Confirm?"), UiLanguage.T("اعتماد", "Confirm"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _saving = true; var saved = false;
        try
        {
            // Every loaded line is sent. For a return, ReturnQuantity and serials are sent, with 0
            // for untouched lines. For an edit, Quantity, Price and Discount are sent. Guid.Empty
            // as the refund account becomes null.
            await _service.UpdateAsync(_purchase, _id.Value, _rows.Select(x => new DocumentChange(x.Id, returns ? x.ReturnQuantity : x.Quantity, x.Price, x.Discount) { SerialNumbers = returns ? x.SerialNumbers : null }).ToList(), _reason.Text, returns, returns && _refundAccount.SelectedValue is Guid refundAccountId && refundAccountId != Guid.Empty ? refundAccountId : null); _rows.Clear(); _id = null; await LoadData(); saved = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, UiLanguage.Pick(ex.Message), UiLanguage.T("تعذر الاعتماد", "Unable to confirm"));
        }
        finally { _saving = false; }
        // The detail window closes only after _saving is false, because its Closing handler
        // cancels while a save is in progress.
        if (saved) { _detailWindow?.Close(); MessageBox.Show(this, UiLanguage.T("تم حفظ العملية وتحديث الأرصدة.", "Saved and balances updated.")); }
    }

    /// <summary>
    /// Editable view of one DocumentLine. Code, unit, remaining quantity and serial data come from
    /// the wrapped line, while Quantity, Price and Discount are copied so edits do not touch it.
    /// </summary>
    sealed class EditLine : INotifyPropertyChanged
    {
        DocumentLine l; decimal _returnQuantity;
        /// <summary>
        /// The display name gets the unit name in brackets when the line has a unit snapshot.
        /// </summary>
        public EditLine(DocumentLine l) { this.l = l; Id = l.Id; Name = l.Name + (l.UnitSnapshot is { } u ? " [" + u.Name + "]" : ""); Quantity = l.Quantity; Price = l.Price; Discount = l.Discount; }
        public string Code => l.UnitSnapshot?.ProductCode ?? "—"; public IReadOnlyList<string> LookupBarcodes => l.LookupBarcodes;
        public ProductUnitSnapshot Unit => l.UnitSnapshot;
        public bool TracksSerialNumbers => l.TracksSerialNumbers;
        public decimal Returned => l.ReturnedQuantity;
        /// <summary>
        /// Remaining never goes below 0. BaseFactor defaults to 1 when the line has no unit
        /// snapshot.
        /// </summary>
        public decimal Remaining => Math.Max(0, l.Quantity - l.ReturnedQuantity); public decimal BaseFactor => l.UnitSnapshot?.BaseFactor ?? 1; public IReadOnlyList<string> AvailableSerials => l.ReturnableSerialNumbers;
        public decimal Unregistered => l.UnregisteredReturnQuantity;
        public IReadOnlyList<string> SerialNumbers { get; set; }
        public string SerialSummary => UiLanguage.T("أرقام ", "Serials ") + (SerialNumbers?.Count ?? 0);
        public Guid Id { get; }
        public string Name { get; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Discount { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Setting the return quantity also notifies Selected, because the checkbox state is
        /// derived from it.
        /// </summary>
        public decimal ReturnQuantity { get => _returnQuantity; set { _returnQuantity = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReturnQuantity))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); } }
        /// <summary>
        /// Checking Selected returns everything left and picks all available serials when the line
        /// tracks them. Unchecking sets the quantity to 0 and clears the serials. For example, 10
        /// bought with 4 returned gives ReturnQuantity 6.
        /// </summary>
        public bool Selected { get => ReturnQuantity > 0; set { ReturnQuantity = value ? Remaining : 0; SerialNumbers = value && TracksSerialNumbers && Remaining > 0 ? AvailableSerials : null; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialSummary))); } }
    }
}
