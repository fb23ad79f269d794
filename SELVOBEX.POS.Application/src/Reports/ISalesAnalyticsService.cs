/*
 * Runs sales analytics for one filter and returns the result.
 */
namespace SELVOBEX.POS.Application.Reports;

public interface ISalesAnalyticsService
{
    Task<SalesAnalyticsResult> RunAsync(SalesAnalyticsFilter filter, CancellationToken cancellationToken = default);
}
