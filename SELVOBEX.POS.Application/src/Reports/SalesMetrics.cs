/*
 * Holds summary sales figures for one report; cost, profit and margin are nullable.
 */
namespace SELVOBEX.POS.Application.Reports;

public sealed record SalesMetrics(
    int InvoiceCount,
    decimal Quantity,
    decimal SalesBeforeDiscount,
    decimal Discounts,
    decimal Returns,
    decimal NetSales,
    decimal Tax,
    decimal Total,
    decimal? Cost,
    decimal? GrossProfit,
    decimal? Margin,
    int UncertainCostLines,
    decimal Increases = 0m)
{
    /// <summary>
    /// Returns null with no invoices, avoiding division by zero; Total 150 over 3 invoices gives
    /// 50.
    /// </summary>
    public decimal? AverageInvoice => InvoiceCount == 0 ? null : Total / InvoiceCount;
}
