/*
 * Describes a warehouse with English and Arabic names, a code and an active flag that starts true;
 * MainId is one fixed warehouse identifier.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Inventory;

public sealed class Warehouse : AuditableEntity
{
    public static readonly Guid MainId = Guid.Parse("531f892a-69f8-4b98-af27-a14060729001");

    public string NameEn { get; set; } = null!;
    public string Code { get; set; } = string.Empty;
    public string NameAr { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
