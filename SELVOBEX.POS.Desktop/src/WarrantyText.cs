/*
 * Turns warranty kind codes, durations, start points and templates into labels in the interface
 * language, and decides whether the current user may manage templates in this mode.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>نصوص الضمان في الواجهة — ثنائية اللغة عبر UiLanguage.T.</summary>
static class WarrantyText
{
    internal static readonly (string Code, string Ar, string En)[] Kinds =
    {
        ("AGENT", "ضمان الوكيل", "Agent warranty"),
        ("SHOP", "ضمان المحل", "Shop warranty"),
        ("USED", "ضمان الأجهزة المستعملة", "Used-device warranty"),
        ("OTHER", "أخرى", "Other")
    };

    static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal static string Kind(string code)
    {
        var k = Kinds.FirstOrDefault(x => x.Code == code);
        // FirstOrDefault on the tuple array gives a default tuple with a null Code when nothing
        // matches. So an unknown code is shown as it is, and a null code as an empty string.
        return k.Code is null ? code ?? "" : T(k.Ar, k.En);
    }

    /// <summary>
    /// Formatting is left to WarrantyService, which is told whether the interface is currently in
    /// English.
    /// </summary>
    internal static string Months(int months) => WarrantyService.Months(months, UiLanguage.English);

    /// <summary>بداية مدة الضمان بلغة الواجهة.</summary>
    internal static string Start(WarrantyStart start) => start switch
    {
        WarrantyStart.SaleDate => T("من تاريخ البيع", "From the sale date"),
        _ => T("من تاريخ التفعيل", "From activation")
    };

    /// <summary>
    /// Joins the template name in the interface language and its duration with a middle dot.
    /// </summary>
    internal static string Short(WarrantyTemplateView template) => UiLanguage.Name(template.Name, template.NameEn) + " · " + Months(template.Months);

    /// <summary>إدارة قالب الضمان داخل الشاشة: صلاحيات الإعدادات أو الأصناف (من لا يملكها يقرأ).
    /// وضع الفرع: القوالب مركزية في جهاز المقرّ — لا يُعدَّل من فرع.</summary>
    internal static bool CanManageTemplates(ICurrentUser user) => !CentralClientRuntime.IsRemote && (user.HasPermission("settings.manage") || user.HasPermission("products.manage"));

    /// <summary>مفتاح إعداد إظهار الضمان في الفاتورة المطبوعة.</summary>
    internal const string PrintSettingKey = "Print.ShowWarranty";
}
