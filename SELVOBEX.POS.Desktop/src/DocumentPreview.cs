/*
 * Builds printable FlowDocuments and shows them in a modal preview window whose Print and Export
 * PDF buttons send the same document to a print queue. ShowTable assembles a titled table report
 * and passes it to Show, which can print through a caller-supplied action or through Print. Print
 * sends the document to a saved printer or to one the user picks. The window's page view comes
 * from DocumentPreview, which renders each page to a bitmap at 203.2 dots per inch. For raw or
 * network printer routes it instead shows a single monochrome raster from EscPos, and it trims
 * blank space from the bottom of narrow pages.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace SELVOBEX.POS.Desktop;
internal static class DocumentOutput
{
    /// <summary>
    /// When set, Show passes the document and title to this delegate and returns without opening
    /// any window or printing.
    /// </summary>
    internal static Action<FlowDocument, string>? ShowForCheck;
    internal static void ShowTable(Window owner, string title, IEnumerable<string[]> values, string[] headers, string footer = "")
    {
        // The page is laid out right to left; footer is an empty string by default, but its
        // paragraph is still added.
        var doc = new FlowDocument { Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"), FlowDirection = FlowDirection.RightToLeft, FontFamily = MoneyTypography.Font, FontSize = 12, PageWidth = 793, ColumnWidth = 737, PagePadding = new Thickness(28) };
        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 22, FontWeight = FontWeights.Bold });
        var table = new Table();
        // One column per header, so the column count follows the headers array and not the data
        // rows.
        foreach (var _ in headers) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        void Row(string[] cells, bool head)
        {
            var row = new TableRow();
            foreach (var c in cells) row.Cells.Add(new TableCell(new Paragraph(new Run(c))) { Padding = new Thickness(4), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1), FontWeight = head ? FontWeights.Bold : FontWeights.Normal });
            group.Rows.Add(row);
        }
        // The header row is always added first and drawn bold, then each data row in the order the
        // sequence yields it.
        table.RowGroups.Add(group); Row(headers, true); foreach (var row in values) Row(row, false);
        doc.Blocks.Add(table); doc.Blocks.Add(new Paragraph(new Run(footer))); Show(doc, title, owner);
    }
    internal static void Show(FlowDocument doc, string title, Window? owner = null, string? printerName = null, bool allowPrint = true, Func<Task>? printAction = null, PrinterRoute? previewRoute = null)
    {
        // The hook takes priority over every other argument, including allowPrint and printAction.
        if (ShowForCheck is not null) { ShowForCheck(doc, title); return; }
        var window = new Window { Title = UiLanguage.T("معاينة — ", "Preview — ") + title, Width = 920, Height = 760, FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (owner is not null) window.Owner = owner;
        var root = new DockPanel();
        window.Content = root;
        var tools = new WrapPanel();
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        var print = new Button { Content = UiLanguage.T("طباعة", "Print") };
        var exportPdf = new Button { Content = UiLanguage.T("تصدير PDF", "Export PDF") };
        // Both buttons and their handlers are always created, but with allowPrint false they are
        // never added to the toolbar and cannot be clicked.
        if (allowPrint)
        {
            tools.Children.Add(print);
            tools.Children.Add(exportPdf);
        }
        var close = new Button { Content = UiLanguage.T("إغلاق", "Close") };
        tools.Children.Add(close); close.Click += (_, _) => window.Close();
        root.Children.Add(DocumentPreview.Create(doc, previewRoute));
        print.Click += async (_, _) =>
        {
            // The button stays disabled while an awaited printAction runs, so a second click
            // cannot start an overlapping job; finally re-enables it even after an error.
            print.IsEnabled = false;
            try
            {
                // A supplied printAction replaces the default path completely, so printerName is
                // then ignored.
                if (printAction is not null)
                {
                    await printAction();
                    return;
                }
                Print(doc, title, printerName);
            }
            catch (Exception ex)
            {
                // Failures, including the unavailable saved printer from Print, appear as a
                // message box instead of leaving the window.
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally
            {
                print.IsEnabled = true;
            }
        };
        exportPdf.Click += (_, _) =>
        {
            try
            {
                using var server = new LocalPrintServer();
                // The export queue is found by case-insensitive queue name; if it is absent the
                // user gets a message and nothing is printed.
                var queue = server.GetPrintQueues().FirstOrDefault(x => x.Name.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
                if (queue is null) { System.Windows.MessageBox.Show("فعّل طابعة Microsoft Print to PDF من ميزات Windows ثم أعد المحاولة."); return; }
                var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue };
                // Export uses the same Prepare-then-Paginator sequence as Print, so the PDF gets
                // the same pages as a printed copy.
                ReportPageChrome.Prepare(dialog, doc);
                dialog.PrintDocument(ReportPageChrome.Paginator(doc), title);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "تعذر التصدير"); }
        };
        // Modal, so Show returns only after the preview window closes.
        window.ShowDialog();
    }
    internal static void Print(FlowDocument doc, string title, string? printerName)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // A saved printer name matches either a queue's full name or its short name; if none
        // matches, this throws instead of falling back to the dialog.
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueues().FirstOrDefault(x => x.FullName == printerName || x.Name == printerName)
                ?? throw new InvalidOperationException(UiLanguage.T("الطابعة المحفوظة غير متاحة؛ راجع إعدادات طابعة الفواتير", "Saved printer is unavailable; check invoice printer settings"));
            dialog.PrintQueue = queue;
            ReportPageChrome.Prepare(dialog, doc);
            dialog.PrintDocument(ReportPageChrome.Paginator(doc), title);
            return;
        }
        // Without a saved printer the user picks one; cancelling the dialog prints nothing.
        if (dialog.ShowDialog() == true)
        {
            ReportPageChrome.Prepare(dialog, doc);
            dialog.PrintDocument(ReportPageChrome.Paginator(doc), title);
        }
    }
}
internal static class DocumentPreview
{
    /// <summary>
    /// Width and Height are the display size in device-independent units, not the bitmap's pixel
    /// size.
    /// </summary>
    internal sealed record Page(BitmapSource Bitmap, double Width, double Height);
    internal static IReadOnlyList<Page> Capture(FlowDocument document, PrinterRoute? route = null)
    {
        // Raw and network routes are previewed as the rasterized receipt image, so the preview
        // shows monochrome dots and not WPF rendering.
        if (route?.Connection is "raw" or "network")
        {
            var raster = EscPos.Rasterize(document, route.Paper);
            var receiptBitmap = BitmapSource.Create(raster.Width, raster.Height, 203.2, 203.2,
                System.Windows.Media.PixelFormats.BlackWhite, null,
                raster.Bytes.Select(x => (byte)~x).ToArray(), raster.Width / 8);
            receiptBitmap.Freeze();
            // Height keeps the raster's aspect ratio at the document's width, e.g. a 576×1152
            // raster on a 300-unit page shows as 300×600.
            return new[] { new Page(receiptBitmap, document.PageWidth, raster.Height * document.PageWidth / raster.Width) };
        }
        // Documents narrower than 600 units count as receipts and get their bottom whitespace
        // trimmed below.
        bool compactReceipt = document.PageWidth < 600;
        var paginator = ReportPageChrome.Paginator(document);
        paginator.ComputePageCount();
        var pages = new List<Page>();
        for (var i = 0; i < paginator.PageCount; i++)
        {
            var dp = paginator.GetPage(i);
            // Converts device-independent size to pixels at 203.2 dpi, e.g. 300 units gives 635
            // pixels; Max keeps a zero-size page at 1 pixel.
            var pixelWidth = Math.Max(1, (int)Math.Ceiling(dp.Size.Width * 203.2 / 96));
            var pixelHeight = Math.Max(1, (int)Math.Ceiling(dp.Size.Height * 203.2 / 96));
            var wrapper = new ContainerVisual();
            var background = new DrawingVisual();
            using (var backgroundContext = background.RenderOpen())
                backgroundContext.DrawRectangle(Brushes.White, null, new Rect(new Point(), dp.Size));
            wrapper.Children.Add(background);
            wrapper.Children.Add(dp.Visual);
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 203.2, 203.2, System.Windows.Media.PixelFormats.Pbgra32);
            try { bitmap.Render(wrapper); }
            finally { wrapper.Children.Remove(dp.Visual); }
            BitmapSource output = bitmap;
            var outputHeight = dp.Size.Height;
            if (compactReceipt)
            {
                var stride = pixelWidth * 4;
                var pixels = new byte[stride * pixelHeight];
                bitmap.CopyPixels(pixels, stride, 0);
                var content = pixelHeight - 1;
                // Scans rows from the bottom up for a pixel whose blue, green or red byte is below
                // 250; alpha is skipped. If no row has ink the loop stops at row 0.
                while (content > 0)
                {
                    var hasInk = false;
                    for (var x = 0; x < pixelWidth; x++)
                    {
                        var offset = content * stride + x * 4;
                        if (pixels[offset] < 250 || pixels[offset + 1] < 250 || pixels[offset + 2] < 250) { hasInk = true; break; }
                    }
                    if (hasInk) break;
                    content--;
                }
                // Keeps the last inked row plus the bottom padding, e.g. ink at row 899 and
                // 28-unit padding adds 60 pixels, giving 960 rows, about 453.5 units high.
                var trimmed = Math.Min(pixelHeight, content + 1 + (int)Math.Ceiling(document.PagePadding.Bottom * 203.2 / 96));
                if (trimmed < pixelHeight) output = new CroppedBitmap(bitmap, new Int32Rect(0, 0, pixelWidth, trimmed));
                outputHeight = trimmed * 96 / 203.2;
            }
            output.Freeze();
            pages.Add(new Page(output, dp.Size.Width, outputHeight));
        }
        return pages;
    }
    internal static FrameworkElement Create(FlowDocument document, PrinterRoute? route = null)
    {
        var root = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(229, 231, 235)), FlowDirection = FlowDirection.LeftToRight };
        var tools = new WrapPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        var reset = new Button { Content = "100%", MinWidth = 55 };
        // Narrow receipt documents open at 150 percent, wider ones at 85 percent.
        var zoom = new Slider { Minimum = 50, Maximum = 300, Value = document.PageWidth < 600 ? 150 : 85, Width = 180, VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
        var guidance = new TextBlock { Text = UiLanguage.T("معاينة مستند الطباعة", "Print document preview") + ((route?.Connection is "raw" or "network") ? UiLanguage.T(" — أبيض وأسود", " — monochrome") : ""), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
        tools.Children.Add(reset);
        tools.Children.Add(zoom);
        tools.Children.Add(label);
        tools.Children.Add(guidance);
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24) };
        var scroll = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        foreach (var page in Capture(document, route))
        {
            stack.Children.Add(new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Margin = new Thickness(0, 0, 0, 16),
                Child = new Image
                {
                    Source = page.Bitmap,
                    Width = page.Width,
                    Height = page.Height,
                    Stretch = Stretch.Fill,
                    UseLayoutRounding = false
                }
            });
        }

        void Apply()
        {
            // LayoutTransform, unlike RenderTransform, changes the measured size, so the scroll
            // viewer's scroll range follows the zoom.
            stack.LayoutTransform = new ScaleTransform(zoom.Value / 100, zoom.Value / 100);
            label.Text = $"{zoom.Value:0}%";
        }
        zoom.ValueChanged += (_, _) => Apply();
        // Setting the value raises ValueChanged, which reapplies the scale and label.
        reset.Click += (_, _) => zoom.Value = 100;
        // Needed once at start because the slider's initial Value does not raise ValueChanged.
        Apply();
        return root;
    }
}
