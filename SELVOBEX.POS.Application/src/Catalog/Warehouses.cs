/*
 * Warehouse records, where WarehouseItem always has an Id and WarehouseInput's Id may be null.
 */
namespace SELVOBEX.POS.Application.Catalog;

public sealed record WarehouseItem(Guid Id, string Code, string NameAr, string NameEn, bool IsActive);

/// <summary>
/// IsActive defaults to true when the caller leaves it out.
/// </summary>
public sealed record WarehouseInput(Guid? Id, string Code, string NameAr, string NameEn, bool IsActive = true);
