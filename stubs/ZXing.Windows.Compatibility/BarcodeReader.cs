/*
 * STUB / ADAPTER, not the original package. ZXing.Net.Bindings.Windows.Compatibility (namespace
 * ZXing.Windows.Compatibility) is not served on NuGet here, so this file gives the one type the
 * web manager uses from it: a BarcodeReader that decodes a System.Drawing.Bitmap with ZXing.Net.
 * The bitmap is copied as 32-bit BGRA rows into ZXing's RGBLuminanceSource. System.Drawing works
 * on Windows only; callers check the platform first.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZXing.Windows.Compatibility;

public class BarcodeReader : BarcodeReader<Bitmap>
{
    public BarcodeReader() : base(null, Luminance, null) { }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static LuminanceSource Luminance(Bitmap bitmap)
    {
        var area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one by one, so a stride with padding does not shift the pixels.
            var row = bitmap.Width * 4;
            var pixels = new byte[row * bitmap.Height];
            for (var y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * row, row);
            return new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        }
        finally { bitmap.UnlockBits(data); }
    }
}
