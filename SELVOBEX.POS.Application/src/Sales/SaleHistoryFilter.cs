/*
 * Holds search criteria for past sales: query text, optional date bounds and employee, a
 * 300-result default cap.
 */
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Application.Sales;

public sealed record SaleHistoryFilter(
    string Query,
    DateTime? From,
    DateTime? To,
    Guid? EmployeeId = null,
    int Count = 300,
    OperationSourceFilter Source = default)
{
    public string? FiscalState { get; init; }
}
