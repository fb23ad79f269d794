/*
 * Turns the queued rows into printed pages. Items expands the queue into one entry per label, the
 * profile's layout decides how many labels fit across and down a page, and BarcodeLabelRenderer
 * draws each label at its size in millimetres converted to 96-per-inch units. Preview builds a
 * FixedDocument of the first 200 labels for the inline viewer. PrintLabels checks permissions,
 * barcodes and the printer, then passes on a paginator that builds each page only when asked. Roll
 * media uses a page the size of one label; sheet media uses A4 for preview and the printer's
 * printable area for printing.
 */
using System.Printing;
using System.Windows;
using Controls = System.Windows.Controls;
using Documents = System.Windows.Documents;
using Media = System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Desktop;

public partial class BarcodePrintWindow
{
    /// <summary>
    /// Fit takes the page in millimetres, and 96 / 25.4 is units per millimetre, so 210 mm is about
    /// 793.7 units. Labels fill each page row by row: with 3 columns the fifth label (index 4) sits
    /// in column 1 of row 1, offset by one label plus its gap in each direction.
    /// </summary>
    Documents.FixedDocument MakeDocument(IReadOnlyList<LabelRow> items, BarcodeLabelLayout layout, double pageWidth, double pageHeight)
    {
        var (columns, rows) = layout.Fit(pageWidth / (96 / 25.4), pageHeight / (96 / 25.4));
        int perPage = columns * rows;
        var document = new Documents.FixedDocument();
        document.DocumentPaginator.PageSize = new(pageWidth, pageHeight);
        for (int start = 0; start < items.Count; start += perPage)
        {
            var page = new Documents.FixedPage { Width = pageWidth, Height = pageHeight, Background = Media.Brushes.White };
            for (int index = 0; index < Math.Min(perPage, items.Count - start); index++)
            {
                // The profile's store name is printed when set, otherwise the company name from
                // settings.
                var label = CreateLabel(items[start + index], _profile.StoreName.Length > 0 ? _profile.StoreName : _company, layout.WidthMm * (96 / 25.4), layout.HeightMm * (96 / 25.4));
                Documents.FixedPage.SetLeft(label, index % columns * (layout.WidthMm + layout.HorizontalGapMm) * (96 / 25.4));
                Documents.FixedPage.SetTop(label, index / columns * (layout.HeightMm + layout.VerticalGapMm) * (96 / 25.4));
                page.Children.Add(label);
            }
            Documents.PageContent content = new(); content.Child = page; document.Pages.Add(content);
        }
        return document;
    }

    /// <summary>
    /// Builds one print page on a canvas from the labels for that page. Labels beyond what fits are
    /// left out.
    /// </summary>
    internal Documents.DocumentPage MakePageVisual(IReadOnlyList<LabelRow> pageItems, BarcodeLabelLayout layout, double pageWidth, double pageHeight)
    {
        var (columns, rows) = layout.Fit(pageWidth / (96 / 25.4), pageHeight / (96 / 25.4));
        int perPage = columns * rows;
        var size = new Size(pageWidth, pageHeight);
        var canvas = new Controls.Canvas { Width = pageWidth, Height = pageHeight, Background = Media.Brushes.White };
        for (int index = 0; index < Math.Min(perPage, pageItems.Count); index++)
        {
            var label = CreateLabel(pageItems[index], _profile.StoreName.Length > 0 ? _profile.StoreName : _company, layout.WidthMm * (96 / 25.4), layout.HeightMm * (96 / 25.4));
            Controls.Canvas.SetLeft(label, index % columns * (layout.WidthMm + layout.HorizontalGapMm) * (96 / 25.4));
            Controls.Canvas.SetTop(label, index / columns * (layout.HeightMm + layout.VerticalGapMm) * (96 / 25.4));
            canvas.Children.Add(label);
        }
        // The canvas is never placed in a window, so it is measured and arranged here to give it a
        // size and positions before it is printed.
        canvas.Measure(size); canvas.Arrange(new Rect(size)); canvas.UpdateLayout();
        return new Documents.DocumentPage(canvas, size, new Rect(size), new Rect(size));
    }

    /// <summary>
    /// Each page is built on request from its own slice of the items; with 12 per page, page index
    /// 2 takes items 24 to 35.
    /// </summary>
    internal Documents.DocumentPaginator CreatePrintPaginator(IReadOnlyList<LabelRow> items, BarcodeLabelLayout layout, double width, double height)
    {
        var (columns, rows) = layout.Fit(width / (96 / 25.4), height / (96 / 25.4));
        int perPage = columns * rows;
        return new LabelPaginator(items.Count, perPage, new(width, height), index =>
            MakePageVisual([.. items.Skip(index * perPage).Take(perPage)], layout, width, height));
    }

    sealed class LabelPaginator(int itemCount, int perPage, Size size, Func<int, Documents.DocumentPage> factory) : Documents.DocumentPaginator
    {
        public override bool IsPageCountValid => true;
        /// <summary>
        /// Rounds up: 25 labels at 12 per page give 3 pages.
        /// </summary>
        public override int PageCount => (itemCount + perPage - 1) / perPage;
        public override Size PageSize { get; set; } = size;
        public override Documents.IDocumentPaginatorSource? Source => null;
        /// <summary>
        /// Out-of-range indexes get the Missing page instead of an exception.
        /// </summary>
        public override Documents.DocumentPage GetPage(int index) =>
            index >= 0 && index < PageCount ? factory(index) : Documents.DocumentPage.Missing;
    }

