/*
 * Records a central write whose reply may be lost, and pairs that write with its JSON result once
 * the result is known.
 */
using System.Text.Json;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Infrastructure.Central;

/// A central mutation that may have reached central without its response
/// returned.
public sealed record CentralPendingOperation(Guid CompanyId, Guid Actor, DateTime CreatedUtc, CentralRpcRequest Request);

public sealed record CentralCompletedOperation(CentralPendingOperation Operation, JsonElement Result);
