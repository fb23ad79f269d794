/*
 * Decides per action whether a user may create products, edit them or adjust stock; each check
 * passes when the user holds products.manage or that action's own permission.
 */
using SELVOBEX.POS.Application.Abstractions;

namespace SELVOBEX.POS.Application.Catalog;

public static class ProductAccess
{
    public const string Capability = "catalog-access-v1";
    /// <summary>
    /// Each string joins, with a pipe, the two permissions its matching method accepts.
    /// </summary>
    public const string CreatePermission = "products.manage|products.create";
    public const string EditPermission = "products.manage|products.edit";
    public const string AdjustPermission = "products.manage|products.adjustStock";

    public static bool CanCreate(ICurrentUser user) =>
        user.HasPermission("products.manage") || user.HasPermission("products.create");

    public static bool CanEdit(ICurrentUser user) =>
        user.HasPermission("products.manage") || user.HasPermission("products.edit");

    public static bool CanAdjust(ICurrentUser user) =>
        user.HasPermission("products.manage") || user.HasPermission("products.adjustStock");
}
