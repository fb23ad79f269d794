/*
 * Records for choosing, previewing and reporting an import of products, customers and suppliers.
 */
namespace SELVOBEX.POS.Application.Finance;

/// <summary>
/// Stock, party balances and serials are left out unless set, and WarehouseId defaults to null.
/// </summary>
public sealed record DataTransferSelection(bool Products, bool Customers, bool Suppliers,
    bool Stock = false, bool PartyBalances = false, bool AvailableSerials = false, Guid? WarehouseId = null);
public sealed record DataTransferPreview(string Sha256, string SourceIdentity, string SourceName,
    int Products, int Customers, int Suppliers, decimal OpeningStockQuantity, int AvailableSerials);
public sealed record DataTransferResult(int Products, int Customers, int Suppliers, int Skipped, string BatchId);
