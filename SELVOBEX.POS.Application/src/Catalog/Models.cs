namespace SELVOBEX.POS.Application.Catalog;

/// <summary>صف في تقرير صلاحية المشتريات.</summary>
public sealed record PurchaseExpiryLine(
    Guid ProductId,
    string Name,
    string NameEn,
    string Unit,
    decimal Quantity,
    DateTime? ExpiryDate);

/// <summary>Row for stock/purchase expiry alerts.</summary>
public sealed record StockExpiryAlert(
    Guid Id,
    Guid ProductId,
    string ProductNumber,
    string Name,
    string NameEn,
    string Unit,
    DateTime ExpiryDate,
    int DaysLeft,
    decimal Quantity,
    decimal OnShelf,
    string? PurchaseNumber,
    string? Note);
