/*
 * Derives capital totals from the stock, account and partner rows captured at AsOfUtc; every
 * figure is recomputed from those lists on each read, and nothing is cached.
 */
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>
/// Immutable snapshot of business capital.
/// </summary>
public sealed record CapitalSnapshot(
    DateTime AsOfUtc,
    IReadOnlyList<CapitalStockRow> Stock,
    IReadOnlyList<CapitalAccountRow> Accounts,
    IReadOnlyList<CapitalPartnerRow> Customers,
    IReadOnlyList<CapitalPartnerRow> Suppliers)
{
    public decimal InventoryValue => Stock.Sum(x => x.Value);

    /// <summary>Money in cash and bank accounts.</summary>
    public decimal LiquidBalance => Accounts.Where(x => x.Type is AccountType.Cash or AccountType.Bank).Sum(x => x.Balance);

    public decimal CustomerBalance => Customers.Sum(x => x.Balance);
    public decimal SupplierBalance => Suppliers.Sum(x => x.Balance);

    public int NegativeStockItems => Stock.Count(x => x.Quantity < 0m);
    /// <summary>
    /// Counts rows holding stock, either positive or negative, with no unit cost; rows at zero
    /// quantity are never counted.
    /// </summary>
    public int ZeroCostStockItems => Stock.Count(x => x.Quantity != 0m && x.UnitCost == 0m);

    /// <summary>
    /// The expected figures use only rows with positive quantity, so negative stock never lowers
    /// them.
    /// </summary>
    public decimal TotalExpectedSales => Stock.Where(x => x.Quantity > 0m).Sum(x => x.SaleValue);
    /// <summary>
    /// Each row's cost is rounded to cents before summing, e.g. 3 × 0.335 = 1.005 rounds away from
    /// zero to 1.01.
    /// </summary>
    public decimal TotalExpectedCost => Stock.Where(x => x.Quantity > 0m).Sum(x => decimal.Round(x.Quantity * x.UnitCost, 2, MidpointRounding.AwayFromZero));
    public decimal ExpectedProfitExVat => decimal.Round(TotalExpectedSales - TotalExpectedCost, 2, MidpointRounding.AwayFromZero);
    public decimal ExpectedVat => Stock.Where(x => x.Quantity > 0m).Sum(x => x.ExpectedVat);
    public decimal ExpectedSalesWithVat => decimal.Round(TotalExpectedSales + ExpectedVat, 2, MidpointRounding.AwayFromZero);
}
