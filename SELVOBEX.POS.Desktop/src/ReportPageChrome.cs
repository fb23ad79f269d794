/*
 * Decorates printed flow reports with per-document extras held in weak tables keyed by the
 * document, so an entry lives only as long as its document. Callers register a caption (Register)
 * or a footer area and builder (RegisterPage) before asking Paginator for a paginator. A footer
 * registration takes precedence over a caption. The document's own paginator is then wrapped so
 * that each page is redrawn as a copy of the original page, with either the built footer or a
 * caption block and page counter painted over it. Prepare switches the print dialog to A4 paper
 * only for documents that have a footer registration.
 */
using System.Globalization;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

/// Adds a caption and page numbers, or a custom footer, to flow reports when they are paginated for printing.
internal static class ReportPageChrome
{
    /// <summary>
    /// English is captured at registration, so the language in use when the document was built
    /// decides caption direction and wording.
    /// </summary>
    private sealed record Caption(string Company, string Title, string Context, bool English);
    private sealed record PageFooter(Rect Area, Func<int, int, FrameworkElement>? Build);
    /// <summary>
    /// Captions uses Add, which throws if the same document is registered twice, while Pages uses
    /// AddOrUpdate, so a second RegisterPage replaces the first.
    /// </summary>
    private static readonly ConditionalWeakTable<FlowDocument, Caption> Captions = new();
    private static readonly ConditionalWeakTable<FlowDocument, PageFooter> Pages = new();
    internal static void Register(FlowDocument document, string company, string title, string context)
        => Captions.Add(document, new(company, title, context, UiLanguage.English));

    internal static void RegisterPage(FlowDocument document, Rect footerArea, Func<int, int, FrameworkElement> footer)
        => Pages.AddOrUpdate(document, new(footerArea, footer));

    internal static bool HasPage(FlowDocument document) => Pages.TryGetValue(document, out _);

    /// <summary>
    /// If both tables hold the document, the footer entry wins and the caption is ignored; a
    /// document with neither gets its plain paginator.
    /// </summary>
    internal static DocumentPaginator Paginator(FlowDocument document)
    {
        var inner = ((IDocumentPaginatorSource)document).DocumentPaginator;
        if (Pages.TryGetValue(document, out var footer))
        {
            // Pins the paginator to the document's own page size so that the pages match the
            // registered footer area; a null builder still gets this sizing.
            inner.PageSize = new(document.PageWidth, document.PageHeight);
            return footer.Build is null ? inner : new Footed(inner, footer);
        }
        return Captions.TryGetValue(document, out var caption) ? new Numbered(inner, caption) : inner;
    }

    internal static void Prepare(PrintDialog dialog, FlowDocument document)
    {
        if (!Pages.TryGetValue(document, out _)) return;
        // The ticket is cloned so the queue's own ticket is not altered. It falls back from the
        // user ticket to the queue default, then the dialog's ticket, then a blank ticket.
        var ticket = (dialog.PrintQueue?.UserPrintTicket ?? dialog.PrintQueue?.DefaultPrintTicket ?? dialog.PrintTicket)?.Clone()
            ?? new PrintTicket();
        ticket.PageMediaSize = new(PageMediaSizeName.ISOA4);
        // Orientation follows the page shape: a 1122 × 793 document gets Landscape.
        ticket.PageOrientation = document.PageWidth > document.PageHeight
            ? PageOrientation.Landscape : PageOrientation.Portrait;
        dialog.PrintTicket = ticket;
    }

    private sealed class Footed(DocumentPaginator inner, PageFooter footer) : DocumentPaginator
    {
        public override bool IsPageCountValid => inner.IsPageCountValid;
        public override int PageCount => inner.PageCount;

        public override Size PageSize { get => inner.PageSize; set => inner.PageSize = value; }
        public override IDocumentPaginatorSource Source => inner.Source;
        public override void ComputePageCount() => inner.ComputePageCount();

