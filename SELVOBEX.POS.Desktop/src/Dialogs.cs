/*
 * Builds the app's dialogs in code, without XAML files. PurchaseResultTable pairs a header grid
 * with a ListBox. Both take their column widths from one shared definition, so the headers stay
 * aligned with the rows. PurchaseReturnsWindow loads the returns for one invoice when it opens,
 * shows totals for the selected row and prints that row's receipt. QrImage turns text into a
 * frozen bitmap. QuickPaymentWindow shows the payment method and amount and reports confirmation
 * through DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;
using QRCoder;

namespace SELVOBEX.POS.Desktop;
internal static class PurchaseResultTable
{
    /// <summary>
    /// The header grid and the row templates both use this string, so header cells and row cells
    /// share widths; Columns(false) yields widths 95, *, 95, 0, which hides the quantity cell
    /// without a separate layout.
    /// </summary>
    private static string Columns(bool quantity) => "<Grid.ColumnDefinitions><ColumnDefinition Width='95'/><ColumnDefinition Width='*'/><ColumnDefinition Width='95'/><ColumnDefinition Width='" + (quantity ? "75" : "0") + "'/></Grid.ColumnDefinitions>";
    /// <summary>
    /// Both templates are parsed once, when the class is first used, and every list shares them.
    /// </summary>
    private static readonly DataTemplate Row = Template(true);
    private static readonly DataTemplate RowWithoutQuantity = Template(false);
    /// <summary>
    /// Each TextBlock binds its FontSize to the enclosing ListBox, so rows follow that list's size.
    /// Items are expected to expose Number, Name, NameFlow, Price and Quantity. Number, Price and
    /// Quantity are forced LeftToRight so digits keep their order in either UI direction.
    /// </summary>
    private static DataTemplate Template(bool quantity) => (DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
        "<Grid>" + Columns(quantity) + "<TextBlock FontSize='{Binding FontSize, RelativeSource={RelativeSource AncestorType=ListBox}}' Text='{Binding Number}' FlowDirection='LeftToRight' TextAlignment='Center' TextWrapping='Wrap' VerticalAlignment='Center'/><TextBlock FontSize='{Binding FontSize, RelativeSource={RelativeSource AncestorType=ListBox}}' Grid.Column='1' Text='{Binding Name}' FlowDirection='{Binding NameFlow}' TextWrapping='Wrap' Margin='8,2' VerticalAlignment='Center' ToolTip='{Binding Name}'/>" +
        "<TextBlock FontSize='{Binding FontSize, RelativeSource={RelativeSource AncestorType=ListBox}}' Grid.Column='2' Text='{Binding Price}' FlowDirection='LeftToRight' TextAlignment='Center' VerticalAlignment='Center'/><TextBlock FontSize='{Binding FontSize, RelativeSource={RelativeSource AncestorType=ListBox}}' Grid.Column='3' Text='{Binding Quantity}' FlowDirection='LeftToRight' TextAlignment='Center' VerticalAlignment='Center'/>" +
        "</Grid></DataTemplate>");
    /// <summary>
    /// Returns the framed view to place in a layout, plus the inner ListBox so callers can set
    /// ItemsSource and handle selection; the name argument becomes the ListBox's Name.
    /// </summary>
    internal static (FrameworkElement View, ListBox List) Create(FlowDirection flow, string name, bool quantity = true)
    {
        var list = new ListBox { Name = name, MaxHeight = 340, FontSize = 14, Background = Brushes.White, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, ItemTemplate = quantity ? Row : RowWithoutQuantity };
        // The resource reference replaces the local size of 14 with Ui.TableSize and tracks later
        // changes to it. Horizontal scrolling is off, so long names wrap inside the star column
        // instead of widening the row.
        list.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize"); ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled); ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        var headerGrid = (Grid)System.Windows.Markup.XamlReader.Parse("<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" + Columns(quantity) + "</Grid>");
        list.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush"); list.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        headerGrid.SetResourceReference(Panel.BackgroundProperty, "GridHeaderBrush"); headerGrid.Margin = new Thickness(0, 0, 0, 2);
        string[] headers = [UiLanguage.T("الرقم", "Number"), UiLanguage.T("الاسم", "Name"), UiLanguage.T("سعر البيع", "Sale price"), UiLanguage.T("الكمية", "Qty")];
        // Without quantity only three headers are created, so no Qty label sits over the
        // zero-width column.
        for (var i = 0; i < (quantity ? headers.Length : 3); i++)
        {
            // Only the Name header (index 1) is left-aligned with a wider left margin, matching
            // its wrapping text cell; the numeric headers are centred like their cells.
            var header = new TextBlock { Text = headers[i], FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(i == 1 ? 12 : 4, 5, 4, 5), TextAlignment = i == 1 ? TextAlignment.Left : TextAlignment.Center };
            header.SetResourceReference(TextBlock.ForegroundProperty, "GridHeaderTextBrush"); Grid.SetColumn(header, i); headerGrid.Children.Add(header);
        }
        // The header is docked to the top. The list, added last, fills the remaining height up to
        // its MaxHeight of 340.
        var stack = new DockPanel(); DockPanel.SetDock(headerGrid, Dock.Top); stack.Children.Add(headerGrid); stack.Children.Add(list);
        // Flow is set on the outer border. In RightToLeft the whole column order mirrors, while
        // cells that set LeftToRight still render digits normally.
        var border = new Border { Child = stack, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(211, 221, 215)), BorderThickness = new Thickness(1), FlowDirection = flow };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush"); border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return (border, list);
    }

    /// <summary>
    /// Uses the first decisive character. Any character in the right-to-left script ranges returns
    /// RightToLeft, and any other letter returns LeftToRight, while digits, spaces and punctuation
    /// are skipped. For example, "123 ABC" returns LeftToRight at 'A'. An empty name or one without
    /// letters falls back to the UI language.
    /// </summary>
    internal static FlowDirection NameDirection(string name)
    {
        foreach (var c in name)
        {
            if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC') return FlowDirection.RightToLeft;
            if (char.IsLetter(c)) return FlowDirection.LeftToRight;
        }

        return UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
    }
}
internal sealed class PurchaseReturnsWindow : Window
{
    internal PurchaseReturnsWindow(Guid invoice)
    {
        Title = UiLanguage.T("مرتجعات المشتريات المحفوظة", "Saved purchase returns"); Width = 920; Height = 620; MinWidth = 600; MinHeight = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var content = new DockPanel { Margin = new Thickness(18) }; Content = content;
        // The bottom panel is added before the status text and the grid, so it claims the bottom
        // edge first; the grid, added last, fills what is left.
        var buttons = new StackPanel(); DockPanel.SetDock(buttons, Dock.Bottom); content.Children.Add(buttons);
        // Stays hidden until a row of the expected type is selected.
        var totals = new StackPanel { Name = "PurchaseReturnDiscountTotals", Visibility = Visibility.Collapsed }; buttons.Children.Add(totals);
        var commandPanel = new WrapPanel(); buttons.Children.Add(commandPanel);
        var print = new Button { Content = UiLanguage.T("طباعة المرتجع المحدد", "Print selected return") }; commandPanel.Children.Add(print);
        var close = new Button { Content = UiLanguage.T("إغلاق", "Close") }; commandPanel.Children.Add(close);
        close.Click += (_, _) => Close();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap }; DockPanel.SetDock(status, Dock.Top); content.Children.Add(status);
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false }; content.Children.Add(grid);
        // The Total column binds the nested path Receipt.Header.Total on each row rather than a
        // flat property.
        foreach (var (header, property) in (IEnumerable<(string Header, string Property)>)
        [
            (UiLanguage.T("الرقم", "Number"), "Number"),
            (UiLanguage.T("التاريخ", "Date"), "Date"),
            (UiLanguage.T("السبب", "Reason"), "Reason"),
            (UiLanguage.T("الإجمالي", "Total"), "Receipt.Header.Total")
        ]) grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(property), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Any other selection, including none, collapses the footer, so stale totals are never
        // left on screen.
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is SELVOBEX.POS.Application.Finance.PurchaseReturnPrint selected)
                InvoiceTotalsFooter.Set(totals, selected.Receipt.Subtotal, selected.Receipt.DiscountTotal, selected.Receipt.TaxTotal, selected.Receipt.Header.Total, null, true);
            else totals.Visibility = Visibility.Collapsed;
        };
        // Loading runs when the window is shown. On failure the message replaces the status text
        // and the grid stays empty rather than the exception escaping.
        Loaded += async (_, _) =>
        {
            try
            {
                var rows = await AppServices.Get<SELVOBEX.POS.Application.Finance.IDocumentService>().GetPurchaseReturnsAsync(invoice);
                grid.ItemsSource = rows;
                status.Text = UiLanguage.T("المبالغ من أرشيف الإرجاع. الطباعة على طابعة الفواتير نفسها، دون إرسال إلى المطبخ.", "Amounts are from the return archive. Uses the invoice printer, never kitchen routes.");
            }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        // Does nothing without a selection. The button is disabled for the whole await, so
        // repeated clicks cannot start overlapping prints, and the finally block re-enables it
        // even after a failure.
        print.Click += async (_, _) =>
        {
            if (grid.SelectedItem is not SELVOBEX.POS.Application.Finance.PurchaseReturnPrint selected) return;
            print.IsEnabled = false;
            try { await PurchaseReceiptPrinting.PrintAsync(selected.Receipt, this, true); }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { print.IsEnabled = true; }
        };
    }
}
internal static class QrImage
{
    /// <summary>
    /// Encodes the text at error-correction level M; pixelsPerModule sets each module's size in
    /// pixels. OnLoad caching reads the whole stream inside EndInit, so the image no longer needs
    /// the MemoryStream that is disposed on return. Freeze makes the image read-only and usable
    /// from other threads.
    /// </summary>
    internal static BitmapImage Create(string text, int pixelsPerModule = 6)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var code = new PngByteQRCode(data);
        using var stream = new MemoryStream(code.GetGraphic(pixelsPerModule));
        var image = new BitmapImage();
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }
}
internal sealed class QuickPaymentWindow : Window
{
    /// <summary>
    /// Cash and Bank get their own headings, and every other method value is shown as a card
    /// payment. The amount is formatted with N2 in the current culture, so 12.5 displays as 12.50.
    /// FindResource throws if either style resource is missing.
    /// </summary>
    internal QuickPaymentWindow(PaymentMethod method, decimal amount)
    {
        Title = UiLanguage.T("تأكيد الدفع", "Confirm payment"); Width = 440; Height = 300; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(24) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = method == PaymentMethod.Cash ? UiLanguage.T("دفع نقدي", "Cash payment") : method == PaymentMethod.Transfer ? UiLanguage.T("تحويل بنكي", "Bank transfer") : UiLanguage.T("دفع شبكة", "Card payment"), Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = $"{amount:N2} ⃁", Style = (Style)FindResource("Ui.Metric"), Margin = new Thickness(0, 14, 0, 22) });
        var buttons = new WrapPanel(); panel.Children.Add(buttons);
        // IsDefault lets Enter trigger this button. Setting DialogResult to true closes the
        // window, which works only when it was opened with ShowDialog.
        var save = new Button { Content = UiLanguage.T("اعتماد الدفع", "Confirm payment"), IsDefault = true };
        UiAccess.SetKeyboardApproval(save, true);
        UiStyle.SetIcon(save, "save"); buttons.Children.Add(save);
        save.Click += (_, _) => DialogResult = true;
        // IsCancel lets Escape close the dialog, and ShowDialog then returns false.
        var cancel = new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true }; buttons.Children.Add(cancel);
    }
}