    Controls.Border CreateLabel(LabelRow item, string store, double width, double height) =>
        BarcodeLabelRenderer.Create(item.Barcode, item.ProductNumber, item.Name, item.Price, store, _profile, width, height, item.ExpiryText);

    void Preview_Click(object sender, RoutedEventArgs e) => Preview();
    /// <summary>
    /// Checks the printing permission and fills missing barcodes, then previews at most 200 labels
    /// and says that printing covers all of them.
    /// </summary>
    async void Preview()
    {
        try
        {
            RequirePrint();
            if (!await EnsureQueuedBarcodesAsync()) return;
            var layout = _profile.Layout();
            var items = Items();
            var document = MakeDocument([.. items.Take(200)], layout, _profile.Roll ? layout.WidthMm * (96 / 25.4) : 210 * (96 / 25.4), _profile.Roll ? layout.HeightMm * (96 / 25.4) : 297 * (96 / 25.4));
            ShowInlineLabelPreview(document,
                T($"معاينة أول {Math.Min(200, items.Count)} من {items.Count} ملصق؛ الطباعة تشمل العدد كاملًا.",
                  $"Previewing the first {Math.Min(200, items.Count)} of {items.Count} labels; printing includes the full job."));
        }
        catch (Exception ex) { StatusText.Text = UiLanguage.Pick(ex.Message); }
    }

    void Print_Click(object sender, RoutedEventArgs e) => PrintLabels();
    /// <summary>
    /// Both sales.print and sales.reprint are required, for preview and for print alike.
    /// </summary>
    static void RequirePrint()
    {
        var user = AppServices.Get<ICurrentUser>();
        if (!user.HasPermission("sales.print") || !user.HasPermission("sales.reprint")) throw new UnauthorizedAccessException(T("لا تملك صلاحية الطباعة.", "Printing permission required."));
    }

    /// <summary>
    /// The saved printer name must exactly match a local print queue's full name; no other printer
    /// is used. For roll media, the label size is requested in a print ticket. The driver's
    /// validated ticket must keep each dimension within 2 units (about half a millimetre), or
    /// printing stops.
    /// </summary>
    async void PrintLabels()
    {
        try
        {
            RequirePrint();
            if (!await EnsureQueuedBarcodesAsync()) return;
            var layout = _profile.Layout();
            var items = Items();
            if (string.IsNullOrWhiteSpace(_profile.Printer))
                throw new ArgumentException(T("اضبط طابعة الباركود أولًا من الإعدادات ← الطباعة؛ لا تُستخدم طابعة الفواتير تلقائيًا.", "Set up the barcode printer first in Settings > Printing; the receipt printer is never used as a fallback."));
            using var server = new LocalPrintServer();
            var queue = server.GetPrintQueues().FirstOrDefault(x => x.FullName == _profile.Printer)
                ?? throw new ArgumentException(T("طابعة الباركود المحفوظة غير متاحة؛ راجع إعداداتها.", "Saved barcode printer is unavailable; check its settings."));
            var dialog = new Controls.PrintDialog { PrintQueue = queue, PrintTicket = queue.DefaultPrintTicket.Clone() };
            double printWidth, printHeight;
            if (!_profile.Roll)
            {
                printWidth = dialog.PrintableAreaWidth;
                printHeight = dialog.PrintableAreaHeight;
            }
            else
            {
                var ticket = dialog.PrintTicket.Clone();
                ticket.PageMediaSize = new(layout.WidthMm * (96 / 25.4), layout.HeightMm * (96 / 25.4));
                ticket.PageOrientation = PageOrientation.Portrait; ticket.PageScalingFactor = 100;
                var validation = queue.MergeAndValidatePrintTicket(dialog.PrintTicket, ticket);
                var merged = validation.ValidatedPrintTicket;
                if (merged.PageMediaSize?.Width is not { } mergedWidth || merged.PageMediaSize.Height is not { } mergedHeight
                    || Math.Abs(mergedWidth - layout.WidthMm * (96.0 / 25.4)) > 2 || Math.Abs(mergedHeight - layout.HeightMm * (96.0 / 25.4)) > 2)
                    throw new ArgumentException(T("تعريف الطابعة لم يقبل المقاس؛ أضفه في خصائص طابعة الملصقات أولًا.", "The driver rejected this size; configure the label media in printer properties first."));
                dialog.PrintTicket = merged;
                // Each printed page is then exactly one label in size.
                printWidth = layout.WidthMm * (96 / 25.4); printHeight = layout.HeightMm * (96 / 25.4);
            }
            var paginator = CreatePrintPaginator(items, layout, printWidth, printHeight);
            dialog.PrintDocument(paginator, T("ملصقات باركود SELVOBEX", "SELVOBEX barcode labels"));
            StatusText.Text = T($"تم إرسال {items.Count} ملصقًا إلى {_profile.Printer}.", $"Sent {items.Count} labels to {_profile.Printer}.");
        }
        catch (Exception ex) { StatusText.Text = UiLanguage.Pick(ex.Message); }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
