/*
 * Builds one printable price label as a fixed-size WPF element from a product's barcode, code,
 * name, price, store name, optional expiry and a printer profile. Create checks the profile and
 * the barcode width, then derives the font scale, frame, corner radius and alignment. It fills a
 * single-column grid from top to bottom: expiry, price and store, name, barcode, identifiers, then
 * price and expiry again. Each call to the local add function appends one row, so the order of the
 * calls is the order printed on the label.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Desktop;

internal static class BarcodeLabelRenderer
{
    internal static string TemplateName(string id)
        => id switch
        {
            "FRAME" => UiLanguage.T("إطار مستطيل", "Box frame"),
            "PRICE" => UiLanguage.T("السعر البارز", "Featured price"),
            "SPLIT" => UiLanguage.T("تجاري مقسّم", "Retail split"),
            "MINIMAL" => UiLanguage.T("بسيط", "Minimal"),
            "ROUNDED" => UiLanguage.T("إطار دائري الزوايا", "Rounded frame"),
            _ => UiLanguage.T("كلاسيكي", "Classic")
        };
    /// <summary>
    /// Keeps 6 units of padding on each side of the barcode. A 200-wide label gives a 188-wide
    /// barcode.
    /// </summary>
    internal static double BarcodeWidth(double width)
        => width - 12;
    internal static Border Create(string barcode, string code, string name, decimal price, string store, BarcodePrinterProfile profile, double width, double height, string? expiry = null)
    {
        profile.Validate();
        // Turns WPF units (96 per inch) into millimetres (25.4 per inch). For example, 188 units ×
        // 25.4 / 96 ≈ 49.7 mm.
        BarcodeLabelLayout.ValidateBarcodeWidth(barcode, BarcodeWidth(width) * 25.4 / 96d);
        // FontScale is a percentage and is held to 50–250. For example, 300 becomes 2.5 and 80
        // becomes 0.8.
        var scale = Math.Clamp(profile.FontScale, 50, 250) / 100d;
        var framed = profile.BorderStyle is "Single" or "Bold" or "Rounded" || profile.Template is "FRAME" or "ROUNDED";
        // A "None" border removes the frame, even when the template is FRAME or ROUNDED.
        if (profile.BorderStyle == "None") framed = false;
        var borderThickness = profile.BorderStyle == "Bold" ? 2d : framed ? 1d : 0d;
        var radius = profile.BorderStyle == "Rounded" || profile.Template == "ROUNDED" ? 6d : 0d;
        // Labels shorter than 100 units use a 7.5 base size instead of 10, before scaling.
        var fontSize = (height < 100 ? 7.5d : 10d) * scale;
        var align = profile.Alignment switch
        {
            "Right" => TextAlignment.Right,
            "Left" => TextAlignment.Left,
            _ => TextAlignment.Center
        };
        var horizAlign = profile.Alignment switch
        {
            "Right" => HorizontalAlignment.Right,
            "Left" => HorizontalAlignment.Left,
            _ => HorizontalAlignment.Center
        };
        // The grid stays left-to-right so its columns keep their places. Each text line sets its
        // own direction in the line function.
        var grid = new Grid { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(framed ? 6 : 4, 3, framed ? 6 : 4, 3) };
        var priceText = price.ToString("N2", CultureInfo.CurrentCulture) + " ⃁";
        var printedIdentifiers = BarcodeLabelContent.Identifiers(barcode, code, profile.ShowBarcodeNumber, profile.ShowCode);
        var hasExpiry = !string.IsNullOrWhiteSpace(expiry);
        if (hasExpiry && profile.ExpiryPosition == "Top") add(line(expiry!, fontSize, true), false);
        // A "Top" price wins over the Inline and SPLIT layouts, so in that case the store name is
        // not printed above the barcode.
        if (profile.PricePosition == "Top" && profile.ShowPrice) add(line(priceText, fontSize + 2, true), false);
        else if ((profile.PricePosition == "Inline" || profile.Template == "SPLIT") && (profile.ShowStore || profile.ShowPrice))
        {
            // The store name fills the star column. The price sits in the auto-sized column at the
            // right edge.
            var inline = new Grid();
            inline.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            inline.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            if (profile.ShowStore)
            {
                var store_line = line(store, fontSize, profile.Template is "FRAME" or "ROUNDED");
                store_line.HorizontalAlignment = HorizontalAlignment.Stretch;
                inline.Children.Add(store_line);
            }
            if (profile.ShowPrice)
            {
                var price_line = line(priceText, fontSize + 1, true);
                Grid.SetColumn(price_line, 1);
                inline.Children.Add(price_line);
            }
            add(inline, false);
        }
        else
        {
            // In the stacked layout, only the PRICE template puts a larger price above the store
            // name.
            if (profile.Template == "PRICE" && profile.ShowPrice) add(line(priceText, fontSize + 3, true), false);
            if (profile.ShowStore) add(line(store, fontSize, profile.Template is "FRAME" or "ROUNDED"), false);
        }
        if (profile.ShowName) add(line(name, fontSize + 1, true), false);
        // This is the only star row. The Viewbox uses Fill to stretch the barcode over whatever
        // height the text rows leave.
        add(new Viewbox { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new(0, 2, 0, 2), Child = Code128.Create(barcode, BarcodeWidth(width), 28) }, true);
        // With the "Code" position, the expiry joins the identifier line after three spaces, for
        // example "123 A1   expiry". If there are no identifiers, the expiry stands alone.
        var identifiers = hasExpiry && profile.ExpiryPosition == "Code" ? printedIdentifiers.Length > 0 ? $"{printedIdentifiers}   {expiry}" : expiry! : printedIdentifiers;
        if (identifiers.Length > 0) add(line(identifiers, fontSize, false), false);
        // PRICE and SPLIT are left out because every path for those templates already places the
        // price above the barcode.
        if (profile.ShowPrice && profile.PricePosition == "Bottom" && profile.Template is not "PRICE" and not "SPLIT") add(line(priceText, fontSize + 1.5, true), false);
        if (hasExpiry && profile.ExpiryPosition == "Bottom") add(line(expiry!, fontSize, true), false);
        // ClipToBounds cuts off rows that overflow the fixed label height instead of letting them
        // spill outside it.
        var border = new Border { Width = width, Height = height, Background = Brushes.White, BorderBrush = Brushes.Black, BorderThickness = new(borderThickness), CornerRadius = new(radius), Child = grid, ClipToBounds = true };
        AppThemeMode.SetKeepLight(border, true);
        return border;
        // This function captures align and horizAlign, so every text row shares the profile's
        // alignment. Trimming with an ellipsis keeps long text to one line.
        TextBlock line(string text, double size, bool bold = false)
            => new()
            {
                Text = text,
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = align,
                HorizontalAlignment = horizAlign,
                FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                Foreground = Brushes.Black,
                FontFamily = MoneyTypography.Font,
                LineHeight = size + 2,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
        void add(UIElement element, bool stretch = false)
        {
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new() { Height = stretch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(element, row);
            grid.Children.Add(element);
        }
    }
}
