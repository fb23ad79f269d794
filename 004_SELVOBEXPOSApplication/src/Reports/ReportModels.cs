/*
 * Enumerations that name the available report kinds and the two severities of a consistency
 * finding.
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
    PaymentMethods
}

public enum ConsistencySeverity
{
    Error,
    Warning
}
