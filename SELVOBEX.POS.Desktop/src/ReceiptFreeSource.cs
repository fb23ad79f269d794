/*
 * Turns a flow-layout receipt design into a free-layout design by rendering it with sample sale
 * data and recording where every block outside the items table sits. Open drives the conversion:
 * Build renders the FlowDocument as one tall column, gives each block a path key, applies saved
 * label and style edits, and measures each block through the viewer's content hosts, falling back
 * to character boxes. Blocks above the items table become HEADER elements and blocks below it
 * become FOOTER elements. Page.Visual later draws each element as a frozen crop of that render, a
 * rebuilt TextBlock for a restyled paragraph, or a plain frame. IsOriginalLayout reruns the
 * conversion and compares the results; Original recovers the stored flow design.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

/// <summary>Exact editable copy of a paginated FlowDocument.</summary>
internal static class ReceiptFreeSource
{
    /// <summary>
    /// Path key attached to a block; Visit prefers it over the block's Tag or type name, and
    /// Caption reads it too.
    /// </summary>
    internal static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ReceiptFreeSource), new PropertyMetadata(""));

    internal static readonly DependencyProperty ReturnPaymentIncludedProperty =
        DependencyProperty.RegisterAttached("ReturnPaymentIncluded", typeof(bool), typeof(ReceiptFreeSource), new PropertyMetadata(false));
    internal static void Key(DependencyObject node, string key)
    {
        node.SetValue(KeyProperty, key);
    }

    /// <summary>
    /// Gives "" when no key was set, because of the registered default; Visit and Caption test for
    /// that with Length == 0.
    /// </summary>
    internal static string Key(DependencyObject node)
    {
        return (string)node.GetValue(KeyProperty);
    }
    /// <summary>
    /// Requires design.Free and its SourceDesign to be non-null. It starts from the stored flow
    /// design and copies over the current language, roll, document kind and column display flags,
    /// so those settings follow the design back into flow mode.
    /// </summary>
    internal static ReceiptDesign Original(ReceiptDesign design)
    {
        // A paginated Word layout keeps full label/value rows.  Recreating the
        // narrow 80 mm thermal composition would wrap Arabic labels vertically.
        var original = design.Free!.SourceDesign! with
        {
            // Clearing Free and setting FLOW matters: Open returns any FREE design unchanged, so a
            // FREE result could never be converted again.
            Mode = "FLOW", Free = null,
            Language = design.Language, Roll = design.Roll,
            DocumentKind = design.DocumentKind,
            HideUnit = design.HideUnit,
            HideCurrency = design.HideCurrency,
            ShowItemDiscount = design.ShowItemDiscount,
        };
        return original;
    }

    // A paginated Word layout records visibility/options/spacing normally.
    // Restoring that layout must not turn those setting changes into free
    // objects, which would make the complete design non-editable afterward.
    internal static bool IsOriginalLayout(ReceiptDesign design, ReceiptPrintOptions options)
    {
        // True only when the free layout still equals a fresh conversion of its source, so its
        // settings can be kept in the flow design.
        var free = design.Free;
        // Needs a stored source design and the native item rows; otherwise the layout cannot be
        // rebuilt for comparison.
        if (free is not { SourceDesign: not null } || !free.UseSourceItems) return false;
        // Any element that is not SOURCE, or that has a restyle, is hidden, hides or replaces its
        // label, has a condition or has a border counts as a user edit.
        if (free.Elements.Any(e => e.Kind != "SOURCE" || e.SourceStyleChanged || e.Hidden ||
                                   !e.ShowLabel || e.LabelOverride != null || e.Condition.Length > 0 || e.Border))
            return false;

        // Tolerance of 0.051 mm absorbs rounding: 12.30 and 12.35 count as the same, while 12.30
        // and 12.36 do not.
        static bool Same(double left, double middle) => Math.Abs(left - middle) < 0.051;
        // Renders the whole document again with sample data, so this check costs as much as Open.
        var candidate = Open(Original(design), options).Free!;
        if (!Same(free.HeaderMm, candidate.HeaderMm) || !Same(free.FooterMm, candidate.FooterMm) ||
            !Same(free.MarginMm, candidate.MarginMm) || !Same(free.PageFooterMm, candidate.PageFooterMm) ||
            !Same(free.SourceWidthMm, candidate.SourceWidthMm) || !Same(free.SourceSideMm, candidate.SourceSideMm) ||
            !Same(free.SourceTopMm, candidate.SourceTopMm) || free.Elements.Count != candidate.Elements.Count)
            return false;

        var groups = candidate.Elements.GroupBy(e => e.SourceKey).ToDictionary(g => g.Key, g => g.ToArray());
        if (groups.Values.Any(g => g.Length != 1)) return false;
        foreach (var element in free.Elements)
        {
            // Each stored element must match its fresh counterpart in band, position and size
            // within tolerance, and in its invert and shade flags.
            if (!groups.TryGetValue(element.SourceKey, out var group) || group[0] is not { } source ||
                element.Band != source.Band || !Same(element.X, source.X) || !Same(element.Y, source.Y) ||
                !Same(element.Width, source.Width) || !Same(element.Height, source.Height) ||
                element.Invert != source.Invert || element.Shade != source.Shade)
                return false;
        }
        return true;
    }

    internal static ReceiptDesign Open(ReceiptDesign source, ReceiptPrintOptions options)
    {
        // Use the real current-paper layout and live sample data, with native paginated rows.
        if (source.Mode == "FREE") return source;
        // Roll designs take their width from the print options; "58mm" is kept only on an exact
        // match, and anything else becomes 80mm.
        if (!source.A4)
            source = source with { Roll = options.PaperSize == "58mm" ? "58mm" : "80mm" };
        // Sample receipt and purchase data fill the fields, so measured heights come from
        // realistic content.
        var (receipt, purchase) = ReceiptSamples.Create(options, ReceiptSamples.For(source));
        var page = Build(source, options, receipt, purchase);
        // The band is chosen by comparing a node's top with the items table's top. For example,
        // with page.Top 20 DIP, items top 200 and node top 56, the node goes to HEADER with Y =
        // Mm(36); a footer node's Y is measured from the items table's bottom. A FontSize of 12
        // DIP becomes 9 pt, and 9 pt is also the default when no text element exists. Bold starts
        // at weight 600. A white foreground sets Invert, and a solid background that is neither
        // black nor transparent sets Shade.
        var elements = page.Nodes.Select(n => new ReceiptFreeElement
        {
            Kind = "SOURCE", SourceKey = n.Key,
            SourceFields = n.Fields?.ToList() ?? new(),
            Name = n.Caption, Field = n.Field,
            Band = n.Bounds.Top < page.Items.Top ? "HEADER" : "FOOTER",
            X = ReceiptFreeDesign.Mm(n.Bounds.Left - page.Left),
            Y = ReceiptFreeDesign.Mm(n.Bounds.Top - (n.Bounds.Top < page.Items.Top ? page.Top : page.Items.Bottom)),
            Width = Math.Max(1, ReceiptFreeDesign.Mm(n.Bounds.Width)), Height = Math.Max(.2, ReceiptFreeDesign.Mm(n.Bounds.Height)),
            FontSize = n.Text is { FontSize: var size } ? size * 72 / 96 : 9,
            Bold = n.Text?.FontWeight.ToOpenTypeWeight() >= 600,
            Align = n.Text is Block { TextAlignment: TextAlignment.Center } ? "CENTER"
                : n.Text is Block { TextAlignment: TextAlignment.Right } ? "END" : "START",
            Invert = n.Text?.Foreground is SolidColorBrush { Color: var color } && color == Colors.White,
            Shade = n.Text?.Background is SolidColorBrush { Color: var backColor } &&
                backColor != Colors.Black && backColor != Colors.Transparent
        }).ToList();
        // Header height runs from the content top to the items top. Footer height runs from the
        // items bottom to the lowest measured block. The margin is kept only for A4. SourceDesign
        // stores the FLOW copy that Original later restores.
        var layout = new ReceiptFreeLayout
        {
            SourceDesign = source with { Mode = "FLOW", Free = null },
            MarginMm = source.A4 ? ReceiptFreeDesign.Mm(page.Left) : 0,
            SourceWidthMm = ReceiptFreeDesign.Mm(page.Width),
            SourceSideMm = ReceiptFreeDesign.Mm(page.Left),
            SourceTopMm = ReceiptFreeDesign.Mm(page.Top),
            HeaderMm = ReceiptFreeDesign.Mm(page.Items.Top - page.Top),
            FooterMm = ReceiptFreeDesign.Mm(page.Bottom - page.Items.Bottom),
            PageFooterMm = 0, Elements = elements, Columns = ReceiptFreeDesign.DefaultColumns(source)
        };
        return ReceiptDesigns.Normalize(source with { Mode = "FREE", Free = layout });
    }

    /// <summary>
    /// Key is the block's path from Visit. Bounds are in the viewer's coordinates. Backdrop marks a
    /// background or border frame rather than text. Fields holds every field key found inside the
    /// block.
    /// </summary>
    internal sealed record Node(string Key, string Caption, string Field, Rect Bounds,
        TextElement? Text = null, bool Backdrop = false, IReadOnlyList<string>? Fields = null);

    /// <summary>
    /// Output of Build: the rendered page visual, the live FlowDocument, the nodes outside the
    /// items table, the items rectangle and its rows, and the content-box edges in DIP.
    /// </summary>
    internal sealed class Page
    {
        internal required DocumentPage Document;
        internal required FlowDocument Flow;
        internal required List<Node> Nodes;
        internal required Rect Items;
        internal required List<Rect> ItemRows;
        internal required double Left, Top, Width, Bottom;

        /// <summary>
        /// Draws one element in one of three ways: a frame for a backdrop, a rebuilt control for an
        /// image or a restyled paragraph, or a crop of the rendered page for everything else.
        /// </summary>
        internal FrameworkElement Visual(Node node, ReceiptFreeElement element)
        {
            // Backdrops are sized from the element's mm size, not from the measured bounds, so
            // resizing a frame keeps its fill and border.
            if (node.Backdrop && node.Text != null)
            {
                var backdrop = new Border
                {
                    Width = ReceiptFreeDesign.Dip(element.Width),
                    Height = ReceiptFreeDesign.Dip(element.Height),
                    Background = node.Text.Background
                };
                // TableCell is not a Block, so at most one of these two copies applies.
                if (node.Text is TableCell cell) { backdrop.BorderBrush = cell.BorderBrush; backdrop.BorderThickness = cell.BorderThickness; }
                if (node.Text is Block block) { backdrop.BorderBrush = block.BorderBrush; backdrop.BorderThickness = block.BorderThickness; }
                return backdrop;
            }
            // A fresh Image reuses the source bitmap, so a logo or QR code scales cleanly instead
            // of being cropped.
            if (node.Text is BlockUIContainer { Child: Image image })
                return new Image { Source = image.Source, Stretch = Stretch.Uniform };
            // A restyled paragraph has to be drawn again, because a crop would still show the old
            // font. The size goes from points to DIP, so 9 pt becomes 12 DIP. Invert draws white
            // on black. Otherwise white ink is switched to black, since no dark background remains
            // behind it. Shade keeps the paragraph background or falls back to light gray.
            if (element.SourceStyleChanged && node.Text is Paragraph paragraph)
            {
                var text = new TextBlock
                {
                    Text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.TrimEnd('\r', '\n'),
                    FontFamily = element.FontFamily.Length > 0 ? new FontFamily(element.FontFamily) : paragraph.FontFamily,
                    FontSize = element.FontSize * 96 / 72,
                    FontWeight = element.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = element.Italic ? FontStyles.Italic : FontStyles.Normal,
                    TextDecorations = element.Underline ? System.Windows.TextDecorations.Underline : null,
                    TextAlignment = element.Align == "CENTER" ? TextAlignment.Center
                        : element.Align == "END" ? TextAlignment.Right : TextAlignment.Left,
                    FlowDirection = paragraph.FlowDirection,
                    Foreground = element.Invert ? System.Windows.Media.Brushes.White
                        : paragraph.Foreground is SolidColorBrush { Color: var inkColor } && inkColor == System.Windows.Media.Colors.White
                            ? System.Windows.Media.Brushes.Black : paragraph.Foreground,
                    Background = element.Invert ? System.Windows.Media.Brushes.Black
                        : element.Shade ? paragraph.Background ?? System.Windows.Media.Brushes.LightGray : null,
                    TextWrapping = TextWrapping.Wrap,
                };
                return text;
            }
            // Freeze the matching narrow slice from the exact FlowDocument page.
            // The user's persisted rectangle is a footprint over this rendered
            // grapheme line, never a reason to reinterpret or redraw its text.
            return new Border { Width = ReceiptFreeDesign.Dip(element.Width), Height = ReceiptFreeDesign.Dip(element.Height),
                ClipToBounds = true, Child = Crop(node.Bounds), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top };
        }

        /// <summary>
        /// The VisualBrush viewbox in absolute units shows exactly the bounds region of the page
        /// visual. LeftToRight stops a right-to-left parent from mirroring the slice. The optional
        /// width and height stretch the slice to another size.
        /// </summary>
        internal FrameworkElement Crop(Rect bounds, double? width = null, double? height = null) => new System.Windows.Shapes.Rectangle
        {
            Width = width ?? bounds.Width, Height = height ?? bounds.Height,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            Fill = new VisualBrush(Document.Visual) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds,
                Stretch = Stretch.Fill, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top },
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Renders the design, keys its blocks, applies edits, then measures everything against the
    /// items table. Open calls it without edits. Passing saved edits keys the same blocks again, so
    /// their SourceKeys still match.
    /// </summary>
    internal static Page Build(ReceiptDesign source, ReceiptPrintOptions options, SaleReceipt receipt, ReceiptPurchaseInfo? purchase, IEnumerable<ReceiptFreeElement>? edits = null)
    {
        // Forces flow rendering, even when the design passed in is FREE.
        source = source with { Mode = "FLOW", Free = null };
        var document = ReceiptPrinter.CreateWithDesign(receipt, options, source, purchase);
        var candidates = new List<(TextElement Text, string Key, bool Backdrop)>();
        void Visit(IEnumerable<Block> blocks, string path)
        {
            // Counts repeated names per nesting level. Two paragraphs tagged KEY:DATE under the
            // root become FORM/KEY:DATE@0 and FORM/KEY:DATE@1, so a key stays stable only while
            // block order stays the same.
            var sibling = new Dictionary<string, int>();
            foreach (var block in blocks)
            {
                var natural = ReceiptFreeSource.Key(block);
                if (natural.Length == 0) natural = block.Tag as string ?? block.GetType().Name;
                sibling.TryGetValue(natural, out var duplicate);
                sibling[natural] = duplicate + 1;
                var key = path + "/" + natural + "@" + duplicate;
                // A section with a background or border adds a frame candidate before its children
                // are visited, so the frame comes first in document order.
                if (block is Section section)
                {
                    if (section.Background != null || section.BorderThickness != new Thickness(0))
                        candidates.Add((section, key + "/BACKGROUND", true));
                    Visit(section.Blocks, key);
                }
                else
                {
                    // The test runs on the full path, so anything nested under an item section
                    // also counts as part of the items table.
                    var isItemTable = key.Contains("ITEM_", StringComparison.Ordinal) ||
                        key.Contains("ROLE:ITEM", StringComparison.Ordinal) || key.Contains("SECTION:ITEMS", StringComparison.Ordinal);
                    // Non-item tables are split into cells, so each cell can be placed on its own;
                    // item tables and every other block are kept whole.
                    if (block is Table table && !isItemTable)
                    {
                        if (table.Background != null || table.BorderThickness != new Thickness(0))
                            candidates.Add((table, key + "/BACKGROUND", true));
                        var tableRow = 0;
                        foreach (var row in table.RowGroups.SelectMany(g => g.Rows))
                        {
                            var cell = 0;
                            foreach (var cellBlock in row.Cells)
                            {
                                // The row index counts across all row groups, so a cell key such
                                // as key/CELL:1,0 stays unique within the table.
                                var cellPath = key + "/CELL:" + tableRow + "," + cell++;
                                if (cellBlock.Background != null || cellBlock.BorderThickness != new Thickness(0))
                                    candidates.Add((cellBlock, cellPath + "/BACKGROUND", true));
                                Visit(cellBlock.Blocks, cellPath);
                            }
                            tableRow++;
                        }
                    }
                    else candidates.Add((block, key, false));
                }
            }
        }
        Visit(document.Blocks, "FORM");
        // An edit matches by exact SourceKey; an edit whose key no longer exists is ignored.
        foreach (var edit in edits ?? [])
            if (candidates.FirstOrDefault(n => n.Key == edit.SourceKey).Text is { } member)
            {
                // Hiding the label writes "", and an override writes its text. The edit goes into
                // a run tagged with a _LABEL suffix when one exists; otherwise it replaces the
                // text before the first ':' or '#'.
                if (edit.LabelOverride != null || !edit.ShowLabel)
                {
                    var value = !edit.ShowLabel ? "" : edit.LabelOverride ?? "";
                    var runs = Texts(member).OfType<Run>().ToList();
                    var label = runs.FirstOrDefault(run => run.Tag is string tag && tag.EndsWith("_LABEL", StringComparison.Ordinal));
                    if (label != null) label.Text = value;
                    else if (runs.FirstOrDefault(run => run.Text.IndexOfAny([':', '#']) >= 0) is { } inline)
                    {
                        var separator = inline.Text.IndexOfAny([':', '#']);
                        // For example, "Total: 50" with override "Sum" becomes "Sum: 50". When the
                        // label is hidden the separator is dropped too, leaving " 50".
                        inline.Text = value + (value.Length > 0 ? inline.Text[separator].ToString() : "") + inline.Text[(separator + 1)..];
                    }
                }
                // The restyle reaches the block and everything Texts yields from it. Points become
                // DIP, and an empty FontFamily keeps the inherited font.
                if (edit.SourceStyleChanged)
                    foreach (var text in Texts(member))
                    {
                        text.FontSize = edit.FontSize * 96 / 72;
                        text.FontWeight = edit.Bold ? FontWeights.Bold : FontWeights.Normal;
                        text.FontStyle = edit.Italic ? FontStyles.Italic : FontStyles.Normal;
                        if (edit.FontFamily.Length > 0) text.FontFamily = new FontFamily(edit.FontFamily);
                        if (text is Paragraph paragraph) paragraph.TextDecorations = edit.Underline ? System.Windows.TextDecorations.Underline : null;
                        if (text is Block block)
                            block.TextAlignment = edit.Align == "CENTER" ? TextAlignment.Center
                                : edit.Align == "END" ? TextAlignment.Right : TextAlignment.Left;
                    }
            }
        // Large finite column: the paginator must not split FORM into
        // repeated full-content plural pages.
        var formPaginator = ((IDocumentPaginatorSource)document).DocumentPaginator; document.PageHeight = 50_000; formPaginator.PageSize = new Size(document.PageWidth, 50_000);
        // A scroll viewer lays the document out as one tall column with no paging. The Measure,
        // Arrange and UpdateLayout calls must run before measuring, because content hosts have no
        // rectangles until layout is complete.
        var view = new FlowDocumentScrollViewer { Document = document, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            IsSelectionEnabled = false, IsToolBarVisible = false, FlowDirection = System.Windows.FlowDirection.LeftToRight, Background = System.Windows.Media.Brushes.White };
        // No root clipping: each boundary below is an authoritative composed
        // geometry for a supported object role, not an arbitrary wrapped line.
        view.Measure(new Size(document.PageWidth, 50_000));
        view.Arrange(new Rect(0, 0, document.PageWidth, 50_000)); view.UpdateLayout();
        // Wraps the live viewer as the page visual that Crop paints from.
        var page = new DocumentPage(view, new Size(document.PageWidth, 50_000), new Rect(0, 0, document.PageWidth, 50_000), new Rect(0, 0, document.PageWidth, 50_000));
        // Content box in DIP, taken from the document's page padding.
        var left = document.PagePadding.Left; var top = document.PagePadding.Top;
        var width = document.PageWidth - document.PagePadding.Left - document.PagePadding.Right;
        // Content hosts are collected from the visual tree, because each one can report rectangles
        // only for the elements it hosts.
        var hosts = new List<(IContentHost Host, Visual Visual)>();
        void Hosts(DependencyObject visual)
        {
            if (visual is IContentHost host && visual is Visual liveVisual) hosts.Add((host, liveVisual));
            var count = VisualTreeHelper.GetChildrenCount(visual);
            for (var index = 0; index < count; index++) Hosts(VisualTreeHelper.GetChild(visual, index));
        }
        Hosts(view);
        // The first host that owns the element gives the union of its rectangles, mapped into
        // viewer coordinates. When no host returns anything, Bounds falls back to character boxes.
        Rect Measured(TextElement element)
        {
            foreach (var (host, visualizer) in hosts)
            {
                try
                {
                    var rectangles = host.GetRectangles(element).Aggregate(Rect.Empty, (a, b) => { a.Union(b); return a; });
                    if (!rectangles.IsEmpty) return visualizer.TransformToAncestor(view).TransformBounds(rectangles);
                }
                catch (ArgumentException) { } // An element belongs to another content host.
                catch (InvalidOperationException) { } // Host access outside a measured document.
            }
            return Bounds(element, left, width);
        }

        // Uses the same substring test as isItemTable, but frames never count as item rows.
        bool TableRowCandidate((TextElement Text, string Key, bool Backdrop, Rect Rect) node)
            => !node.Backdrop && (node.Key.Contains("ROLE:ITEM", StringComparison.Ordinal) ||
                node.Key.Contains("ITEM_", StringComparison.Ordinal) || node.Key.Contains("SECTION:ITEMS", StringComparison.Ordinal));
        // Blocks with no area are dropped before the items range is found, so they do not shift
        // it.
        var measured = candidates.Select(c => (c.Text, c.Key, c.Backdrop, Rect: Measured(c.Text))).Where(n => !n.Rect.IsEmpty && n.Rect.Height > 0).ToList();
        // Every measured block between the first and last item candidates, in document order,
        // belongs to the items band.
        var first = measured.FindIndex(TableRowCandidate);
        var last = measured.FindLastIndex(TableRowCandidate);
        // Stops the conversion when no item rows exist. The message reports the base template and
        // how many candidates were measured.
        if (first < 0) throw new InvalidOperationException(UiLanguage.T("تعذر تحديد جدول الأصناف في النموذج؛ لم يُغيّر الأصل.",
            "The form's items table could not be located; the original was not changed.") + " (" + source.BaseTemplate + ", " + measured.Count + "/" + candidates.Count + ")");
        // The union gives the items band's vertical extent; its horizontal extent is then widened
        // to the whole content width.
        var items = measured.Skip(first).Take(last - first + 1).Select(n => n.Rect).Aggregate(Rect.Empty, (a, b) => { a.Union(b); return a; });
        items.X = left; items.Width = width;
        var nodes = new List<Node>();
        foreach (var member in measured.Take(first).Concat(measured.Skip(last + 1)))
        {
            // Besides the path key, each nested text's tag is wrapped as FORM/tag@0, so Field can
            // parse it like a key. The path's own field comes first unless it is empty.
            var fieldKey = member.Backdrop ? "" : Field(member.Key);
            var fieldKeys = member.Backdrop ? new List<string>() : Texts(member.Text).Select(t => t.Tag is string tag ? Field("FORM/" + tag + "@0") : "")
                .Append(fieldKey).Where(f => f.Length > 0).Distinct().ToList();
            if (fieldKey.Length == 0 && fieldKeys.Count > 0) fieldKey = fieldKeys[0];
            // The caption is the field's name when known, a frame label for backdrops, and
            // otherwise the Caption lookup.
            nodes.Add(new Node(member.Key,
                !member.Backdrop && fieldKey.Length > 0 ? ReceiptFreeDesign.Field(fieldKey)?.Name ?? fieldKey
                    : (member.Backdrop ? UiLanguage.T("إطار / خلفية", "Frame / background") : Caption(member.Text)), fieldKey, member.Rect, member.Text, member.Backdrop, fieldKeys));
        }
        var itemRows = measured.Skip(first).Take(last - first + 1).ToList();
        // The lowest measured block, item or not, sets the page bottom and so the footer height.
        var bottom = measured.Count == 0 ? items.Bottom : measured.Max(n => n.Rect.Bottom);
        // Each row runs from its top to the next row's top, and the last row runs to the items
        // bottom. Tops of 200 and 215 with an items bottom of 240 give heights of 15 and 25.
        // Zero-height rows are dropped.
        var rows = itemRows
            .Select((n, i) => new Rect(left, n.Rect.Top, width, (i + 1 < itemRows.Count ? itemRows[i + 1].Rect.Top : items.Bottom) - n.Rect.Top))
            .Where(r => r.Height > 0).ToList();
        return new Page { Document = page, Flow = document, Nodes = nodes, Items = items, ItemRows = rows, Left = left, Top = top, Width = width, Bottom = bottom };
    }

    /// <summary>
    /// Yields the element itself, the blocks inside a table's cells recursively, and a paragraph's
    /// direct Run inlines only; runs nested in spans are not reached.
    /// </summary>
    private static IEnumerable<TextElement> Texts(TextElement block)
    {
        yield return block;
        if (block is Table table)
            foreach (var element in table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).SelectMany(c => c.Blocks).SelectMany(Texts))
                yield return element;
        if (block is Paragraph paragraph)
            foreach (var element in paragraph.Inlines.OfType<Run>())
                yield return element;
    }

    /// <summary>
    /// Unions the boxes of every insertion position in the element; it returns empty when no finite
    /// box exists.
    /// </summary>
    private static Rect Bounds(TextElement block, double left, double width)
    {
        var rectangle = Rect.Empty;
        for (var position = block.ContentStart; position != null && position.CompareTo(block.ContentEnd) <= 0;
             position = position.GetNextInsertionPosition(LogicalDirection.Forward))
        {
            var character = position.GetCharacterRect(LogicalDirection.Forward);
            if (!character.IsEmpty && double.IsFinite(character.X)) rectangle.Union(character);
        }
        if (rectangle.IsEmpty) return rectangle;
        var padding = block is Block line ? line.Padding : (block as TableCell)?.Padding ?? new Thickness(0);
        // WPF character boxes are text advances, not table cell borders.
        // Match the WebView2 measurement contract: clip from its top padding,
        // then add the full vertical padding to the rendered text height.
        if (block is not Paragraph) rectangle = new Rect(left, Math.Max(0, rectangle.Top - padding.Top), width, Math.Max(1, rectangle.Height + padding.Top + padding.Bottom));
        // A hosted control may be taller than its text boxes, so its desired height at the content
        // width is used as a floor.
        if (block is BlockUIContainer { Child: FrameworkElement element })
        {
            element.Measure(new Size(width, double.PositiveInfinity));
            rectangle.Height = Math.Max(rectangle.Height, element.DesiredSize.Height);
        }
        return rectangle;
    }

    private static string Caption(TextElement block)
    {
        // Uses the attached key, then the Tag. A text field matches when the key ends with ":"
        // plus that field's key; otherwise a generic label is returned.
        var key = Key(block);
        if (key.Length == 0) key = block.Tag as string ?? "";
        return ReceiptTextFields.All.FirstOrDefault(f => key.EndsWith(":" + f.Key, StringComparison.Ordinal))?.Label
            ?? UiLanguage.T("عنصر النموذج", "Form element");
    }

    /// <summary>Maps the FlowDocument adapter's field tag to a free layout field.</summary>
    private static string Field(string key)
    {
        // An explicit FIELD segment counts only when ReceiptFreeDesign.Field knows that name.
        var explicitField = Regex.Match(key, "/FIELD:([A-Z_]+)@");
        if (explicitField.Success && ReceiptFreeDesign.Field(explicitField.Groups[1].Value) != null)
            return explicitField.Groups[1].Value;
        if (key.Contains("ROLE:ORIGINAL_NUMBER", StringComparison.Ordinal)) return "ORIGINAL_NUMBER";
        if (key.Contains("TAX_VALUE", StringComparison.Ordinal) || key.Contains("TAX_LABEL", StringComparison.Ordinal)) return "VAT_TOTAL";
        if (key.Contains("SUBTOTAL_", StringComparison.Ordinal)) return "SUBTOTAL";
        if (key.Contains("NET_VALUE", StringComparison.Ordinal) || key.Contains("NET_LABEL", StringComparison.Ordinal)) return "TAXABLE";
        if (key.Contains("DISCOUNT_", StringComparison.Ordinal)) return "DISCOUNT";
        // Takes the last path segment without its counter: FORM/Section@0/KEY:DATE@1 gives
        // KEY:DATE, which maps to DOC_DATE.
        var last = key[(key.LastIndexOf('/') + 1)..].Split('@')[0];
        var segment = last.StartsWith("KEY:", StringComparison.Ordinal) ? last["KEY:".Length..] : "";
        // An unknown KEY: name returns "" and does not fall through to the substring scan.
        if (segment.Length > 0)
            return segment switch
            {
                "COMPANY" => "COMPANY_NAME", "TITLE" => "DOC_TITLE", "NUMBER" => "DOC_NUMBER",
                "DATE" => "DOC_DATE", "CUSTOMER" => "CUSTOMER_NAME", "VAT_NUMBER" => "VAT_NUMBER",
                "ADDRESS" => "ADDRESS", "PHONE" => "PHONE", "BRANCH" => "BRANCH", "CR" => "CR",
                "ORDER" => "ORDER_NUMBER", "TOTAL_LABEL" or "TOTAL_VALUE" => "GRAND_TOTAL",
                "TAX_LABEL" or "TAX_VALUE" => "VAT_TOTAL",
                "NET_LABEL" or "NET_VALUE" => "TAXABLE",
                "SUBTOTAL_LABEL" or "SUBTOTAL_VALUE" => "SUBTOTAL",
                "DISCOUNT_LABEL" or "DISCOUNT_VALUE" => "DISCOUNT", "NOTES" => "NOTES", _ => ""
            };
        // A substring scan over the whole key, in order: ORIGINAL_NUMBER and VAT_NUMBER come
        // before NUMBER, so those keys do not become DOC_NUMBER.
        foreach (var (needle, field) in new[] { ("ORIGINAL_NUMBER", "ORIGINAL_NUMBER"), ("COMPANY", "COMPANY_NAME"), ("TITLE", "DOC_TITLE"), ("VAT_NUMBER", "VAT_NUMBER"), ("NUMBER", "DOC_NUMBER"), ("DATE", "DOC_DATE"), ("CUSTOMER", "CUSTOMER_NAME"), ("TOTAL", "GRAND_TOTAL"), ("NOTES", "NOTES"), ("PAYMENT", "PAYMENTS"), ("FOOTER", "FOOTER_TEXT"), ("QR", "QR"), ("LOGO", "LOGO") })
            if (key.Contains(needle, StringComparison.Ordinal)) return field;
        // An empty result leaves the node without a field, so Build names it through Caption
        // instead.
        return "";
    }
}
