using System;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>One dated lot to write into <c>stock_expiry</c>.</summary>
public sealed record StockExpiryInput(
    Guid ProductId,
    DateTime ExpiryDate,
    decimal Quantity,
    Guid? PurchaseInvoiceId = null,
    string? Note = null);
