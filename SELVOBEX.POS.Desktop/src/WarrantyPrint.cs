/*
 * Decides whether a receipt gets warranty text and returns an annotated copy. AnnotateAsync
 * applies the gates and fetches the invoice's warranties, then Annotate pairs them with lines and
 * appends the text in the current interface language. Any failure yields the receipt exactly as
 * passed in.
 */
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>تثبيت الضمانات على نسخة الطباعة فقط — الإيصال المحفوظ لا يتغير (أثر التدقيق)، وتُعرض بعد التثبيت
/// بلغة الواجهة الحالية لا بلغة الحفظ.</summary>
static class WarrantyPrint
{
    internal static async Task<SaleReceipt> AnnotateAsync(SaleReceipt receipt, IApplicationSettingsService settings)
    {
        // Non-invoice documents and remote-client mode always print as they are.
        if (receipt.DocumentKind != "Invoice" || CentralClientRuntime.IsRemote) return receipt;
        try
        {
            // يتبع زر خيار «إظهار الضمان في الفاتورة» في الإعدادات.
            if (!await UiSettings.Flag(settings, "Print.ShowWarranty", true)) return receipt;
            var warranties = await AppServices.Get<IWarrantyService>().InvoiceLinesAsync(receipt.InvoiceNumber);
            // The with expression builds a new receipt that replaces only Lines, so the receipt
            // that was passed in keeps its original lines.
            return warranties.Count == 0 ? receipt : receipt with { Lines = Annotate(receipt.Lines, warranties, UiLanguage.English) };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return receipt; } // الضمان خارجي — طباعة الفاتورة لا تتوقف عليه
    }

    /// <summary>ضمانات الفاتورة تربط مع بنودها: سطر ذو أرقام تسلسلية يأخذ ضمان كل رقم موسوم (أجهزة مختلفة لا ضمانا واحدا)،
    /// ما لم تكن كل الأجهزة مضمونة نصا واحدا؛ سطر بلا أرقام موسومة يأخذ ضمان الصنف بالنص الذي أُدخل (عقد بلا تسلسل كالخدمات).</summary>
    internal static IReadOnlyList<ReceiptLine> Annotate(IReadOnlyList<ReceiptLine> lines, IReadOnlyList<InvoiceWarrantyLine> warranties, bool english)
    {
        // Working copy of the warranties: each matched warranty is removed from it, so it is
        // attached to one line at most. Two serial-less lines of the same product therefore take
        // the first and the second matching warranty in turn.
        var pool = warranties.ToList();
        var result = new List<ReceiptLine>();
        foreach (var line in lines)
        {
            var serials = line.SerialNumbers ?? Array.Empty<string>();
            // تطابق بالأرقام التسلسلية، وإلا فأول ضمان بلا تسلسل باسم الصنف.
            var mine = (serials.Count > 0 ? pool.Where(w => w.Serial is not null && serials.Contains(w.Serial)) : pool.Where(w => w.Serial is null && w.Product == line.ProductName).Take(1)).ToList();
            foreach (var m in mine) pool.Remove(m);
            if (mine.Count == 0) { result.Add(line); continue; }
            var trail = mine.Select(w => english ? w.TextEn : w.Text).ToList();
            // Example: serials A and B with the same text print that text once; with texts x and y
            // they print as "A: x" and "B: y" on separate lines.
            var tail = trail.Distinct().Count() == 1
                ? trail[0]
                : string.Join("\n", mine.Select(w => (w.Serial is null ? "" : w.Serial + ": ") + (english ? w.TextEn : w.Text)));
            result.Add(line with
            {
                ProductName = line.ProductName + "\n" + tail,
                ProductNameEn = line.ProductNameEn is null ? null : line.ProductNameEn + "\n" + tail
            });
        }
        return result;
    }
}
