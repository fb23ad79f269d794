/*
 * Builds a WPF FlowDocument receipt for 58 mm or wider thermal paper from a list of Row records; a
 * simpler entry point first turns text tuples into such rows. Render walks the rows in order. It
 * may add a logo first, then emits for each row a QR image, a picture, a divider, a table of
 * weighted cells or a plain paragraph. It then applies shading, inversion, boxing and a role tag
 * before passing the block to AddFramed. Consecutive closing-item rows share one table carried
 * between iterations, so row order matters, and every font size is multiplied by one scale derived
 * from paper width and the font-scale option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace SELVOBEX.POS.Desktop;

internal static partial class AndroidReceipt
{
    /// <summary>
    /// Each tuple maps to one row. The exact text "---" becomes a rule divider, and its size and
    /// flags are ignored. Text with exactly one tab becomes a two-cell row weighted 3:1, with the
    /// left part start-aligned and the right part centred. Text with no tab or several tabs stays a
    /// single paragraph. Two-cell rows carry ROLE:CLOSING_ITEMS, so a run of them lands in one
    /// shared table. The logo is always switched off here, and the layout and COMPACT template are
    /// fixed.
    /// </summary>
    internal static FlowDocument Lines(IEnumerable<(string Text, double Size, bool Bold, bool Center)> lines,
        ReceiptPrintOptions options, bool english) =>
        Render(
            lines.Select(x => x.Text == "---"
                ? new Row("", 22, false, Align.Start, Decoration.Rule, null, false, null, false, "BODY", null, 0,
                    null, false, null, null, false)
                : x.Text.Split('\t') is { Length: 2 } pair
                    ? new Row("", x.Size, x.Bold, Align.Start, Decoration.None, new[]
                          {
                              new Cell(pair[0], 3, Align.Start, null, null, null, null, null, null, null, null, null),
                              new Cell(pair[1], 1, Align.Center, null, null, null, null, null, null, null, null, null)
                          },
                          false, null, true, "BODY", null, 0, "ROLE:CLOSING_ITEMS", false, null, null, false)
                    : new Row(x.Text, x.Size, x.Bold, x.Center ? Align.Center : Align.Start, Decoration.None, null,
                        false, null, false, "BODY", null, 0, null, false, null, null, false))
            .ToList(),
            options with { ShowLogo = false },
            new ReceiptLayoutSettings(30, 24, 28, 100, false, "CENTER", "PLAIN", false, false,
                "LOGO,BRANCH,ADDRESS,PHONE,TAX,PAYMENTS,FOOTER,LOYALTY"),
            english, "COMPACT");

    /// <summary>
    /// Returns a tile brush used as the dotted background for highlighted keys: a 3.4 by 3.4 light
    /// grey square with a 0.75 black dot in its corner, repeated across the fill.
    /// </summary>
    private static Brush CreateDottedShade()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(238, 238, 238)), null,
            new RectangleGeometry(new Rect(0, 0, 3.4d, 3.4d))));
        group.Children.Add(new GeometryDrawing(Brushes.Black, null,
            new RectangleGeometry(new Rect(0, 0, 0.75, 0.75))));
        // Absolute viewport units keep the dot pitch at 3.4 device-independent units whatever the
        // size of the shaded element.
        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 3.4d, 3.4d),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
        // Freezing makes the brush read-only, so one instance can be shared by many runs and
        // cells.
        brush.Freeze();
        return brush;
    }

    private static FlowDocument Render(List<Row> rows, ReceiptPrintOptions options, ReceiptLayoutSettings layout,
        bool english, string template)
    {
        // 58mm paper gets a 185-wide page with a 6 margin, and any other size gets 272 with 8.
        // That leaves 173 or 256 of printable width.
        var width = options.PaperSize == "58mm" ? 185d : 272d;
        var margin = options.PaperSize == "58mm" ? 6d : 8d;
        var printable = width - margin * 2;
        // Row sizes are written for a 576-wide layout and are scaled down to the printable width,
        // with the user percentage clamped to 70–180. For example, 80 mm paper at 100% gives
        // 256/576 ≈ 0.444, so the base size 22 becomes about 9.8.
        var scale = printable / 576d * Math.Clamp(options.FontScalePercent, 70, 180) / 100d;
        var doc = new FlowDocument
        {
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"),
            FlowDirection = english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            FontFamily = IsTelecom(template) ? MoneyTypography.For("Noto") : MoneyTypography.Font,
            PagePadding = new Thickness(margin, 8, margin, 10),
            PageWidth = width,
            ColumnWidth = width,
            FontSize = 22 * scale
        };
        // At 100% spacing each block gets 2.2 above and below; at 50% it gets 1.1.
        var spacing = 2.2 * layout.SpacingPercent / 100;

        // The logo needs both the LOGO entry in the effective layout and the ShowLogo option. A
        // logo that fails to load (null) is silently left out.
        if (layout.Effective().Contains("LOGO") && options.ShowLogo)
        {
            var logo = MediaStore.Load(options.LogoPath, 320);
            if (logo != null)
                doc.Blocks.Add(new BlockUIContainer(ReceiptLogoSizing.Apply(new Image
                    {
                        Name = "ReceiptHeaderLogo",
                        Source = logo,
                        MaxWidth = printable * options.LogoSize switch { "Small" => .35, "Large" => .8, _ => .6 },
                        MaxHeight = printable * options.LogoSize switch { "Small" => .22, "Large" => .5, _ => .35 },
                        Stretch = Stretch.Uniform
                    }, options.LogoScalePercent, printable))
                    {
                        Margin = new Thickness(0, 0, 0, 4),
                        TextAlignment = TextAlignment.Center
                    });
        }

        int? frame = null;
        Section? framed = null;
        Table? closingItemsTable = null;
        foreach (var row in rows)
        {
            // This flag must be computed before the reset below. Otherwise every closing-item row
            // after the first would lose the table it should append to.
            var useClosingItemsTable = row.Role == "ROLE:CLOSING_ITEMS" && closingItemsTable != null;
            if (row.Role != "ROLE:CLOSING_ITEMS")
                closingItemsTable = null;
            // The four section header keys pass SECTIONS as an extra key to the field lookup; all
            // other rows pass null.
            var field = ReceiptTextFields.Get(layout, row.Key,
                row.Key is "PRODUCTS_HEADER" or "SUMMARY_HEADER" or "PAYMENTS_HEADER" or "POLICY_HEADER" ? "SECTIONS" : null);
            // A configured field size or weight overrides the row's own value, and a weight of 0
            // means none is configured. The font name DEFAULT means the document's font is kept.
            var size = field.Size ?? row.Size;
            var weight = field.Weight == 0 ? Weight(row.Bold) : FontWeight.FromOpenTypeWeight(field.Weight);
            var fontFamily = field.Font == "DEFAULT" ? doc.FontFamily : MoneyTypography.For(field.Font);
            if (row.Qr != null)
            {
                using var generator = new QRCodeGenerator();
                // Error correction level M, rendered as PNG at 8 pixels per module.
                using var data = generator.CreateQrCode(row.Qr, QRCodeGenerator.ECCLevel.M);
                using var png = new PngByteQRCode(data);
                using var stream = new MemoryStream(png.GetGraphic(8));
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which is why the memory stream
                // can be disposed when this block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                // The QR is a square 55% of the printable width, about 141 on 80 mm paper.
                AddFramed(new BlockUIContainer(new Image
                    {
                        Source = image,
                        Width = printable * .55,
                        Height = printable * .55
                    })
                {
                    Margin = new Thickness(0, 4, 0, 4),
                    Tag = "QR"
                }, row);
                continue;
            }
            if (row.Image != null)
            {
                // A picture that fails to load produces nothing, but the row is still consumed by
                // the continue.
                var image = MediaStore.Load(row.Image, 640);
                if (image != null)
                {
                    // The width is capped at the printable width, and Stretch.Uniform keeps the
                    // aspect ratio. The row alignment picks left, centre or right, with Start and
                    // anything else mapping to left.
                    var view = new Image
                    {
                        Source = image,
                        Width = Math.Min(printable, row.ImageWidth),
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = row.Align switch
                        {
                            Align.Center => HorizontalAlignment.Center,
                            Align.End => HorizontalAlignment.Right,
                            _ => HorizontalAlignment.Left
                        }
                    };
                    var block = new BlockUIContainer(view)
                    {
                        Margin = new Thickness(0, spacing, 0, spacing),
                        Tag = row.Role
                    };
                    AddFramed(block, row);
                }
                continue;
            }
            if (row.Decoration is Decoration.Rule or Decoration.Heavy)
            {
                // An empty paragraph with font size and line height 1 leaves only its bottom
                // border visible, which forms the line: 1.2 thick for Rule and 3.2 for Heavy.
                AddFramed(new Paragraph
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(0, 0, 0, row.Decoration == Decoration.Heavy ? 3.2 : 1.2),
                    Margin = new Thickness(0, spacing, 0, spacing),
                    FontSize = 1,
                    LineHeight = 1
                }, row);
                continue;
            }
            if (row.Decoration == Decoration.Double)
            {
                // Top and bottom borders around a 2.2-tall empty body draw two parallel lines,
                // with an extra unit of spacing on each side.
                AddFramed(new Paragraph
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(0, 1.3, 0, 1.3),
                    Margin = new Thickness(0, spacing + 1, 0, spacing + 1),
                    FontSize = 2.2,
                    LineHeight = 2.2
                }, row);
                continue;
            }
            if (row.Decoration == Decoration.Dashed)
            {
                // WPF dash lengths are multiples of the stroke thickness, so 3 on and 2.2 off at
                // thickness 1.3 give dashes of about 3.9 and gaps of about 2.86.
                var dash = new BlockUIContainer(new System.Windows.Shapes.Line
                {
                    X1 = 0,
                    X2 = printable,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.3,
                    StrokeDashArray = new DoubleCollection { 3, 2.2 },
                    SnapsToDevicePixels = true
                }) { Margin = new Thickness(0, spacing, 0, spacing) };
                AddFramed(dash, row);
                continue;
            }
            Block para;
            if (row.Cells != null)
            {
                // A new table is created unless this row continues a run of closing-item rows, in
                // which case the table from the earlier row is reused.
                var table = useClosingItemsTable ? closingItemsTable! : new Table { CellSpacing = 0, Margin = new Thickness(0, spacing, 0, spacing) };
                var totalWeight = row.Cells.Sum(x => x.Weight);
                // A framed row gives up 13.2 of width. Column widths are proportional to cell
                // weights, so weights 3 and 1 on 256 give columns of 192 and 64.
                var tableWidth = row.Frame != null ? printable - 13.2d : printable;
                // A reused table keeps the columns of the first row in its run, so later rows are
                // laid into those widths whatever their own weights.
                if (!useClosingItemsTable)
                    foreach (var cell in row.Cells)
                        table.Columns.Add(new TableColumn { Width = new GridLength(tableWidth * cell.Weight / totalWeight) });
                var group = useClosingItemsTable ? table.RowGroups[0] : new TableRowGroup();
                if (!useClosingItemsTable)
                    table.RowGroups.Add(group);
                var tableRow = new TableRow();
                group.Rows.Add(tableRow);
                // Storing the table here makes the next closing-item row append to it.
                if (row.Role == "ROLE:CLOSING_ITEMS")
                    closingItemsTable = table;
                foreach (var cell in row.Cells)
                {
                    var cellField = ReceiptTextFields.Get(layout, cell.Key ?? row.Key, row.Key);
                    var cellSize = (cellField.Size ?? cell.Size ?? size) * scale;
                    var cellFamily = cellField.Font == "DEFAULT" ? fontFamily : MoneyTypography.For(cellField.Font);
                    var cellWeight = cellField.Weight == 0 ? weight : FontWeight.FromOpenTypeWeight(cellField.Weight);
                    // The width left for text is the column width minus cell padding: 4 for
                    // telecom templates, 2 otherwise. A prefix reserves a further 1.2 × the cell
                    // size before ReceiptNumericFit.Size picks the final size.
                    var available = tableWidth * cell.Weight / totalWeight - (IsTelecom(template) ? 4 : 2);
                    if (!string.IsNullOrEmpty(cell.Prefix))
                        available -= cellSize * 1.2;
                    cellSize = ReceiptNumericFit.Size(cell.Text, cellSize, available, cellFamily, cellWeight);
                    // For Latin text in a right-to-left document, a start or end alignment is
                    // swapped between left and right; centred cells are left alone.
                    var paragraph = new Paragraph
                    {
                        TextAlignment = Latin(cell.Text) && doc.FlowDirection == FlowDirection.RightToLeft &&
                                        cell.Align != Align.Center
                            ? Map(cell.Align) == TextAlignment.Left
                                ? TextAlignment.Right
                                : TextAlignment.Left
                            : Map(cell.Align),
                        Margin = new Thickness(0),
                        Tag = "KEY:" + (cell.Key ?? row.Key)
                    };
                    // Latin text runs left to right even inside an Arabic receipt, so digits and
                    // English words keep their order.
                    var direction = Latin(cell.Text) ? FlowDirection.LeftToRight : doc.FlowDirection;
                    if (cell.Parts != null)
                        AddParts(paragraph, cell.Parts, cellSize, cellFamily, cellWeight, direction);
                    else
                        paragraph.Inlines.Add(new Run(cell.Text) { FlowDirection = direction });
                    if (cell.Prefix != null)
                    {
                        var pre = ReceiptTextFields.Get(layout, cell.PrefixKey, null);
                        var run = new Run(cell.Prefix)
                        {
                            FontSize = (pre.Size ?? cell.Size ?? size) * scale,
                            FontFamily = pre.Font == "DEFAULT" ? cellFamily : MoneyTypography.For(pre.Font),
                            FontWeight = pre.Weight == 0 ? cellWeight : FontWeight.FromOpenTypeWeight(pre.Weight),
                            FlowDirection = FlowDirection.LeftToRight,
                            Background = Dotted(cell.PrefixKey) ? DottedShade : null,
                            Tag = "KEY:" + cell.PrefixKey
                        };
                        // The prefix is inserted before the first inline so it leads the cell
                        // text; an empty cell just receives the prefix.
                        var firstInline = paragraph.Inlines.FirstInline;
                        if (firstInline != null) paragraph.Inlines.InsertBefore(firstInline, run);
                        else paragraph.Inlines.Add(run);
                    }
                    if (cell.Details != null)
                    {
                        var details = ReceiptTextFields.Get(layout, cell.DetailsKey, null);
                        paragraph.Inlines.Add(new LineBreak());
                        paragraph.Inlines.Add(new Run(cell.Details)
                        {
                            Tag = "KEY:" + cell.DetailsKey,
                            Background = Dotted(cell.DetailsKey) ? DottedShade : null,
                            FontSize = (details.Size ?? cell.DetailsSize ?? Math.Max(14, size - 4)) * scale,
                            FontFamily = details.Font == "DEFAULT" ? doc.FontFamily : MoneyTypography.For(details.Font),
                            FontWeight = details.Weight == 0 ? Weight(false) : FontWeight.FromOpenTypeWeight(details.Weight)
                        });
                    }
                    if (cell.PreviousPrice != null)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                        // A previous price is struck through on its own line at 85% of the fitted
                        // cell size.
                        paragraph.Inlines.Add(new Run(cell.PreviousPrice)
                        {
                            TextDecorations = TextDecorations.Strikethrough,
                            FlowDirection = FlowDirection.LeftToRight,
                            FontSize = cellSize * .85
                        });
                    }
                    tableRow.Cells.Add(new TableCell(paragraph)
                    {
                        FontSize = cellSize,
                        FontWeight = cellWeight,
                        FontFamily = cellFamily,
                        Padding = IsTelecom(template)
                            ? new Thickness(2, row.CellBorders ? 4 : 2, 2, row.CellBorders ? 4 : 2)
                            : new Thickness(1, 0, 1, 0),
                        BorderBrush = Brushes.Black,
                        BorderThickness = row.CellBorders ? new Thickness(.4) : new Thickness(0),
                        Background = !row.Inverted && cell.Parts == null && Dotted(cell.Key ?? row.Key)
                            ? DottedShade
                            : null
                    });
                }
                para = table;
            }
            else
            {
                var paragraph = new Paragraph
                {
                    FontSize = size * scale,
                    FontWeight = weight,
                    FontFamily = fontFamily,
                    TextAlignment = Map(row.Align),
                    Margin = new Thickness(0, spacing, 0, spacing)
                };
                if (row.Parts != null)
                    AddParts(paragraph, row.Parts, size * scale, fontFamily, weight, null);
                else
                    paragraph.Inlines.Add(new Run(row.Text));
                para = paragraph;
            }
            // If any key of the row is metadata, the row gets no grey, dotted or inverted
            // background at all.
            var keys = KeysOf(row).ToList();
            var noFrame = keys.Any(IsMetadata);
            var shaded = keys.Any(Dotted);
            // These assignments run in order and later ones win: grey shading, then dotting, then
            // black inversion. Inversion is applied only when no key of the row is dotted.
            if (row.Shaded && !noFrame)
                para.Background = new SolidColorBrush(Color.FromRgb(230, 230, 230));
            if (!noFrame && (row.Dotted ||
                             (row.Parts == null && row.Cells == null && shaded) ||
                             (row.Cells != null && row.Key != "BODY" && Dotted(row.Key)) ||
                             (row.Inverted && shaded)))
                para.Background = DottedShade;
            if (row.Inverted && !noFrame && !shaded)
            {
                para.Background = Brushes.Black;
                para.Foreground = Brushes.White;
                if (para is Paragraph p) p.Padding = new Thickness(4, 2, 4, 2);
            }
            // The role, when present, replaces the key tag.
            para.Tag = row.Role ?? "KEY:" + row.Key;
            if (row.Decoration is Decoration.Box or Decoration.DoubleBox)
            {
                // Box draws a full 2-thick border and DoubleBox only top and bottom. The section
                // is inset by 12% of the printable width on each side, about 30.7 on 80 mm paper.
                var section = new Section(para)
                {
                    Tag = para.Tag,
                    BorderBrush = Brushes.Black,
                    BorderThickness = row.Decoration == Decoration.Box
                        ? new Thickness(2)
                        : new Thickness(0, 2, 0, 2),
                    Padding = new Thickness(4),
                    Margin = new Thickness(printable * .12, 4, printable * .12, 4)
                };
                para = section;
            }
            // A reused closing-items table is already in the document, so adding it again is
            // skipped.
            if (!useClosingItemsTable)
                AddFramed(para, row);
        }
        return doc;

        // Start and any unlisted value map to Left.
        TextAlignment Map(Align align) => align switch
        {
            Align.Center => TextAlignment.Center,
            Align.End => TextAlignment.Right,
            _ => TextAlignment.Left
        };

        // Text counts as Latin when it is non-empty and has no character in the Arabic block
        // U+0600–U+06FF. An empty string is therefore never Latin.
        bool Latin(string text) => text.Length > 0 && !text.Any(c => c >= '\u0600' && c <= '\u06FF');

        FontWeight Weight(bool bold) => bold ? FontWeights.Bold : FontWeights.Normal;

        // A key styled with Shade prints on the dotted background; Plain keys never get one.
        bool Dotted(string? key) => key is not null && ReceiptTextFields.Get(layout, key, null).Shade;

        bool IsMetadata(string key) => ReceiptTextFields.Get(layout, key, null).Plain;

        // Rows that share a Frame number are drawn inside one bordered section, in row order; a
        // row without a frame closes the current one.
        void AddFramed(Block block, Row row)
        {
            if (row.Frame is not { } number)
            {
                frame = null;
                framed = null;
                doc.Blocks.Add(block);
                return;
            }
            if (framed is null || frame != number)
            {
                framed = new Section
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(1.2),
                    Padding = new Thickness(4),
                    Margin = new Thickness(0, spacing, 0, spacing)
                };
                frame = number;
                doc.Blocks.Add(framed);
            }
            framed.Blocks.Add(block);
        }

        // Each part is its own run carrying its key, so its style and shading follow that key.
        void AddParts(Paragraph paragraph, IReadOnlyList<Part> parts, double partSize, FontFamily family, FontWeight partWeight, FlowDirection? direction)
        {
            foreach (var part in parts)
            {
                var style = ReceiptTextFields.Get(layout, part.Key, null);
                paragraph.Inlines.Add(new Run(part.Text)
                {
                    Tag = "KEY:" + part.Key,
                    FontSize = style.Size is { } own ? own * scale : partSize,
                    FontFamily = style.Font == "DEFAULT" ? family : MoneyTypography.For(style.Font),
                    FontWeight = style.Weight == 0 ? partWeight : FontWeight.FromOpenTypeWeight(style.Weight),
                    Background = Dotted(part.Key) ? DottedShade : null,
                    FlowDirection = direction ?? (Latin(part.Text) ? FlowDirection.LeftToRight : doc.FlowDirection)
                });
            }
        }
    }

    /// <summary>
    /// Telecom templates use the Noto font and wider cell padding.
    /// </summary>
    private static bool IsTelecom(string template) =>
        template is "TELECOM_CLASSIC" or "TELECOM_SECTIONS";
}
