/*
 * Records a central write whose reply may be lost, and pairs that write with its JSON result once
 * the result is known. The outcome tells whether the primary held a result (Applied) or had no
 * record of the request (AmbiguousWrite), in which case the screen may resend it under the same
 * request id.
 */
using System.Text.Json;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Infrastructure.Central;

/// A central mutation that may have reached central without its response
/// returned.
public sealed record CentralPendingOperation(Guid CompanyId, Guid Actor, DateTime CreatedUtc, CentralRpcRequest Request);

public enum CentralPendingOutcome
{
    Applied,
    AmbiguousWrite
}

public sealed record CentralCompletedOperation(CentralPendingOperation Operation, JsonElement Result,
    CentralPendingOutcome Status = CentralPendingOutcome.Applied)
{
    public Guid? OperationId => Operation.Request.RequestId;
}
