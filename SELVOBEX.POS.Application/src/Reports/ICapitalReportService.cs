/*
 * Reads a capital snapshot for an acting user.
 */
namespace SELVOBEX.POS.Application.Reports;

public interface ICapitalReportService
{
    Task<CapitalSnapshot> GetAsync(Guid actorId, CancellationToken ct = default);
}
