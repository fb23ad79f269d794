/*
 * Plain records carrying store startup data and the result of a request, with no behaviour of
 * their own.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Application.Identity;

public sealed record CentralBootstrap(
    IReadOnlyDictionary<string, string> Settings,
    IReadOnlyList<SalesEmployeeOption> Employees,
    SELVOBEX.POS.Application.Shifts.ShiftSummary Shift,
    System.Guid WarehouseId);

public sealed record OperationOutcome(System.Guid RequestId, string Kind, string ResultJson);
