/*
 * Enumerations that choose how sales analytics are grouped, which employee a sale is credited to,
 * and how rows are sorted.
 */
namespace SELVOBEX.POS.Application.Reports;

public enum AnalyticsGroup
{
    Employee,
    Product,
    ProductEmployee,
    Category,
    Day,
    Week,
    Month
}

public enum EmployeeAttribution { SalesEmployee, Cashier }

public enum AnalyticsSort
{
    HighestProfit,
    LowestProfit,
    HighestSales,
    LowestSales,
    MostInvoices,
    MostQuantity,
    LeastQuantity
}
