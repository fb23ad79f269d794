/*
 * Reads the connector workstation directory as one object for an acting user.
 */
namespace SELVOBEX.POS.Application.Identity;

/// <summary>Open directory of the connector workstations (past the bootstrap exception).</summary>
public interface IWorkstationDirectory
{
    Task<WorkstationDirectory> ReadAsync(Guid actor, CancellationToken ct = default);
}
