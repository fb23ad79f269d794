/*
 * Builds a receipt line from a saved sales invoice line in one shared place, so every caller shows
 * the same fields. Every value comes from what the line stored when it was sold, including the
 * unit snapshot and the serial numbers, and none comes from the current product record.
 */
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// جسر وحيد بين سطر الفاتورة المحفوظة <see cref="SalesInvoiceLine"/> وسطر الإيصال
/// <see cref="ReceiptLine"/> — لكل الأسطر بالطريقة نفسها.
/// </summary>
/// <remarks>
/// <para>
/// وجوده له هدفان: إنهاء الانحراف (مستخدمات كانت لا تنشئهم إطلاقاً)، و — وهو الأهم — جعل
/// أي سطر يظهر للمستخدم، في أي مكان، له وحدة وتعدد . كان نسخها سطراً تلو الآخر يترك كل
/// مكان جديد ينساها في صمت (التطعيم بـ UnitSnapshot غاب عن هذه الخريطة).
/// </para>
/// <para>
/// ما يبقى <b>عمداً</b> عند الطلب: <c>UnitCode</c>/<c>Quantity</c>/<c>Unit*Amount</c> —
/// حماية الفاتورة من تبدّل الوحدة أو التعدد لاحقاً (فاتورة عمرها سنة تعرض ما بيع).
/// </para>
/// </remarks>
internal static class InvoiceLineDisplay
{
    /// <summary>
    /// The stored columns go to the ReceiptLine constructor by position, so their order must match
    /// its parameters. The initializer then adds three things: the decoded unit snapshot, the
    /// serial list, and the tracking flag. A null SerialNumbersJson gives a null list and false,
    /// and any other value gives true.
    /// </summary>
    internal static ReceiptLine Receipt(SalesInvoiceLine line) => new(
        line.ProductName,
        line.Quantity,
        line.UnitPrice,
        line.DiscountAmount,
        line.TaxAmount,
        line.LineTotal,
        line.ProductNameEn,
        line.CategoryId,
        line.ModifiersJson,
        line.TaxRate,
        line.LineNote,
        line.TaxCategory,
        line.TaxReasonCode,
        line.TaxReasonText,
        line.UnitCode)
    {
        // يُفكّ من اللقطة المحفوظة فقط — لا يُطابق وحدات المنتج الحالية أبداً، فلا ينكسر
        // العرض إن عُدّلت الوحدة أو رُحّل السطر.
        UnitSnapshot = ProductUnitService.ReadSnapshot(line.UnitSnapshotJson, line.ProductId),

        // الأرقام التسلسلية المباعة — مصدر الضمان ساعة الشراء. ما أُنتِج في هذا المسار
        // إلا وهو منسّق (لا يُسجّل سطر بلا أرقام رغم أن الصنف تسلسلي).
        SerialNumbers = line.SerialNumbersJson is null
            ? null
            : Domain.Catalog.SerialNumber.Read(line.SerialNumbersJson),
        // العلم نفسه لا كون القائمة فارغة: فارغة تعني «تسلسلي ولم يُربط بعد» → علامة للحذف.
        TracksSerialNumbers = line.SerialNumbersJson is not null,
    };
}
