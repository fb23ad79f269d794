/*
 * Turns a supervisor discount request from the requesting user into an approval grant.
 */
namespace SELVOBEX.POS.Application.Identity;

public interface ISupervisorApprovalService
{
    Task<SupervisorApprovalGrant> GrantDiscountAsync(
        SupervisorDiscountRequest request,
        Guid requestedBy,
        CancellationToken ct = default);
}
