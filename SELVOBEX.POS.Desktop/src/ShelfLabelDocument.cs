/*
 * Lays out shelf price labels as a fixed-width, single-column table on a paged FlowDocument, with
 * perRow cells per table row. Build sizes the grid and hands each item to Label. Label stacks the
 * name, price row, unit note and optional barcode inside a fixed-size clipped Border. The prices
 * come from ShelfPricing, and the name and unit text come from UiLanguage, read on every call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

internal static class ShelfLabelDocument
{
    internal static FlowDocument Build(
        IReadOnlyList<ShelfLabelItem> items,
        ShelfPricing pricing,
        Options options)
    {
        // Out-of-range counts are pulled into the range, so 1 becomes 2 and 6 becomes 4. Every
        // later size depends on this value.
        var perRow = Math.Clamp(options.PerRow, 2, 4);
        // Width fills the printable area.
        var usableWidth = 793.7 - 26 * 2;
        var labelWidth = usableWidth / perRow;
        // After clamping, the default arm is only reached for 4 per row.
        var labelHeight = perRow switch { 2 => 170, 3 => 150, _ => 132 };

        // ColumnWidth is set to the full page width so the table lays out in one column.
        var document = new FlowDocument
        {
            FontFamily = MoneyTypography.Font,
            PageWidth = 793.7,
            PageHeight = 1122.5,
            ColumnWidth = 793.7,
            PagePadding = new Thickness(26),
            FlowDirection = UiLanguage.English ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft,
        };

        var table = new Table { CellSpacing = 0 };
        for (var i = 0; i < perRow; i++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(labelWidth) });
        }

        var body = new TableRowGroup();
        table.RowGroups.Add(body);
        // Index 0 always opens a row before the first cell is added, so the null-forgiving use
        // below never sees null. With no items, the table keeps its columns but has no rows.
        TableRow? currentRow = null;
        for (var index = 0; index < items.Count; index++)
        {
            // A new row starts every perRow items. For example, 7 items at 3 per row give rows of
            // 3, 3 and 1, and the last row is left short.
            if (index % perRow == 0)
            {
                currentRow = new TableRow();
                body.Rows.Add(currentRow);
            }

            currentRow!.Cells.Add(new TableCell(new BlockUIContainer(
                Label(items[index], pricing, options, labelWidth, labelHeight, perRow)))
            {
                Padding = new Thickness(0),
            });
        }

        document.Blocks.Add(table);
        return document;
    }

    private static FrameworkElement Label(
        ShelfLabelItem item,
        ShelfPricing pricing,
        Options options,
        double width,
        double height,
        int perRow)
    {
        // Scale the type with the label so a 4-up sheet still reads.
        var scale = perRow switch { 2 => 1.15, 3 => 1.0, _ => 0.85 };
        // The shown price is the result of pricing.Price, not item.Price directly.
        var price = pricing.Price(item.Price, item.IsTaxable, item.TaxRate);

        var stack = new StackPanel { Margin = new Thickness(8, 6, 8, 4) };
        stack.Children.Add(new TextBlock
        {
            Text = UiLanguage.Name(item.Name, item.NameEn),
            FontSize = 14 * scale,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 40 * scale,
            TextAlignment = TextAlignment.Center,
        });

        // The price row is forced to left-to-right so the amounts keep their order on a
        // right-to-left sheet.
        var priceRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            Margin = new Thickness(0, 2, 0, 0),
        };
        priceRow.Children.Add(new TextBlock
        {
            Text = ShelfPricing.Money(price),
            FontSize = 30 * scale,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // The old price is compared with the raw item.Price before pricing is applied. An equal or
        // missing old price shows nothing.
        if (options.ShowOldPrice && item.OldPrice is { } old && old != item.Price)
        {
            priceRow.Children.Add(new TextBlock
            {
                Text = ShelfPricing.Money(pricing.Price(old, item.IsTaxable, item.TaxRate)),
                FontSize = 13 * scale,
                Foreground = Brushes.DimGray,
                TextDecorations = System.Windows.TextDecorations.Strikethrough,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }

        stack.Children.Add(priceRow);
        stack.Children.Add(new TextBlock
        {
            Text = UiLanguage.Name(item.UnitName, item.UnitNameEn) + "  •  " + pricing.Note(item.IsTaxable),
            FontSize = 10 * scale,
            Foreground = Brushes.DimGray,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        if (options.ShowBarcode && !string.IsNullOrWhiteSpace(item.Barcode))
        {
            try
            {
                // The barcode width is capped at 180 and kept 40 narrower than the label. For
                // example, a 4-up label about 185.4 wide gets 145.4.
                var bars = Code128.Create(item.Barcode, Math.Min(width - 40, 180), 26 * scale);
                bars.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                bars.Margin = new Thickness(0, 4, 0, 0);
                stack.Children.Add(bars);
                stack.Children.Add(new TextBlock
                {
                    Text = item.Barcode,
                    FontSize = 9,
                    FlowDirection = System.Windows.FlowDirection.LeftToRight,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                });
            }
            catch (ArgumentException)
            {
                // A value Code 128 cannot encode downgrades to plain text.
                stack.Children.Add(new TextBlock
                {
                    Text = item.Barcode,
                    FontSize = 9,
                    FlowDirection = System.Windows.FlowDirection.LeftToRight,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                });
            }
        }

        // The fixed Width and Height with ClipToBounds cut off content that runs past the label,
        // so an overflowing label cannot grow its row.
        return new Border
        {
            Width = width,
            Height = height,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 192, 188)),
            BorderThickness = new Thickness(0.6),
            Background = Brushes.White,
            Child = stack,
            ClipToBounds = true,
        };
    }

    /// <summary>
    /// PerRow is not checked here; Build clamps it to between 2 and 4.
    /// </summary>
    internal sealed record Options(int PerRow, bool ShowOldPrice, bool ShowBarcode);
}
