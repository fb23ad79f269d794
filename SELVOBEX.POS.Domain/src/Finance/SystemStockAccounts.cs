/*
 * Holds four fixed account ids for inventory, cost of sales, opening stock and stock differences,
 * and tests whether an id is one of them.
 */
namespace SELVOBEX.POS.Domain.Finance;

/// <summary>Fixed inventory-control accounts.</summary>
public static class SystemStockAccounts
{
    public static readonly Guid Inventory = Guid.Parse("4b1e0c7a-5d7e-4f21-9a61-0d3c2b7e1301");
    public static readonly Guid CostOfSales = Guid.Parse("4b1e0c7a-5d7e-4f21-9a61-0d3c2b7e5301");
    public static readonly Guid Opening = Guid.Parse("4b1e0c7a-5d7e-4f21-9a61-0d3c2b7e3101");
    public static readonly Guid Differences = Guid.Parse("4b1e0c7a-5d7e-4f21-9a61-0d3c2b7e5302");
    /// <summary>
    /// Returns true for exactly these four ids and false for any other.
    /// </summary>
    public static bool IsControlled(Guid id) => id == Inventory || id == CostOfSales || id == Opening || id == Differences;
}
