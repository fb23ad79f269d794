/*
 * Plain positional records carry finance data between layers, comparing by value and exposing
 * init-only properties.
 */
using Microsoft.Extensions.DependencyInjection;

using SELVOBEX.POS.Domain;


namespace SELVOBEX.POS.Application.Finance;

public sealed record TransferInput(Guid FromAccountId, Guid ToAccountId, decimal Amount, string Notes);

/// <summary>
/// Parameters after LowStockCount default to zero, so callers that pass only the first seven values
/// still compile.
/// </summary>
public sealed record DashboardSummary(decimal TodaySales, int TodayInvoiceCount, decimal TodayCash, decimal TodayCard, decimal TodayPurchases, decimal TodayExpenses, int LowStockCount, decimal TodayProfit = 0m,
                                      decimal TodayNetProfit = 0m, decimal TodayCost = 0m, decimal TodayDiscounts = 0m, decimal TodayReturns = 0m, decimal TodayVat = 0m, int TodayPurchaseInvoiceCount = 0)
{
    /// <summary>
    /// It sits outside the positional list, so Deconstruct leaves it out and it is set only by an
    /// object initializer or a `with` expression.
    /// </summary>
    public decimal TodayStockCostVariance { get; init; }
}

/// <summary>
/// DueUtc can be null, so a line may have no due date.
/// </summary>
public sealed record AgingLine(Guid InvoiceId, Guid PartnerId, string Partner, string Number, DateTime IssuedUtc,
                               DateTime? DueUtc, decimal Remaining, string Bucket, bool RequiresAllocation);
