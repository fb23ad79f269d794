/*
 * Runs a report for one filter and lists the employees the report filters can choose from.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Application.Reports;

public interface IReportService
{
    Task<IReadOnlyList<ReportEmployee>> GetEmployeesAsync(CancellationToken cancellationToken = default);
    Task<ReportResult> RunAsync(ReportFilter filter, CancellationToken cancellationToken = default);
}
