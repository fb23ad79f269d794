/*
 * Immutable records for the client's messages to the central server. Payloads stay as JsonElement,
 * so each caller decides how to read arguments and results.
 */
using System.Text.Json;

namespace SELVOBEX.POS.Application.Identity;

public sealed record CentralRpcRequest(
    string Service,
    string Method,
    IReadOnlyList<JsonElement> Arguments,
    Guid? RequestId = null);

public sealed record CentralRpcReply(JsonElement Result);
public sealed record CentralError(string Code, string Message);
public sealed record CentralPasswordChange(string Token, string OldPassword, string NewPassword);

/// <summary>
/// Datos que devuelve el servidor central tras un login exitoso por LAN.
/// </summary>
public sealed record CentralLoginReply(
    CentralSession? Session,
    bool MustChangePassword = false,
    string? PasswordChangeToken = null);

/// <summary>
/// TerminalId and PublicKeySha256 default to null, so an invitation can be built without them.
/// </summary>
public sealed record CentralConnectionInvitation(
    string Endpoint,
    string CertificateSha256,
    string Code,
    DateTime ExpiresUtc,
    Guid CompanyId,
    string CompanyName,
    Guid? TerminalId = null,
    string? PublicKeySha256 = null);

/// <summary>
/// Result is nullable, so a state can be recorded before any JSON result exists.
/// </summary>
public sealed record CentralOperationState(
    Guid RequestId,
    bool Completed,
    JsonElement? Result = null);