        /// <summary>
        /// Paints the inner page through a VisualBrush sized exactly to the page, then draws the
        /// footer on top of it within the same drawing.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var page = inner.GetPage(pageNumber);
            if (page == DocumentPage.Missing) return page;
            // The footer builder receives the total page count, so the count is made valid before
            // Build runs.
            if (!inner.IsPageCountValid) inner.ComputePageCount();
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new VisualBrush(page.Visual)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new(page.Size),
                    Stretch = Stretch.Fill
                }, null, new(page.Size));

                // Build gets the zero-based page index and the total; returning null leaves the
                // page without a footer.
                if (footer.Build!(pageNumber, inner.PageCount) is { } element)
                {
                    // The footer element is not in any visual tree, so it must be measured and
                    // arranged by hand before a VisualBrush can render it at the footer area's
                    // size.
                    element.Measure(footer.Area.Size);
                    element.Arrange(new(footer.Area.Size));
                    element.UpdateLayout();
                    dc.DrawRectangle(new VisualBrush(element)
                    {
                        ViewboxUnits = BrushMappingMode.Absolute,
                        Viewbox = new(footer.Area.Size),
                        Stretch = Stretch.Fill
                    }, null, footer.Area);
                }
            }
            // Keeps the inner page's size, bleed and content boxes, so only the visual differs
            // from the original page.
            return new(visual, page.Size, page.BleedBox, page.ContentBox);
        }
    }

    private sealed class Numbered(DocumentPaginator inner, Caption caption) : DocumentPaginator
    {
        public override bool IsPageCountValid => inner.IsPageCountValid;
        public override int PageCount => inner.PageCount;

        public override Size PageSize { get => inner.PageSize; set => inner.PageSize = value; }
        public override IDocumentPaginatorSource Source => inner.Source;
        public override void ComputePageCount() => inner.ComputePageCount();

        public override DocumentPage GetPage(int pageNumber)
        {
            var page = inner.GetPage(pageNumber);
            if (page == DocumentPage.Missing) return page;
            if (!inner.IsPageCountValid) inner.ComputePageCount();
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new VisualBrush(page.Visual)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new(page.Size),
                    Stretch = Stretch.Fill
                }, null, new(page.Size));
                // Caption lines sit at y 18, 42 and 65, inside the 95-unit top padding that
                // ReportTableOutput gives its documents. The context line is always laid out left
                // to right.
                Paint(caption.Company, 18, 15); Paint(caption.Title, 42, 14); Paint(caption.Context, 65, 10, true);
                // A rule is drawn 32 units above the bottom edge with 28-unit side margins, within
                // the 42-unit bottom padding.
                dc.DrawLine(new(Brushes.LightGray, .7), new(28, page.Size.Height - 32),
                    new(page.Size.Width - 28, page.Size.Height - 32));
                // U+2066 and U+2069 isolate "3 / 10" as left-to-right text, so the numbers keep
                // their order inside the Arabic label; pageNumber is zero-based, hence the +1.
                Paint((caption.English ? "Page " : "صفحة ") + "\u2066" + (pageNumber + 1) + " / "
                      + inner.PageCount + "\u2069", page.Size.Height - 26, 10);
                void Paint(string value, double y, double size, bool leftToRight = false)
                {
                    // Each line is centred in the page width minus 28 units on each side and
                    // capped at 25 units high. Overflow is trimmed with an ellipsis.
                    var text = new FormattedText(value, leftToRight
                        ? CultureInfo.GetCultureInfo("en-GB") : CultureInfo.CurrentUICulture,
                        leftToRight || caption.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                        new(MoneyTypography.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                        size, Brushes.Black, 1)
                    { MaxTextWidth = page.Size.Width - 56, MaxTextHeight = 25,
                      Trimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };
                    dc.DrawText(text, new(leftToRight || caption.English ? 28 : page.Size.Width - 28, y));
                }
            }
            return new(visual, page.Size, page.BleedBox, page.ContentBox);
        }
    }
}
