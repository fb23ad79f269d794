/*
 * Decides whether a sale may go ahead on short stock. It is allowed unless a setting turns
 * prevention on, and then only for users who hold the out-of-stock permission.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// سياسة البيع عند نفاد المخزون. الافتراضي هو البيع بالسالب؛ ومن فعّل
/// إعداد <c>Sales.PreventOutOfStock</c> لا يبيع من رصيد ناقص إلا حامل صلاحية
/// «بيع بالسالب» (مثلاً المشرفون) — وهكذا لا تَفرض الصلاحية إيقاف البيع بل
/// تمنح الاستثناء لمن يثق بهم. لا يوجد إعداد ولا مستخدم يتخطاها.
/// </summary>
internal static class StockPolicy
{
    internal const string PreventSetting = "Sales.PreventOutOfStock";

    internal static async Task<bool> MaySellUnavailableAsync(
        PosDbContext db, Guid? userId, System.Threading.CancellationToken ct = default)
    {
        var prevent = await db.AppSettings
            .AnyAsync(x => x.Key == PreventSetting && x.Value.ToLower() == "true", ct);
        // A missing setting, or any value other than "true" in any case, allows the sale. With
        // prevention on, a null user is refused without a permission lookup.
        return !prevent || (userId is { } id &&
            await PermissionQueries.HasPermissionAsync(db, id, "sales.outOfStock", ct));
    }
}
