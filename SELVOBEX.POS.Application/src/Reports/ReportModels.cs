/*
 * Enumerations that name the available report kinds and the two severities of a consistency
 * finding. Report kinds keep their numeric order; alternative names are aliases of the same value.
 */
namespace SELVOBEX.POS.Application.Reports;

public enum ReportKind
{
    All,
    Sales,
    Purchases,
    Inventory,
    Vouchers,
    Shifts,
    Business,
    Vat,
    VatCategories,
    TopProducts,
    SalesByCategory,
    SalesByEmployee,
    PaymentMethods,
    // Kinds some screens and services name differently; each alias has the value of the report it
    // names, so a list indexed by (int)kind and the wire value stay the same.
    Activity = All,
    SalesInvoices = Sales,
    PurchaseInvoices = Purchases,
    StockMovements = Inventory,
    Operations = Vouchers,
    ShiftHistory = Shifts,
    PerformanceSummary = Business,
    Core = Business,
    ProfitLoss = Business,
    ProfitAndLoss = Business,
    VatReturn = Vat,
    VatRegister = Vat,
    CategorySales = VatCategories,
    TopSellingProducts = TopProducts,
    CategoryPerformance = SalesByCategory,
    EmployeePerformance = SalesByEmployee,
    PaymentMethodPerformance = PaymentMethods,
    // Reports of their own.
    TopCategories = 13,
    TotalSalesByClient,
    TotalSalesBySeller,
    PartnerAgingSummary,
    ProfitPerInvoice
}

public enum ConsistencySeverity
{
    Error,
    Warning
}
