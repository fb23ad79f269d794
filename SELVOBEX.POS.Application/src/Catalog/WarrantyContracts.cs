using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>حقول القالب عند الإنشاء والتعديل</summary>
public sealed record WarrantyTemplateInput(
    Guid? Id,
    string Name,
    string? NameEn,
    string Kind,
    string? Provider,
    int Months,
    WarrantyStart Start,
    string? ClaimMethod,
    string? Terms,
    bool ShowOnInvoice,
    bool IsActive);

/// <summary>
/// عرض القالب في القائمة وفي اختياره من شاشة المبيعات
/// </summary>
public sealed record WarrantyTemplateView(
    Guid Id,
    string Name,
    string? NameEn,
    string Kind,
    string? Provider,
    int Months,
    WarrantyStart Start,
    string? ClaimMethod,
    string? Terms,
    bool ShowOnInvoice,
    bool IsActive);

/// <summary>
/// ضمان واحد من ضمانات الصنف مع الإشارة لافتراضيه عند البيع
/// </summary>
public sealed record ProductWarrantyChoice(WarrantyTemplateView Template, bool IsDefault);

/// <summary>
/// اختيار الضمان من سلة البيع: نسلك بالمسلسلات لا بالكمية
/// </summary>
public sealed record WarrantySaleChoice(
    Guid ProductId,
    IReadOnlyList<string> Serials,
    Guid? TemplateId);
