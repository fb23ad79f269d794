/*
 * Turns a FlowDocument receipt into a 1-bit raster and then into an ESC/POS byte stream that is
 * sent over TCP. Rasterize renders each page over white at the printer's dot width, thresholds
 * luminance and trims the blank tail. Encode follows a PrinterProfile: it adds a reset, an
 * optional drawer pulse, column or band images, a feed and a cut. SendNetworkAsync delivers the
 * bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace SELVOBEX.POS.Desktop;

/// <summary>PrinterProfile selects the ESC/POS traits closest to the named printer.</summary>
internal sealed record PrinterProfile(string Id, string Ar, string En, int BandHeight, string DefaultCut, bool ColumnMode = false)
{
    /// <summary>
    /// Band height 65535 is the largest that GS v 0 can state, so each run of blank or non-blank
    /// rows goes out as one band.
    /// </summary>
    internal static readonly PrinterProfile Generic = new("GENERIC", "عام — ESC/POS قياسي", "Generic ESC/POS", 65535, "FULL");
    internal static readonly PrinterProfile[] All =
    {
        Generic,
        new("TA_POS", "TA POS — توافق ESC/POS", "TA POS — ESC/POS compatible", 128, "FEED_PARTIAL"),
        new("EPSON", "Epson TM — صور مقسمة", "Epson TM — banded images", 256, "FEED_PARTIAL"),
        new("XPRINTER", "Xprinter / Rongta / HPRT", "Xprinter / Rongta / HPRT", 128, "FEED_PARTIAL"),
        new("COMPATIBLE", "توافق بديل — ESC * 24", "Compatibility — ESC * 24", 24, "PARTIAL", true),
        new("PORTABLE", "محمولة بدون قاطع", "Portable without cutter", 64, "NONE"),
    };
    internal static readonly string[] CutModes = ["DEFAULT", "FULL", "PARTIAL", "FEED_PARTIAL", "LEGACY", "NONE"];
    internal static PrinterProfile Find(string id) => All.FirstOrDefault(x => x.Id == id) ?? Generic;
    internal string Label => UiLanguage.T(Ar, En);
    internal static string CutLabel(string mode) => mode switch
    {
        "FULL" => UiLanguage.T("قص كامل", "Full cut"),
        "PARTIAL" => UiLanguage.T("قص جزئي", "Partial cut"),
        "FEED_PARTIAL" => UiLanguage.T("تغذية ثم قص", "Feed then cut"),
        "LEGACY" => UiLanguage.T("قص بديل ESC i", "Legacy cut ESC i"),
        "NONE" => UiLanguage.T("بدون قص", "No cut"),
        _ => UiLanguage.T("حسب ملف الطابعة", "Printer profile default"),
    };
}

/// <summary>MonochromeRaster is the 1-bit-per-pixel page handed to the encoder.</summary>
internal sealed record MonochromeRaster(int Width, int Height, byte[] Bytes);

internal static class EscPos
{
    /// <summary>
    /// Only "58mm" gives 384 dots; any other value, the empty string included, gives 576.
    /// </summary>
    internal static int Dots(string paper) => paper == "58mm" ? 384 : 576;

    /// <summary>Render the receipt content offscreen at printer resolution (203 dpi),
    /// composite over white, threshold to 1 bit/pixel, trim trailing blank rows.</summary>
    internal static MonochromeRaster Rasterize(FlowDocument document, string paper)
    {
        int width = Dots(paper);
        // With no page width set, content width is the dot width at 203.2 dpi in 96-dpi units (576
        // → about 272.1), so the scale works out to 203.2 dpi; an explicit PageWidth is stretched
        // to fill the printer width.
        double contentWidth = double.IsNaN(document.PageWidth) ? width * 96.0 / 203.2 : document.PageWidth;
        double scale = width * 96.0 / contentWidth;
        document.ColumnWidth = contentWidth;
        document.PageHeight = 2000;
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        paginator.PageSize = new Size(contentWidth, 2000);
        paginator.ComputePageCount();
        // At 203.2 dpi: 2000 × 203.2 / 96 = 4233.3, rounded up to 4234 rows.
        int pageHeight = (int)Math.Ceiling(2000 * scale / 96.0);
        int stride = width / 8;
        int lineStride = width * 4;
        var raster = new byte[stride * pageHeight * Math.Max(1, paginator.PageCount)];
        var threshold = ThermalClarity.Threshold(document);
        for (int page = 0; page < paginator.PageCount; page++)
        {
            var visual = new ContainerVisual();
            var background = new DrawingVisual();
            using (var drawing = background.RenderOpen())
                drawing.DrawRectangle(Brushes.White, null, new Rect(-2, -2, contentWidth + 4, 2008));
            var pageVisual = paginator.GetPage(page).Visual;
            visual.Children.Add(background);
            visual.Children.Add(pageVisual);
            var bitmap = new RenderTargetBitmap(width, pageHeight, scale, scale, PixelFormats.Pbgra32);
            // Detaching in finally, even if Render throws, frees the page visual from the single
            // parent it is allowed.
            try { bitmap.Render(visual); }
            finally { visual.Children.Remove(pageVisual); }
            var pixels = new byte[lineStride * pageHeight];
            bitmap.CopyPixels(pixels, lineStride, 0);
            int offset = page * pageHeight;
            for (int y = 0; y < pageHeight; y++)
            for (int x = 0; x < width; x++)
            {
                int index = y * lineStride + x * 4;
                // Pbgra32 bytes run blue, green, red, alpha; the 299/587/114 weights give a value
                // from 0 to 255, so pure red → 76.
                int luminance = (pixels[index + 2] * 299 + pixels[index + 1] * 587 + pixels[index] * 114) / 1000;
                if (luminance < threshold) raster[(offset + y) * stride + x / 8] |= (byte)(0x80 >> x % 8);
            }
        }

        int lines = raster.Length / stride;
        // Scans upward for the last row with a set bit and stops at 0; 23 blank rows are then kept
        // below it, so last = 999 gives a height of 1023.
        int last = lines - 1;
        while (last > 0 && raster.AsSpan(last * stride, stride).IndexOfAnyExcept((byte)0) < 0) last--;
        int height = Math.Min(lines, last + 24);
        return new MonochromeRaster(width, height, raster[..(stride * height)]);
    }

    /// <summary>Encode: stream ESC * columns for column-mode profiles, otherwise GS v 0 bands
    /// trimmed at their last content byte, then feed and cut.</summary>
    internal static byte[] Encode(MonochromeRaster raster, PrinterProfile profile, string cutMode, bool openDrawer = false, int drawerPin = 0)
    {
        // DEFAULT or an unlisted mode uses the profile's cut, for example FEED_PARTIAL for EPSON.
        string mode = PrinterProfile.CutModes.Contains(cutMode) && cutMode != "DEFAULT" ? cutMode : profile.DefaultCut;
        var stream = new MemoryStream();
        // ESC @ resets the printer; ESC a 0 selects left alignment.
        stream.Write(new byte[] { 0x1b, 0x40, 0x1b, 0x61, 0 });
        if (openDrawer) stream.Write(Drawer(drawerPin));
        int stride = raster.Width / 8;
        bool Blank(int row) => raster.Bytes.AsSpan(row * stride, stride).IndexOfAnyExcept((byte)0) < 0;
        if (profile.ColumnMode)
        {
            // ESC 3 24 makes each 24-dot stripe sit directly under the previous one; ESC 2
            // afterwards restores the default spacing.
            stream.Write(new byte[] { 0x1b, 0x33, 24 });
            for (int row = 0; row < raster.Height; row += 24)
            {
                // ESC * 33 selects 24-dot double density; the column count follows, low byte
                // first, so 576 → 0x40, 0x02.
                stream.Write(new byte[] { 0x1b, 0x2a, 33, (byte)(raster.Width & 0xff), (byte)(raster.Width >> 8) });
                // Each column takes three bytes, with the top dot in the high bit; rows past
                // Height are sent as zero, so a height of 1023 pads rows 1023–1031.
                for (int x = 0; x < raster.Width; x++)
                for (int band = 0; band < 3; band++)
                {
                    int value = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int y = row + band * 8 + bit;
                        if (y < raster.Height && (raster.Bytes[y * stride + x / 8] & (0x80 >> x % 8)) != 0) value |= 0x80 >> bit;
                    }
                    stream.WriteByte((byte)value);
                }
                stream.WriteByte(10);
            }
            stream.Write(new byte[] { 0x1b, 0x32 });
        }
        else
        {
            int top = 0;
            while (top < raster.Height)
            {
                // Bands are runs of rows that are all blank or all non-blank, capped at
                // BandHeight: 300 non-blank rows at a band height of 128 become 128, 128 and 44.
                bool blank = Blank(top);
                int height = 1;
                while (height < profile.BandHeight && top + height < raster.Height && Blank(top + height) == blank) height++;
                // bytes ends as one past the rightmost non-zero byte of any row in the band, with
                // a minimum of 1; scanning stops at bytes, and blank bands send one zero byte per
                // row.
                int bytes = 1;
                for (int row = top; row < top + height; row++)
                    for (int x = stride - 1; x >= bytes; x--)
                        if (raster.Bytes[row * stride + x] != 0) { bytes = x + 1; break; }
                // GS v 0 with mode 0, then the width in bytes and the row count, each low byte
                // first: 41 × 128 gives 1D 76 30 00 29 00 80 00.
                stream.Write(new byte[] { 0x1d, 0x76, 0x30, 0, (byte)(bytes & 0xff), (byte)(bytes >> 8), (byte)(height & 0xff), (byte)(height >> 8) });
                for (int row = top; row < top + height; row++) stream.Write(raster.Bytes, row * stride, bytes);
                top += height;
            }
        }
        stream.Write(new byte[] { 0x1b, 0x64, 4 });
        stream.Write(Cut(mode));
        return stream.ToArray();
    }

    /// <summary>
    /// GS V 0 is a full cut, GS V 1 a partial cut, GS V 66 0 a feed-then-partial cut with no extra
    /// feed, and ESC i the legacy form; anything else, NONE included, sends nothing.
    /// </summary>
    internal static byte[] Cut(string mode) => mode switch
    {
        "FULL" => [0x1d, (byte)'V', 0],
        "PARTIAL" => [0x1d, (byte)'V', 1],
        "FEED_PARTIAL" => [0x1d, (byte)'V', 66, 0],
        "LEGACY" => [0x1b, (byte)'i'],
        _ => [],
    };

    internal static byte[] Drawer(int pin = 0) => [0x1b, (byte)'p', (byte)(pin == 1 ? 1 : 0), 25, 250];

    internal static async Task SendNetworkAsync(string address, int port, byte[] data, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(address))
            throw new InvalidOperationException(UiLanguage.T("أدخل عنوان IP للطابعة", "Enter the printer IP address"));
        using var client = new TcpClient { SendTimeout = 8000, ReceiveTimeout = 8000 };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 5-second limit covers only connecting; writing uses the caller's token and the
        // 8-second send timeout.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // A port outside 1–65535 falls back to 9100, while the message shows the port as it was
        // given.
        try { await client.ConnectAsync(address.Trim(), port is > 0 and < 65536 ? port : 9100, timeout.Token); }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException)
        {
            // Connect failures and cancellations, the caller's own included, all become this one
            // InvalidOperationException.
            throw new InvalidOperationException(UiLanguage.T(
                $"تعذر الاتصال بالطابعة {address}:{port}. تأكد أنها تعمل وعلى نفس الشبكة.",
                $"Cannot reach printer {address}:{port}. Check it is on and on the same network."));
        }
        await using var connected = client.GetStream();
        await connected.WriteAsync(data, ct);
        await connected.FlushAsync(ct);
    }
}
