/*
 * Builds a sample receipt for a template and turns its first printed page into a thumbnail bitmap.
 * RenderAsync loads the print options and calls Render, which runs CreateSample, then Page, then
 * Scale. Page sends thermal documents through the ESC/POS rasterizer, so the thumbnail shows the
 * same one-bit dots the printer gets. Other documents go through DocumentPreview. Scale then fits
 * the page to the requested width and can clip its height.
 */
using System.Data;
using System.Numerics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfPoint = System.Windows.Point;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Catalog;
using Microsoft.Extensions.DependencyInjection;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Renders the currently selected template with a sample invoice and captures
/// the real first page the print engine would produce — the preview equals the print.
/// </summary>
internal static class ReceiptThumbnails
{
    /// <summary>Renders the selected template with the shared sample invoice.</summary>
    /// <param name="maxHeight">When set, a very long receipt is CLIPPED to this height at the
    /// full intended width (so it stays readable and is clearly cut) instead of being scaled
    /// to strip thickness.</param>
    internal static async Task<BitmapSource> RenderAsync(IApplicationSettingsService settings, string template, string paper = "80mm", double width = 180, string sample = "TAX", double? maxHeight = null)
        => Render(await ReceiptPrintOptions.LoadAsync(settings, forceDialog: false), template, paper, width, sample, maxHeight);

    internal static BitmapSource Render(ReceiptPrintOptions options, string template, string paper = "80mm", double width = 180, string sample = "TAX", double? maxHeight = null, ReceiptDesign? design = null)
        => Scale(Page(CreateSample(options, template, paper, sample, design)), width, maxHeight);

    /// <summary>The same sample document <see cref="Page"/> rasterizes.</summary>
    internal static System.Windows.Documents.FlowDocument CreateSample(ReceiptPrintOptions options, string template, string paper = "80mm", string sample = "TAX", ReceiptDesign? design = null)
    {
        // A design passed in wins over the one looked up by template name.
        design ??= ReceiptDesigns.Find(template);
        var effective = options;
        (SaleReceipt receipt, ReceiptPurchaseInfo? purchase) receiptData = ReceiptSamples.Create(effective, design is null ? sample : ReceiptSamples.For(design) is var gallerySample && gallerySample != "TAX" ? gallerySample : sample);
        SaleReceipt receipt = receiptData.receipt;
        ReceiptPurchaseInfo? samplePurchase = receiptData.purchase;
        // Any paper value other than "58mm", A4 included, becomes "80mm" for thermal output.
        var thermalPaper = paper == "58mm" ? "58mm" : "80mm";
        // Without a design, the template and paper go on the options, with A4 chosen when IsA4 is
        // true, and the document is built in "ar". With a design, only the paper size is
        // overridden.
        return design is null
            ? ReceiptPrinter.Create(receipt, options with { Template = template, PaperSize = ReceiptDesigns.IsA4(template) ? "A4" : thermalPaper }, "ar")
            : ReceiptPrinter.CreateWithDesign(receipt, options with { PaperSize = thermalPaper }, design, samplePurchase);
    }

    internal static BitmapSource Page(System.Windows.Documents.FlowDocument doc)
    {
        if (!ThermalClarity.IsThermal(doc))
        {
            // Only the first captured page is kept, so a preview shows at most one page.
            return DocumentPreview.Capture(doc)[0].Bitmap;
        }

        // The printed strip: one-bit-per-dot, exactly what the thermal head gets.
        var raster = EscPos.Rasterize(doc, doc.PageWidth < 230 ? "58mm" : "80mm");
        // In the BlackWhite format a 1 bit is white, while a raster 1 bit is a printed dot, so
        // every byte is inverted. The stride is Width/8 bytes per row.
        var bitmap = BitmapSource.Create(raster.Width, raster.Height, 203.2, 203.2, System.Windows.Media.PixelFormats.BlackWhite,
            null, raster.Bytes.Select(b => (byte)~b).ToArray(), raster.Width / 8);
        // Freezing makes the bitmap immutable and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    private static BitmapSource Scale(BitmapSource page, double width, double? maxHeight)
    {
        // Example: a 576-pixel page drawn 180 wide scales by 0.3125, so a 2000-pixel page becomes
        // 625 high, and a maxHeight of 300 cuts it at 300.
        var scale = width / page.PixelWidth;
        var naturalHeight = page.PixelHeight * scale;
        // Height is never below one pixel, so RenderTargetBitmap always gets a valid size.
        var height = Math.Max(1, Math.Min(naturalHeight, maxHeight ?? naturalHeight));
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            // The white fill stays under transparent parts of the page, and the clip cuts the
            // full-height image at the chosen height.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
            context.DrawImage(page, new Rect(0, 0, width, naturalHeight));
        }
        // At 96 DPI, device-independent units match pixels, so the bitmap is exactly width by
        // height.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
