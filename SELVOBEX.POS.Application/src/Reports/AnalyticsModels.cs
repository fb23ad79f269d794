/*
 * Enumerations that choose how sales analytics are grouped, which employee a sale is credited to,
 * and how rows are sorted. Alternative names are aliases with the same value.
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
    Month,
    /// <summary>Totals per hour of the business day.</summary>
    Hour,
    // Names other screens and services use for the same groupings.
    Products = Product,
    ProductEmployees = ProductEmployee,
    ByEmployee = Employee,
    ByProduct = Product,
    ByProductEmployee = ProductEmployee,
    ByCategory = Category,
    Daily = Day,
    Weekly = Week,
    Monthly = Month
}

public enum EmployeeAttribution
{
    SalesEmployee,
    /// <summary>The user who issued the invoice.</summary>
    Cashier,
    CreatedBy = Cashier,
    IssuingUser = Cashier
}

public enum AnalyticsSort
{
    HighestProfit,
    LowestProfit,
    HighestSales,
    LowestSales,
    MostInvoices,
    MostQuantity,
    LeastQuantity,
    /// <summary>Oldest period first, for time groupings.</summary>
    Date,
    ProfitDescending = HighestProfit
}
